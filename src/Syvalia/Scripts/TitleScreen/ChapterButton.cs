/*
 * A chapter header button that opens and closes its section list. SetText fills the number and
 * title texts, and SetProgress drives the RatioBar. A click plays an open or close sound chosen
 * from the state before the click, flips isOpened, reverts the button after 0.5 seconds and runs
 * ClickedCallback. ChapterList hooks that callback and reads IsOpened.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ChapterButton : DefaultButton
{
    private bool isOpened;
    private RatioBar ratioBar;

    protected override void Awake()
    {
        ratioBar = transform.Find("RatioBar").GetComponent<RatioBar>();
    }

    protected override void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    public void SetProgress(float progress)
    {
        ratioBar.SetProgress(progress);
    }

    public override void SetText(string text)
    {
        // For example, "Chapter 1|Beginning" sets the number to "Chapter 1" and the title to
        // "Beginning"; text without '|' sets only the number.
        var texts = text.Split('|');
        if (texts.Length > 0)
        {
            transform.Find("ChapterNumberText").GetComponent<Text>().text = texts[0];
        }
        if (texts.Length > 1)
        {
            transform.Find("ChapterTitleText").GetComponent<Text>().text = texts[1];
        }
    }

    // Called when Left Click to this button, or Tap this button.
    override public void OnPointerClick(PointerEventData data)
    {

        // The sound is chosen before the isAvailable check, so an ignored click still changes
        // which sound is set.
        if (isOpened)
        {
            SetSE("Audio/SE/se_menu_close");
        }
        else
        {
            SetSE("Audio/SE/se_menu_open");
        }

        if (!isAvailable)
        {
            return;
        }
        base.OnPointerClick(data);
        StartCoroutine(CoroutineRevertButton());
        // Flipped before the callback runs, so section toggles read the new open state.
        isOpened = !isOpened;
        ClickedCallback?.Invoke();
    }

    IEnumerator CoroutineRevertButton()
    {
        yield return new WaitForSeconds(0.5f);
        revertButton();
    }

    public bool IsOpened
    {
        get => isOpened;
    }
}
