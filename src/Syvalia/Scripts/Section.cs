/*
 * Holds the story's chapter, section and subsection data. Chapter.AddSection sets each section's
 * back reference, which SubSection relies on to qualify its label with the chapter filename. A
 * Section's Status setter writes through to StorageData under "_section_status_" plus the id, but
 * the constructor only keeps a known status in memory. Chapter.IsCompleted is true only when every
 * section's status is "end".
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class SubSection
{
    public Section section;
    public string title;
    public string labelName;

    public SubSection(string labelName, Section section, string title)
    {
        this.section = section;
        this.title = title;
        // 他のサブセクションでのセクション名の記法を想定している
        this.labelName = labelName;
        // A name without ':' is prefixed, for example "label_a" in a chapter with filename
        // "chapter01" becomes "chapter01:label_a". The section must already be added to a chapter,
        // or the name stays as given.
        if (!labelName.Contains(":") && section.Chapter != null)
        {
            this.labelName = $"{section.Chapter.Filename}:{labelName}";
        }
    }

}

public class Section
{
    private readonly string SECTIONLABEL_PREFIX = "label_section_";
    private readonly string STATUSLABEL_PREFIX = "_section_status_";

    public string title;
    private string id;
    private string type;
    private string status;
    /// <summary>
    /// The only accepted statuses; the constructor replaces any other value, including null, with
    /// "".
    /// </summary>
    private List<string> STATUS = new List<string> { "", "end", "begin" };
    private List<SubSection> subSections;
    private Chapter chapter;

    public string Status
    {
        get => status;
        set
        {
            status = value;
            // Every assignment writes to StorageData, but nothing here saves it; callers such as
            // TitleScreen call Save afterwards.
            StorageData.Instance.Set($"{STATUSLABEL_PREFIX}{id}", status);
        }
    }
    public string Type
    {
        get => type;
    }

    public string Label
    {
        // For example, id "01_00" gives "label_section_01_00".
        get => SECTIONLABEL_PREFIX + id;
    }

    public Chapter Chapter
    {
        get => chapter;
        set => chapter = value;
    }

    public Section(string id, string type, string title, string status)
    {
        subSections = new List<SubSection>();
        this.id = id;
        this.title = title;
        this.type = type;
        if (!STATUS.Contains(status))
        {
            status = "";
        }
        this.status = status;
    }

    public void SetTitle(string title)
    {
        this.title = title;
    }

    public void AddSubSection(SubSection subSection)
    {
        subSections.Add(subSection);
    }

    public List<SubSection> GetSubSectons()
    {
        return subSections;
    }

}

public class Chapter
{
    private string filename;
    private List<Section> sectionList;
    public string title;
    public List<string> chapterTypes;

    public List<Section> Sections
    {
        get => sectionList;
    }

    public List<Section> GetSections()
    {
        return sectionList;
    }

    public string Filename
    {
        get => filename;
    }

    // constructor
    public Chapter(string title, string filename, List<string> chapterTypes)
    {
        this.title = title;
        this.filename = filename;

        this.sectionList = new List<Section>();
        this.chapterTypes = chapterTypes;
    }

    public void AddSection(Section section)
    {
        // The back reference is set before any SubSection is built from this section, so its label
        // can be qualified.
        section.Chapter = this;
        sectionList.Add(section);
    }

    public bool IsCompleted()
    {
        // A chapter with no sections counts as completed.
        foreach (var section in sectionList)
        {
            if (section.Status != "end")
            {
                return false;
            }
        }
        return true;
    }
}
