// Stand-in for the NatShare plugin (not rebuilt here): no share sheet, the message is only logged through Debug.Log.
using System;
using UnityEngine;

namespace NatShareU {
    public static class NatShare {
        public static bool Share(string message, Action completionHandler) {
            Debug.Log("NatShare.Share " + message);
            return true;
        }
    }
}
