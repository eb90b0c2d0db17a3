/*
 * Plays each part of the Story test resources from a saved label and checks the stage after each
 * click: flow control, speech balloons, stage images and effects, BGM, ending commands and stage
 * UI. Play seeds PlayerPrefs before the engine starts, so the story opens at the given label; Next
 * clicks the stage and waits, and Back sends escape plus one frame. The reading helpers go through
 * the balloon view's content, where each child is a container of balloons and Last is the newest
 * balloon in the newest container.
 */
using System;
using System.IO;
using System.Linq;
using Common;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

// tests/Resources/Story: a story that uses every command, played from a saved label
public class StoryTests {
    /// <summary>
    /// Actor containers on each side of the stage. Their sprite, EmotionalIcon state and
    /// localPosition show who stands where.
    /// </summary>
    const string Left = "Canvas/Stage/ActorView/ActorContainerLeft", Right = "Canvas/Stage/ActorView/ActorContainerRight";

    static void Play(string label, Action before = null) {
        Game.Start(Path.Combine(Game.TestResources, "Story"), null, () => {
            // Set inside beforeStart so the values are in PlayerPrefs before EngineHost.Start
            // runs; __KEYS__ is given the one key set on the next line.
            PlayerPrefs.SetString("__KEYS__", "_last_label");
            PlayerPrefs.SetString("_last_label", label);
            before?.Invoke();
        });
    }

    static void Next(float ms = 500) {
        Game.Click("Canvas/Stage", ms);
    }

    static void Back() {
        EngineHost.PressKey("escape");
        // One frame lets the key press be handled before the caller asserts.
        EngineHost.Frame();
    }

    static Transform Content => Game.Find("Canvas/Stage/BalloonView/Viewport/Content").transform;

    static Transform Last {
        get {
            // Expects at least one container that holds at least one balloon.
            Transform box = Content.GetChild(Content.childCount - 1);
            return box.GetChild(box.childCount - 1);
        }
    }

    static string Said() {
        return Last.Find("HiddenText/Text").GetComponent<Text>().text;
    }

    static string Sprite(string path) {
        return Game.Find(path).GetComponent<Image>().sprite.name;
    }

    static ActorContainer Actor(string path) {
        return Game.Find(path).GetComponent<ActorContainer>();
    }

    [Fact]
    public void SectionsLabelsGotoFlagsAndChoicesRunToTheEnd() {
        Play("flow:start");
        // Starting at flow:start, the first section label becomes the last label and section s1 is
        // marked as begun.
        Assert.Equal("flow:label_section_s1", PlayerPrefs.GetString("_last_label"));
        Assert.Equal("begin", PlayerPrefs.GetString("_section_status_s1"));
        Assert.Equal("n=2", Said()); // goto n==3 went on; flag n=2 evaluated
        Next(); // goto n==2 skips "never"; label skip saves
        Assert.Equal("flow:skip", PlayerPrefs.GetString("_last_label"));
        Assert.Equal("どうする？", Game.Text("Canvas/Stage/SelectDialog8/Text"));
        Game.Click("Canvas/Stage/SelectDialog8/Buttons/行く");
        Assert.Equal("go=5", Said());
        Next();
        // A choice already taken comes back with its Animator bool "disabled" set, and clicking it
        // again does nothing.
        Assert.True(Game.Find("Canvas/Stage/SelectDialog8/Buttons/行く").GetComponent<Animator>().GetBool("disabled"));
        Game.Click("Canvas/Stage/SelectDialog8/Buttons/行く");
        Game.Click("Canvas/Stage/SelectDialog8/Buttons/戻る"); // back to the select: all disabled, so to "done"
        Assert.Null(Program.Find("Canvas/Stage/SelectDialog8"));
        // Across the whole flow, only two balloons were written into the first container.
        Assert.Equal(2, Content.GetChild(0).childCount);
        // Reaching the end empties the last label and marks s1 ended; the section's begin and end
        // events are each logged exactly once.
        Assert.Equal("", PlayerPrefs.GetString("_last_label"));
        Assert.Equal("end", PlayerPrefs.GetString("_section_status_s1"));
        Assert.Single(EngineHost.Logs, l => l == "FirebaseAnalytics.LogEvent section begin=s1");
        Assert.Single(EngineHost.Logs, l => l == "FirebaseAnalytics.LogEvent section end=s1");
        Assert.Null(Game.Flag("go")); // the end of the script clears the runtime flags
        Next();
        // A click after the end of the script must still log no error.
        Game.AssertNoErrors();
    }

    [Fact]
    public void SayEmotionAndClearingFillTheBalloons() {
        Play("talk:start");
        Assert.Equal("ユウ", Last.Find("Name/Text").GetComponent<Text>().text);
        // The name plate's red channel is checked against 0x3C/255 to three decimals.
        Assert.Equal(0x3C / 255f, Last.Find("Name").GetComponent<Image>().color.r, 3);
        Assert.Equal("やあミナ", Said());
        Assert.Equal("hero", Sprite(Right));
        Next();
        Assert.Equal(1, Content.childCount);
        Next();
        Next();
        Assert.Equal(3, Content.childCount);
        Next(); // overlap: goes on by itself, the next container overlaps
        Assert.Equal("後", Said());
        Assert.Equal(5, Content.childCount);
        // The overlapping container gets a top padding of -250 so that it draws over the one
        // before it, which keeps 0.
        Assert.Equal(-250, Content.GetChild(4).GetComponent<VerticalLayoutGroup>().padding.top);
        Assert.Equal(0, Content.GetChild(3).GetComponent<VerticalLayoutGroup>().padding.top);
        Next(500); // write_speed 0.5
        Assert.Equal("ゆっくり話すから", Said());
        Next(20); // a click while writing shows all; the say still waits for a click
        Assert.Equal("ゆっくり話すから聞いてね", Said());
        EngineHost.Wait(1000);
        Next(); // the emotion waits for its icon
        Assert.Equal("surprise", Game.State(Left + "/EmotionalIcon"));
        Assert.Equal("ゆっくり話すから聞いてね", Said());
        EngineHost.Wait(1000);
        Assert.Equal("えっ", Said());
        Next(); // next=true: no wait
        Assert.Equal("あせる", Said());
        Assert.Equal("sweat", Game.State(Right + "/EmotionalIcon"));
        Next();
        Assert.Equal("またね", Said());
        // Before clear_timeline runs, the left actor's status is Ready.
        Assert.Equal("Ready", Actor(Left).status);
        Next(250); // clear_timeline quick
        // A quick clear empties the content at once and the right actor is already at x = 1080.
        Assert.Equal(0, Content.childCount);
        Assert.Equal(1080, Actor(Right).transform.localPosition.x);
        EngineHost.Wait(1000);
        Assert.Equal("次", Said());
        Next(250); // clear_timeline: the actor leaves slowly
        // With a slow clear, the actor is still partway between 300 and 1079 after 250 ms; 2 s
        // later the next line is out.
        Assert.InRange(Actor(Right).transform.localPosition.x, 300, 1079);
        EngineHost.Wait(2000);
        Assert.Equal("最後", Said());
        Game.AssertNoErrors();
    }

    [Fact]
    public void StageShowsScenesImagesTextsAndEffects() {
        Play("stage:start");
        PostProcessVolume volume = Game.Find("Canvas/Stage").GetComponent<PostProcessVolume>();
        // The scene puts its background into SceneBackground/Next and applies its post-process
        // profile at full weight.
        Assert.Equal("night", Sprite("Canvas/Stage/SceneBackground/Next"));
        Assert.Equal("Night", volume.profile.name);
        Assert.Equal(1, volume.weight);
        Next(2500); // post_effect Dark, then the image
        Assert.Equal("Dark", volume.profile.name);
        Assert.Equal("cg01", Sprite("Canvas/Stage/FullscreenImage/Next"));
        Next(); // the image hides, then the narration
        Assert.Equal("Hidden", Game.State("Canvas/Stage/FullscreenImage"));
        EngineHost.Wait(3000);
        // The narration view only shows after the full-screen image has hidden, which takes up to
        // 3 s.
        Assert.Equal("Shown", Game.State("Canvas/Stage/NarrationView"));
        Assert.Equal("夜が来た", Game.Text("Canvas/Stage/NarrationView/Text"));
        Next(1000);
        Assert.Equal("Hidden", Game.State("Canvas/Stage/NarrationView"));
        Assert.Equal("Shown", Game.State("Canvas/Stage/MessageTip"));
        Assert.Equal("ヒント", Game.Text("Canvas/Stage/MessageTip/TextContainer/Text"));
        Assert.Equal("Shown", Game.State("Canvas/Stage/ChapterTitle"));
        // The chapter title is split across Text1 and Text2, so the test joins the two.
        Assert.Equal("第一話夜", Game.Text("Canvas/Stage/ChapterTitle/Text1") + Game.Text("Canvas/Stage/ChapterTitle/Text2"));
        EngineHost.Wait(1000);
        Assert.Equal("Hidden", Game.State("Canvas/Stage/MessageTip"));
        // The camera's PostEffect is enabled with MonoTone, switches to Sepia, then is turned off
        // with Effect left null.
        PostEffect camera = Camera.main.GetComponent<PostEffect>();
        Next();
        Assert.Equal("Hidden", Game.State("Canvas/Stage/ChapterTitle"));
        Assert.True(camera.enabled);
        Assert.Equal("Custom/MonoTone", camera.Effect.name);
        Next();
        Assert.Equal("Custom/Sepia", camera.Effect.name);
        Next(); // Sepia off, a shake and a slash
        Assert.False(camera.enabled);
        Assert.Null(camera.Effect);
        Assert.Equal("ShakeOnce", Game.State("Canvas/Stage"));
        Game.Find("Canvas/Stage/EffectView/Slash");
        // The slash sound is loaded into AudioManager.audios under its resource path.
        Assert.Contains("Audio/SE/se_slash", AudioManager.Instance.audios.Keys);
        Next();
        Assert.NotNull(Game.Find(Right).GetComponent<_2dxFX_Hologram>());
        Game.Find(Left + "/ActorEffect/skill_white");
        // Actor effects show up in three places: a hologram component on the right actor, a skill
        // object under the left actor's ActorEffect, and an environment sound in PlayingDic keyed
        // by its name. All three are gone 1.5 s later.
        Assert.Contains("env_skill_charge", AudioManager.Instance.PlayingDic.Keys);
        Next(1500); // the effects end
        Assert.Null(Game.Find(Right).GetComponent<_2dxFX_Hologram>());
        Assert.Null(Program.Find(Left + "/ActorEffect/skill_white"));
        Assert.DoesNotContain("env_skill_charge", AudioManager.Instance.PlayingDic.Keys);
        Game.AssertNoErrors();
    }

    [Fact]
    public void BgmFadesInLoopsSyncsAndFadesOut() {
        Play("sound:start");
        var playing = AudioManager.Instance.PlayingDic;
        // Just after the start, BGM "a" is still fading in, so its volume lies strictly between
        // the ends; 5 s later it is at 1.
        Assert.InRange(playing["a"].Volume, 0.1f, 0.99f);
        Assert.Contains("Audio/SE/se_door", AudioManager.Instance.audios.Keys);
        EngineHost.Wait(5000);
        Assert.Equal(1, playing["a"].Volume);
        Assert.True(playing["a"].IsPlaying);
        Next();
        Assert.Equal(0.5f, playing["b"].Volume);
        Assert.True(playing["b"].IsPlaying);
        // "b" starts at half volume and in step with "a": their playback times match to two
        // decimals.
        Assert.Equal(playing["a"].GetTime(), playing["b"].GetTime(), 2);
        Next(1000);
        // One second later, "a" has faded out and been removed from PlayingDic while "b" keeps
        // playing.
        Assert.False(playing.ContainsKey("a"));
        Assert.True(playing["b"].IsPlaying);
        Game.AssertNoErrors();
    }

    [Fact]
    public void GameoverAdsStoreLinkAndQuitGoOn() {
        Play("ends:start");
        Assert.Equal(CONST.DIALOG_MAIN_GAMEOVER, Game.Text("Canvas/Stage/GameoverDialog/Text"));
        // no ad ready: continue goes to the label, and the ad command goes on
        Game.Click("Canvas/Stage/GameoverDialog/Buttons/" + CONST.BUTTON_MAIN_GAMEOVER_CONTINUE, 1500);
        Assert.Equal("続ける", Said());
        // Marks a rewarded video as ready and valid, so the ad command that comes next shows it.
        Tapdaq.AdManager.MakeRewardedVideoReady("default", true);
        Next(1500);
        Assert.True(Game.Logged("Tapdaq.AdManager.ShowRewardVideo default"));
        Assert.Equal("見た", Said());
        Next(); // buy (unpaid), ask and ask with no id each go on once
        Assert.Equal("買わない", Said());
        // The purchase is never paid, so the item flag stays unset.
        Assert.Null(Game.Flag("_item_08_00"));
        Next();
        Next(1500); // open_link, then app quit
        Assert.True(Game.Logged("Application.OpenURL " + CONST.URL_STORE_ANDROID_IB));
        // The store link and the quit are seen only through the log line and
        // EngineHost.QuitRequested.
        Assert.True(EngineHost.QuitRequested);
        Game.AssertNoErrors();
    }

    [Fact]
    public void GameoverEndBadAdAndTitlescreenGoToTheTitle() {
        Play("ends:start");
        // The end button on the game-over dialog leads back to the title within 6 s.
        Game.Click("Canvas/Stage/GameoverDialog/Buttons/" + CONST.BUTTON_MAIN_GAMEOVER_END, 6000);
        Game.Find("Canvas/TitleScreen");
        // an invalid reward
        Play("ends:bad_ad", () => Tapdaq.AdManager.MakeRewardedVideoReady("default", false));
        EngineHost.Wait(6000);
        Game.Find("Canvas/TitleScreen");
        // titlescreen with bgm_continue keeps the story's BGM
        Play("ends:title");
        EngineHost.Wait(2000);
        Game.Find("Canvas/TitleScreen");
        // The title keeps BGM "a" playing at full volume.
        Assert.Equal(1, AudioManager.Instance.PlayingDic["a"].Volume);
        Game.AssertNoErrors();
    }

    [Fact]
    public void LongPressAutoForwardsUntilAClick() {
        Play("ui:auto");
        GameObject stage = Game.Find("Canvas/Stage");
        // Holding the pointer for 1.1 s turns auto-forward on; after release the story advances by
        // itself and reaches "四" within 1.5 s.
        EngineHost.PointerDown(stage);
        EngineHost.Wait(1100);
        EngineHost.PointerUp(stage);
        EngineHost.Wait(1500);
        Assert.Equal("四", Said());
        Next(); // a click turns auto-forward off
        string said = Said();
        EngineHost.Wait(2000);
        // With auto-forward off, the line is unchanged after 2 s.
        Assert.Equal(said, Said());
        Game.AssertNoErrors();
    }

    [Fact]
    public void MainMenuButtonSharesAndGoesToTheTitle() {
        Play("ui:menu");
        // The menu button starts hidden and shows after one click.
        Assert.Equal("Hidden", Game.State("Canvas/Stage/MenuButton"));
        Next();
        Assert.Equal("Shown", Game.State("Canvas/Stage/MenuButton"));
        Game.Click("Canvas/Stage/MenuButton");
        Game.Click("Canvas/Stage/MainMenuDialog/Buttons/" + CONST.BUTTON_MAIN_MENU_SHARE);
        Assert.True(Game.Logged("NatShare.Share " + CONST.SHARE_TEXT));
        Game.Click("Canvas/Stage/MenuButton");
        Game.Click("Canvas/Stage/MainMenuDialog/Buttons/" + CONST.BUTTON_MAIN_MENU_TITLE, 6000);
        Game.Find("Canvas/TitleScreen");
        Game.AssertNoErrors();
    }

    [Fact]
    public void BackKeyClosesTheDialogElseAsksToExit() {
        Play("ui:auto");
        Game.Click("Canvas/Stage/MenuButton");
        Back(); // closes the open dialog only
        Assert.Equal("Hidden", Game.State("Canvas/Stage/MainMenuDialog"));
        EngineHost.Wait(500);
        // The first Back closed the menu, so no exit dialog opened.
        Assert.Null(Program.Find("Canvas/ExitDialog"));
        Back();
        Assert.Equal("ゲームを終了しますか？", Game.Text("Canvas/ExitDialog/Text"));
        Back();
        Assert.Equal("Hidden", Game.State("Canvas/ExitDialog"));
        EngineHost.Wait(500);
        Back(); // no dialog: the exit dialog again
        Game.Click("Canvas/ExitDialog/Buttons/終了する");
        // Confirming the exit dialog asks the engine to quit.
        Assert.True(EngineHost.QuitRequested);
        Game.AssertNoErrors();
    }

    [Fact]
    public void BalloonViewShowsTheNewestTenAndOlderOnScroll() {
        Play("ui:many");
        Transform box = Content.GetChild(0);
        // One character per balloon in the first container: "o" if the balloon is active, "-" if
        // not.
        Func<string> shown = () => string.Concat(box.Cast<Transform>().Select(b => b.gameObject.activeSelf ? "o" : "-"));
        // Of twelve balloons, only the newest ten are active.
        Assert.Equal("--oooooooooo", shown());
        // Scrolling to the top (normalized position 1) shows the oldest ten and hides the newest
        // two.
        Game.Find("Canvas/Stage/BalloonView").GetComponent<ScrollRect>().verticalNormalizedPosition = 1;
        EngineHost.Wait(1000);
        Assert.Equal("oooooooooo--", shown());
        Game.AssertNoErrors();
    }
}
