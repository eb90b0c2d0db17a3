/*
 * Drives one chapter-list button for a story section, its look set from the section status and
 * type. A click either loads the section directly or, for a finished section with subsections,
 * opens a dialog to restart it or jump to a subsection after a reward ad. Loading stores
 * "_last_label" and switches to "Main", where GameManager's Start also looks for that key. Show
 * and Hide run the animator and the inner button in opposite orders with a 0.2 s gap.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SectionButton : MonoBehaviour
{
    //セクションの状況
    private Animator animator = default;
    public DefaultButton button;
    private string status = default;
    private string type = default;
	private bool isShown = false;
    private Section section = default;

    void Awake() {
        button = transform.Find("DefaultButton").GetComponent<DefaultButton>();
        animator = GetComponent<Animator>();
        button.SetSE("Audio/SE/se_login");
    }

    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }

    public void SetSection(Section section)
    {
        this.section = section;
        transform.Find("DefaultButton/Text").GetComponent<Text>().text = section.title;
        this.status = section.Status;
        this.type = section.Type;
        SingletonMonoBehaviour<GameManager>.Instance.AddToUIGroup(button.gameObject, "ChapterList.DefaultButton");

        List<SubSection> subSections = section.GetSubSectons();
        // Only a finished section with subsections offers the choice dialog; needsDialog is
        // captured by the click callback.
        bool needsDialog = ( (subSections.Count > 0) && (section.Status == "end") );

        if (needsDialog) {
            button.SetSE("Audio/SE/se_ok");
        }

        SetClickedCallback(()=>
        {
            if (needsDialog) {
                MakeSubSectionDialogUI();
            } else {
                loadSection(section);
            }
        });
    }

    public SelectView MakeSubSectionDialogUI()
    {
        Transform goParent = GameObject.Find("Canvas").transform;
        SelectView prefab = Resources.Load<SelectView>("Prefabs/Common/SelectView");
        SelectView selectView = Instantiate(prefab, goParent);
        selectView.name = "SubSectionDialog";
        selectView.SetText(Common.CONST.DIALOG_SECTION_CONTINUE);
        selectView.AddButton(Common.CONST.BUTTON_SECTION_HEAD, ()=>
        {
            loadSection(section);
        }, "sub_option").SetSE("Audio/SE/se_login");

        List<SubSection> subsections = section.GetSubSectons();
        AdClient adClient = GameObject.Find("AdClient").GetComponent<AdClient>();
        for (var i = 0; i < subsections.Count; i++) {
            // Declared inside the loop body, so each button's callback gets its own subsection.
            SubSection subsection = subsections[i];
            selectView.AddButton(subsection.title, ()=>
            {
                adClient.SetRewardValidCallback(()=>
                {
                    SingletonMonoBehaviour<AudioManager>.Instance.PlaySE("Audio/SE/se_login", 1.0f);
                    loadSubSection(subsection);
                });
                adClient.SetRewardInvalidCallback(()=>{
                    selectView.Hide();
                });
                // If ShowRewardAd returns false the subsection loads at once; otherwise the ad
                // callbacks load it or close the dialog.
                if(!adClient.ShowRewardAd("default")) {
                    SingletonMonoBehaviour<AudioManager>.Instance.PlaySE("Audio/SE/se_login", 1.0f);
                    loadSubSection(subsection);
                }
            }, "");
        }

        selectView.AddButton(Common.CONST.BUTTON_CANCEL, ()=>
        {
            selectView.Hide();
        }, "sub_option");
        // Closing the dialog by any button re-enables the other buttons and resets this one.
        selectView.SetHideCallback(()=>
        {
            button.EnableOtherButtons(true);
            button.revertButton();
        });
        selectView.transform.SetParent(goParent, false);
        selectView.Show(true);

        return selectView;
    }

    public void SetClickedCallback(System.Action action) {
        button.SetClickedCallback(action);
    }

    public void SetType(string type) {
        this.type = type;
    }

    public void Show()
    {
		// isShown stops repeated calls from starting overlapping animations.
		if (isShown) {
			return;
		}

		isShown = true;
        StartCoroutine(ShowButton());
    }

    private IEnumerator ShowButton()
    {
        // "begin" shows the in-progress label in "alt" mode, "end" keeps the section title and
        // uses "sub_option" for branch sections, and any other status shows the unknown label
        // disabled.
        switch (status) {
            case "begin":
                button.SetText(Common.CONST.BUTTON_SECTION_IN_PROGRESS);
                button.SetMode("alt");
                animator.SetTrigger("Shown");
                break;
            
            case "end":
                if (type == "branch") {
                    button.SetMode("sub_option");
                }
                animator.SetTrigger("Shown");
                break;

            default:
                button.SetText(Common.CONST.BUTTON_SECTION_UNKNOWN);
                button.SetMode("disabled");
                animator.SetTrigger("Shown");
                break;
        }

        yield return new WaitForSeconds(0.2f);
        button.Show();
    }

    public void Hide()
    {
		if (!isShown) {
			return;
		}

		isShown = false;
        StartCoroutine(HideButton());
    }

    private IEnumerator HideButton()
    {
        // Hiding reverses Show: the button goes first, and 0.2 s later the animator's "Hidden"
        // trigger.
        button.Hide();
        yield return new WaitForSeconds(0.2f);
        animator.SetTrigger("Hidden");
    }

    public IEnumerator DelayToggle(bool show, float delay)
	{
		yield return new WaitForSeconds(delay/1000f);
		if (show) {
			Show();
		} else {
			Hide();
		}
	}

    public void Toggle()
    {
        int animationState = animator.GetCurrentAnimatorStateInfo(0).fullPathHash;

        // Hidden and Initial states count as not shown; any other state of layer 0 hides.
        if (animationState == Animator.StringToHash("Base Layer.Hidden") || animationState == Animator.StringToHash("Base Layer.Initial")) {
            Show();
        } else {
            Hide();
        }
    }

    void loadSection(Section section)
    {
        // Stored as chapter file name and label joined by ":", then "Main" opens with the default
        // 5 s scene-change wait.
        SingletonMonoBehaviour<StorageData>.Instance.Set("_last_label", 
            section.Chapter.Filename + ":" + section.Label);
        SingletonMonoBehaviour<GameManager>.Instance.LoadScene("Main");
    }

    void loadSubSection(SubSection subsection)
    {
        SingletonMonoBehaviour<StorageData>.Instance.Set("_last_label", subsection.labelName);
        SingletonMonoBehaviour<GameManager>.Instance.LoadScene("Main");
    }
}
