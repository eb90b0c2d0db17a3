/*
 * Drives the game from standard input with no window. Main resets the engine host, sets the
 * resource folder and a per-user PlayerPrefs file, registers the scenes and starts the engine. It
 * then runs one command per line until quit, end of input or a quit request from the game. Object
 * paths come from ActiveObjects, which walks active objects depth first and joins names with "/",
 * so the paths that screen prints are the ones click, down and up accept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

// The host's part: registers the game's data and scenes, starts it, then plays commands from standard input.
public static class Program {
    public const string IDENTIFIER = "com.example.syvalia";

    public static void Main(string[] args) {
        EngineHost.Reset();
        // The first argument, if given, is the resource folder; otherwise src/Assets/Resources
        // under the current directory is used.
        EngineHost.ResourcesFolder = (args.Length > 0) ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "src/Assets/Resources");
        EngineHost.SetIdentifier(IDENTIFIER);
        string prefsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), IDENTIFIER);
        Directory.CreateDirectory(prefsFolder);
        EngineHost.PlayerPrefsFile = Path.Combine(prefsFolder, "PlayerPrefs.json");
        GameScenes.Register();
        EngineHost.Start();

        string line;
        while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null) {
            // Splits at the first space only: "click Canvas/Stage/MenuButton" gives the command
            // "click" and the rest as arg, with any spaces inside the path kept.
            string[] words = line.Trim().Split(' ', 2);
            string arg = (words.Length > 1) ? words[1].Trim() : "";
            float ms;
            switch (words[0]) {
                case "":
                    break;
                case "quit":
                    return;
                case "click":
                case "down":
                case "up":
                    Point(words[0], arg);
                    break;
                case "key":
                    EngineHost.PressKey(arg);
                    // The key is queued and one frame runs at once, so the game sees it in that
                    // frame only.
                    EngineHost.Frame();
                    break;
                // A wait whose argument is not a number fails this guard and falls to default,
                // which prints unknown command.
                case "wait" when float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out ms):
                    EngineHost.Wait(ms);
                    break;
                case "screen":
                    PrintScreen();
                    break;
                default:
                    Console.WriteLine("unknown command: " + line);
                    break;
            }
        }
    }

    // GameObject.Find, else the path as `screen` prints it (ChapterList names its section buttons "chapter/section")
    public static GameObject Find(string path) {
        return GameObject.Find(path) ?? ActiveObjects().Where(o => o.path == path).Select(o => o.target.gameObject).FirstOrDefault();
    }

    private static void Point(string command, string path) {
        GameObject target = Find(path);
        if (target == null) {
            Console.WriteLine("not found: " + path);
            return;
        }
        Action<GameObject> point = (command == "click") ? EngineHost.Click : (command == "down") ? EngineHost.PointerDown : EngineHost.PointerUp;
        point(target);
    }

    // each active object that shows something: its text, sprite or animator state
    private static void PrintScreen() {
        foreach (var (path, target) in ActiveObjects()) {
            var shown = new List<string>();
            Text text = target.GetComponent<Text>();
            Image image = target.GetComponent<Image>();
            Animator animator = target.GetComponent<Animator>();
            // Newlines are escaped so each object stays on one output line.
            if (text != null) shown.Add("text=\"" + (text.text ?? "").Replace("\n", "\\n") + "\"");
            if (image != null) shown.Add("sprite=" + ((image.sprite != null) ? image.sprite.name : "none"));
            if (animator != null) shown.Add("state=" + animator.CurrentState);
            if (shown.Count > 0) Console.WriteLine(path + ": " + string.Join(" ", shown));
        }
    }

    private static IEnumerable<(string path, Transform target)> ActiveObjects(IEnumerable<Transform> targets = null, string parentPath = null) {
        // ToList takes the children before yielding, so a change to the hierarchy while the caller
        // consumes items doesn't disturb this level's loop.
        foreach (Transform target in (targets ?? EngineHost.RootObjects().Select(root => root.transform)).ToList()) {
            // Skipping an inactive object also skips its whole subtree, since recursion only
            // descends from active ones.
            if (!target.gameObject.activeSelf) continue;
            string path = (parentPath == null) ? target.name : parentPath + "/" + target.name;
            yield return (path, target);
            foreach (var item in ActiveObjects(target.Cast<Transform>(), path)) yield return item;
        }
    }
}
