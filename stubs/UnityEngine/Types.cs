// Stand-in for the Unity engine (not rebuilt here): the value types, Animator, audio, art and UI components
// that the game's scripts use. Nothing is drawn or heard: Animator keeps its state (the last trigger) and
// calls the StateMachineBehaviours the host attaches; AudioSource keeps time on the simulated clock.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine {
    public struct Vector2 {
        public float x;
        public float y;

        public Vector2(float x, float y) {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator *(Vector2 v, float d) {
            return new Vector2(v.x * d, v.y * d);
        }
    }

    public struct Vector3 {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rect {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class RectOffset {
        public int top;
    }

    public enum TextAnchor {
        UpperLeft,
        UpperCenter,
        UpperRight,
    }

    public struct Color {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f) {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white {
            get { return new Color(1f, 1f, 1f); }
        }

        // 色相・彩度・明度 (0..1) から RGB へ
        public static Color HSVToRGB(float h, float s, float v) {
            float sector = (h - (float)Math.Floor(h)) * 6f;
            int i = (int)Math.Floor(sector);
            float f = sector - i;
            float p = v * (1f - s);
            float q = v * (1f - s * f);
            float t = v * (1f - s * (1f - f));
            switch (i % 6) {
                case 0: return new Color(v, t, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, t);
                case 3: return new Color(p, q, v);
                case 4: return new Color(t, p, v);
                default: return new Color(v, p, q);
            }
        }
    }

    public static class ColorUtility {
        // "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA"
        public static bool TryParseHtmlString(string htmlString, out Color color) {
            color = new Color(0, 0, 0, 0);
            // Only '#'-prefixed hex is accepted here, so named colors such as "red" fail, though
            // Unity accepts them.
            if (htmlString == null || !htmlString.StartsWith("#")) {
                return false;
            }
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4) {
                string expanded = "";
                foreach (char c in hex) {
                    expanded += new string(c, 2);
                }
                hex = expanded;
            }
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, null, out uint value)) {
                return false;
            }
            if (hex.Length == 6) {
                value = (value << 8) | 0xff;
            }
            color = new Color((value >> 24 & 0xff) / 255f, (value >> 16 & 0xff) / 255f, (value >> 8 & 0xff) / 255f, (value & 0xff) / 255f);
            return true;
        }
    }

    public static class Mathf {
        public static float Max(float a, float b) {
            return Math.Max(a, b);
        }

        public static int Max(int a, int b) {
            return Math.Max(a, b);
        }

        public static float Min(float a, float b) {
            return Math.Min(a, b);
        }

        public static int FloorToInt(float f) {
            return (int)Math.Floor(f);
        }
    }

    public static class Random {
        /// <summary>
        /// Seeded with 0, so every run gives the same sequence, whereas Unity seeds its generator
        /// from an arbitrary value at startup.
        /// </summary>
        internal static System.Random generator = new System.Random(0);

        public static int Range(int minInclusive, int maxExclusive) {
            return generator.Next(minInclusive, maxExclusive);
        }
    }

    public struct AnimatorStateInfo {
        public int fullPathHash;
    }

    public class StateMachineBehaviour : ScriptableObject {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
        }
    }

    public class Animator : Behaviour {
        private string state = "";
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        private readonly Dictionary<string, List<StateMachineBehaviour>> behaviours = new Dictionary<string, List<StateMachineBehaviour>>();

        public float speed { get; set; } = 1f;

        // ホスト側: 状態に StateMachineBehaviour を付ける
        public void AddStateBehaviour(string stateName, StateMachineBehaviour behaviour) {
            if (!behaviours.ContainsKey(stateName)) {
                behaviours[stateName] = new List<StateMachineBehaviour>();
            }
            behaviours[stateName].Add(behaviour);
        }

        // ホスト側: 今の状態（最後のトリガー）
        public string CurrentState {
            get { return state; }
        }

        /// <summary>
        /// The trigger becomes the state at once and OnStateEnter runs inside this call, whereas
        /// Unity follows the controller's transitions during its own update.
        /// </summary>
        public void SetTrigger(string name) {
            state = name;
            if (behaviours.TryGetValue(name, out List<StateMachineBehaviour> list)) {
                var info = new AnimatorStateInfo { fullPathHash = StringToHash("Base Layer." + name) };
                foreach (StateMachineBehaviour behaviour in list) {
                    behaviour.OnStateEnter(this, info, 0);
                }
            }
        }

        public void SetBool(string name, bool value) {
            bools[name] = value;
        }

        public bool GetBool(string name) {
            return bools.TryGetValue(name, out bool value) && value;
        }

        /// <summary>
        /// Before any trigger this reports a state named "Initial", where Unity reports the
        /// controller's default state.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) {
            return new AnimatorStateInfo { fullPathHash = StringToHash("Base Layer." + (state == "" ? "Initial" : state)) };
        }

        public static int StringToHash(string name) {
            int hash = unchecked((int)2166136261);
            foreach (char c in name) {
                hash = unchecked((hash ^ c) * 16777619);
            }
            return hash;
        }
    }

    public class AudioClip : Object {
        // 無音の置き換え: 長さは一定
        public float length {
            get { return 3f; }
        }
    }

    public class AudioSource : Behaviour {
        private double start = -1;
        private double end = -1;
        private double oneShotEnd = -1;
        private float offset;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;

        private static double Now {
            get { return EngineHost.time; }
        }

        public bool isPlaying {
            get { return (start >= 0 && Now < end) || Now < oneShotEnd; }
        }

        public float time {
            get { return start >= 0 && Now >= start && Now < end ? offset + (float)(Now - start) : offset; }
            set {
                offset = value;
                if (start >= 0 && Now >= start) {
                    start = Now;
                }
            }
        }

        public void Play() {
            PlayScheduled(Now);
        }

        public void PlayDelayed(float delay) {
            PlayScheduled(Now + delay);
        }

        public void PlayScheduled(double startTime) {
            start = startTime;
            end = startTime + (clip != null ? clip.length - offset : 0);
        }

        public void SetScheduledEndTime(double endTime) {
            end = endTime;
        }

        public void Stop() {
            start = -1;
            end = -1;
            oneShotEnd = -1;
        }

        /// <summary>
        /// volumeScale is ignored and volume affects nothing here; only the end time is tracked,
        /// for isPlaying.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot, float volumeScale) {
            oneShotEnd = Math.Max(oneShotEnd, Now + oneShot.length);
        }
    }

    public class Sprite : Object {
        /// <summary>
        /// Fixed at 100 by 100 for every sprite, whereas Unity returns the sprite's own rectangle.
        /// </summary>
        public Rect rect {
            get { return new Rect(0, 0, 100, 100); }
        }
    }

    public class Font : Object {
    }

    public class Shader : Object {
        /// <summary>
        /// Never null here, even for an unknown name, whereas Unity returns null when no shader is
        /// found.
        /// </summary>
        public static Shader Find(string name) {
            return new Shader { name = name };
        }
    }

    public class Material : Object {
        public Material(Shader shader) {
            name = shader?.name;
        }
    }

    public class RenderTexture : Object {
    }

    public static class Graphics {
        /// <summary>
        /// Empty body leaves dest unchanged, whereas Unity copies source into dest through the
        /// material.
        /// </summary>
        public static void Blit(RenderTexture source, RenderTexture dest, Material mat = null) {
        }
    }

    public class Camera : Behaviour {
        /// <summary>
        /// Returns any Camera found, whereas Unity returns the first enabled camera tagged
        /// "MainCamera".
        /// </summary>
        public static Camera main {
            get { return Object.FindObjectOfType<Camera>(); }
        }
    }

    public class CanvasGroup : Behaviour {
        public float alpha { get; set; } = 1f;
    }

    public class ParticleSystem : Component {
        public struct EmissionModule {
            public float rateOverTime { get; set; }
        }

        /// <summary>
        /// A fresh struct each call, so setting rateOverTime changes nothing, whereas Unity's
        /// module writes through to the system.
        /// </summary>
        public EmissionModule emission {
            get { return new EmissionModule(); }
        }
    }
}

namespace UnityEngine.UI {
    public class Graphic : Behaviour {
        public Color color { get; set; } = Color.white;
    }

    public class Text : Graphic {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 40;
        public Font font { get; set; }
    }

    public class Image : Graphic {
        public Sprite sprite { get; set; }
    }

    public class ScrollRect : Behaviour {
        public float verticalNormalizedPosition { get; set; }
    }

    public class VerticalLayoutGroup : Behaviour {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }
}

namespace UnityEngine.EventSystems {
    public class PointerEventData {
    }

    public interface IPointerClickHandler {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerDownHandler {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler {
        void OnPointerUp(PointerEventData eventData);
    }
}
