// Stand-in for the Firebase Analytics SDK (not rebuilt here): events are only logged through Debug.Log.
using UnityEngine;

namespace Firebase.Analytics {
    public static class FirebaseAnalytics {
        public static void LogEvent(string name, string parameterName, string parameterValue) {
            Debug.Log($"FirebaseAnalytics.LogEvent {name} {parameterName}={parameterValue}");
        }
    }
}
