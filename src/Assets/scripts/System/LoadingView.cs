using UnityEngine;

/// <summary>
/// Show and Hide ignore repeats, so each animator trigger is set only when visibility actually
/// changes.
/// </summary>
public class LoadingView : MonoBehaviour
{
    public bool isShown;

    public void Show()
    {
        if (isShown)
        {
            return;
        }
        // The flag is set before the trigger, so a Show called again in the same frame returns
        // early.
        isShown = true;
        GetComponent<Animator>().SetTrigger("Shown");
    }

    public void Hide()
    {
        if (!isShown)
        {
            return;
        }
        isShown = false;
        GetComponent<Animator>().SetTrigger("Hidden");
    }

    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }
}
