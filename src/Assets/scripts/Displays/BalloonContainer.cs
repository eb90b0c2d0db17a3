/*
 * Stacks the balloons of one speaker on one side. AddBalloon instantiates a Balloon prefab as a
 * child, configures it, and moves the tail flag from the previous last child to the new one,
 * showing the name only on the first child. SetSide mirrors the whole container for "left", which
 * Balloon.SetText undoes for its text. The balloons list keeps creation order and is used by
 * IsHead.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BalloonContainer : MonoBehaviour
{
    private Person person;
    private string side;
    private List<Balloon> balloons = new List<Balloon>();

    public void SetPerson(Person person)
    {
        this.person = person;
    }

    public Person GetPerson()
    {
        return this.person;
    }

    public void SetSide(string side)
    {
        if (side == "left") {
            this.transform.localEulerAngles = new Vector3(0, 180, 0);
        }
        this.side = side;
    }

    public string GetSide()
    {
        return side;
    }

    /// <summary>
    /// Compares side, then person name; SetPerson must have been called first, since this.person is
    /// dereferenced.
    /// </summary>
    public bool IsSameContainer(string side, Person person)
    {
        if (this.GetSide() != side) {
            return false;
        }
        if (this.person.GetName() != person.GetName()) {
            return false;
        }
        return true;
    }

    public void DoOverlap()
    {
        // Negative top padding pulls the content up 250 units so it overlaps what lies above.
        this.GetComponent<VerticalLayoutGroup>().padding.top = -250;
    }

    public Balloon AddBalloon(Person person, string serif, List<string> sayEffects, float speed = 1.0f)
    {
        // An empty line creates nothing and returns null, so callers must handle null.
        if (serif == "") {
            return null;
        }
        
        Balloon balloon = Object.Instantiate(Resources.Load<Balloon>("Prefabs/Main/Balloon"), this.transform);
        balloon.name = "balloon";

        balloon.SetText(serif, this.side);
        balloon.SetEffect(sayEffects);
        balloon.SetSpeed(speed);

        // A given person overrides the container's person for the name and its colour.
        if (person != null) {
            balloon.SetPerson(person);
        } else {
            balloon.SetPerson(this.person);
        }

        // The new balloon is now the last child, so childCount - 2 is the previous one; with only
        // one child this balloon is the first and gets the visible name.
        if (this.transform.childCount > 1) {
            this.transform.GetChild(this.transform.childCount - 2).GetComponent<Balloon>().SetBool("IsTail", false);
        } else {
            balloon.ShowName();
        }
        balloon.SetBool("IsTail", true);
        AudioManager.Instance.PlaySE("Audio/SE/se_balloon", 1.0f);

        balloon.transform.SetParent(this.transform);
        this.balloons.Add(balloon);

        return balloon;
    }

    public void ShowAllText()
    {
        if (this.transform.childCount < 1) {
            return;
        }

        // Only the newest balloon's text is completed.
        this.transform.GetChild(this.transform.childCount - 1).GetComponent<Balloon>().ShowAllText();
    }

    public bool IsHead(Balloon balloon)
    {
        int headBalloonId = -1;
        // The head is the first balloon in creation order whose object is active; hidden balloons
        // are skipped.
        for (var i = 0; i < this.balloons.Count; ++i) {
            if (this.balloons[i].gameObject.activeSelf) {
                headBalloonId = this.balloons[i].gameObject.GetInstanceID();
                break;
            }
        }
        return balloon.gameObject.GetInstanceID() == headBalloonId;
    }

    void Start()
    {
    }

    void Update()
    {
    }
}
