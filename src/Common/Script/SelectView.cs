/*
 * Shows a dialog of choice buttons. AddButton clones the DefaultButton prefab under the Buttons
 * child. Show fires Shown on the view and on every button and, if cancelable, registers a back
 * action with GameManager that hides the view. Hide fires Hidden, removes that back action, runs
 * the hide callback and destroys the object 300 ms later. A chosen button runs its action and then
 * Hide, and once isShown is false further presses do nothing.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class SelectView : MonoBehaviour {
    // 非表示アニメーションの長さ（ミリ秒）
    private const float HIDE_DURATION = 300;

    public bool isShown;
    private bool hasBackAction;
    private int selectableCount;
    private Action hideCallback;

    // null のときは文言を出さない
    public void SetText(string text) {
        GameObject textObject = transform.Find("Text").gameObject;
        if (text == null) {
            textObject.SetActive(false);
            return;
        }

        textObject.SetActive(true);
        textObject.GetComponent<Text>().text = text;
    }

    /// <summary>
    /// 選択肢のボタンを追加する。押されると action を実行して閉じる
    /// </summary>
    public DefaultButton AddButton(string caption, Action action, string type = "") {
        DefaultButton prefab = Resources.Load<DefaultButton>("Prefabs/Common/DefaultButton");
        DefaultButton button = Instantiate(prefab, transform.Find("Buttons"));
        // Naming the button after its caption lets a path ending in the caption find it.
        button.name = caption;
        button.SetText(caption);
        button.SetMode(type);
        button.SetClickedCallback(() => {
            // 閉じている途中に他の選択肢が押された場合は何もしない
            if (!isShown) {
                return;
            }

            // action の中で別のダイアログが開かれることがあるので、
            // 先にこのダイアログのバックキーの処理を外しておく
            RemoveBackAction();

            action?.Invoke();
            Hide();
        });

        if (type != "disabled") {
            // Disabled choices don't count, so CanSelect is false when every button added is
            // disabled.
            ++selectableCount;
        }

        return button;
    }

    // 選べる選択肢があるか
    public bool CanSelect() {
        return selectableCount > 0;
    }

    public void SetHideCallback(Action action) {
        hideCallback = action;
    }

    /// <summary>
    /// 表示する。cancelable のときはバックキーで閉じる
    /// </summary>
    public void Show(bool cancelable) {
        if (isShown) {
            return;
        }

        isShown = true;

        GetComponent<Animator>().SetTrigger("Shown");
        foreach (DefaultButton button in transform.Find("Buttons").GetComponentsInChildren<DefaultButton>()) {
            button.Show();
        }

        if (cancelable) {
            // hasBackAction keeps the bool AddBackAction returns, and RemoveBackAction calls
            // GameManager.RemoveBackAction only while it is true, so one back action is removed at
            // most once.
            hasBackAction = GameManager.Instance.AddBackAction(() => {
                Hide();
            });
        }
    }

    public void Hide() {
        if (!isShown) {
            return;
        }

        isShown = false;

        GetComponent<Animator>().SetTrigger("Hidden");
        RemoveBackAction();

        hideCallback?.Invoke();

        StartCoroutine(DestroyAfter(HIDE_DURATION));
    }

    // アニメーションを待たずにすぐ消す
    public void HideFinish() {
        // Unlike Hide, this fires no Hidden trigger and runs no hide callback.
        isShown = false;
        RemoveBackAction();
        Destroy(gameObject);
    }

    private void RemoveBackAction() {
        if (!hasBackAction) {
            return;
        }

        hasBackAction = false;
        GameManager.Instance.RemoveBackAction();
    }

    private IEnumerator DestroyAfter(float duration) {
        yield return new WaitForSeconds(duration/1000);
        Destroy(gameObject);
    }
}
