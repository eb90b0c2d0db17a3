/*
 * Shows a sliding window of at most ten balloons from an ordered list inside a ScrollRect and
 * hides the rest. A coroutine polls the scroll position and moves the window one balloon at a time
 * at either edge, sharing newestIndex, the window's top index, with ShowRange.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;

public class BalloonView : MonoBehaviour {
    private List<Balloon> balloons = new List<Balloon>();
    private ScrollRect scrollRect;
    /// <summary>
    /// Index of the last balloon in the visible window; only ShowRange sets it.
    /// </summary>
    private int newestIndex;

    public void AddBalloon(Balloon balloon) {
        // Null or destroyed balloons are skipped, since Unity objects test false in those cases.
        if (!balloon) {
            return;
        }

        balloons.Add(balloon);
    }

    public void ClearBalloons() {
        balloons.Clear();
    }

    public void ShowNewestBalloons() {
        int newIndex = balloons.Count - 1;
        // With 25 balloons this shows 15 through 24; with fewer than ten it shows all from 0.
        int minIndex = Mathf.Max(0, newIndex - Constants.VISIBLE_BALLOON_COUNT + 1);

        ShowRange(minIndex, newIndex);

        scrollRect.verticalNormalizedPosition = 0;
    }

    private bool ShowNewerBalloon() {
        if (newestIndex >= (balloons.Count - 1)) {
            return false;
        }

        int newIndex = newestIndex + 1;
        int minIndex = Mathf.Max(0, newIndex - Constants.VISIBLE_BALLOON_COUNT + 1);

        return ShowRange(minIndex, newIndex);
    }

    private bool ShowOlderBalloon() {
        // Stops once the window already starts at index 0.
        if (newestIndex <= (Constants.VISIBLE_BALLOON_COUNT - 1)) {
            return false;
        }

        int newIndex = newestIndex - 1;
        int minIndex  = Mathf.Max(0, newIndex - Constants.VISIBLE_BALLOON_COUNT + 1);

        return ShowRange(minIndex, newIndex);
    }

    public bool ShowRange(int min, int max) {
        bool needRefresh = false;

        int leftIndex = min;
        int rightIndex = max;

        // Reversed bounds are swapped, so the same window is shown either way.
        if (min > max) {
            leftIndex = max;
            rightIndex = min;
        }
        
        for (int i = 0 ; i < balloons.Count ; i++) {
            Balloon balloon = balloons[i];

            if (i >= leftIndex && i <= rightIndex) {
                // A true result from Show is taken as a change that needs a refresh.
                if (balloon.Show()) {
                    needRefresh = true;
                }
            } else {
                balloon.Hide();
            }
        }

        newestIndex = rightIndex;

        return needRefresh;
    }

    private IEnumerator UpdateVisibleBalloons() {
        float pos = -1f;

        while (true) {
            yield return new WaitForSeconds(0.2f);

            pos = -1f;

            // Near the bottom the window moves one newer, near the top one older; in between
            // nothing changes.
            if (scrollRect.verticalNormalizedPosition <= 0.01) {
                if (ShowNewerBalloon()) {
                    pos = 0;
                }
            } else if (scrollRect.verticalNormalizedPosition >= 0.99) {
                if (ShowOlderBalloon()) {
                    pos = 1;
                }
            }

            if (pos >= 0) {
                // Waits one frame, so renaming and restoring the scroll position happen after the
                // frame in which the balloons were shown.
                yield return null;
                
                RefreshBalloonNames();

                scrollRect.verticalNormalizedPosition = pos;
            }
        }
    }

    private void RefreshBalloonNames() {
        // Walks down from newestIndex and stops just past the window's lower edge or at 0; only
        // head balloons show a name.
        for (int i = newestIndex ; i >= 0 ; i--) {
            Balloon balloon = balloons[i];

            if (balloon.IsHead()) {
                balloon.ShowName();
            } else {
                balloon.HideName();
            }

            if (i < (newestIndex - Constants.VISIBLE_BALLOON_COUNT + 1)) {
                break;
            }
        }
    }

    private void Awake() {
        scrollRect = GetComponent<ScrollRect>();
    }

    // Use this for initialization
    void Start() {
        StartCoroutine(UpdateVisibleBalloons());
    }
    
    // Update is called once per frame
    void Update() {
    }

    private static class Constants {
        public const int VISIBLE_BALLOON_COUNT = 10;
    }
}
