/*
 * Models a character with an id, a name, a src string, a list of type tags, a display color and
 * named sub-persons. The constructor fills these from a string dictionary, and AddSubPerson and
 * GetSubPerson manage the child lookup. SetColor recurses through the children so they share the
 * parent's color.
 */
using System.Collections.Generic;
using UnityEngine;

public class Person {

    // <ID, Name, src, type=[]>

    // Self
    private string id;
    private string name;
    private string src;
    private UnityEngine.Color color = UnityEngine.Color.HSVToRGB(5.0f / 12.0f, 0.2f, 0.4f);
    private Dictionary<string, Person> subPersons;

    public string GetName() { return name; }
    public string GetSrc() { return src; }

    public List<string> types = new List<string>();
    public List<string> GetTypes() { return types; }

    public UnityEngine.Color GetColor() { return color; }

    /// <summary>
    /// Throws if "id", "name", "src" or "type" is missing. The "type" value is trimmed and split on
    /// single spaces, and empty pieces from repeated spaces are skipped, so " a  b " yields the
    /// types a and b.
    /// </summary>
    public Person(Dictionary<string, string> data){
        this.id = data["id"];
        this.name = data["name"];
        this.src = data["src"];
        foreach(string st in data["type"].Trim().Split(' ')){
            if(st == ""){
                continue;
            }
            this.types.Add(st);
        }

        this.subPersons = new Dictionary<string, Person>();
    }

    public Person GetSubPerson(string id)
    {
        Person p;
        // An unknown id is logged as parent/child and this person is returned instead, so callers
        // always get a usable Person.
        if(!subPersons.TryGetValue(id, out p)){
            Debug.LogErrorFormat("unknown subperson: {0}/{1}", this.id, id);
            return this;
        }
        return p;
    }

    public void AddSubPerson(string id, Person subPerson)
    {
        subPersons[id] = subPerson;
    }

    /// <summary>
    /// A string that fails HTML color parsing sets a dark grey. The same string is then applied
    /// recursively to every sub-person, which replaces any color they had.
    /// </summary>
    public void SetColor(string hexColor)
    {
        UnityEngine.Color color = new UnityEngine.Color();
        if(UnityEngine.ColorUtility.TryParseHtmlString(hexColor, out color)) {
            this.color = color;
        } else this.color = UnityEngine.Color.HSVToRGB(0f, 0f, 0.3f);

        foreach(var sub in subPersons){
            sub.Value.SetColor(hexColor);
        }
    }
}
