/*
 * On click, builds a main-menu dialog from the SelectView prefab under Canvas/Stage with title and
 * share buttons, plus an ad test button only in test mode. Each choice logs an analytics event,
 * and both the choices and hiding the dialog call revertButton.
 */
using UnityEngine;

public class MenuButton : DefaultButton {
    private SelectView mainMenu;

    private void MakeSelectUI() {
        var canvas = GameObject.Find("Canvas/Stage").transform;
        var prefabSrc = Resources.Load<SelectView>("Prefabs/Common/SelectView");
        // Each click instantiates a new dialog and overwrites mainMenu with it.
        mainMenu = Instantiate(prefabSrc, canvas);
        mainMenu.name = "MainMenuDialog";

        // Looked up once per dialog; the button callbacks capture this instance.
        AnalyticsClient analytics = GameObject.Find("AnalyticsClient").GetComponent<AnalyticsClient>();

        mainMenu.SetText(null);
        mainMenu.AddButton(Common.CONST.BUTTON_MAIN_MENU_TITLE, ()=>{
            analytics.LogButton("button_main_menu_title");
            revertButton();
            GameManager.Instance.LoadScene("Title", -1f, null);
        }, "");

        mainMenu.AddButton(Common.CONST.BUTTON_MAIN_MENU_SHARE, ()=>{
            analytics.LogButton("button_main_menu_share");
            revertButton();
            GameManager.Instance.ShowShareDialog(Common.CONST.SHARE_TEXT);
        }, "");

        if (Common.CONST.TEST_MODE) {
            mainMenu.AddButton(Common.CONST.BUTTON_MAIN_MENU_ADTEST, ()=>{
                analytics.LogButton("button_main_menu_adtest");
                revertButton();
                GameObject.Find("AdClient").GetComponent<AdClient>().ShowMediationDebugger();
            }, "");
        }

        mainMenu.SetHideCallback(()=>{
            revertButton();
        });

        mainMenu.Show(true);
    }

    protected override void Start() {
        base.Start();
        Show();

        // The dialog is built on each click rather than in Start.
        SetClickedCallback(()=>{
            MakeSelectUI();
        });
    }

    private void Update() {
    }
}
