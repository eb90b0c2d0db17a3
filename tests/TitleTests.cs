/*
 * Checks the title screen on the project resources, each test starting from a save that Saved
 * writes and then restarts on. It covers the start/continue button and the chapter list, section
 * buttons by status, the subsection dialog, the rate, share, other-apps and restore buttons, the
 * ad-bonus counter, long-press reset and open-all, and reaching the title with a title mode set.
 * Several checks read the analytics line that a button press writes to the log.
 */
using Common;
using Tapdaq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class TitleTests {
    const string StartButton = "Canvas/TitleScreen/ButtonsMain/StartButton";
    const string Sub = "Canvas/TitleScreen/ButtonsSub/";
    const string List = "Canvas/ChapterList";
    /// <summary>
    /// A chapter entry is named "number|title"; the section entries under it are named by section
    /// title.
    /// </summary>
    const string Chapter = List + "/Viewport/Content/第1章|はじまり";
    const string Dialog = "Canvas/SubSectionDialog/Buttons/";
    const string Balloon = "Canvas/Stage/BalloonView/Viewport/Content/BalloonContainer/balloon/HiddenText/Text";

    // a save written by the game in one run, then a restart on it
    static void Saved(params string[] flags) {
        string save = Game.NewSave();
        Game.Start(Game.ProjectResources, save);
        // Arguments are key, value pairs, so their count must be even.
        for (int i = 0; i < flags.Length; i += 2) {
            StorageData.Instance.Set(flags[i], flags[i + 1]);
        }
        // Save writes the flags to the file before the second Start reads it.
        StorageData.Instance.Save();
        Game.Start(Game.ProjectResources, save);
    }

    static bool LoggedButton(string name) {
        return Game.Logged("FirebaseAnalytics.LogEvent action button=" + name);
    }

    static void OpenChapter() {
        Game.Click(StartButton);
        Game.Click(Chapter, 1000);
    }

    static void OpenSubSectionDialog() {
        // Both sections of chapter 1 have ended, so the first section's button opens the
        // subsection dialog instead of playing.
        Saved("_section_status_01_00", "end", "_section_status_01_01", "end");
        OpenChapter();
        Game.Click(Chapter + "/出会い/DefaultButton");
        Assert.Equal(CONST.DIALOG_SECTION_CONTINUE, Game.Text("Canvas/SubSectionDialog/Text"));
    }

    static void SeeAd(bool valid) {
        // The ready state and reward validity are set before the press, so the see button in
        // AdDialog finds the video.
        AdManager.MakeRewardedVideoReady("default", valid);
        Game.Click(Sub + "AdButton");
        Game.Click("Canvas/AdDialog/Buttons/" + CONST.BUTTON_AD_SEE);
    }

    [Fact]
    public void ContinueListsPlayedChaptersAndGoesToSection() {
        Saved("_section_status_01_00", "end", "_section_status_01_01", "begin");
        // A save with a played section turns the start button into continue.
        Assert.Equal(CONST.BUTTON_TITLE_CONTINUE, Game.Text(StartButton + "/Text"));
        OpenChapter();
        Assert.Equal("Shown", Game.State(List));
        Assert.True(LoggedButton("button_title_continue"));
        Assert.Equal("第1章", Game.Text(Chapter + "/ChapterNumberText"));
        Assert.Equal("はじまり", Game.Text(Chapter + "/ChapterTitleText"));
        // One of two sections ended gives 50 %, shown in RatioTextHigh.
        Assert.Equal("50 %", Game.Text(Chapter + "/RatioBar/RatioBarLeft/RatioTextHigh"));
        Assert.Equal("出会い", Game.Text(Chapter + "/出会い/DefaultButton/Text"));
        // A section that has begun but not ended shows the in-progress label instead of its title.
        Assert.Equal(CONST.BUTTON_SECTION_IN_PROGRESS, Game.Text(Chapter + "/約束/DefaultButton/Text"));

        Game.Click(List + "/CloseButton");
        Assert.Equal("Hidden", Game.State(List));
        Assert.True(LoggedButton("button_title_continue_cancel"));
        Game.Click(StartButton);
        Assert.Equal("Shown", Game.State(List));
        // Escape hides the chapter list just as the close button does.
        EngineHost.PressKey("escape");
        EngineHost.Frame();
        Assert.Equal("Hidden", Game.State(List));

        OpenChapter();
        // Clicking the begun section plays it; 8 s later its line is in the balloon.
        Game.Click(Chapter + "/約束/DefaultButton", 8000);
        Assert.Equal("また明日、ここで会おう。", Game.Text(Balloon));
        Game.AssertNoErrors();
    }

    [Fact]
    public void UnplayedSectionShowsUnknownAndTakesNoClick() {
        Saved("_section_status_01_00", "begin");
        OpenChapter();
        // With no section ended the ratio is 0 %, shown in RatioTextLow.
        Assert.Equal("0 %", Game.Text(Chapter + "/RatioBar/RatioBarLeft/RatioTextLow"));
        Assert.Equal(CONST.BUTTON_SECTION_IN_PROGRESS, Game.Text(Chapter + "/出会い/DefaultButton/Text"));
        Assert.Equal(CONST.BUTTON_SECTION_UNKNOWN, Game.Text(Chapter + "/約束/DefaultButton/Text"));
        Game.Click(Chapter + "/約束/DefaultButton", 8000);
        // An unplayed section's button stays Shown and no stage appears, even after 8 s.
        Assert.Equal("Shown", Game.State(Chapter + "/約束/DefaultButton"));
        Assert.Null(Program.Find("Canvas/Stage"));
        Game.AssertNoErrors();
    }

    [Fact]
    public void EndedSectionWithSubsectionsOpensDialog() {
        OpenSubSectionDialog();
        // Cancel closes the dialog; the list stays usable and the unfinished section still plays.
        Game.Click(Dialog + CONST.BUTTON_CANCEL);
        Assert.Null(Program.Find("Canvas/SubSectionDialog"));
        Game.Click(Chapter + "/約束/DefaultButton", 8000);
        Assert.Equal("また明日、ここで会おう。", Game.Text(Balloon));

        OpenSubSectionDialog();
        // The head button replays the section from its first line.
        Game.Click(Dialog + CONST.BUTTON_SECTION_HEAD, 8000);
        Assert.Equal("やあ、ミナ。待たせたかな。", Game.Text(Balloon));

        OpenSubSectionDialog();
        // A subsection button first tries a rewarded ad. With no video ready, the log says so and
        // the subsection plays anyway.
        Game.Click(Dialog + "約束の場所から", 8000);
        Assert.True(Game.Logged("ShowRewardAd: video is not ready: default"));
        Assert.Equal("ここが約束の場所よ。", Game.Text(Balloon));
        Game.AssertNoErrors();
    }

    [Fact]
    public void RateShareOurAppsAndRestore() {
        Saved("_section_status_01_00", "begin");
        // With only 01_00 begun there is no rate button; it appears once 07_10 has ended.
        Assert.Null(Program.Find("Canvas/TitleScreen/ButtonsMain/RateButton"));

        Saved("_section_status_01_00", "begin", "_section_status_07_10", "end");
        Game.Click("Canvas/TitleScreen/ButtonsMain/RateButton");
        Assert.True(Game.Logged("Application.OpenURL " + CONST.URL_STORE_ANDROID));
        Game.Click(Sub + "ShareButton");
        Assert.True(Game.Logged("NatShare.Share " + CONST.SHARE_TEXT));
        Game.Click(Sub + "OurAppsButton");
        Assert.True(Game.Logged("Application.OpenURL " + CONST.URL_OURAPP_ANDROID));
        Game.Click(Sub + "RestoreButton");
        // Restore reports success even when there is nothing to restore.
        Assert.True(Game.Logged("UnityPurchasing.RestoreTransactions: nothing to restore"));
        Assert.Equal(CONST.DIALOG_RESTORE_SUCCEED, Game.Text("Canvas/RestoreDialog/Text"));
        // Each of the four presses logged its own analytics name.
        foreach (string name in new[] { "rate", "share", "ourapps", "restore" }) {
            Assert.True(LoggedButton("button_title_" + name), name);
        }
        Game.AssertNoErrors();
    }

    [Fact]
    public void AdBonusCountsRewardsDownToTheItem() {
        // The bonus counter starts at 2 views remaining.
        Saved("_section_status_01_00", "begin", CONST.AD_BONUS_COUNT_FLAG, "2");
        Assert.Equal("Shown", Game.State(Sub + "AdButton"));
        Game.Click(Sub + "AdButton");
        Assert.Equal("あと2回広告を見ると、おまけシナリオが解放されます。", Game.Text("Canvas/AdDialog/Text"));
        Game.Click("Canvas/AdDialog/Buttons/" + CONST.BUTTON_AD_SEE);
        // With no video ready, the not-ready dialog opens and both presses are logged.
        Assert.Equal(CONST.DIALOG_AD_NOTREADY, Game.Text("Canvas/AdNotReadyDialog/Text"));
        Assert.True(LoggedButton("button_title_ad") && LoggedButton("button_title_ad_see"));

        Game.Click("Canvas/AdNotReadyDialog/Buttons/OK");
        SeeAd(true);
        Assert.Equal("ありがとうございます！\nあと1回広告を見ると、おまけシナリオが解放されます。", Game.Text("Canvas/AdValidDialog/Text"));
        Game.Click("Canvas/AdValidDialog/Buttons/OK");
        // An invalid reward leaves the counter at 1.
        SeeAd(false);
        Assert.Equal(CONST.DIALOG_AD_INVALID, Game.Text("Canvas/AdInvalidDialog/Text"));
        Assert.Equal("1", Game.Flag(CONST.AD_BONUS_COUNT_FLAG));
        Game.Click("Canvas/AdInvalidDialog/Buttons/OK");
        SeeAd(true);
        Assert.Equal(CONST.DIALOG_AD_VALID_COMPLETE, Game.Text("Canvas/AdValidDialog/Text"));
        // When the counter reaches 0, the product flag is set to 1 and the ad button hides.
        Assert.Equal("0", Game.Flag(CONST.AD_BONUS_COUNT_FLAG));
        Assert.Equal("1", Game.Flag(CONST.AD_BONUS_PRODUCT_NAME));
        Assert.Equal("Hidden", Game.State(Sub + "AdButton"));
        Game.AssertNoErrors();
    }

    [Fact]
    public void LongPressOnStartResetsOrOpensAll() {
        Saved("_section_status_01_00", "end", "_section_status_01_01", "begin");
        GameObject start = Game.Find(StartButton);
        EngineHost.PointerDown(start);
        // Holding start for 10 s turns its label into reset. Releasing clears the section statuses
        // to empty strings and restores the start label; after one frame the chapter entry is
        // gone.
        EngineHost.Wait(10100);
        Assert.Equal(CONST.BUTTON_TITLE_RESET, Game.Text(StartButton + "/Text"));
        EngineHost.PointerUp(start);
        Assert.Equal("", Game.Flag("_section_status_01_00"));
        Assert.Equal("", Game.Flag("_section_status_01_01"));
        Assert.Equal(CONST.BUTTON_TITLE_START, Game.Text(StartButton + "/Text"));
        EngineHost.Frame();
        Assert.Null(Program.Find(Chapter));

        EngineHost.PointerDown(start);
        // Holding for 15 s turns the label into open-all. Releasing marks both sections ended, and
        // the chapter then shows 100 %.
        EngineHost.Wait(15100);
        Assert.Equal(CONST.BUTTON_TITLE_OPENALL, Game.Text(StartButton + "/Text"));
        EngineHost.PointerUp(start);
        Assert.Equal("end", Game.Flag("_section_status_01_00"));
        Assert.Equal("end", Game.Flag("_section_status_01_01"));
        EngineHost.Frame();
        Assert.Equal("100 %", Game.Text(Chapter + "/RatioBar/RatioBarLeft/RatioTextHigh"));
        Assert.True(LoggedButton("button_title_reset") && LoggedButton("button_title_openall"));
        Game.AssertNoErrors();
    }

    [Fact]
    public void FionaModeShowsOtherBackgroundWithoutWaits() {
        // Starts inside a section with _title_mode set, then goes to the title through the main
        // menu.
        Saved("_section_status_01_00", "begin", "_last_label", "chapter01:label_section_01_00", "_title_mode", "fiona");
        Game.Click("Canvas/Stage/MenuButton");
        Game.Click("Canvas/Stage/MainMenuDialog/Buttons/" + CONST.BUTTON_MAIN_MENU_TITLE, 0);
        // Steps up to 1000 frames until the title screen exists, instead of waiting a fixed time.
        for (int i = 0; i < 1000 && Program.Find("Canvas/TitleScreen") == null; i++) {
            EngineHost.Frame();
        }
        EngineHost.Wait(200);
        // In this mode the title uses the other background, shows start and restore within 200 ms,
        // and clears the mode flag to an empty string.
        Assert.Equal("title2_9x21", Game.Find("Canvas/TitleScreen/Background").GetComponent<Image>().sprite.name);
        Assert.Equal("Shown", Game.State(StartButton));
        Assert.Equal("Shown", Game.State(Sub + "RestoreButton"));
        Assert.Equal("", Game.Flag("_title_mode"));
        Game.AssertNoErrors();
    }
}
