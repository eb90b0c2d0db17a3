/*
 * Sends Firebase Analytics events: a "section" event whose parameter name is the action and whose
 * value is the section id, or an "action" event whose "button" parameter holds the button type.
 */
using Firebase.Analytics;
using UnityEngine;

public class AnalyticsClient : MonoBehaviour
{
    public void LogSection(string action, string sectionID)
    {
        FirebaseAnalytics.LogEvent(
            "section",
            action,
            sectionID
        );
    }
    public void LogButton(string type)
    {
        FirebaseAnalytics.LogEvent(
            "action",
            "button",
            type
        );
    }
    void Start() { }

    void Update() { }
}
