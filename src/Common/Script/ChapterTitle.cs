/*
 * Writes both lines into children named Text1 and Text2; a missing child makes this throw.
 */
using UnityEngine.UI;

// 章立てのタイトル。演出の切り替えと出し入れはナレーションと同じで、文言が2行ある
public class ChapterTitle : NarrationView {
    public void SetText(string text1, string text2) {
        transform.Find("Text1").GetComponent<Text>().text = text1;
        transform.Find("Text2").GetComponent<Text>().text = text2;
    }
}
