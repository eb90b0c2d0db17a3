/*
 * End-to-end checks of how the game starts on the project resources. An empty save opens the title
 * screen, and a saved _last_label starts straight in its section. On a new save, the start button
 * plays chapter 1 from its first line, and the section status flags and the last label it writes
 * survive a restart.
 */
using UnityEngine;
using Xunit;

public class StartTests {
    const string StartButton = "Canvas/TitleScreen/ButtonsMain/StartButton";
    /// <summary>
    /// Path to the text of the current balloon; the assertions read the line being spoken from
    /// here.
    /// </summary>
    const string Balloon = "Canvas/Stage/BalloonView/Viewport/Content/BalloonContainer/balloon/HiddenText/Text";

    [Fact]
    public void StartGoesToTitleOnEmptySaveElseToSavedSection() {
        string save = Game.NewSave();
        Game.Start(Game.ProjectResources, save);
        Assert.Equal("Shown", Game.State(StartButton));
        Assert.Equal(Common.CONST.BUTTON_TITLE_START, Game.Text(StartButton + "/Text"));
        Assert.Null(Program.Find("Canvas/Stage"));

        // Save writes the label to the file, so the second Start on the same path reads it back.
        StorageData.Instance.Set("_last_label", "chapter01:label_section_01_01").Save();
        Game.Start(Game.ProjectResources, save);
        Assert.Null(Program.Find("Canvas/TitleScreen"));
        Assert.Equal("また明日、ここで会おう。", Game.Text(Balloon));
        Game.AssertNoErrors();
    }

    [Fact]
    public void StartButtonOnNewSavePlaysChapter01FromBegin() {
        Game.Start(Game.ProjectResources);
        Game.Click(StartButton, 8000);
        Assert.True(Game.Logged("Pressed"));
        Assert.True(Game.Logged("FirebaseAnalytics.LogEvent action button=button_title_start"));
        Assert.Null(Program.Find("Canvas/TitleScreen"));
        Assert.Equal("やあ、ミナ。待たせたかな。", Game.Text(Balloon));
        Game.AssertNoErrors();
    }

    [Fact]
    public void BegunSectionIsSavedAndSurvivesRestart() {
        string save = Game.NewSave();
        Game.Start(Game.ProjectResources, save);
        Game.Click(StartButton, 100);
        // 100 ms after the press the auto-saving indicator is showing. About 2.4 s later it has
        // hidden and the loading view is showing.
        Assert.Equal("Shown", Game.State("Canvas/AutoSavingIndicator"));
        EngineHost.Wait(2400);
        Assert.Equal("Hidden", Game.State("Canvas/AutoSavingIndicator"));
        Assert.Equal("Shown", Game.State("Canvas/LoadingView"));
        EngineHost.Wait(5400);
        Assert.Equal("begin", Game.Flag("_section_status_01_00"));
        Assert.Equal("chapter01:label_section_01_00", Game.Flag("_last_label"));
        // Clicks the stage up to ten times, 3 s apart, until section 01_01 has begun; by then
        // 01_00 has ended and the last label points at 01_01.
        for (int i = 0; i < 10 && Game.Flag("_section_status_01_01") != "begin"; i++) {
            Game.Click("Canvas/Stage", 3000);
        }
        Assert.Equal("end", Game.Flag("_section_status_01_00"));
        Assert.Equal("chapter01:label_section_01_01", Game.Flag("_last_label"));

        Game.Start(Game.ProjectResources, save);
        Assert.Equal("end", Game.Flag("_section_status_01_00"));
        Assert.Equal("begin", Game.Flag("_section_status_01_01"));
        Assert.Equal("また明日、ここで会おう。", Game.Text(Balloon));
        Game.AssertNoErrors();
    }
}
