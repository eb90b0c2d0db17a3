/*
 * Shows a progress bar whose filled part is sized to a 0–1 ratio of the background width, with a
 * percent label placed by value. The bar is drawn only from Start, so SetProgress changes the
 * display only when called before Start.
 */
using UnityEngine;
using UnityEngine.UI;

public class RatioBar : MonoBehaviour
{
    private float progress = default;
    private RectTransform imageLeftRect = default;
    private RectTransform imageBackRect = default;
    private Text ratioTextLow = default;
    private Text ratioTextHigh = default;

    private static class Constants {
        public const float WIDTH_MIN = 104.0f;
    }

    private float Progress
    {
        get { return progress; }
        set { progress = Mathf.Max(0.0f, Mathf.Min(1.0f, value)); }
    }

    private float ratioToUnit(float ratio)
    {
        // With a 400-wide background, 0.75 gives 300, while 0.1 gives 40 and is raised to the 104
        // minimum.
        float width = imageBackRect.sizeDelta.x * ratio;
        if (width < Constants.WIDTH_MIN) {
            width = Constants.WIDTH_MIN;
        }
        return width;
    }

    public void SetProgress(float progress)
    {
        Progress = progress;
    }

    private void UpdateUI()
    {
        float width = ratioToUnit(Progress);
        float height = imageLeftRect.sizeDelta.y;
        imageLeftRect.sizeDelta = new Vector2(width, height);
        // Below 50% the percent shows in the low label, otherwise in the high one; 0.456 reads "45
        // %" because the value is floored.
        if (Progress < 0.5f) {
            ratioTextLow.text = Mathf.FloorToInt(Progress * 100).ToString() + " %";
            ratioTextHigh.text = "";
        } else {
            ratioTextLow.text = "";
            ratioTextHigh.text = Mathf.FloorToInt(Progress * 100).ToString() + " %";
        }
    }

    void Awake()
    {
        imageLeftRect = transform.Find("RatioBarLeft").GetComponent<RectTransform>();
        imageBackRect = transform.Find("RatioBarBack").GetComponent<RectTransform>();
        ratioTextLow = transform.Find("RatioBarLeft/RatioTextLow").GetComponent<Text>();
        ratioTextHigh = transform.Find("RatioBarLeft/RatioTextHigh").GetComponent<Text>();
    }

    void Start()
    {
        UpdateUI();
    }

    // Update is called once per frame
    void Update()
    {
    }
}
