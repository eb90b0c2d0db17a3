// 次へ進めるときの表示。出し入れは LoadingView と同じ
public class NextIndicator : LoadingView {
}
