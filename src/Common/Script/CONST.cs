/*
 * Holds the game's fixed settings and the Japanese captions and dialog texts in one static class,
 * so scripts use names instead of repeating literals.
 */
using System.Collections.Generic;

namespace Common {
    public static class CONST {
        // テストモード（メインメニューに広告テストを出す）
        public const bool TEST_MODE = false;

        // 吹き出しの文字送り（1文字あたりのミリ秒）
        public const float MILLISECONDS_PER_CHAR = 30f;

        // 買い切りアイテム（キーはセクションID）
        public static readonly Dictionary<string, string> NONCONSUMABLE_PRODUCTS = new Dictionary<string, string>() {
            {"08_00", "おまけシナリオ"},
        };

        // 広告ボーナス（"_" で始まるフラグは保存される）
        public const string AD_BONUS_COUNT_FLAG = "_ad_bonus_count";
        public const string AD_BONUS_COUNT_INIT_FLAG = "_ad_bonus_count_init";
        /// <summary>
        /// Starting value of the ad bonus count; both bonus flag names start with "_", so by the
        /// rule above they are saved.
        /// </summary>
        public const int AD_BONUS_COUNT_INIT = 3;
        /// <summary>
        /// The "_" prefix plus "item_" and the section ID 08_00 that keys NONCONSUMABLE_PRODUCTS.
        /// </summary>
        public const string AD_BONUS_PRODUCT_NAME = "_item_08_00";

        // URL
        public const string URL_STORE_ANDROID = "https://play.google.com/store/apps/details?id=com.example.shangrila";
        public const string URL_OURAPP_ANDROID = "https://play.google.com/store/apps/developer?id=example";
        public const string URL_STORE_ANDROID_FUTSUBOKU = "https://play.google.com/store/apps/details?id=com.example.futsuboku";
        public const string URL_STORE_ANDROID_IB = "https://play.google.com/store/apps/details?id=com.example.ib";
        public const string URL_STORE_ANDROID_KAIIKEIJIBAN = "https://play.google.com/store/apps/details?id=com.example.kaiikeijiban";

        // シェア
        public const string SHARE_TEXT = "このノベルゲームをプレイ中！ " + URL_STORE_ANDROID;

        // 共通ボタン
        public const string BUTTON_OK = "OK";
        public const string BUTTON_CANCEL = "キャンセル";

        // タイトル画面のボタン
        public const string BUTTON_TITLE_START = "はじめから";
        public const string BUTTON_TITLE_CONTINUE = "つづきから";
        public const string BUTTON_TITLE_RATE = "レビューする";
        public const string BUTTON_TITLE_SHARE = "シェア";
        public const string BUTTON_TITLE_OURAPPS = "ほかのアプリ";
        public const string BUTTON_TITLE_RESTORE = "購入を復元";
        public const string BUTTON_TITLE_AD = "おまけを解放";
        public const string BUTTON_TITLE_RESET = "リセット";
        public const string BUTTON_TITLE_OPENALL = "すべて開放";
        public const string BUTTON_AD_SEE = "広告を見る";

        // セクションのボタン
        public const string BUTTON_SECTION_HEAD = "はじめから読む";
        /// <summary>
        /// Section button captions: read from the start, continue reading, and ？？？ for an unknown
        /// section.
        /// </summary>
        public const string BUTTON_SECTION_IN_PROGRESS = "つづきから読む";
        public const string BUTTON_SECTION_UNKNOWN = "？？？";

        // メイン画面のボタン
        public const string BUTTON_MAIN_MENU_TITLE = "タイトルに戻る";
        public const string BUTTON_MAIN_MENU_SHARE = "シェアする";
        /// <summary>
        /// Caption for the ad test entry that TEST_MODE puts in the main menu.
        /// </summary>
        public const string BUTTON_MAIN_MENU_ADTEST = "広告テスト";
        public const string BUTTON_MAIN_GAMEOVER_CONTINUE = "広告を見て続ける";
        public const string BUTTON_MAIN_GAMEOVER_END = "タイトルに戻る";

        // ダイアログ
        public const string DIALOG_RESTORE_SUCCEED = "購入情報を復元しました。";
        public const string DIALOG_RESTORE_FAILED = "購入情報を復元できませんでした。\n通信環境をご確認のうえ、もう一度お試しください。";
        /// <summary>
        /// Built only from constants, so it stays const; the text carries %{_ad_bonus_count}, the
        /// name of the bonus count flag, where the remaining number of ads belongs.
        /// </summary>
        public const string DIALOG_AD_BONUS_COUNT = "あと%{" + AD_BONUS_COUNT_FLAG + "}回広告を見ると、おまけシナリオが解放されます。";
        /// <summary>
        /// Same placeholder after a thank-you line; the \n splits the dialog into two lines.
        /// </summary>
        public const string DIALOG_AD_VALID = "ありがとうございます！\nあと%{" + AD_BONUS_COUNT_FLAG + "}回広告を見ると、おまけシナリオが解放されます。";
        public const string DIALOG_AD_VALID_COMPLETE = "ありがとうございます！\nおまけシナリオが解放されました。";
        public const string DIALOG_AD_INVALID = "広告を最後まで見られなかったため、カウントされませんでした。";
        public const string DIALOG_AD_NOTREADY = "広告の準備ができていません。\nしばらくしてから、もう一度お試しください。";
        public const string DIALOG_SECTION_CONTINUE = "どこから読みますか？";
        public const string DIALOG_MAIN_GAMEOVER = "ゲームオーバー\n広告を見て、続きから再開しますか？";
    }
}
