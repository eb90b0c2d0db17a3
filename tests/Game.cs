/*
 * Starts a fresh engine on a chosen resource folder with its own save file, then drives it and
 * reads it through scene paths. Start must come first, because the other helpers read the engine,
 * the log and StorageData of the latest run. Find fails the test on a missing path, so Click, Text
 * and State fail the same way.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// エンジンは全体で一つなので、テストは一つずつ動かす
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// テスト用: 新しいエンジンで example のシーンを起動して、プレイヤーのように操作する
public static class Game {
    /// <summary>
    /// Goes four folders up from the test binaries to reach the project's Resources folder.
    /// </summary>
    public static readonly string ProjectResources = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/Assets/Resources"));
    public static readonly string TestResources = Path.Combine(AppContext.BaseDirectory, "Resources");

    public static string NewSave() {
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "saves"));
        // A new GUID on each call gives every run a save file that no other test shares.
        return Path.Combine(AppContext.BaseDirectory, "saves", Guid.NewGuid() + ".json");
    }

    // 起動して、最初の画面が出るまで待つ
    public static void Start(string resources, string save = null, Action beforeStart = null) {
        EngineHost.Reset();
        EngineHost.ResourcesFolder = resources;
        // With a null save the run uses a brand-new file, so storage starts empty.
        EngineHost.PlayerPrefsFile = save ?? NewSave();
        EngineHost.SetIdentifier(Program.IDENTIFIER);
        GameScenes.Register();
        // beforeStart runs after the scenes are registered but before EngineHost.Start, so a test
        // can seed PlayerPrefs that the game reads at startup.
        beforeStart?.Invoke();
        EngineHost.Start();
        EngineHost.Wait(3000);
    }

    public static GameObject Find(string path) {
        GameObject target = Program.Find(path);
        Assert.True(target != null, "not found: " + path);
        return target;
    }

    public static void Click(string path, float waitMs = 500) {
        EngineHost.Click(Find(path));
        EngineHost.Wait(waitMs);
    }

    public static string Text(string path) {
        return Find(path).GetComponent<Text>().text;
    }

    public static string State(string path) {
        return Find(path).GetComponent<Animator>().CurrentState;
    }

    public static string Flag(string key) {
        return StorageData.Instance.Get<string>(key, null);
    }

    public static bool Logged(string line) {
        return EngineHost.Logs.Contains(line);
    }

    // 例外やエラーがログに出ていないこと
    public static void AssertNoErrors() {
        Assert.DoesNotContain(EngineHost.Logs, l => l.StartsWith("[Exception]") || l.StartsWith("[Error]"));
    }
}
