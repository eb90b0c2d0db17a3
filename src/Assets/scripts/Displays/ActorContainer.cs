/*
 * Drives one on-screen character portrait. A status of Ready, Focused or Unfocused picks, for this
 * side, a target x position, alpha and start delay from the three lookup tables, and ChangeStatus
 * tweens towards them with iTween through OnUpdatePos and OnUpdateAlpha. ChangePerson swaps the
 * sprite, sizes the rect from it and keeps Animator triggers in step with the person's type list.
 * PlayEffect first tries to attach a component by reflection and otherwise hands the effect to the
 * child ActorEffect, while PlayEmotion forwards to the child EmotionalIcon.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ActorContainer : MonoBehaviour
{
    /// <summary>
    /// Read by ActorView to decide focusing; it must be one of the inner keys "Ready", "Focused" or
    /// "Unfocused", or the table lookups in ChangeStatus throw.
    /// </summary>
    public string status = "Ready";
    /// <summary>
    /// Must be "right" or "left", the outer keys of POS, ALPHA and DELAY.
    /// </summary>
    public string side = "right";

    /// <summary>
    /// Sprite pixel size is multiplied by this, so a 300x600 sprite gets a 900x1800 rect.
    /// </summary>
    private float IMAGE_ZOOM_RATIO = 3.0f;

    /// <summary>
    /// Trigger names currently active on the Animator, reconciled with the person's types by
    /// ChangePerson.
    /// </summary>
    private List<string> personTypes = new List<string>();

    /// <summary>
    /// Target local x per side and status; the left values mirror the right ones, so Ready at ±1080
    /// parks each portrait furthest out on its own side.
    /// </summary>
    private Dictionary<string, Dictionary<string, float>> POS = new Dictionary<string, Dictionary<string, float>> {
        {
            "right",
            new Dictionary<string, float> {
                { "Ready",      1080 },
                { "Focused",     250 },
                { "Unfocused",   300 },
            }
        },
        {
            "left",
            new Dictionary<string, float> {
                { "Ready",      -1080 },
                { "Focused",     -250 },
                { "Unfocused",   -300 },
            }
        }
    };

    /// <summary>
    /// Ready is fully transparent and Unfocused is dimmed to 0.6.
    /// </summary>
    private Dictionary<string, Dictionary<string, float>> ALPHA = new Dictionary<string, Dictionary<string, float>> {
        {
            "right",
            new Dictionary<string, float> {
                { "Ready",      0.0f },
                { "Focused",    1.0f },
                { "Unfocused",  0.6f },
            }
        },
        {
            "left",
            new Dictionary<string, float> {
                { "Ready",      0.0f },
                { "Focused",    1.0f },
                { "Unfocused",  0.6f },
            }
        }
    };

    /// <summary>
    /// Seconds iTween waits before starting; Focused starts at once while Ready and Unfocused wait
    /// 0.15 s.
    /// </summary>
    private Dictionary<string, Dictionary<string, float>> DELAY = new Dictionary<string, Dictionary<string, float>> {
        {
            "right",
            new Dictionary<string, float> {
                { "Ready",      0.15f },
                { "Focused",    0.0f },
                { "Unfocused",  0.15f },
            }
        },
        {
            "left",
            new Dictionary<string, float> {
                { "Ready",      0.15f },
                { "Focused",    0.0f },
                { "Unfocused",  0.15f },
            }
        }
    };

    private List<string> effects = new List<string>();
    public List<string> GetEffects()
    {
        // Returns a copy, so callers cannot change the recorded list.
        return new List<string>(this.effects);
    }

    public void PlayEffect(string action, string type)
    {
        // Only the five keys mapped in PlayEffectDirect are handled there; any other type, such as
        // "skill_red", goes to the ActorEffect child.
        if (!PlayEffectDirect(action, type)) {
            PlayEffectOver(action, type);
        }
    }

    private bool PlayEffectDirect(string action, string type)
    {
        var typeMap = new Dictionary<string, string>() {
            { "noise",      "_2dxFX_NoiseAnimated" },
            { "holo",       "_2dxFX_Hologram" },
            { "grayscale",  "_2dxFX_GrayScale" },
            { "gold",       "_2dxFX_GoldFX" },
            { "color",      "_2dxFX_ColorChange" },
        };
        if (!typeMap.ContainsKey(type)) {
            return false;
        }

        // A type name with no assembly qualifier is looked up only in the calling assembly and the
        // core library; if it is not found, false is returned and the effect is handed to the
        // child instead.
        Type effectType = Type.GetType(typeMap[type]);
        if (effectType == null) {
            return false;
        }

        var effectScript = gameObject.GetComponent(effectType);
        // Actions other than "begin" and "end" do nothing but still return true, so they are not
        // forwarded.
        switch(action) {
            case "begin":
                if (effectScript == null || !effects.Contains(type)) {
                    gameObject.AddComponent(effectType);
                    effects.Add(type);
                }
                break;
            case "end":
                // Only a component that exists and was recorded in effects is destroyed.
                if (effectScript != null && effects.Contains(type)) {
                    UnityEngine.Object.Destroy(effectScript);
                    effects.Remove(type);
                }
                break;
        }

        return true;
    }

    private bool PlayEffectOver(string action, string type)
    {
        // Needs a child named ActorEffect; EndEffect ignores type, so "end" stops whatever that
        // child is playing.
        ActorEffect actorEffect = this.transform.Find("ActorEffect").GetComponent<ActorEffect>();
        
        switch(action) {
            case "begin":
                actorEffect.BeginEffect(type);
                break;
            case "end":
                actorEffect.EndEffect();
                break;
        }

        return true;
    }
    
    public void PlayEmotion(string type, EmotionalIcon.CompleteDelegate callback = null, float delay = 0.0f)
    {
        var emotionalIcon = this.transform.Find("EmotionalIcon").GetComponent<EmotionalIcon>();
        emotionalIcon.PlayEmotion(type, callback, delay);
    }

    public void ChangePerson(Person person = null)
    {
        // A null person leaves sprite and animator untouched; ActorView passes null when only the
        // status changes.
        if (person == null) {
            return;
        }
        
        var sprite = Resources.Load<Sprite>(person.GetSrc());
        var rectTransform = GetComponent<RectTransform>();
        rectTransform.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height) * IMAGE_ZOOM_RATIO;
        GetComponent<Image>().sprite = sprite;

        var types = person.GetTypes();
        var animator = GetComponent<Animator>();
        // An empty type list fires "none" once, and only if some type was active.
        if (types.Count <= 0) {
            if (personTypes.Count > 0) {
                animator.SetTrigger("none");
                personTypes.Clear();
            }
        } else {
            // Items are removed while iterating, so i steps back to revisit the slot now holding
            // the next item; with active ["a","b"] and types ["b"], "a" ends and is removed, i
            // returns to 0 and "b" is kept.
            for (var i = 0; i < this.personTypes.Count; ++i) {
                var personType = personTypes[i];
                if (!types.Contains(personType)) {
                    animator.SetTrigger(personType + "_end");
                    personTypes.Remove(personType);
                    --i;
                }
            }

            // New types fire their trigger in the person's order; types already active are not
            // retriggered.
            for (var i = 0; i < types.Count; ++i) {
                var type = types[i];
                if (!personTypes.Contains(type)) {
                    animator.SetTrigger(type);
                    personTypes.Add(type);
                }
            }
        }
    }

    /// <summary>
    /// duration is in milliseconds and is divided by 1000 because iTween takes seconds;
    /// ReadyAllQuick passes 0.
    /// </summary>
    public void ChangeStatus(string status, float duration = 400)
    {
        this.status = status;
        if (status == "Focused") {
            // Last sibling is drawn on top, so the focused portrait covers the other one.
            this.gameObject.transform.SetAsLastSibling();
        }

        // Stopping first keeps an unfinished earlier change from tweening against the new targets.
        iTween.Stop(this.gameObject);

        // 位置を変更
        Vector3 pos = transform.localPosition;
        // Starting from the current x lets an interrupted move continue from where it stopped.
        iTween.ValueTo(this.gameObject, new Hashtable() {
            { "from", pos.x },
            { "to", this.POS[this.side][this.status] },
            { "time", (duration / 1000.0f) },
            { "delay", this.DELAY[this.side][this.status] },
            { "EaseType", iTween.EaseType.easeOutCubic },
            { "onupdatetarget", this.gameObject },
            { "onupdate", "OnUpdatePos" },
        });

        // 透明度を変更
        float alpha = this.GetComponent<Image>().color.a;
        iTween.ValueTo(this.gameObject, new Hashtable() {
            { "from", alpha },
            { "to", this.ALPHA[this.side][this.status] },
            { "time", (duration / 1000.0f) },
            { "delay", this.DELAY[this.side][this.status] },
            { "onupdatetarget", this.gameObject },
            { "onupdate", "OnUpdateAlpha" },
        });
    }

    /// <summary>
    /// iTween calls this by the name given as "onupdate", so renaming it breaks the tween.
    /// </summary>
    void OnUpdatePos(float x)
    {
        Vector3 pos = transform.localPosition;
        pos.x = x;
        transform.localPosition = pos;
    }

    void OnUpdateAlpha(float a)
    {
        Color color = this.GetComponent<Image>().color;
        color.a = a;
        this.GetComponent<Image>().color = color;
    }

    void Start()
    {
    }

    void Update()
    {
    }
}
