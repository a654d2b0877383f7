/*
 * Drives the map version-update screen. The two-argument constructor stores the installed and
 * newest version strings in static fields, and once the view appears those strings fill two labels
 * and the link button gets a blue attributed title. The end button logs and terminates the
 * application, while the link button logs and opens a fixed web page in the default browser.
 * Because the version fields are static, every instance shows the values from the most recent
 * two-argument construction, and if that constructor was never called the labels receive null.
 */
using AppKit;
using Foundation;
using System;

namespace mapUpdate
{
    [Register("frm001VerUpController")]
    public class frm001VerUpController : AppKit.NSViewController
    {
        /// <summary>
        /// Static, so this value is shared by every instance of this controller, and it is read
        /// only in ViewDidAppear.
        /// </summary>
        private static string _currentVer;
        private static string _latestVer;

        #region コンストラクタ
        /// <summary>
        /// 作成
        /// </summary>
        #region public frm001VerUpController(IntPtr handle) : base(handle)
        public frm001VerUpController(IntPtr handle) : base(handle)
        {
            Initialize();
        }
        #endregion

        /// <summary>
        /// 準備
        /// </summary>
        #region public frm001VerUpController(NSCoder coder) : base(coder)
        [Export("initWithCoder:")]
        public frm001VerUpController(NSCoder coder) : base(coder)
        {
            Initialize();
        }
        #endregion

        /// <summary>
        /// 処理
        /// </summary>
        #region public frm001VerUpController() : base("frm001VerUp", NSBundle.MainBundle)
        public frm001VerUpController() : base("frm001VerUp", NSBundle.MainBundle)
        {
            Initialize();
        }
        #endregion
        #endregion

        #region チェック結果画面の引数ありコンストラクタ

        /// <summary>
        /// 現在のバージョンと最新バージョンを受け取るチェック結果コンストラクタ
        /// </summary>
        #region public frm001VerUpController(string pCurrentVer, string pLatestVer) : this()
        public frm001VerUpController(string pCurrentVer, string pLatestVer) : this()
        {

            // Runs after this() has loaded the frm001VerUp nib from the main bundle, so the
            // versions are stored before the view can appear.
            _currentVer = pCurrentVer;
            _latestVer = pLatestVer;
        }
        #endregion
        #endregion

        private void Initialize()
        {
        }

        #region スーパーマップビューコントローラの初期メソッド

        ///<summary>
        ///XIB ファイルがロードされ、実行する準備が整った直後に実行されるアクション．
        ///ここではウィンドウのタイトルを設定する．
        ///</summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            // トレース出力
            common.writeLog(common.ErrorLevel.Level3, "画面001(地図バージョンアップ画面作成)");

            // 他の画面を一度開き、元に戻した際にウィンドウのタイトルが上書きされる為、
            // この画面が表示されるタイミングでタイトルを上書きする。
            NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title =
                "地図更新ツール(v" + common.CURRENT_VERSION + ") 001";
        }

        ///<summary>
        ///XIB ファイルがロードされた後に実行されるアクション．
        ///</summary>
        public override void ViewDidLoad()
        {
        }

        /// <summary>
        /// 地図バージョンアップ画面が表示された直後に実行されるアクション
        /// </summary>
        public override void ViewDidAppear()
        {
            // 現在のバージョンをラベルにセットする
            lblOldVersion.StringValue = _currentVer;

            // 最新のバージョンをラベルにセットする
            lblNewVersion.StringValue = _latestVer;

            // リンク先リンクラベルを青色にする
            NSMutableDictionary dictionary = new NSMutableDictionary();
            // NSColor and NSFont are the string values of the foreground-color and font attribute
            // names, so the title keeps the button's existing font and only turns blue.
            NSColor color = NSColor.Blue;
            NSFont font = btnUrl.Font;
            dictionary.SetValueForKey(color, new NSString("NSColor"));
            dictionary.SetValueForKey(font, new NSString("NSFont"));

            // Replaces whatever title the nib gave the button with the fixed text shown here.
            NSAttributedString text = new NSAttributedString("こちら", dictionary);
            btnUrl.AttributedTitle = text;
        }
        #endregion

        #region 自動メソッド

        #region public new frm001VerUp View
        public new frm001VerUp View
        {
            // Hard cast, which throws InvalidCastException if the nib's root view is not a
            // frm001VerUp.
            get { return (frm001VerUp)base.View; }
        }
        #endregion

        #region private NSButton btnEnd
        /// <summary>
        /// The nib loader sets the outlets, and they stay null until the view is loaded, so
        /// ViewDidAppear depends on loading having happened first.
        /// </summary>
        [Outlet]
        private AppKit.NSButton btnEnd { get; set; }
        #endregion

        #region private NSButton btnUrl
        [Outlet]
        private AppKit.NSButton btnUrl { get; set; }

        #endregion

        #region private NSTextField lblNewVersion
        [Outlet]
        private AppKit.NSTextField lblNewVersion { get; set; }

        #endregion

        #region private NSTextField lblOldVersion
        [Outlet]
        private AppKit.NSTextField lblOldVersion { get; set; }
        #endregion

        #region private void btnEndClick(NSObject sender)
        /// <summary>
        /// The log line is written before Terminate so the button press is recorded even though the
        /// application shuts down.
        /// </summary>
        [Action("btnEndClick:")]
        private void btnEndClick(NSObject sender)
        {
            // トレース出力
            common.writeLog(common.ErrorLevel.Level3, "終了ボタン押下");

            // アプリケーションを終了する
            NSApplication.SharedApplication.Terminate(this);
        }
        #endregion

        #region private void btnUrlClick(NSObject sender)

        /// <summary>
        /// ラベルクリック時に遷移先のURIをブラウザで開く
        /// </summary>
        [Action("btnUrlClick:")]
        private void btnUrlClick(NSObject sender)
        {
            // トレース出力
            common.writeLog(common.ErrorLevel.Level3, "リンククリック");
            // OpenUrl's boolean result is ignored, so a failure to launch the browser is not
            // reported beyond the log line above.
            var workspace = new AppKit.NSWorkspace();
                        workspace.OpenUrl(
                new Foundation.NSUrl("https://mapportal.example/index.html"));

            workspace.Dispose();

        }
        #endregion

        /// <summary>
        /// Disposes each outlet's native wrapper and then nulls the property, and the null checks
        /// mean a second call does nothing.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (btnEnd != null)
            {
                btnEnd.Dispose();
                btnEnd = null;
            }

            if (lblNewVersion != null)
            {
                lblNewVersion.Dispose();
                lblNewVersion = null;
            }

            if (lblOldVersion != null)
            {
                lblOldVersion.Dispose();
                lblOldVersion = null;
            }

            if (btnUrl != null)
            {
                btnUrl.Dispose();
                btnUrl = null;
            }

            #endregion
        }

    }
}
