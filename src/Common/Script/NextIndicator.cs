using UnityEngine;

public class NextIndicator : MonoBehaviour {
    private bool isShown;

    public void Show() {
        if (isShown) {
            return;
        }

        isShown = true;

        GetComponent<Animator>().SetTrigger("Shown");
    }

    public void Hide() {
        if (!isShown) {
            return;
        }

        isShown = false;

        GetComponent<Animator>().SetTrigger("Hidden");
    }
}
