/*
 * Front for the two portrait containers, one per side, found as named children in Awake. Each
 * public method maps "right" or "left" to its ActorContainer and forwards the call; any other side
 * string makes it do nothing, except that GetEffects returns null and PlayEmotion still runs the
 * callback. ChangeStatus demotes the other side to Unfocused when both would be Focused, and
 * PlayEmotion focuses the speaker before showing its icon.
 */
using System.Collections.Generic;
using UnityEngine;

public class ActorView : MonoBehaviour
{
    /// <summary>
    /// Public, but Awake overwrites both with the children named ActorContainerRight and
    /// ActorContainerLeft.
    /// </summary>
    public GameObject actorContainerRight;
    public GameObject actorContainerLeft;

    public List<string> GetEffects(string side)
    {
        ActorContainer actorContainer = null;
        switch (side) {
            case "right":
                actorContainer = actorContainerRight.GetComponent<ActorContainer>();
                break;
            case "left":
                actorContainer = actorContainerLeft.GetComponent<ActorContainer>();
                break;
        }
        
        // Reached with null when side is neither "right" nor "left".
        if (actorContainer == null) {
            return null;
        }

        return actorContainer.GetEffects();
    }

    public void ChangeStatus(string side, string status, Person person = null)
    {
        ActorContainer actorContainer = null;
        ActorContainer otherActorContainer = null;
        switch (side) {
            case "right":
                actorContainer = actorContainerRight.GetComponent<ActorContainer>();
                otherActorContainer = actorContainerLeft.GetComponent<ActorContainer>();
                break;
            case "left":
                actorContainer = actorContainerLeft.GetComponent<ActorContainer>();
                otherActorContainer = actorContainerRight.GetComponent<ActorContainer>();
                break;
        }
        
        if (actorContainer == null) {
            return;
        }

        // Status first, then person; with a null person ChangePerson returns at once, so only the
        // status changes.
        actorContainer.ChangeStatus(status);
        actorContainer.ChangePerson(person);

        // otherActorContainer is set in the same branch as actorContainer, so it is not null here;
        // a Ready other side is left hidden.
        if (status == "Focused" && otherActorContainer.status == "Focused") {
            otherActorContainer.ChangeStatus("Unfocused");
        }
    }

    public void PlayEffect(string side, string action, string type)
    {
        ActorContainer actorContainer = null;
        switch (side) {
            case "right":
                actorContainer = actorContainerRight.GetComponent<ActorContainer>();
                break;
            case "left":
                actorContainer = actorContainerLeft.GetComponent<ActorContainer>();
                break;
        }
        
        if (actorContainer == null) {
            return;
        }

        actorContainer.PlayEffect(action, type);
    }

    public void PlayEmotion(string side, Person person, string type, EmotionalIcon.CompleteDelegate callback = null)
    {
        ActorContainer actorContainer = null;
        switch (side) {
            case "right":
                actorContainer = actorContainerRight.GetComponent<ActorContainer>();
                break;
            case "left":
                actorContainer = actorContainerLeft.GetComponent<ActorContainer>();
                break;
        }
        
        if (actorContainer == null) {
            // The callback still runs so a caller waiting for the emotion to finish can go on.
            if (callback != null) {
                callback();
            }
            return;
        }

        float delay = 0.0f;
        // A container not yet Focused is about to be moved into focus by the call below, so its
        // icon gets a 250 delay; an already focused one shows it at once.
        if (actorContainer.status != "Focused") {
            delay = 250.0f;
        }

        // 遅延と共に、画面にフォーカスをあてる
        ChangeStatus(side, "Focused", person);
        actorContainer.PlayEmotion(type, callback, delay);
    }

    public void ReadyAll()
    {
        // Uses the default 400 ms tween.
        actorContainerRight.GetComponent<ActorContainer>().ChangeStatus("Ready");
        actorContainerLeft.GetComponent<ActorContainer>().ChangeStatus("Ready");
    }

    public void ReadyAllQuick()
    {
        // A duration of 0 is passed through to iTween as 0 seconds.
        actorContainerRight.GetComponent<ActorContainer>().ChangeStatus("Ready", 0);
        actorContainerLeft.GetComponent<ActorContainer>().ChangeStatus("Ready", 0);
    }

    void Awake()
    {
        actorContainerRight = this.transform.Find("ActorContainerRight").gameObject;
        actorContainerLeft = this.transform.Find("ActorContainerLeft").gameObject;
    }

    void Start()
    {
    }

    void Update()
    {
    }
}
