/*
 * Lists chapters on the title screen. RefreshUI destroys every generated child of Viewport/Content
 * except the two padding objects, then MakeUI rebuilds the list from the Timeline given to
 * SetTimeline. A chapter is listed only if any of its sections is "begin" or "end". A listed
 * chapter gets a ChapterButton, one SectionButton per section and an end marker, and its button
 * toggles the section buttons with staggered delays. Show and Hide fire Animator triggers, guarded
 * by isShown.
 */
using System.Collections.Generic;
using UnityEngine;

public class ChapterList : MonoBehaviour
{
    private bool isShown;
    private Timeline timeline;

    void Awake()
    {
    }

    // Start is called before the first frame update
    void Start()
    {
    }

    public void SetTimeline(Timeline timeline)
    {
        this.timeline = timeline;
    }

    public void RefreshUI()
    {
        foreach (Transform gameObj in transform.Find("Viewport/Content").gameObject.transform)
        {
            if (gameObj.name == "PaddingTop" || gameObj.name == "PaddingBottom")
            {
                continue;
            }
            // Destroy takes effect at the end of the frame, so the new buttons are appended after
            // the old ones until those vanish.
            Destroy(gameObj.gameObject);
        }
        MakeUI();
    }

    private void MakeUI()
    {

        // Without a timeline, nothing is built and the paddings are left unsized.
        if (timeline == null)
        {
            return;
        }

        var chapters = timeline.GetChapters();

        var viewport = transform.Find("Viewport").gameObject;
        var content = viewport.transform.Find("Content").gameObject;
        var chapterButtonPrefab = Resources.Load<ChapterButton>("Prefabs/Title/ChapterButton");
        var sectionButtonPrefab = Resources.Load<SectionButton>("Prefabs/Title/SectionButton");
        var sectionEndButtonPrefab = Resources.Load<SectionButtonEnd>("Prefabs/Title/SectionButtonEnd");

        // Chapter
        foreach (var chapter in chapters)
        {
            var sections = chapter.GetSections();
            bool hasAnyChapterPlayed = false;
            foreach (var section in sections)
            {
                if (section.Status == "begin" || section.Status == "end")
                {
                    hasAnyChapterPlayed = true;
                    break;
                }
            }

            if (hasAnyChapterPlayed)
            {
                var chapterButton = Instantiate(chapterButtonPrefab, content.transform);
                chapterButton.name = chapter.title;
                chapterButton.SetText(chapter.title);
                // Starts with an empty callback; each section below adds its own toggle through
                // AddClickedCallback.
                chapterButton.SetClickedCallback(() =>
                {
                });
                chapterButton.transform.SetParent(content.transform);

                int sectionsIndex = 0;
                int currentChapterSectionCount = 0;
                var sectionDelayDict = new Dictionary<SectionButton, float>();
                foreach (var section in sections)
                {
                    if (section.Status == "end")
                    {
                        // Only "end" counts toward progress: 3 ended sections out of 4 give 0.75,
                        // and "begin" adds nothing.
                        currentChapterSectionCount++;
                    }
                    var sectionButton = Instantiate(sectionButtonPrefab, content.transform);
                    sectionButton.name = $"{chapterButton.name}/{section.title}";
                    sectionButton.SetSection(section);
                    // The delay grows with position: section 0 gets 0, section 3 gets 60.
                    sectionDelayDict[sectionButton] = sectionsIndex * 20f;
                    chapterButton.AddClickedCallback(() =>
                    {
                        // IsOpened is read at click time, after ChapterButton has already flipped
                        // it.
                        StartCoroutine(sectionButton.DelayToggle(chapterButton.IsOpened, sectionDelayDict[sectionButton]));
                    });
                    sectionButton.transform.SetParent(content.transform);
                    sectionsIndex++;
                }
                if (sections.Count > 0)
                {
                    var progress = (float)currentChapterSectionCount / sections.Count;
                    chapterButton.SetProgress(progress);
                }

                // The end marker closes each chapter's run of section buttons.
                var sectionButtonEnd = Instantiate(sectionEndButtonPrefab, content.transform);
                sectionButtonEnd.name = $"{chapterButton.name}_SectionEnd";
                sectionButtonEnd.transform.SetParent(content.transform);
            }
        }

        // paddings
        var paddingTop = content.transform.Find("PaddingTop").gameObject;
        var paddingBottom = content.transform.Find("PaddingBottom").gameObject;
        // Each padding is one third of the viewport height, so a 900-high viewport gives 300 at
        // top and bottom; only height changes.
        var padding = viewport.GetComponent<RectTransform>().rect.height / 3f;
        paddingTop.GetComponent<RectTransform>().sizeDelta = new Vector2(paddingTop.GetComponent<RectTransform>().sizeDelta.x, padding);
        paddingBottom.GetComponent<RectTransform>().sizeDelta = new Vector2(paddingBottom.GetComponent<RectTransform>().sizeDelta.x, padding);
        // New buttons were appended after PaddingBottom, so it is moved back to the end.
        paddingBottom.transform.SetAsLastSibling();
    }

    public void Show()
    {
        // The guard keeps a repeated Show from firing the trigger again; Hide mirrors it.
        if (isShown)
        {
            return;
        }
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
    // Update is called once per frame
    void Update()
    {
    }
}
