/*
 * Plays one named particle effect under this object. BeginEffect looks up a prefab and a
 * background sound for the key, instantiates the prefab as a child and fades the sound in through
 * AudioManager. EndEffect tweens the emission rate of the first particle system found from 1 to 0
 * over one second, fades the sound out and, when the tween completes, destroys the prefab. The
 * effect and bgm fields carry state from BeginEffect to EndEffect, so only the most recently begun
 * effect is tracked.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ActorEffect : MonoBehaviour
{
    /// <summary>
    /// Found when EndEffect runs, not when the effect begins.
    /// </summary>
    private ParticleSystem ps;
    private GameObject effect;
    private string bgm;
    /// <summary>
    /// Keys are the effect types that ActorContainer passes on; an empty bgm plays no sound, which
    /// is how the nosound variant reuses the same prefab in silence.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> effectMap = new Dictionary<string, Dictionary<string, string>>() {
        { "skill_white", new Dictionary<string, string>() {
            { "prefab", "SkillWhite" },
            { "bgm", "Audio/BGM/env_skill_charge" },
        } },
        { "skill_red", new Dictionary<string, string>() {
            { "prefab", "SkillRed" },
            { "bgm", "Audio/BGM/env_skill_charge" },
        } },
        { "skill_yellow", new Dictionary<string, string>() {
            { "prefab", "SkillYellow" },
            { "bgm", "Audio/BGM/env_skill_charge" },
        } },
        { "skill_special_sky", new Dictionary<string, string>() {
            { "prefab", "SkillSpecialSky" },
            { "bgm", "Audio/BGM/env_skill_charge" },
        } },
        { "skill_special_sky_nosound", new Dictionary<string, string>() {
            { "prefab", "SkillSpecialSky" },
            { "bgm", "" },
        } },
        { "spell_pink", new Dictionary<string, string>() {
            { "prefab", "SpellPink" },
            { "bgm", "Audio/BGM/env_magic_spell" },
        } },
        { "spell_red", new Dictionary<string, string>() {
            { "prefab", "SpellRed" },
            { "bgm", "Audio/BGM/env_magic_spell" },
        } },
        { "spell_sky", new Dictionary<string, string>() {
            { "prefab", "SpellSky" },
            { "bgm", "Audio/BGM/env_magic_spell" },
        } },
        { "spell_yellow", new Dictionary<string, string>() {
            { "prefab", "SpellYellow" },
            { "bgm", "Audio/BGM/env_magic_spell" },
        } },
    };

    public void BeginEffect(string type)
    {
        // Unknown types return without instantiating and leave the earlier effect and bgm fields
        // as they were.
        Dictionary<string, string> effectSettings = effectMap.ContainsKey(type) ? effectMap[type] : null;
        if (effectSettings == null) {
            return;
        }

        GameObject effectPrefab = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Main/ActorEffect/Effects/" + effectSettings["prefab"]), this.transform);
        // The child is renamed to the type key.
        effectPrefab.name = type;
        effectPrefab.transform.SetParent(this.transform);
        
        effectPrefab.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);

        this.effect = effectPrefab;
        this.bgm = effectSettings["bgm"];

        if (this.bgm != null && this.bgm != "") {
            AudioManager.Instance.FadeBGM(this.bgm, 0.0f, 1.0f);
        }
    }

    public void EndEffect()
    {
        // Searches this object and its children and gives null when there is none, which
        // OnUpdateEndEffect tolerates.
        ps = GetComponentInChildren<ParticleSystem>();
        iTween.ValueTo(this.gameObject, new Hashtable() {
                { "from", 1.0f },
                { "to", 0.0f },
                { "time", 1.0f },
                { "EaseType", iTween.EaseType.easeOutCubic },
                { "onupdatetarget", this.gameObject },
                { "onupdate", "OnUpdateEndEffect" },
                { "oncompletetarget", this.gameObject },
                { "oncomplete", "OnCompleteEndEffect" },
        });

        if (this.bgm != null && this.bgm != "") {
            AudioManager.Instance.FadeBGM(this.bgm, 1000.0f, 0.0f);
        }
    }

    private void OnUpdateEndEffect(float value)
    {
        if (this.ps == null) {
            return;
        }
        ParticleSystem.EmissionModule em = ps.emission;
        // value falls from 1 to 0, so emission drops to at most one per second and then to zero;
        // particles already emitted stay until the prefab is destroyed.
        em.rateOverTime = value;
    }

    private void OnCompleteEndEffect()
    {
        // Guards against a completion with nothing to destroy, as when EndEffect runs twice and
        // the first tween already cleared the reference.
        if (this.effect == null) {
            return;
        }

        Object.Destroy(this.effect);
        this.effect = null;
    }

    void Awake()
    {
    }

    void Start()
    {        
    }

    void Update()
    {
    }    
}
