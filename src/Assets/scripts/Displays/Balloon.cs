/*
 * One speech balloon that types out its line. SetText stores the full line on HiddenText and
 * clears its child Text, and Update reveals a growing prefix at a rate set by
 * Common.CONST.MILLISECONDS_PER_CHAR and the speed factor. BalloonContainer calls the setters
 * right after instantiation, before Start, so Start can apply the say-effect keywords for size,
 * shake, an animator flag, extra components and an alternate font. Extra components are added by
 * reflection to the balloon, its name and its tail, and are recorded so that Show can refresh them
 * when the balloon is activated again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Balloon : MonoBehaviour
{
    private string text = "";
    private List<string> sayEffects = new List<string>();
    /// <summary>
    /// Multiplies the reveal rate; 2 shows characters twice as fast.
    /// </summary>
    private float speed = 1;
    /// <summary>
    /// Count of revealed characters, fractional between frames.
    /// </summary>
    private float textPos;
    private Text textComponent;
    private Text hiddenTextComponent;
    private RectTransform textTransform;
    private RectTransform hiddenTextTransform;
    private Animator animator;
    private BalloonContainer balloonContainer;
    private GameObject nameObj;
    private GameObject tailObj;
    /// <summary>
    /// Keys map to type names resolved with Type.GetType when the effect is added.
    /// </summary>
    private Dictionary<string, string> exEffectMap = new Dictionary<string, string>() {
        { "noise",      "_2dxFX_NoiseAnimated" },
        { "holo",       "_2dxFX_Hologram" },
        { "grayscale",  "_2dxFX_GrayScale" },
    };
    /// <summary>
    /// Resources path loaded only when the "alt" effect is present.
    /// </summary>
    private string altFont = "Fonts/MutsukiNmin-L_subset";
    private List<string> exEffects = new List<string>();

    public void SetPerson(Person person)
    {
        this.transform.Find("Name/Text").GetComponent<Text>().text = person.GetName();
        this.transform.Find("Name").GetComponent<Image>().color = person.GetColor();
    }

    public void SetEffect(List<string> sayEffects)
    {
        this.sayEffects = sayEffects;
    }

    public void SetText(string text, string side)
    {
        // For "left" the parent container is turned 180° about Y by BalloonContainer.SetSide, so
        // the text and the name text are turned back to read normally and the layout aligns to the
        // upper right.
        if (side == "left") {
            this.transform.Find("HiddenText/Text").transform.localEulerAngles = new Vector3(0, 180, 0);
            this.transform.Find("Name/Text").transform.localEulerAngles = new Vector3(0, 180, 0);
            this.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.UpperRight;
        }

        this.text = text;
        this.transform.Find("HiddenText").GetComponent<Text>().text = text;
        // The child starts empty and Update fills it from this.text.
        this.transform.Find("HiddenText/Text").GetComponent<Text>().text = "";
    }

    public string GetText()
    {
        return this.text;
    }

    public void ShowAllText()
    {
        // With empty text there is nothing to reveal.
        if (this.text == "") {
            return;
        }
        this.transform.Find("HiddenText/Text").GetComponent<Text>().text = this.text;
        // Setting textPos to the full length stops Update from rewriting the text.
        this.textPos = this.text.Length;
    }

    public void ShowName()
    {
        this.transform.Find("Name").GetComponent<CanvasGroup>().alpha = 1.0f;
    }

    public void HideName()
    {
        this.transform.Find("Name").GetComponent<CanvasGroup>().alpha = 0.0f;
    }

    public void SetSpeed(float speed)
    {
        this.speed = speed;
    }

    public void SetBool(string name, bool value)
    {
        this.GetComponent<Animator>().SetBool(name, value);
    }

    public bool IsHead()
    {
        // Uses the parent container found in Awake.
        return this.balloonContainer.IsHead(this);
    }

    void Awake()
    {
        this.textComponent = this.transform.Find("HiddenText/Text").GetComponent<Text>();
        this.hiddenTextComponent = this.transform.Find("HiddenText").GetComponent<Text>();
        this.textTransform = this.transform.Find("HiddenText/Text").GetComponent<RectTransform>();
        this.hiddenTextTransform = this.transform.Find("HiddenText").GetComponent<RectTransform>();
        this.animator = GetComponent<Animator>();
        // The parent must carry a BalloonContainer; AddBalloon instantiates balloons under it.
        this.balloonContainer = this.transform.parent.GetComponent<BalloonContainer>();
        this.nameObj = this.transform.Find("Name").gameObject;
        this.tailObj = this.transform.Find("Tail").gameObject;
    }

    void Start()
    {
        foreach (var sayEffect in this.sayEffects) {
            switch (sayEffect) {
                case "big":
                    // Both text components change together so the visible text stays the same size
                    // as the hidden one; "big" and "small" together cancel out.
                    this.hiddenTextComponent.fontSize += 12;
                    this.textComponent.fontSize += 12;
                    break;
                case "small":
                    this.hiddenTextComponent.fontSize -= 12;
                    this.textComponent.fontSize -= 12;
                    break;
                case "shake":
                    // Needs an object at Canvas/Stage with a TimelineManager.
                    GameObject.Find("Canvas/Stage").GetComponent<TimelineManager>().ShakeStage("once");
                    break;
                case "far":
                    this.animator.SetBool("IsEffectFar", true);
                    break;
                case "noise":
                case "holo":
                    StartCoroutine(AddExEffect(sayEffect));
                    break;
                case "alt":
                    Font setFont = Resources.Load<Font>(this.altFont);
                    this.textComponent.font = setFont;
                    this.hiddenTextComponent.font = setFont;
                    break;
            }
        }
    }

    private IEnumerator AddExEffect(string type)
    {
        // Waits one frame before adding the components.
        yield return null;
        if (!this.exEffectMap.ContainsKey(type)) {
            yield break;
        }

        Type exEffect = Type.GetType(this.exEffectMap[type]);
        if (exEffect == null) {
            yield break;
        }

        List<GameObject> gameObjects = new List<GameObject>();
        gameObjects.Add(this.gameObject);
        gameObjects.Add(this.nameObj);
        gameObjects.Add(this.tailObj);
        // The loop variable shadows the gameObject property; each of the three objects gets its
        // own component.
        foreach (var gameObject in gameObjects) {
            gameObject.AddComponent(exEffect);
        }

        // Recorded once even when the same type is added again.
        if (!this.exEffects.Contains(type)) {
            this.exEffects.Add(type);
        }
    }

    /// <summary>
    /// Calls CallUpdate on every matching component in this balloon and its children; Show runs
    /// this right after reactivating.
    /// </summary>
    private void RefreshExEffects()
    {
        foreach (var exEffect in this.exEffects) {
            string effectClass = this.exEffectMap[exEffect];
            switch (effectClass) {
                case "_2dxFX_NoiseAnimated":
                    var noiseAnimated = this.gameObject.GetComponentsInChildren<_2dxFX_NoiseAnimated>();
                    for (var i = 0; i < noiseAnimated.Length; ++i) {
                        noiseAnimated[i].CallUpdate();
                    }
                    break;
                case "_2dxFX_Hologram":
                    var hologram = this.gameObject.GetComponentsInChildren<_2dxFX_Hologram>();
                    for (var i = 0; i < hologram.Length; ++i) {
                        hologram[i].CallUpdate();
                    }
                    break;
                case "_2dxFX_GrayScale":
                    var grayScale = this.gameObject.GetComponentsInChildren<_2dxFX_GrayScale>();
                    for (var i = 0; i < grayScale.Length; ++i) {
                        grayScale[i].CallUpdate();
                    }
                    break;
            }
        }
    }

    public bool Show()
    {
        // Returns false and skips the refresh when already active.
        if (this.gameObject.activeSelf) {
            return false;
        }

        this.gameObject.SetActive(true);
        RefreshExEffects();

        return true;
    }

    public bool Hide()
    {
        if (!this.gameObject.activeSelf) {
            return false;
        }

        this.gameObject.SetActive(false);

        return true;
    }

    void Update()
    {
        // textPos at or past the length means the line is fully shown; this also covers empty
        // text.
        if (this.textPos >= this.text.Length) {
            return;
        }

        // deltaTime in seconds times 1000 gives milliseconds, and dividing by the milliseconds per
        // character gives characters; a 20 ms frame at speed 2 adds 40 divided by
        // MILLISECONDS_PER_CHAR characters.
        this.textPos += (Time.deltaTime * 1000.0f / Common.CONST.MILLISECONDS_PER_CHAR * this.speed);
        // Clamped so Substring never asks for more characters than the text has.
        this.textPos = Math.Min(this.textPos, this.text.Length);
        // Floor shows only whole characters.
        this.textComponent.text = this.text.Substring(0, Mathf.FloorToInt(this.textPos));
    }
}
