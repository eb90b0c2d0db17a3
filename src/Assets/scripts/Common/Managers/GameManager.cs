/*
 * Runs scene changes, the Escape-key back stack, grouped UI objects, loading and saving
 * indicators, and the exit dialog. Start loads saved data and opens "Main" when a "_last_label"
 * entry exists, otherwise "Title". SwitchScene fades out audio, waits behind the loading view,
 * loads the target scene additively, makes it active and unloads every other scene except the
 * manager scenes. Back actions form a stack: Escape runs the top one without removing it, falls
 * back to the exit dialog when the stack is empty, and a scene change clears it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using NatShareU;

/// <summary>
/// A yield instruction that keeps a coroutine waiting until the given predicate returns true.
/// </summary>
public class WaitForTrue : CustomYieldInstruction {
    /// <summary>
    /// 条件を満たすまで待機する
    /// </summary>

    private Func<bool> descrimination;

    public WaitForTrue(Func<bool> descrimination) : base()
    {
        this.descrimination = descrimination;
    }

    public override bool keepWaiting {
        get { return !descrimination(); }
    }
}

public class GameManager : SingletonMonoBehaviour<GameManager>
{
    private LoadingView loadingView;
    private AutoSavingIndicator autoSavingIndicator;

    private Dictionary<string, List<GameObject>> uiGroup = new Dictionary<string, List<GameObject>>();
    private List<Action> backAction = new List<Action>();

    // 初期状態用
    private Action defaultBackAction;
    private GameObject background;

    private void SetDefaultBackAction(Action action) {
        this.defaultBackAction = action;
    }

    private void DoDefaultBackAction() {
        if (defaultBackAction != null) {
            defaultBackAction();
        }
    }

    public bool AddBackAction(Action action) {
        this.backAction.Add(action);
        return true;
    }

    // Back以外にESC フォーカス移動
    private bool DoBackAction() {
        // DoBackAction does not pop; the top action stays until its owner calls RemoveBackAction.
        if (backAction.Count < 1) {
            DoDefaultBackAction();
            return false;
        }
        int index = backAction.Count - 1;
        backAction[index]();
        return true;
    }

    // Back 以外にESC フォーカス移動
    public bool RemoveBackAction() {
        if (backAction.Count < 1) {
            return false;
        }
        int index = backAction.Count - 1;
        backAction.RemoveAt(index);
        return true;
    }

    private void RemoveBackActionAll() {
        backAction.Clear();
    }

    public void LoadScene(string sceneName, float waitTime=-1, string[] type=null)
    {
        StartCoroutine(SwitchScene(sceneName, waitTime, type));
    }

    private IEnumerator SwitchScene(string sceneName, float waitTime=-1, string[] type=null)
    {
        if (sceneName == "ManagerScene") {
            yield break;
        }

        // waitTime is in milliseconds; the default -1 becomes 5000, so a plain LoadScene fades
        // audio over 6000 ms while waiting 5 s behind the loading view.
        if (waitTime < 0) {
            waitTime = 5000;
        }

        bool continueBGM = false;
        if (type != null) {
            foreach(string v in type) {
                if (v == "bgm_continue") {
                    continueBGM = true;
                }
            }
        }

        if (waitTime > 0) {
            if (!continueBGM) {
                SingletonMonoBehaviour<AudioManager>.Instance.FadeOutAll(waitTime*1.2f);
            }
            ShowLoading();
            yield return new WaitForSeconds(waitTime/1000);
        } else {
            if (!continueBGM) {
                SingletonMonoBehaviour<AudioManager>.Instance.FadeOutAll(1000f);
            }
        }

        RemoveBackActionAll();

        SceneManager.LoadScene(sceneName, LoadSceneMode.Additive);
        Scene scene = SceneManager.GetSceneByName(sceneName);
        // The additive load completes on a later frame, so the coroutine polls each frame before
        // making the scene active.
        while(!scene.isLoaded) {
            yield return null;
        }

        HideLoading();

        SceneManager.SetActiveScene(scene);

        // 別画面に遷移する際は、古いシーンを Unload する
        // Managerシーンは callbackを待つ必要があるため、待たずに
        // 最後にアンロード

        List<string> sceneList = new List<string>();
        sceneList.Add("ManagerScene");
        sceneList.Add("DontDestroyOnLoad");
        sceneList.Add(sceneName);
        // Removes every loaded scene other than the manager scenes and the new one, so the
        // previous screen is dropped.
        for (int i=0; i < SceneManager.sceneCount; ++i) {    
            scene = SceneManager.GetSceneAt(i);
            if (!sceneList.Contains(scene.name)) {
                SceneManager.UnloadSceneAsync(scene);
            }
        }

        // unload process　に入ってしまい、遷移後の点滅などの演出ができなくなるため
        // ここで非表示にする
        background.SetActive(false);
    }

    // UIを状態ごとにグループ化して、Showでまとめて表示する
    public void AddToUIGroup(GameObject ui, string groupName) {
        if (uiGroup.ContainsKey(groupName)) {
            uiGroup[groupName].Add(ui);
        } else {
            uiGroup.Add(groupName, new List<GameObject>(){ui});
        }
    }

    /// <summary>
    /// Returns the first group holding ui, or a new empty list that is not stored.
    /// </summary>
    public List<GameObject> GetUIGroupByObject(GameObject ui) {
        foreach (var pair in uiGroup) {
            if (pair.Value.Contains(ui)) {
                return pair.Value;
            }
        }
        return new List<GameObject>();
    }

    public void RemoveFromUIGroupByObject(GameObject ui) {
        foreach (var pair in uiGroup) {
            if (pair.Value.Contains(ui)) {
                // keyの削除だけだと、空のリストが残ってしまうので、値も削除する
                uiGroup[pair.Key].Remove(ui);
                // The break ends enumeration right after a key is removed, since the dictionary
                // cannot change while it is being enumerated; removing from a group's list alone
                // lets the search go on.
                if (uiGroup[pair.Key].Count <= 0) {
                    uiGroup.Remove(pair.Key);
                    break;
                }
            }
        }
    }

    public void ShowLoading()
    {
        loadingView.Show();
    }

    public void HideLoading()
    {
        loadingView.Hide();
    }

    public void ShowSaving()
    {
        autoSavingIndicator.Show();
    }

    public void HideSaving()
    {
        autoSavingIndicator.Hide();
    }

    public bool OpenURL(string url)
    {
        if (url == null || url == "") {
            return false;
        }
        Application.OpenURL(url);
        return true;
    }

    public void ShowShareDialog(string text)
    {
        NatShare.Share(text, null);
    }

    public bool MakeExitDialogUI()
    {
        // Canvas 要素を取得
        Transform goParent = GameObject.Find("Canvas").transform;

        // UIのPrefabをロードしてインスタンス化
        SelectView prefab = Resources.Load<SelectView>("Prefabs/Common/SelectView");
        SelectView selectView = Instantiate(prefab, goParent);
        selectView.name = "ExitDialog";
        selectView.SetText("ゲームを終了しますか？");
        selectView.AddButton("終了する", ()=>
        {
            ExitApp();
        }, "");
        selectView.AddButton("キャンセル", ()=>
        {
            selectView.Hide();
        }, "sub_option");
        selectView.SetHideCallback(()=>
        {
        });
        selectView.transform.SetParent(goParent, false);
        selectView.Show(true);

        return true;
    }

    // waitTimeに応じて待機 or descriminationに応じて待機 or 即実行 を振り分ける
    public void Sleep(Action action, float waitTime=0, Func<bool> descrimination=null) {
        StartCoroutine(sleep(action, waitTime, descrimination));
    }

    private IEnumerator sleep(Action action, float waitTime, Func<bool> descrimination) {
        // waitTime, in milliseconds, takes precedence over the predicate, which is first checked
        // after one fixed step.
        if (waitTime > 0) {
            yield return new WaitForSeconds(waitTime/1000);
            action();
        } else if (descrimination != null) {
            do {
                yield return new WaitForFixedUpdate();
            } while(!descrimination());
            action();
        } else{
            action();
        }
    }

    public void ExitApp()
    {
        Application.Quit();
    }

    protected override void Awake()
    {
        loadingView = GameObject.Find("Canvas/LoadingView").GetComponent<LoadingView>();
        autoSavingIndicator = GameObject.Find("Canvas/AutoSavingIndicator").GetComponent<AutoSavingIndicator>();
    }

    private void Start()
    {
        background = GameObject.Find("Canvas/Background").gameObject;

        this.SetDefaultBackAction(()=>
        {
            MakeExitDialogUI();
        });

        StorageData sdata = SingletonMonoBehaviour<StorageData>.Instance;
        sdata.Load();
        // A saved label means a section was in progress, so start resumes in "Main"; the wait of 1
        // ms keeps the loading view only briefly.
        if (sdata.Get("_last_label", "") != "") {
            LoadScene("Main", 1);
        } else {
            LoadScene("Title", 1);    
        }
    }

    // Update is called once per frame
    private void Update()
    {
        if (Input.GetKeyDown("escape")) {
            DoBackAction();
        }
    }
}
