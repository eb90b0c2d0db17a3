/*
 * Builds the game's scenes and prefabs in code for the engine host. Register gives EngineHost one
 * builder per scene name and one per prefab path. The host runs a builder when that scene is
 * loaded or that prefab is asked for. Each builder makes a tree of GameObjects with Child, which
 * creates an object, puts it under its parent while keeping its local transform, and adds the
 * listed components in order; Button and SetSize are shortcuts over Child. The host holds back
 * Awake while building, so a tree's scripts wake only once the whole tree, children included,
 * exists.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.PostProcessing;

// The scenes and prefabs of the Unity project, built as objects: only what the scripts look up.
public static class GameScenes {
    public static void Register() {
        // Names go into a dictionary, so registering a name twice keeps only the last builder.
        EngineHost.RegisterScene("ManagerScene", BuildManagerScene);
        EngineHost.RegisterScene("Title", BuildTitle);
        EngineHost.RegisterScene("Main", BuildMain);

        EngineHost.RegisterPrefab("Prefabs/Common/SelectView", () => {
            // SelectView finds both children by name: SetText shows or hides Text, and AddButton
            // puts each choice button under Buttons.
            var view = Child(null, "SelectView", typeof(Animator), typeof(SelectView));
            Child(view, "Text", typeof(Text));
            Child(view, "Buttons");
            return view;
        });
        // SelectView.AddButton loads this path and asks for a DefaultButton, so the script has to
        // sit on the root object that Button creates.
        EngineHost.RegisterPrefab("Prefabs/Common/DefaultButton", () => Button(null, "DefaultButton", typeof(DefaultButton)));
        EngineHost.RegisterPrefab("Prefabs/Main/BalloonContainer", () => Child(null, "BalloonContainer", typeof(BalloonContainer), typeof(VerticalLayoutGroup)));
        EngineHost.RegisterPrefab("Prefabs/Main/Balloon", () => {
            var balloon = Child(null, "Balloon", typeof(Animator), typeof(VerticalLayoutGroup), typeof(Balloon));
            Child(Child(balloon, "Name", typeof(Image), typeof(CanvasGroup)), "Text", typeof(Text));
            Child(Child(balloon, "HiddenText", typeof(Text)), "Text", typeof(Text));
            Child(balloon, "Tail");
            return balloon;
        });
        EngineHost.RegisterPrefab("Prefabs/Title/ChapterButton", () => {
            var button = Child(null, "ChapterButton", typeof(Animator), typeof(ChapterButton));
            var ratioBar = Child(button, "RatioBar", typeof(RatioBar));
            // Only the ratio bar parts and the chapter list viewport get a size here; every other
            // object keeps whatever size its RectTransform starts with.
            SetSize(Child(ratioBar, "RatioBarBack"), 600, 40);
            var ratioBarLeft = Child(ratioBar, "RatioBarLeft");
            SetSize(ratioBarLeft, 104, 40);
            Child(ratioBarLeft, "RatioTextLow", typeof(Text));
            Child(ratioBarLeft, "RatioTextHigh", typeof(Text));
            Child(button, "ChapterNumberText", typeof(Text));
            Child(button, "ChapterTitleText", typeof(Text));
            return button;
        });
        EngineHost.RegisterPrefab("Prefabs/Title/SectionButton", () => {
            var button = Child(null, "SectionButton", typeof(Animator), typeof(SectionButton));
            // The clickable part of a section button is this nested DefaultButton, with its own
            // Animator and an empty Text child.
            Button(button, "DefaultButton", typeof(DefaultButton));
            return button;
        });
        EngineHost.RegisterPrefab("Prefabs/Title/SectionButtonEnd", () => Child(null, "SectionButtonEnd", typeof(SectionButtonEnd)));
    }

    private static void BuildManagerScene() {
        // DefaultButton and SelectView reach GameManager and AudioManager through their static
        // Instance properties, and this scene is where both objects are created.
        Child(null, "GameManager", typeof(GameManager));
        var canvas = Child(null, "Canvas");
        Child(canvas, "LoadingView", typeof(Animator), typeof(LoadingView));
        Child(canvas, "AutoSavingIndicator", typeof(Animator), typeof(AutoSavingIndicator));
        Child(canvas, "Background", typeof(Image));
        Child(null, "AnalyticsClient", typeof(AnalyticsClient));
        Child(null, "AdClient", typeof(AdClient));
        Child(null, "StoreClient", typeof(StoreClient));
        Child(null, "AudioManager", typeof(AudioManager));
        Child(null, "StorageData", typeof(StorageData));
        Child(null, "RemoteSettingsClient", typeof(RemoteSettingsClient));
    }

    private static void BuildTitle() {
        var canvas = Child(null, "Canvas");
        var titleScreen = Child(canvas, "TitleScreen", typeof(TitleScreen));
        Child(titleScreen, "Background", typeof(Animator), typeof(Image));
        var buttonsMain = Child(titleScreen, "ButtonsMain");
        var startButton = Button(buttonsMain, "StartButton", typeof(DefaultButton));
        // Attaches a StartButtonPressed instance to the Animator state named Pressed;
        // DefaultButton.OnPointerClick sets a trigger of the same name when the button is clicked.
        startButton.GetComponent<Animator>().AddStateBehaviour("Pressed", ScriptableObject.CreateInstance<StartButtonPressed>());
        Button(buttonsMain, "RateButton", typeof(DefaultButton));
        var buttonsSub = Child(titleScreen, "ButtonsSub");
        foreach (var name in new[] { "ShareButton", "OurAppsButton", "RestoreButton", "AdButton" }) {
            Button(buttonsSub, name, typeof(DefaultButton));
        }

        var chapterList = Child(canvas, "ChapterList", typeof(Animator), typeof(ChapterList));
        var viewport = Child(chapterList, "Viewport");
        SetSize(viewport, 1080, 1500);
        var content = Child(viewport, "Content");
        Child(content, "PaddingTop");
        Child(content, "PaddingBottom");
        // Unlike the title screen buttons, the close button gets its caption here.
        Button(chapterList, "CloseButton", typeof(DefaultButton), "閉じる");
    }

    private static void BuildMain() {
        var canvas = Child(null, "Canvas");
        var stage = Child(canvas, "Stage", typeof(Animator), typeof(PostProcessVolume), typeof(TimelineManager));
        foreach (var name in new[] { "SceneBackground", "FullscreenImage" }) {
            // The same four-image layout is built twice, once for SceneBackground and once for
            // FullscreenImage.
            var fadingImage = Child(stage, name, typeof(Animator), typeof(FadingImage));
            foreach (var image in new[] { "Current", "Next", "CurrentBack", "NextBack" }) {
                Child(fadingImage, image, typeof(Image));
            }
        }
        var actorView = Child(stage, "ActorView", typeof(ActorView));
        foreach (var side in new[] { "Right", "Left" }) {
            var container = Child(actorView, "ActorContainer" + side, typeof(Animator), typeof(Image), typeof(ActorContainer));
            // Awake is held back during a scene build, so side is already "right" or "left" when
            // ActorContainer's Awake runs.
            container.GetComponent<ActorContainer>().side = side.ToLowerInvariant();
            Child(container, "ActorEffect", typeof(ActorEffect));
            Child(container, "EmotionalIcon", typeof(Animator), typeof(EmotionalIcon));
        }
        var balloonView = Child(stage, "BalloonView", typeof(BalloonView), typeof(ScrollRect));
        Child(Child(balloonView, "Viewport"), "Content");
        Child(stage, "NextIndicator", typeof(Animator), typeof(NextIndicator));
        Child(stage, "EffectView", typeof(EffectView));
        // NarrationView.SetText writes to the child named Text, so this child is required;
        // ChapterTitle, a NarrationView, uses Text1 and Text2 instead.
        Child(Child(stage, "NarrationView", typeof(Animator), typeof(NarrationView)), "Text", typeof(Text));
        var chapterTitle = Child(stage, "ChapterTitle", typeof(Animator), typeof(ChapterTitle));
        Child(chapterTitle, "Text1", typeof(Text));
        Child(chapterTitle, "Text2", typeof(Text));
        var messageTip = Child(stage, "MessageTip", typeof(Animator), typeof(MessageTip));
        Child(Child(messageTip, "TextContainer"), "Text", typeof(Text));
        Button(stage, "MenuButton", typeof(MenuButton), "メニュー");

        Child(null, "Main Camera", typeof(Camera), typeof(PostEffect));
    }

    // a button: its script (DefaultButton or a subclass) with an Animator and a child "Text" (a caption that no script sets)
    private static GameObject Button(GameObject parent, string name, Type script, string caption = "") {
        // Every Button gets an Animator, added before the script, because DefaultButton looks it
        // up with GetComponent in Show, Hide, SetMode and OnPointerClick.
        var button = Child(parent, name, typeof(Animator), script);
        // With the default caption the Text holds "", which the screen command prints as text="".
        Child(button, "Text", typeof(Text)).GetComponent<Text>().text = caption;
        return button;
    }

    private static GameObject Child(GameObject parent, string name, params Type[] components) {
        var go = new GameObject(name);
        if (parent != null) {
            // Passing false for worldPositionStays keeps the new object's local position, rotation
            // and scale as they are, instead of adjusting them to keep its world placement.
            go.transform.SetParent(parent.transform, false);
        }
        foreach (var component in components) {
            go.AddComponent(component);
        }
        return go;
    }

    private static void SetSize(GameObject go, float width, float height) {
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
    }
}
