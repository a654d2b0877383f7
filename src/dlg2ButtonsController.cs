/*
 * Controls a two-button modal dialog loaded from the dlg2Buttons nib, and can hide the second
 * button. The constructors store the message, both labels, the title suffix and the visibility
 * flag, and AwakeFromNib applies them to the outlets once the window loads. Button 1 ends the
 * modal session with YES (1) and button 2 with NO (2), so callers compare the modal result with
 * these two properties to see which was pressed.
 */
using System;
using Foundation;
using AppKit;

namespace mapUpdate
{
    ///<summary>ボタン２つのダイアログ</summary>
    [Register("dlg2ButtonsController")]
    public class dlg2ButtonsController : NSWindowController
    {
        //表示メッセージ
        private string _pMsg;
        ///ボタン１表示文字列
        private string _pBtn1Text;
        ///ボタン２表示文字列
        private string _pBtn2Text;
        ///ダイアログ用表示タイトル
        private string _pDlgID;
        ///ボタン２表示有無
        private bool _isBtn2;

        ///ボタン１押下時の戻り値
        public static nint YES
        {
            // Fixed at 1 and used by btnYesClick as the modal stop code.
            get
            {
                return 1;
            }
        }

        ///ボタン２押下時の戻り値
        public static nint NO
        {
            // Fixed at 2 and used by btnNoClick as the modal stop code.
            get
            {
                return 2;
            }
        }

        //メッセージの表示位置
        private NSTextAlignment _pAlignment = NSTextAlignment.Left;

        #region Constructors
        public dlg2ButtonsController(IntPtr handle) : base(handle)
        {
        }
        [Export("initWithCoder:")]
        public dlg2ButtonsController(NSCoder coder) : base(coder)
        {
        }
        /// <summary>ダイアログコントローラーのコンストラクタ</summary>
        public dlg2ButtonsController() : base("dlg2Buttons")
        {
        }

        /// <summary>ダイアログコントローラーのコンストラクタ</summary>
        /// <abstract>ダイアログ表示ボタン表示名の設定</abstract>
        /// <param name="pMsg">表示メッセージ</param>
        /// <param name="pDlgID">表示タイトル文字列</param>
        /// <remarks>ボタン表示名は”はい”,”いいえ”</remarks>
        public dlg2ButtonsController(string pMsg, string pDlgID) : this(pMsg, "はい", "いいえ", pDlgID)
        {
        }

        /// <summary>ダイアログコントローラーのコンストラクタ</summary>
        /// <abstract>ダイアログ表示ボタン表示名の設定</abstract>
        /// <param name="pMsg">表示メッセージ</param>
        /// <param name="pBtn1Text">ボタン表示名１</param>
        /// <param name="pBtn2Text">ボタン表示名２</param>
        /// <param name="pDlgID">表示タイトル文字列</param>
        /// <remarks>ボタン２は表示する</remarks>
        public dlg2ButtonsController(string pMsg, string pBtn1Text, string pBtn2Text, string pDlgID) : this(pMsg, pBtn1Text, pBtn2Text, pDlgID, true)
        {
        }

        /// <param name="pMsg">表示メッセージ</param>
        /// <param name="pBtn1Text">ボタン表示名１</param>
        /// <param name="pBtn2Text">ボタン表示名２</param>
        /// <param name="pDlgID">表示タイトル文字列</param>
        /// <param name="isBtn2">追加ボタン表示</param>
        public dlg2ButtonsController(string pMsg, string pBtn1Text, string pBtn2Text, string pDlgID, bool isBtn2) : this()
        {
            // Each message constructor ends here after this() has named the nib, so these fields
            // are set before the window loads. pMsg must not be null because of the Replace below.
            // Unlike dlg1ButtonsController, no stack trace is logged for E999 messages.
            common.writeLog(common.ErrorLevel.Level3, "ボタン2ダイアログ作成 ID:" + pDlgID + ",ボタン1:" + pBtn1Text + ",ボタン2:" + pBtn2Text);
            common.writeLog(common.ErrorLevel.Level1, pMsg.Replace("\r\n", " "));
            _pMsg = pMsg;
            _pBtn1Text = pBtn1Text;
            _pBtn2Text = pBtn2Text;
            _isBtn2 = isBtn2;
            _pDlgID = pDlgID;
        }
        #endregion

        /// <summary>
        /// 初期化処理
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
            lblMsg.StringValue = _pMsg;
            lblMsg.Alignment = _pAlignment;
            btnYes.Title = _pBtn1Text;
            btnNo.Title = _pBtn2Text;
            // With isBtn2 false, the No button is hidden, so a button press can only end the
            // dialog with YES.
            btnNo.Hidden = !_isBtn2;
            // Same title layout as the one-button dialog: tool name, common.CURRENT_VERSION, then
            // the dialog ID.
            this.Window.Title = "地図更新ツール(v" + common.CURRENT_VERSION + ") " + _pDlgID;
        }


        /// <summary>
        /// メッセージ表示位置変更するプロパティ
        /// </summary>
        /// <value>メッセージ表示位置</value>
        /// <remarks>初期値は左寄せ</remarks>
        public NSTextAlignment MsgAlign
        {
            get { return _pAlignment; }
            set
            {
                // The value is applied only in AwakeFromNib, so set MsgAlign before the window is
                // loaded for it to take effect.
                _pAlignment = value;
                common.writeLog(common.ErrorLevel.Level3, "メッセージ位置変更" + value.ToString());
            }
        }

        new public dlg2Buttons Window
        {
            // Returns the nib's window typed as dlg2Buttons; the cast throws if the nib holds
            // another window class.
            get { return (dlg2Buttons)base.Window; }
        }

        [Outlet]
        NSButton btnNo { get; set; }

        [Outlet]
        NSButton btnYes { get; set; }

        [Outlet]
        NSTextField lblMsg { get; set; }

        /// <summary>
        /// ボタン2押下
        /// </summary>
        /// <param name="sender">イベント送信元</param>
        [Action("btnNoClick:")]
        void btnNoClick(NSObject sender)
        {
            common.writeLog(common.ErrorLevel.Level3, "ボタン2押下");
            // Ends the modal session with NO, so the caller's modal result is 2.
            NSApplication.SharedApplication.StopModalWithCode(NO);
        }
        /// <summary>
        /// ボタン１押下
        /// </summary>
        /// <param name="sender">イベント送信元</param>
        [Action("btnYesClick:")]
        void btnYesClick(NSObject sender)
        {
            common.writeLog(common.ErrorLevel.Level3, "ボタン1押下");
            // Ends the modal session with YES, so the caller's modal result is 1.
            NSApplication.SharedApplication.StopModalWithCode(YES);
        }

        void ReleaseDesignerOutlets()
        {
            // Disposes each of the three outlets and sets it to null, so later access sees null.
            if (lblMsg != null)
            {
                lblMsg.Dispose();
                lblMsg = null;
            }

            if (btnYes != null)
            {
                btnYes.Dispose();
                btnYes = null;
            }

            if (btnNo != null)
            {
                btnNo.Dispose();
                btnNo = null;
            }
        }
    }
}
