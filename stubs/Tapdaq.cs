// Stand-in for the Tapdaq ad network SDK (not rebuilt here): no ad is ever ready unless a test's own call makes one ready.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tapdaq {
    public enum TDStatus {
        TRUE,
        FALSE,
        UNKNOWN,
    }

    public class TDAdError {
    }

    public class TDAdEvent {
        public string adType;
        public string tag;

        public TDAdEvent(string adType, string tag) {
            this.adType = adType;
            this.tag = tag;
        }
    }

    public class TDVideoReward {
        public bool RewardValid { get; private set; }

        public TDVideoReward(bool rewardValid) {
            RewardValid = rewardValid;
        }
    }

    public static class TDCallbacks {
        public static event Action TapdaqConfigLoaded;
        public static event Action<TDAdError> TapdaqConfigFailedToLoad;
        public static event Action<TDAdEvent> AdAvailable;
        public static event Action<TDVideoReward> RewardVideoValidated;

        internal static void RaiseTapdaqConfigLoaded() {
            TapdaqConfigLoaded?.Invoke();
        }

        internal static void RaiseAdAvailable(TDAdEvent e) {
            AdAvailable?.Invoke(e);
        }

        internal static void RaiseRewardVideoValidated(TDVideoReward reward) {
            RewardVideoValidated?.Invoke(reward);
        }

        internal static void Clear() {
            TapdaqConfigLoaded = null;
            TapdaqConfigFailedToLoad = null;
            AdAvailable = null;
            RewardVideoValidated = null;
        }
    }

    public static class AdManager {
        // tag -> whether the reward of the ready video is valid
        private static Dictionary<string, bool> readyRewardedVideos = new Dictionary<string, bool>();

        public static void InitWithConsent(TDStatus isConsentGiven, TDStatus isAgeRestrictedUser, TDStatus isCCPA) {
            Debug.Log("Tapdaq.AdManager.InitWithConsent " + isConsentGiven + " " + isAgeRestrictedUser + " " + isCCPA);
            // The real SDK reports TapdaqConfigLoaded later, after fetching its configuration;
            // here it fires inside this call, and TapdaqConfigFailedToLoad is never raised.
            TDCallbacks.RaiseTapdaqConfigLoaded();
        }

        public static void LoadRewardedVideo(string tag) {
            Debug.Log("Tapdaq.AdManager.LoadRewardedVideo " + tag);
        }

        public static bool IsRewardedVideoReady(string tag) {
            return readyRewardedVideos.ContainsKey(tag);
        }

        public static void ShowRewardVideo(string tag) {
            bool rewardValid;
            if (!readyRewardedVideos.TryGetValue(tag, out rewardValid)) {
                Debug.Log("Tapdaq.AdManager.ShowRewardVideo: not ready " + tag);
                return;
            }
            readyRewardedVideos.Remove(tag);
            Debug.Log("Tapdaq.AdManager.ShowRewardVideo " + tag);
            // No video plays: RewardVideoValidated fires at once inside this call, with the
            // validity stored when the ad was made ready.
            TDCallbacks.RaiseRewardVideoValidated(new TDVideoReward(rewardValid));
        }

        public static void LaunchMediationDebugger() {
            Debug.Log("Tapdaq.AdManager.LaunchMediationDebugger");
        }

        public static void OnApplicationPause(bool isPaused) {
            Debug.Log("Tapdaq.AdManager.OnApplicationPause " + isPaused);
        }

        // Test-only: nothing in the game calls this; only a test's own call makes an ad ready.
        public static void MakeRewardedVideoReady(string tag, bool rewardValid) {
            readyRewardedVideos[tag] = rewardValid;
            TDCallbacks.RaiseAdAvailable(new TDAdEvent("REWARD_AD", tag));
        }

        // Called by EngineHost.Reset: no ad ready, no listeners.
        internal static void Reset() {
            readyRewardedVideos.Clear();
            TDCallbacks.Clear();
        }
    }
}
