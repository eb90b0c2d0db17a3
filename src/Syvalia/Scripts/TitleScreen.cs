/*
 * Builds the title screen. Start creates a Timeline, starts the BGM and promotes chapter statuses.
 * It then reads and clears the one-shot "_title_mode", clears "_last_label" and saves before
 * MakeUI wires every button. MakeUI finishes by starting ShowUI, which reveals the buttons with
 * staggered waits. Which buttons appear depends on stored section statuses: a set first-section
 * status enables Continue and the sub buttons, and an ended section 07_10 enables Rate. Holding
 * the start button arms hidden reset and open-all actions that run on release, and the ad dialog
 * drives AdClient through ShowAd.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class TitleScreen : MonoBehaviour
{
    private StorageData storageData;
    private Animator backgroundAnimator;
    private DefaultButton startButton;
    private DefaultButton rateButton;
    private DefaultButton shareButton;
    private DefaultButton ourAppsButton;
    private DefaultButton restoreButton;
    private DefaultButton adButton;
    private readonly string TITLE_BGM_ID = "Audio/BGM/bgm_shangrila_world";

    /// <summary>
    /// Set by StartButtonPressedLong while the start button is held, then run once and cleared by
    /// the button's up callback.
    /// </summary>
    private Action SpecialAction;

    void Awake()
    {
        storageData = StorageData.Instance;
        backgroundAnimator = transform.Find("Background").GetComponent<Animator>();
    }

    // Start is called before the first frame update
    void Start()
    {
        var timeline = new Timeline(null, null);

        // music
        SingletonMonoBehaviour<AudioManager>.Instance.FadeBGM(TITLE_BGM_ID, 0f, 0.8f, true);

        // state management
        var chapters = timeline.GetChapters();
        // Runs before the Save below, so any statuses promoted here are persisted along with the
        // cleared keys.
        RefreshChapterStatus(chapters);

        // The mode is read once and then blanked, so it affects only this visit to the title;
        // "fiona" switches ShowUI to another background with no waits.
        var titleMode = storageData.Get<string>("_title_mode", null);
        storageData.Set("_title_mode", "");
        storageData.Set("_last_label", "");
        storageData.Save();

        // components
        MakeUI(timeline, titleMode);
    }

    private void MakeUI(Timeline timeline, string titleMode)
    {
        var analytics = GameObject.Find("AnalyticsClient").GetComponent<AnalyticsClient>();
        var chapterList = GameObject.Find("ChapterList");
        var chapterListScript = chapterList.GetComponent<ChapterList>();
        chapterListScript.SetTimeline(timeline);
        var closeButton = chapterList.transform.Find("CloseButton").GetComponent<DefaultButton>();
        // Undoes what the Continue click set up: hides the list, reverts both buttons and removes
        // the back action it registered.
        closeButton.SetClickedCallback(() =>
        {
            analytics.LogButton("button_title_continue_cancel");
            chapterListScript.Hide();
            closeButton.revertButton();
            startButton.revertButton();
            SingletonMonoBehaviour<GameManager>.Instance.RemoveBackAction();
        });
        closeButton.SetSE("Audio/SE/se_cancel");
        closeButton.Show();

        // title buttons
        Transform buttonsMain = transform.Find("ButtonsMain");
        startButton = buttonsMain.transform.Find("StartButton").GetComponent<DefaultButton>();
        ResetStartButtonUI();
        // Shared by the down and up closures so that a release can stop the timer started by the
        // matching press.
        Coroutine specialCoroutine = null;
        startButton.SetDownCallback(() =>
        {
            specialCoroutine = StartCoroutine(StartButtonPressedLong(timeline));
        });
        // A release before 10 seconds leaves SpecialAction null, so only the timer is stopped; a
        // later release runs whichever action the coroutine set last.
        startButton.SetUpCallback(() =>
        {
            if (specialCoroutine != null)
            {
                StopCoroutine(specialCoroutine);
                specialCoroutine = null;
            }
            SpecialAction?.Invoke();
            SpecialAction = null;
        });

        rateButton = buttonsMain.transform.Find("RateButton").GetComponent<DefaultButton>();
        // Rate appears only once section 07_10 has ended.
        if (GetGameFinished())
        {
            rateButton.SetText(Common.CONST.BUTTON_TITLE_RATE);
            rateButton.SetMode("sub_option");
            rateButton.SetClickedCallback(() =>
            {
                analytics.LogButton("button_title_rate");
                SingletonMonoBehaviour<GameManager>.Instance.OpenURL(Common.CONST.URL_STORE_ANDROID);
                rateButton.revertButton();
            });

            rateButton.gameObject.SetActive(true);
        }
        else
        {
            rateButton.gameObject.SetActive(false);
        }

        var buttonsSub = transform.Find("ButtonsSub");
        shareButton = buttonsSub.transform.Find("ShareButton").GetComponent<DefaultButton>();
        shareButton.SetText(Common.CONST.BUTTON_TITLE_SHARE);
        shareButton.SetClickedCallback(() =>
        {
            analytics.LogButton("button_title_share");
            SingletonMonoBehaviour<GameManager>.Instance.ShowShareDialog(Common.CONST.SHARE_TEXT);
            shareButton.revertButton();
        });
        ourAppsButton = buttonsSub.transform.Find("OurAppsButton").GetComponent<DefaultButton>();
        ourAppsButton.SetText(Common.CONST.BUTTON_TITLE_OURAPPS);
        ourAppsButton.SetClickedCallback(() =>
        {
            analytics.LogButton("button_title_ourapps");
            SingletonMonoBehaviour<GameManager>.Instance.OpenURL(Common.CONST.URL_OURAPP_ANDROID);
            ourAppsButton.revertButton();
        });
        restoreButton = buttonsSub.transform.Find("RestoreButton").GetComponent<DefaultButton>();
        restoreButton.SetText(Common.CONST.BUTTON_TITLE_RESTORE);
        restoreButton.SetClickedCallback(() =>
        {
            analytics.LogButton("button_title_restore");

            Transform canvasTransform = GameObject.Find("Canvas").transform;
            var dialog = Instantiate(Resources.Load<SelectView>("Prefabs/Common/SelectView"), canvasTransform);
            dialog.name = "RestoreDialog";

            // The bool returned by RestorePurchases picks the dialog text; both branches give a
            // single OK button.
            if (GameObject.Find("StoreClient").GetComponent<StoreClient>().RestorePurchases())
            {
                dialog.SetText(Common.CONST.DIALOG_RESTORE_SUCCEED);
                dialog.AddButton(Common.CONST.BUTTON_OK, () =>
                {
                }, type: "");
            }
            else
            {
                dialog.SetText(Common.CONST.DIALOG_RESTORE_FAILED);
                dialog.AddButton(Common.CONST.BUTTON_OK, () =>
                {
                }, type: "");
            }
            // worldPositionStays false keeps the dialog's local layout values relative to the
            // canvas.
            dialog.transform.SetParent(canvasTransform, false);
            dialog.Show(true);

            restoreButton.revertButton();
        });
        adButton = buttonsSub.transform.Find("AdButton").GetComponent<DefaultButton>();
        adButton.SetText(Common.CONST.BUTTON_TITLE_AD);
        adButton.SetMode("alt");
        adButton.SetClickedCallback(() =>
        {
            analytics.LogButton("button_title_ad");

            Transform canvasTransform = GameObject.Find("Canvas").transform;
            var dialog = Instantiate(Resources.Load<SelectView>("Prefabs/Common/SelectView"), canvasTransform);
            dialog.name = "AdDialog";

            dialog.SetText(storageData.EvalString(Common.CONST.DIALOG_AD_BONUS_COUNT));
            dialog.AddButton(Common.CONST.BUTTON_AD_SEE, () =>
            {
                analytics.LogButton("button_title_ad_see");
                ShowAd();
            }, type: "");

            dialog.AddButton(Common.CONST.BUTTON_CANCEL, () =>
            {
            }, type: "sub_option");

            // The ad button is reverted when the dialog hides, whichever of its buttons closed it.
            dialog.SetHideCallback(() =>
            {
                adButton.revertButton();
            });

            dialog.transform.SetParent(canvasTransform, false);
            dialog.Show(true);
        });

        StartCoroutine(ShowUI(titleMode));
    }

    /// <summary>
    /// Both callbacks are set before ShowRewardAd, because AdClient clears them on a not-ready
    /// result and again after validation.
    /// </summary>
    private void ShowAd()
    {
        var adClient = GameObject.Find("AdClient").GetComponent<AdClient>();
        adClient.SetRewardValidCallback(() =>
        {
            // add bonus point
            storageData.SetFlagsRaw($"{Common.CONST.AD_BONUS_COUNT_FLAG}={Common.CONST.AD_BONUS_COUNT_FLAG}-1");

            Transform canvasTransform = GameObject.Find("Canvas").transform;
            var dialog = Instantiate(Resources.Load<SelectView>("Prefabs/Common/SelectView"), canvasTransform);
            dialog.name = "AdValidDialog";

            // Once the count is no longer above 0, the bonus product flag is set to 1 and the ad
            // button is hidden; otherwise the dialog shows the evaluated remaining-count text.
            if (!HasAdBonusChance())
            {
                storageData.Set(Common.CONST.AD_BONUS_PRODUCT_NAME, 1);
                dialog.SetText(Common.CONST.DIALOG_AD_VALID_COMPLETE);
                adButton.Hide();
            }
            else
            {
                dialog.SetText(storageData.EvalString(Common.CONST.DIALOG_AD_VALID));
            }
            dialog.AddButton(Common.CONST.BUTTON_OK, () =>
            {
            }, type: "");

            dialog.transform.SetParent(canvasTransform, false);
            dialog.Show(true);

            // Saved only on the valid path; the invalid and not-ready paths change no stored data.
            storageData.Save();
        });
        adClient.SetRewardInvalidCallback(() =>
        {
            Transform canvasTransform = GameObject.Find("Canvas").transform;
            var dialog = Instantiate(Resources.Load<SelectView>("Prefabs/Common/SelectView"), canvasTransform);
            dialog.name = "AdInvalidDialog";

            dialog.SetText(Common.CONST.DIALOG_AD_INVALID);
            dialog.AddButton(Common.CONST.BUTTON_OK, () =>
            {
            }, type: "");

            dialog.transform.SetParent(canvasTransform, false);
            dialog.Show(true);
        });
        // When false is returned, AdClient has already dropped both callbacks, so only this dialog
        // appears.
        if (!adClient.ShowRewardAd())
        {
            Transform canvasTransform = GameObject.Find("Canvas").transform;
            var dialog = Instantiate(Resources.Load<SelectView>("Prefabs/Common/SelectView"), canvasTransform);
            dialog.name = "AdNotReadyDialog";

            dialog.SetText(Common.CONST.DIALOG_AD_NOTREADY);
            dialog.AddButton(Common.CONST.BUTTON_OK, () =>
            {
            }, type: "");

            dialog.transform.SetParent(canvasTransform, false);
            dialog.Show(true);
        }
    }

    /// <summary>
    /// The waitTimes slots are the delays before start, our-apps, share, restore and ad. The
    /// default total is at most 0.7+0.7+0.17+0.09+0.3 = 1.96 seconds, and "fiona" makes every wait
    /// 0.
    /// </summary>
    private IEnumerator ShowUI(string mode = "")
    {
        float[] waitTimes;

        if (mode == "fiona")
        {
            // change background
            transform.Find("Background").GetComponent<Image>().sprite = Resources.Load<Sprite>("Image/Background/title2_9x21");

            waitTimes = new float[5] { 0f, 0f, 0f, 0f, 0f };
        }
        else
        {
            waitTimes = new float[5] { 0.7f, 0.7f, 0.17f, 0.09f, 0.3f };
        }

        // background
        backgroundAnimator.SetTrigger("Shown");

        // start
        yield return new WaitForSeconds(waitTimes[0]);
        startButton.Show();

        // rate
        if (GetGameFinished())
        {
            rateButton.Show();
        }
        else
        {
            rateButton.gameObject.SetActive(false);
        }

        // ourapps, share
        if (GetGameTouched())
        {
            yield return new WaitForSeconds(waitTimes[1]);
            ourAppsButton.Show();
            yield return new WaitForSeconds(waitTimes[2]);
            shareButton.Show();

            // restore, ad
            yield return new WaitForSeconds(waitTimes[3]);
            restoreButton.Show();
            if (HasAdBonusChance())
            {
                yield return new WaitForSeconds(waitTimes[4]);
                adButton.Show();
            }
        }
        else
        {
            // Before any play, only one wait runs; then the our-apps, share and ad buttons are
            // hidden and restore is shown at once.
            yield return new WaitForSeconds(waitTimes[1]);
            ourAppsButton.gameObject.SetActive(false);
            shareButton.gameObject.SetActive(false);

            // restore, ad
            restoreButton.Show();
            adButton.gameObject.SetActive(false);
        }
    }

    private bool HasAdBonusChance()
    {
        // A missing flag reads as 0, which means no chance, so the ad button stays hidden.
        return storageData.Get<float>(Common.CONST.AD_BONUS_COUNT_FLAG, 0) > 0;
    }

    /// <summary>
    /// After a 10-second hold, the button reads "reset" and a release resets all sections. After 15
    /// seconds it switches to open-all and stays there, so a release at 12 seconds resets, while a
    /// release at 20 seconds opens all.
    /// </summary>
    private IEnumerator StartButtonPressedLong(Timeline timeline)
    {
        var chapterList = GameObject.Find("ChapterList");
        var analytics = GameObject.Find("AnalyticsClient").GetComponent<AnalyticsClient>();
        yield return new WaitForSeconds(10f);
        startButton.SetText(Common.CONST.BUTTON_TITLE_RESET);
        SpecialAction = () =>
        {
            analytics.LogButton("button_title_reset");
            ResetChapters(timeline);
            chapterList.GetComponent<ChapterList>().RefreshUI();
            // Restores the start button's text and click behaviour to match the progress just
            // changed.
            ResetStartButtonUI();

        };
        yield return new WaitForSeconds(5f);
        startButton.SetText(Common.CONST.BUTTON_TITLE_OPENALL);
        SpecialAction = () =>
        {
            analytics.LogButton("button_title_openall");
            FinishAllChapters(timeline);
            chapterList.GetComponent<ChapterList>().RefreshUI();
            ResetStartButtonUI();
        };
    }

    /// <summary>
    /// Each assignment goes through the Status setter into StorageData, then a single Save persists
    /// them all.
    /// </summary>
    private void ResetChapters(Timeline timeline)
    {
        foreach (var chapter in timeline.GetChapters())
        {
            foreach (var section in chapter.GetSections())
            {
                section.Status = "";
            }
        }
        StorageData.Instance.Save();
    }

    private void FinishAllChapters(Timeline timeline)
    {
        foreach (var chapter in timeline.GetChapters())
        {
            foreach (var section in chapter.GetSections())
            {
                section.Status = "end";
            }
        }
        StorageData.Instance.Save();

    }

    /// <summary>
    /// Chooses by progress. Continue refreshes and shows the chapter list and registers a back
    /// action that plays the cancel sound and undoes it. Start points "_last_label" at
    /// "chapter01:label_begin", saves and loads the Main scene.
    /// </summary>
    private void ResetStartButtonUI()
    {
        var chapterList = GameObject.Find("ChapterList");
        if (GetGameTouched())
        {
            startButton.SetText(Common.CONST.BUTTON_TITLE_CONTINUE);
            startButton.SetClickedCallback(() =>
            {
                GameObject.Find("AnalyticsClient").GetComponent<AnalyticsClient>().LogButton("button_title_continue");
                chapterList.GetComponent<ChapterList>().RefreshUI();
                chapterList.GetComponent<ChapterList>().Show();
                SingletonMonoBehaviour<GameManager>.Instance.AddBackAction(() =>
                {
                    SingletonMonoBehaviour<AudioManager>.Instance.PlaySE("Audio/SE/se_cancel");
                    chapterList.GetComponent<ChapterList>().Hide();
                    startButton.revertButton();
                    SingletonMonoBehaviour<GameManager>.Instance.RemoveBackAction();
                });
            });
        }
        else
        {
            startButton.SetText(Common.CONST.BUTTON_TITLE_START);
            startButton.SetClickedCallback(() =>
            {
                GameObject.Find("AnalyticsClient").GetComponent<AnalyticsClient>().LogButton("button_title_start");
                storageData.Set("_last_label", "chapter01:label_begin");
                storageData.Save();
                SingletonMonoBehaviour<GameManager>.Instance.LoadScene("Main");
            });
        }
    }

    private bool GetGameTouched()
    {
        // Progress has begun once section 01_00 has any stored status.
        return storageData.Get<string>("_section_status_01_00", "") != "";
    }

    private bool GetGameFinished()
    {
        return storageData.Get<string>("_section_status_07_10", "") == "end";
    }

    /// <summary>
    /// Chapters typed "complete" are set aside and "extra" chapters are skipped; a chapter with
    /// both types counts as "complete". If every remaining chapter is completed, or none remain,
    /// the first section of each "complete" chapter becomes "begin" unless it is already "end".
    /// </summary>
    private void RefreshChapterStatus(List<Chapter> chapters)
    {
        var allSectionsBeganed = true;
        var completeChapters = new List<Chapter>();
        foreach (var chapter in chapters)
        {
            if (chapter.chapterTypes.Contains("complete"))
            {
                completeChapters.Add(chapter);
                continue;
            }
            if (chapter.chapterTypes.Contains("extra"))
            {
                continue;
            }
            if (!chapter.IsCompleted())
            {
                allSectionsBeganed = false;
            }
        }

        if (allSectionsBeganed)
        {
            foreach (var chapter in completeChapters)
            {
                foreach (var section in chapter.Sections)
                {
                    if (section.Status != "end")
                    {
                        section.Status = "begin";
                    }
                    // Breaks after the first section, so only that section of each complete
                    // chapter is ever touched.
                    break;
                }
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
    }
}
