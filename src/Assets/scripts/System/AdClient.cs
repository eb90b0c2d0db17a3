/*
 * Wraps the Tapdaq AdManager for rewarded video. Start begins SDK initialisation, and OnEnable
 * subscribes to TDCallbacks. When the config loads, isReady is set and the default placement is
 * loaded; "REWARD_AD" availability events record their tags in availableRewardAdList. A caller
 * sets the valid and invalid callbacks, then calls ShowRewardAd. When the SDK reports validation,
 * exactly one callback runs and both are then cleared, so each pair is used at most once.
 */
using UnityEngine;
using System;
using Tapdaq;
using System.Collections.Generic;

public class AdClient : MonoBehaviour
{
    private const string TAPDAQ_PLACEMENT_DEFAULT = "default";

    /// <summary>
    /// A tag is added on each REWARD_AD availability event and its first occurrence is removed when
    /// shown; List.Add does not check for repeats.
    /// </summary>
    public List<string> availableRewardAdList = new List<string>();

    Action RewardValidCallback;
    Action RewardInvalidCallback;

    public bool isReady;

    public void ShowMediationDebugger()
    {
        AdManager.LaunchMediationDebugger();
    }

    /// <summary>
    /// When the placement is not ready, this returns false and also drops the callbacks, so callers
    /// must set them again before each attempt.
    /// </summary>
    public bool ShowRewardAd(string tag = TAPDAQ_PLACEMENT_DEFAULT)
    {
        if (AdManager.IsRewardedVideoReady(tag))
        {
            AdManager.ShowRewardVideo(tag);
            availableRewardAdList.Remove(tag);
        }
        else
        {
            Debug.Log("ShowRewardAd: video is not ready: " + tag);
            ClearCallbacks();
            return false;
        }
        return true;
    }

    public void LoadRewardAd(string tag = TAPDAQ_PLACEMENT_DEFAULT)
    {
        // Requests made before the config loads are ignored; OnTapdaqConfigLoaded then loads the
        // default placement itself.
        if (!isReady) return;
        AdManager.LoadRewardedVideo(tag);
    }

    void OnEnable()
    {
        TDCallbacks.TapdaqConfigLoaded += OnTapdaqConfigLoaded;
        TDCallbacks.TapdaqConfigFailedToLoad += OnTapdaqConfigFailToLoad;
        TDCallbacks.AdAvailable += OnAdAvailable;
        TDCallbacks.RewardVideoValidated += OnRewardVideoValidated;
    }

    void OnDisable()
    {
        TDCallbacks.TapdaqConfigLoaded -= OnTapdaqConfigLoaded;
        TDCallbacks.TapdaqConfigFailedToLoad -= OnTapdaqConfigFailToLoad;
        TDCallbacks.AdAvailable -= OnAdAvailable;
        TDCallbacks.RewardVideoValidated -= OnRewardVideoValidated;
    }

    void OnTapdaqConfigLoaded()
    {
        isReady = true;
        LoadRewardAd(TAPDAQ_PLACEMENT_DEFAULT);
    }

    void OnTapdaqConfigFailToLoad(TDAdError error)
    {
        isReady = false;
    }

    void OnApplicationPause(bool pauseStatus)
    {
        // Forwards the app's pause state to the SDK.
        AdManager.OnApplicationPause(pauseStatus);
    }

    void OnAdAvailable(TDAdEvent e)
    {
        if (e.adType == "REWARD_AD")
        {
            availableRewardAdList.Add(e.tag);
        }
    }

    void OnRewardVideoValidated(TDVideoReward videoReward)
    {
        if (videoReward.RewardValid)
        {
            RewardValidCallback?.Invoke();
        }
        else
        {
            RewardInvalidCallback?.Invoke();
        }
        // Cleared after either outcome, so a later validation cannot rerun an old callback.
        ClearCallbacks();
    }

    public void SetRewardValidCallback(Action action) { RewardValidCallback = action; }
    public void SetRewardInvalidCallback(Action action) { RewardInvalidCallback = action; }
    public void ClearCallbacks()
    {
        RewardValidCallback = null;
        RewardInvalidCallback = null;
    }

    void Start()
    {
        // Start only begins initialisation; isReady changes later, in the config-loaded or
        // config-failed handler.
        AdManager.InitWithConsent(TDStatus.FALSE, TDStatus.FALSE, TDStatus.UNKNOWN);
    }

    // Update is called once per frame
    void Update()
    {
    }
}
