/*
 * Plays named visual effects by spawning a particle prefab one or more times under this object,
 * with a sound each time. effectMap holds each effect's settings as strings. PlayEffect starts one
 * coroutine per call, which parses those settings, loads the prefab from Resources and runs the
 * spawn loop, so several effects can play at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EffectView : MonoBehaviour {
    /// <summary>
    /// Keys per entry: times is the spawn count, duration the milliseconds between spawns, prefab a
    /// name under Prefabs/Main/EffectView, se an audio path played through AudioManager, and
    /// optional x and y a local position offset; an empty se means silent.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> effectMap = new Dictionary<string, Dictionary<string, string>>() {
        { "slash", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "100" },
            { "prefab", "Slash" },
            { "se", "Audio/SE/se_slash" },
        }},
        { "slash_multi", new Dictionary<string, string>() {
            { "times", "25" },
            { "duration", "200" },
            { "prefab", "Slash" },
            { "se", "Audio/SE/se_slash" },
        }},
        { "slash_multi_short", new Dictionary<string, string>() {
            { "times", "10" },
            { "duration", "100" },
            { "prefab", "Slash" },
            { "se", "Audio/SE/se_slash" },
        }},
        { "slash_curve", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "100" },
            { "prefab", "SlashCurve" },
            { "se", "Audio/SE/se_slash" },
        }},
        { "slash_curve_invert", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "100" },
            { "prefab", "SlashCurveInvert" },
            { "se", "Audio/SE/se_slash" },
        }},
        { "slash_curve_invert_big", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "100" },
            { "prefab", "SlashCurveInvertBig" },
            { "se", "Audio/SE/se_slash_strong" },
        }},
        { "slash_horizontal", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "100" },
            { "prefab", "SlashHorizontal" },
            { "se", "Audio/SE/se_slash" },
        }},
        { "slash_horizontal_multi", new Dictionary<string, string>() {
            { "times", "6" },
            { "duration", "100" },
            { "prefab", "SlashHorizontal" },
            { "se", "Audio/SE/se_slash" },
        }},
        { "thrust", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "100" },
            { "prefab", "HitYellow" },
            { "se", "Audio/SE/se_thrust" },
        }},
        { "hit", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "100" },
            { "prefab", "HitRed" },
            { "se", "Audio/SE/se_hit_normal" },
        }},
        { "hit_strong", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "100" },
            { "prefab", "HitRed" },
            { "se", "Audio/SE/se_hit_strong" },
        }},
        { "scratch", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "100" },
            { "prefab", "Scratch" },
            { "se", "Audio/SE/se_scratch" },
        }},
        { "fire", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "1000" },
            { "prefab", "MagicFire" },
            { "se", "Audio/SE/se_magic_hit_fire_weak" },
        }},
        { "thunder", new Dictionary<string, string>() {
            { "times", "3" },
            { "duration", "300" },
            { "prefab", "MagicThunder" },
            { "se", "Audio/SE/se_magic_hit_thunder" },
            { "x", "0" },
            { "y", "-700" },
        }},
        { "thunder_multi", new Dictionary<string, string>() {
            { "times", "5" },
            { "duration", "200" },
            { "prefab", "MagicThunder" },
            { "se", "Audio/SE/se_magic_hit_thunder" },
            { "x", "0" },
            { "y", "-700" },
        }},
        { "ice_tornado", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "4000" },
            { "prefab", "MagicIceTornado" },
            { "se", "Audio/SE/se_magic_hit_ice_tornado" },
            { "x", "0" },
            { "y", "-1200" },
        }},
        { "heal", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "1000" },
            { "prefab", "MagicHeal" },
            { "se", "Audio/SE/se_heal" },
        }},
        { "power_up", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "2000" },
            { "prefab", "MagicPowerUp" },
            { "se", "Audio/SE/se_powerup" },
        }},
        { "shield", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "1500" },
            { "prefab", "MagicShield" },
            { "se", "Audio/SE/se_heal" },
        }},
        { "undebuff", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "1000" },
            { "prefab", "MagicUnDebuff" },
            { "se", "Audio/SE/se_heal" },
        }},
        { "uncurse", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "2000" },
            { "prefab", "MagicUnCurse" },
            { "se", "Audio/SE/se_heal" },
        }},
        { "firefly", new Dictionary<string, string>() {
            { "times", "1" },
            { "duration", "6000" },
            { "prefab", "Firefly" },
            { "se", "" },
        }},
    };

    public void PlayEffect(string type) {
        // Returns at once; the effect runs over the following frames, and an unknown type does
        // nothing.
        StartCoroutine(PlayEffectCo(type));
    }
    private IEnumerator PlayEffectCo(string type) {
        Dictionary<string, string> effectInfo;
        // TryGetValue leaves effectInfo null for an unknown key, which ends the coroutine before
        // anything spawns.
        effectMap.TryGetValue(type, out effectInfo);

        if (effectInfo == null) {
            yield break;
        }

        int times = -1;
        // On a parse failure TryParse writes 0, which the check below rejects, so the -1 start
        // value never decides the outcome.
        int.TryParse(effectInfo["times"], out times);
        if (times <= 0) {
            yield break;
        }

        float duration = 100;
        // As with times, a failed parse sets duration to 0 rather than keeping 100, and the effect
        // is skipped.
        float.TryParse(effectInfo["duration"], out duration);
        if (duration <= 0) {
            yield break;
        }

        // The prefab must be a ParticleSystem at this path under Resources; the se path is passed
        // on as is.
        string prefabSrc = "Prefabs/Main/EffectView/"+effectInfo["prefab"];
        string se = effectInfo["se"];

        float x_offset = 0;
        float y_offset = 0;
        // Offsets are optional; a missing or unparsable value leaves the offset at 0.
        if (effectInfo.ContainsKey("x")) {
            x_offset = (float.TryParse(effectInfo["x"], out x_offset)) ? x_offset : 0;
        }
        if (effectInfo.ContainsKey("y")) {
            y_offset = (float.TryParse(effectInfo["y"], out y_offset)) ? y_offset : 0;
        }

        var prefab = Resources.Load<ParticleSystem>(prefabSrc);

        // The first spawn sits exactly at the offset, for example (0, -700) for thunder.
        float x = 0 + x_offset;
        float y = 0 + y_offset;

        while(true) {
            // Each pass creates a new instance parented to this object, so positions are local to
            // it.
            var effect = Instantiate(prefab, transform);

            effect.transform.localPosition = new Vector3(x, y, 0);
            effect.transform.SetParent(transform);

            // Compared with the empty string so entries like firefly spawn without a sound.
            if (se != "") {
                AudioManager.Instance.PlaySE(se, 1f);
            }

            // Counting down after the spawn means no wait follows the last one. For thunder, with
            // times 3 and duration 300, it spawns, waits 0.3 s, spawns, waits 0.3 s, spawns and
            // ends, about 0.6 s in all.
            times--;
            if (times <= 0) {
                break;
            }

            // Later spawns scatter around the offset; the integer Random.Range excludes its upper
            // bound, so each coordinate runs from offset-200 to offset+199.
            x = Random.Range(-200,200) + x_offset;
            y = Random.Range(-200,200) + y_offset;

            // duration is in milliseconds, so 200 becomes a 0.2 s wait.
            yield return new WaitForSeconds(duration/1000);
        }
    } 

    // Start is called before the first frame update
    void Start() {
    }

    // Update is called once per frame
    void Update() {   
    }
}
