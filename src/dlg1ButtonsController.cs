/*
 * Controls a one-button modal dialog loaded from the dlg1Buttons nib. The constructors store the
 * message, button label and title suffix, and AwakeFromNib copies them and the alignment into the
 * outlets once the window is loaded. Pressing the button ends the modal session with code 1. Each
 * message is logged when the dialog is built, and one carrying E999 also logs the stack trace the
 * Api methods keep in common.Trace.
 */
using System;
using Foundation;
using AppKit;

namespace mapUpdate
{
    /// <summary>
    /// ボタン１つのダイアログ
    /// </summary>
    [Register("dlg1ButtonsController")]
    public class dlg1ButtonsController : NSWindowController
    {
        //表示メッセージ
        private string _pMsg;
        //表示ボタン名
        private string _pBtnText;
        //ダイアログ用表示タイトル
        private string _pDlgID;
        //メッセージ表示位置
        private NSTextAlignment _pAlignment = NSTextAlignment.Left;


        /// <summary>
        /// 生成処理
        /// </summary>
        /// <param name="handle">ハンドル</param>
        #region Constructors

        // Called when created from unmanaged code
        public dlg1ButtonsController(IntPtr handle) : base(handle)
        {
        }
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public dlg1ButtonsController(NSCoder coder) : base(coder)
        {
        }

        /// <summary>
        /// Names the dlg1Buttons nib as the window source; the message constructors chain here
        /// first and then set their fields.
        /// </summary>
        public dlg1ButtonsController() : base("dlg1Buttons")
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="pMsg">表示メッセージ</param>
        /// <param name="pDlgID">表示タイトル文字列</param>
        public dlg1ButtonsController(string pMsg, string pDlgID) : this(pMsg, "閉じる", pDlgID)
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="pMsg">表示メッセージ</param>
        /// <param name="pBtnText">ボタンに表示するラベル</param>
        /// <param name="pDlgID">表示タイトル文字列</param>
        public dlg1ButtonsController(string pMsg, string pBtnText, string pDlgID) : this()
        {
            common.writeLog(common.ErrorLevel.Level3, "ボタン1ダイアログ作成 ID:" + pDlgID + ",ボタン1:" + pBtnText);
            // pMsg must not be null, because Replace is called on it; CRLF pairs become spaces so
            // the log entry stays on one line.
            common.writeLog(common.ErrorLevel.Level1, pMsg.Replace("\r\n", " "));
            // Checks characters 1 to 4, the second to fifth, so a message such as "(E999) ..."
            // triggers the extra log of common.Trace. Messages shorter than five characters skip
            // the check.
            if (pMsg.Length >= 5 && pMsg.Substring(1, 4) == "E999")
            {
                common.writeLog(common.ErrorLevel.Level1, common.Trace);
            }
            _pMsg = pMsg;
            _pBtnText = pBtnText;
            _pDlgID = pDlgID;
        }
        #endregion

        /// <summary>
        /// 初期化処理
        /// </summary>
        public override void AwakeFromNib()
        {
            // The nib is loaded only when the window is first requested, after the constructor has
            // set these fields. MsgAlign must also be set before that point, because changing it
            // later updates only the field, not the label.
            base.AwakeFromNib();
            lblMsg.StringValue = _pMsg;
            lblMsg.Alignment = _pAlignment;
            btn1.Title = _pBtnText;
            // The title is the tool name with common.CURRENT_VERSION, followed by the dialog ID
            // given to the constructor.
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
                _pAlignment = value;
                common.writeLog(common.ErrorLevel.Level3, "メッセージ位置変更：" + value.ToString());
            }
        }

        new public dlg1Buttons Window
        {
            // Hides the base Window property to return the nib's window typed as dlg1Buttons; the
            // cast throws if the nib holds another window class.
            get { return (dlg1Buttons)base.Window; }
        }

        /// <summary>
        /// アウトレットbtn1
        /// </summary>
        /// <value>ダイアログ表示制御に関わるアウトレット</value>
        [Outlet]
        NSButton btn1 { get; set; }

        /// <summary>
        /// アウトレットlblMsg
        /// </summary>
        /// <value>ダイアログ表示制御に関わるアウトレット</value>
        [Outlet]
        NSTextField lblMsg { get; set; }

        /// <summary>
        /// ボタン1押下
        /// </summary>
        /// <param name="sender">イベント送信元</param>
        [Action("btn1Click:")]
        void btn1Click(NSObject sender)
        {
            common.writeLog(common.ErrorLevel.Level3, "ボタン1押下");
            // Ends the running modal session with code 1, which becomes the caller's modal result;
            // this method does not close the window.
            NSApplication.SharedApplication.StopModalWithCode(1);
        }

        void ReleaseDesignerOutlets()
        {
            // Each outlet is disposed and set to null, so later access sees null instead of a
            // released object.
            if (lblMsg != null)
            {
                lblMsg.Dispose();
                lblMsg = null;
            }

            if (btn1 != null)
            {
                btn1.Dispose();
                btn1 = null;
            }
        }

    }
}
