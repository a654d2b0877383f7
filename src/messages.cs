/*
 * Maps short message codes such as "E001" or "W002" to the texts shown to the user. The static
 * constructor fills a dictionary from private string constants once, before getMsg is first used.
 * getMsg looks codes up there and falls back to the E999 text for any code it does not know. Texts
 * fall into errors (E), warnings (W) and information (I), and several contain placeholders such as
 * "%1" and "%2", which getMsg returns exactly as written.
 */
using System;
using System.Collections.Generic;

namespace mapUpdate
{
    /// <summary>
    /// 表示メッセージ取得定義
    /// </summary>
    public static class messages
    {
        /// <summary>
        /// These two public codes are not dictionary keys, so passing them to getMsg returns the
        /// E999 text.
        /// </summary>
        public const string RESPONSE_NO_DATA = "E001-001";
        public const string RESPONSE_MAINTENANCE = "E001-002";

        //---------------------------------------
        // エラーコード
        //---------------------------------------
        private const string E001 = "[E001]\r\nインターネット接続に失敗しました。\r\n\r\n通信状態を確認してください。";                // エラーコード：M06-001

        // エラーコード：M06-002 は使用しない

        private const string E002 = "[E002]\r\n地図SDカードが認識できません。\r\n\r\n地図SDカードを挿入してください。";                // エラーコード：M06-003

        private const string E003 = "[E003]\r\n地図SDカードが複数枚認識されました。\r\n\r\n更新する1枚のみ挿入してください。";        // エラーコード：M06-004

        /// <summary>
        /// getMsg does not fill the "%1" placeholder; the text keeps it as written, where a size in
        /// GB belongs.
        /// </summary>
        private const string E004 = "[E004]\r\nハードディスクの空き容量が不足しています。\r\n\r\n%1GBの空き容量を確保してください。";   // エラーコード：M06-005

        // エラーコード：M06-006 は使用しない
        // エラーコード：M06-007 は使用しない

        private const string E005 = "[E005]\r\n地図データのダウンロードファイル書き込みに失敗しました。\r\n地図SD状態「書き換え前」\r\n\r\n更新ツールを再実行してください。\r\n\r\n";      // エラーコード：M06-008

        private const string E006 = "[E006]\r\n地図SDデータのバックアップファイル書き込みに失敗しました。\r\n地図SD状態「書き換え前」\r\n\r\n更新ツールを再実行してください。\r\n\r\n";      // エラーコード：M06-009

        /// <summary>
        /// E007 and E016 share the same wording and differ only in their bracketed code.
        /// </summary>
        private const string E007 = "[E007]\r\n地図SDカードへの書き込みに失敗しました。\r\n\r\n地図SDカードが正しく挿入されていることを確認し、\r\n更新ツールを再実行してください。\r\n\r\n";       // エラーコード：M06-010

        private const string E008 = "[E008]\r\n地図SDカードが途中で抜かれました。\r\n\r\n更新ツールを再実行してください。\r\n\r\n";            // エラーコード：M06-011

        // エラーコード：M06-012 は使用しない

        private const string E012 = "[E012]\r\n地図データが破損しています。\r\n\r\n更新ツールを再実行してください。\r\n\r\n";                                    // エラーコード：M06-013

        private const string E014 = "[E014]\r\nご利用のSDカードリーダー/ライターで地図SDカードの内容が\r\n認識できないため、地図更新を行うことができません。";   // エラーコード：M06-014

        private const string E015 = "[E015]\r\nご利用のOSは動作対象外です。";        // エラーコード：M06-015
        
        // エラーコード：M06-016 は使用しない
        
        // エラーコード：M06-017 は使用しない

        private const string E016 = "[E016]\r\n地図SDカードへの書き込みに失敗しました。\r\n\r\n地図SDカードが正しく挿入されていることを確認し、\r\n更新ツールを再実行してください。\r\n\r\n";       // エラーコード：M06-019

        private const string E017 = "[E017]\r\n更新ツールの起動に失敗しました。\r\n管理者権限を持つユーザでログインされているか確認してください。";		// エラーコード：M06-020

        /// <summary>
        /// E999 also serves as the fallback for unknown codes, so its "%1" (interrupted process
        /// code) and "%2" (map SD card state) placeholders show up even when it stands in for
        /// another code.
        /// </summary>
        private const string E999 = "[E999]\r\n予期しないエラーにより更新を中断しました。\r\n中断工程コード「%1」\r\n地図SD状態「%2」\r\n\r\n更新ツールを再実行してください。\r\n\r\n";      // エラーコード：M06-016

        //---------------------------------------
        // 警告コード
        //---------------------------------------
        private const string W001 = "[W001]\r\n現在、お使いの地図データは最新です。\r\n\r\n再更新しますか？";             // エラーコード：M06-102

        private const string W002 = "[W002]\r\n中止ボタンが押されました。\r\n\r\n更新処理を中止しますか？";                // エラーコード：M06-103

        private const string W003 = "[W003]\r\n更新処理を中止しました。\r\n\r\n次回続きから行えるようデータを残しますか？";   // エラーコード：M06-104

        private const string W004 = "[W004]\r\n地図データ更新、地図データ検証中は処理を中止できません。";  // エラーコード：M06-105

        private const string W005 = "[W005]\r\n地図データの更新期限を過ぎている為、\r\n更新することができません。";    // エラーコード：M06-106

        // エラーコード：M06-107 は使用しない

        private const string W006 = "[W006]\r\n中止処理中です。\r\n\r\nしばらくお待ちください。";                  // エラーコード：M06-108

        //---------------------------------------
        // 情報コード
        //---------------------------------------
        // エラーコード：M06-201 は使用しない

        // エラーコード：M06-202 は使用しない

        private const string I001 = "[I001]\r\n%1GBのファイルをダウンロードします。\r\n環境によっては更新が長時間になることがあります。\r\n更新中はSDカードを抜かないでください。\r\n\r\n更新処理を開始しますか？";  // エラーコード：M06-203

        private const string I002 = "[I002]\r\n地図データの更新が完了しました。";  // エラーコード：M06-204

        private const string I003 = "[I003]\r\n地図SDのデータが破損しています。\r\n\r\n地図データの更新を再実行しますか？\r\nバックアップから復元しますか？";   // エラーコード：M06-205

        /// <summary>
        /// Shows the same [I003] code as I003 but without the restore-from-backup question, and is
        /// looked up under its own key "I003_2".
        /// </summary>
        private const string I003_2 = "[I003]\r\n地図SDのデータが破損しています。\r\n\r\n地図データの更新を再実行しますか？\r\n";   // エラーコード：M06-205

        // エラーコード：M06-206 は使用しない

        private const string I005 = "[I005]\r\n地図データの更新処理が前回処理途中で中断されています。\r\n\r\n前回続きから再開しますか？";   // エラーコード：M06-207

        /// <summary>
        /// The trailing "%1" follows the sentence that refers to a link below it and is not filled
        /// by getMsg.
        /// </summary>
        private const string I006 = "[I006]\r\nただいま地図更新サーバのメンテナンス中のため、\r\n地図データの更新を行うことができません。\r\n\r\n時間を置いて再度更新を行ってください。\r\nメンテナンス期間については下記のリンクを参照ください。\r\n\r\n%1";   // エラーコード：M06-208

        private const string I007 = "[I007]\r\n地図SDのデータが破損しています。\r\n\r\nデータバックアップは実施せず地図更新を実行します。";   // エラーコード：M06-209

        /// <summary>
        /// メッセージディクショナリ
        /// </summary>
        private static Dictionary<string, string> dicMsg = null;

        /// <summary>
        /// An unknown or null code throws inside the lookup; the exception is logged and the E999
        /// text is returned instead, so a missing key never yields null.
        /// </summary>
        static public string getMsg(string pMsgCD)
        {
            string strMsg;
            try
            {
                strMsg = dicMsg[pMsgCD];
            }
            catch (Exception ex)
            {

                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                strMsg = dicMsg["E999"];
            }

            return strMsg;
        }

        /// <summary>
        /// Keys must be unique because Dictionary.Add throws on a duplicate, which would fail type
        /// initialization and make every getMsg call throw. Codes E009, E010, E011, E013 and I004
        /// have no entry, so asking for them returns E999.
        /// </summary>
        static messages()
        {
            dicMsg = null;
            dicMsg = new Dictionary<string, string>();
            dicMsg.Add("E001", E001);
            dicMsg.Add("E002", E002);
            dicMsg.Add("E003", E003);
            dicMsg.Add("E004", E004);
            dicMsg.Add("E005", E005);
            dicMsg.Add("E006", E006);
            dicMsg.Add("E007", E007);
            dicMsg.Add("E008", E008);
            dicMsg.Add("E012", E012);
            dicMsg.Add("E014", E014);
            dicMsg.Add("E015", E015);
            dicMsg.Add("E016", E016);
            dicMsg.Add("E017", E017);
            dicMsg.Add("E999", E999);
            dicMsg.Add("W001", W001);
            dicMsg.Add("W002", W002);
            dicMsg.Add("W003", W003);
            dicMsg.Add("W004", W004);
            dicMsg.Add("W005", W005);
            dicMsg.Add("W006", W006);
            dicMsg.Add("I001", I001);
            dicMsg.Add("I002", I002);
            dicMsg.Add("I003", I003);
            dicMsg.Add("I003_2", I003_2);
            dicMsg.Add("I005", I005);
            dicMsg.Add("I006", I006);
            dicMsg.Add("I007", I007);
        }
    }
}
