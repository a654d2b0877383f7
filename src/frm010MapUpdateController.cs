using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Foundation;
using AppKit;
using System.Xml;
using System.ComponentModel;
using CoreGraphics;
namespace mapUpdate
{
    /// <summary>
    /// Register exposes the class to the native runtime under this name so the XIB can create it.
    /// The constructors that take the parent screen are the ones that set frmPrev and isRetry,
    /// which every stage after ViewDidAppear depends on.
    /// </summary>
    [Register("frm010MapUpdateController")]
    public class frm010MapUpdateController : NSViewController
    {
        #region メンバ変数

        /// <summary>
        /// Parent screen: it supplies the selected CMU, the map versions, the per-card temp folder,
        /// the latest map node from the XML and the view and size that screenBack restores. Only
        /// the constructors that take a parent assign it.
        /// </summary>
        private frm007MapInfoController frmPrev;

        /// <summary>
        /// Content size recorded in AwakeFromNib, exposed so a window can be sized to this screen
        /// in the same way screenBack sizes it to frmPrev.viewSize.
        /// </summary>
        public CGSize viewSize
        {
            get { return _viewSize; }
        }
        /// <summary>
        /// When true, ViewDidAppear skips backup and download and goes to mainProcAfterDownload,
        /// and init disables the cancel button. confBackup sets it when the user picks re-run.
        /// </summary>
        private bool isRetry;

        /// <summary>
        /// Lets ViewDidAppear start the pipeline once per showing. screenBack and confBackup set it
        /// back to true when they swap the content view away, so showing this view again starts a
        /// new run.
        /// </summary>
        private bool firstView = true;
        /// <summary>
        /// Handshake for the card check. A worker sets Continue, posts mainIsReadyTheSDdrive to the
        /// main thread and spins until the value becomes Completed or Failed.
        /// </summary>
        private macApi.SDCheckStatus IsSDCheck = macApi.SDCheckStatus.Continue;
        /// <summary>
        /// Same handshake as IsSDCheck, used by mainDeleteProg and mainDeleteState to remove this
        /// card's progress row on the main thread.
        /// </summary>
        private macApi.SDCheckStatus IsDeleteCidFlg = macApi.SDCheckStatus.Continue;
        /// <summary>
        /// The compare process that binaryCompareCheck is running, kept in a field so the cancel
        /// dialog can terminate it. It is set back to null in binaryCompareCheck's finally block.
        /// </summary>
        private NSTask _binaryTask;
        /// <summary>
        /// The extraction process that extractDownloadData is running, kept in a field for the same
        /// cancel handling; it is nulled in that method's finally block.
        /// </summary>
        private NSTask _joinTask;
        /// <summary>
        /// Archive part names still to be downloaded, in sequence order. The completion handler
        /// finds the current part's index here and starts the part at index plus one.
        /// </summary>
        private List<string> dlFilenames = new List<string>();
        /// <summary>
        /// One connection object shared by every part download; the cancel branch of the completion
        /// handler calls Abort on it.
        /// </summary>
        private HttpConnectAsync httpCon = new HttpConnectAsync();

        /// <summary>
        /// Ends in ".7z"; for example, a MAP_FILE_NAME of M gives "M.7z", and the parts are named
        /// "M.7z.001", "M.7z.002" and so on.
        /// </summary>
        private string dlNameCommon = "";   //ダウンロードファイルのヘッダ
        /// <summary>
        /// Set to downloadDir plus "/ext". threadMapUpdate sets it again from the XML, so the
        /// update stage also works on a retry where the download stage never ran in this view.
        /// </summary>
        private string extractDir = "";     //ダウンロードファイルのexec化した時の出力先

        /// <summary>
        /// Set by the cancel dialog on the main thread and by worker stages when a step fails. The
        /// end handlers read it to choose between the next stage and screenBack, and the copy,
        /// compare and download code checks it between steps.
        /// </summary>
        private bool canceled = false;      //中止フラグ
        /// <summary>
        /// Set after the user confirms cancel and cleared in ViewDidAppear when a new run starts.
        /// </summary>
        private bool cancelEnd = false;     //中止完了フラグ(中止処理完了後に中止ボタン連打しても再表示しないようにする)
        /// <summary>
        /// Set by threadMapUpdateStart when formatting or copying fails. threadMapUpdateEnd then
        /// starts no further stage, because the failing step has already posted its dialog and
        /// screenBack.
        /// </summary>
        private bool stoped = false;        //発生発生時、チェックSUM不一致でステータスをStop
        /// <summary>
        /// False while showErrDlg or the cancel dialog runs modally. End handlers on background
        /// threads spin until it is true before posting screenBack, so the window changes only
        /// after the dialog is dismissed.
        /// </summary>
        private bool closed = true;         //ダイアログを閉じたかどうか
        /// <summary>
        /// Cleared on a retry and once extraction succeeds; after that the cancel button shows W004
        /// instead of offering to stop.
        /// </summary>
        private bool cancelEnable = true;   //中止ボタン有効

        /// <summary>
        /// dataBackUp waits on this while the cancel confirmation is open, so a cancel the user is
        /// about to confirm is seen before an error is reported or the next file starts.
        /// </summary>
        private bool flgCancelDlg = false;      //中止ダイアログ表示中かを管理するフラグ
        /// <summary>
        /// Set when verification finds a hash mismatch; threadMapVerificationEnd clears it and
        /// opens the re-run or restore choice in confBackup.
        /// </summary>
        private bool flgRestoration = false;    //地図データ検証エラー発生
        /// <summary>
        /// Set as the last step of a successful verification stage; threadMapVerificationEnd then
        /// shows the completion dialog.
        /// </summary>
        private bool flgComplete = false;       //正常終了
        private bool flgShowDlg = true;         //エラーダイアログを表示するか

        /// <summary>
        /// Handshake value for hashing on the main thread: verifyMapData sets it to string.Empty,
        /// posts mainGetFileMD5Hash and spins until it holds a hash or null. verifyDownloadData
        /// uses a local variable of the same name and does not touch this field.
        /// </summary>
        private string fileHash;        //ファイルのハッシュ値
        /// <summary>
        /// Part count from MAP_FILE_SPLIT_COUNT. The download progress bar uses this plus one as
        /// its maximum, the extra step being extraction.
        /// </summary>
        private int totalDownloadFileNum;//更新データのダウンロードファイル総数
        /// <summary>
        /// Per-card temp folder plus "/" plus the update map version; part files are written here
        /// and extracted into its "ext" subfolder.
        /// </summary>
        private string downloadDir;     //更新データをダウンロードするフォルダのパス
        /// <summary>
        /// Paths of the extracted files that updateMapData copies onto the card.
        /// </summary>
        List<string> updMapFiles;       //地図データ更新ファイルリスト
        /// <summary>
        /// Card paths written by updateMapData, one per file copied; verifyMapData hashes each of
        /// them.
        /// </summary>
        List<string> ckFiles;           //更新後のチェックSUMファイルリスト
        private macApi.ResultStatus threadStatus;   //スレッドのStop判定
        /// <summary>
        /// Passed with the bytes of common.sum to common.EncodeByte in extractDownloadData; the
        /// result is handed to the archive tool as its -p argument.
        /// </summary>
        private byte[] bData = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private CGSize _viewSize;

        /// <summary>
        /// Accepts an element that is exactly 32 hex digits, with optional whitespace or line
        /// breaks around it, and captures the digits as group md5. A 31- or 33-digit value, or one
        /// with other characters, does not match and is dropped by getCheckSumValue.
        /// </summary>
        private static Regex regexMd5sum = new Regex(@"^[\s\r\n]*(?<md5>[0-9a-fA-F]{32})[\s\r\n]*$", RegexOptions.IgnoreCase);

        #endregion

        #region 画面項目定数

        /// <summary>
        /// Stage labels. Each is shown with a "&gt;" prefix while its progress bar is active and
        /// without it when the stage is idle or done.
        /// </summary>
        private const string LBL_BACK_UP = "データバックアップ：";
        private const string LBL_DOWNLOAD = "データダウンロード：";
        private const string LBL_UPDATE = "地図データ更新：";
        private const string LBL_VERIFY = "地図データ検証：";

        #endregion

        #region 定数

        /// <summary>
        /// Subfolder of downloadDir that receives the extracted map files.
        /// </summary>
        private const string DIR_EXTRACT = "ext";

        /// <summary>
        /// Progress state read in mainProc: Update sends the run straight to confBackup, and
        /// Download makes threadUntilDownload skip the backup.
        /// </summary>
        private common._progState interrupState; //中断状態

        /// <summary>
        /// Result of verifyMapData: Failed means a hash mismatch and leads to the restoration
        /// choice, Error means a missing card or an exception and leads back to the parent screen.
        /// </summary>
        public enum resultStatus
        {
            Success,
            Failed,
            Error
        }

        //ダウンロードターゲットのファイルを用途別にグルーピングする辞書（XMLのMAP_FILE_NAMEの定義に応じて設定すること）
        private static Dictionary<string, int> dicMapName = new Dictionary<string, int>()
        {
            {"VERSION.TXT",1},
            {"STATION.KWI",2},
            {"TGNAME.KWI",3}
        };

        #endregion

        #region 中止中ダイアログ用文字列
        /// <summary>
        /// Progress code last written to the progress file: "0" backup, "1-1" download, "1-2"
        /// extraction, "2" update, "3" verification. showErrDlg also puts it into the E999 message.
        /// </summary>
        private string progressState = "";
        #endregion

        #region コンストラクタ

        /// <summary>
        /// Used by the runtime when it wraps an existing native instance.
        /// </summary>
        public frm010MapUpdateController(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created from unmanaged code
        [Export("initWithCoder:")]
        public frm010MapUpdateController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        public frm010MapUpdateController() : base("frm010MapUpdate", NSBundle.MainBundle)
        {
            Initialize();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="pFrmCtl">親画面インスタンス</param>
        public frm010MapUpdateController(frm007MapInfoController pFrmCtl)
            : this(pFrmCtl, false)
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="pFrmCtl">親画面インスタンス</param>
        /// <param name="pIsRetry">リトライフラグ</param>
        public frm010MapUpdateController(frm007MapInfoController pFrmCtl, bool pIsRetry)
            : this()
        {
            Initialize();

            // These must be set before ViewDidAppear, because every stage reads frmPrev and the
            // start path depends on isRetry.
            frmPrev = pFrmCtl;
            isRetry = pIsRetry;
        }

        // Shared initialization code
        void Initialize()
        {
        }

        #endregion
        #region 表示イベント

        /// <summary>
        /// awakeイベント
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            // Captured before any screen resizes the window, so viewSize holds this view's
            // designed size.
            _viewSize = View.Frame.Size;

            common.writeLog(common.ErrorLevel.Level3, "画面010(地図更新画面)作成");
            // Sets the title of the window at index AppDelegate.windowsCount to this screen's
            // number; screenBack sets it back to 007.
            NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title =
                "地図更新ツール(v" + common.CURRENT_VERSION + ") 010";
        }

        /// <summary>
        /// 画面ロード処理
        /// </summary>
        public override void ViewDidLoad()
        {
            // Resets the stage rows and, on a retry, disables cancelling before the view appears.
            init();
        }

        /// <summary>
        /// 画面表示イベント
        /// </summary>
        public override void ViewDidAppear()
        {
            // Without this guard each appearance of the view would start another pipeline over the
            // same shared fields.
            if (firstView)
            {
                firstView = false;
                cancelEnd = false;
                common.StoreProcCID();
                // When the map info check fails, no stage is started from here.
                if (common.ckMapInfoXml("010"))
                {
                    // A retry starts at mainProcAfterDownload on the main thread, using the files
                    // already extracted in the temp folder.
                    if (!isRetry)
                        mainProc();
                    else
                        mainProcAfterDownload();
                }
            }
        }


        #endregion


        #region メソッド

        /// <summary>
        /// 初期化
        /// </summary>
        private void init()
        {
            // Starts with the backup row marked done and the other rows hidden, so a run that
            // skips the backup still shows that row as complete.
            initVisible();

            //リトライ時は中止ボタン押下不可
            if (isRetry)
            {
                common.writeLog(common.ErrorLevel.Level3, "中止不可");
                cancelEnable = false;
            }
        }

        /// <summary>
        /// メイン処理
        /// </summary>
        private void mainProc()
        {
            //更新済みの場合、ダウンロード、更新済、検証を行わない
            //中断状態取得
            string state = "";
            // getProgState also returns a folder through its second argument, which this method
            // does not need.
            string dummy = "";
            interrupState = common.getProgState(ref state, ref dummy);
            // Update means files were already being written to the card, so the user is asked
            // right away whether to re-run the update or restore.
            if (interrupState == common._progState.Update)
            {
                confBackup();
            }
            else
            {
                common.writeLog(common.ErrorLevel.Level3, "データバックアップスレッド 開始");

                // The operation runs threadUntilDownload off the main thread; its completion block
                // runs after that method returns and reads the canceled flag it left behind.
                NSBlockOperation operation0 = new NSBlockOperation();
                operation0.AddExecutionBlock(
                                             () => { threadUntilDownload(); //データ更新用XMLからダウンロードファイルのリストを作成するスレッド
                });

                operation0.CompletionBlock = () => { threadUntilDownloadEnd(); };

                NSOperationQueue queue = new NSOperationQueue();
                queue.AddOperation(operation0);
            }
        }

        /// <summary>
        /// ファイルダウンロードスレッド
        /// </summary>
        private void threadUntilDownload()
        {
            // Cleared first so the end handler only reacts to a failure or cancel in this run.
            canceled = false;

            // Download means the backup finished in an earlier run, so it is not repeated.
            if (interrupState != common._progState.Download)
            {
                //バックアップ処理
                int pTotalFileNum = 0;    //バックアップ総数
                string pBackupDir = "";   //バックアップデータを保存するフォルダのパス
                // Returns the files still to copy, while pTotalFileNum receives the full count
                // including files backed up earlier.
                List<string> pBackFilenames = getBackupFiles(ref pTotalFileNum, ref pBackupDir);

                if (pBackFilenames == null)
                {
                    //ファイル名取得異常（ダイアログ表示済み）
                    canceled = true;
                    return;
                }

                //更新済み範囲で0％表示する
                if (!(updateBackupProgress(pTotalFileNum - pBackFilenames.Count, pTotalFileNum)))
                {
                    //処理で異常発生（ダイアログ表示済み）
                    canceled = true;
                    return;
                }

                //バックアップの更新
                macApi.ResultStatus status = dataBackUp(pBackFilenames, pBackupDir);
                if (status != macApi.ResultStatus.Completed)
                {
                    //バックアップ異常（ダイアログ表示済み）
                    canceled = true;
                    return;
                }
            }
            else
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ処理をスキップ");
            }

            //データ更新用XMLからダウンロードファイルのリストを作成する
            if (!mapDataDownloadStartNotify())
            {
                //地図データダウンロード開始API通知異常（ダイアログ表示済み）
                canceled = true;
                return;
            }
            // An empty return marks failure; the dialog has already been posted.
            dlNameCommon = getDlFileCommon(out totalDownloadFileNum, out downloadDir);
            if (dlNameCommon == "")
            {
                //ファイル名の共通部分取得異常（ダイアログ表示済み）
                canceled = true;
                return;
            }

            dlFilenames = getDownloadFiles(dlNameCommon, totalDownloadFileNum, downloadDir);
            if (dlFilenames == null)
            {
                //リスト取得異常（ダイアログ表示済み）
                canceled = true;
                return;
            }
        }

        /// <summary>
        /// ファイルダウンロードスレッド終了時
        /// </summary>
        private void threadUntilDownloadEnd()
        {
            // Runs on the operation's background thread, which is why it can spin on closed while
            // a dialog is open on the main thread.
            common.writeLog(common.ErrorLevel.Level3, "データバックアップスレッド 終了");
            if (!canceled)
            {
                //データ更新に移行
                BeginInvokeOnMainThread(() =>
                {
                    threadDownloadStart();
                });
            }
            else
            {
                //ダイアログ表示中はフリーズするため非同期で画面遷移する
                while (!closed)
                {
                }
                // Spins until any error dialog posted by the worker has been dismissed, then posts
                // the return to the parent screen.
                BeginInvokeOnMainThread(() =>
                {
                    screenBack();
                });
            }
        }

        /// <summary>
        /// 地図ファイル名の比較(辞書に定義されたファイルを優先し、それ以外は名前順)
        /// </summary>
        /// <param name="pPath1">ファイルパス1</param>
        /// <param name="pPath2">ファイルパス2</param>
        /// <returns>比較結果</returns>
        private static int CompareByMapFileName(string pPath1, string pPath2)
        {
            // Names found in dicMapName, compared in upper case, get their rank and others get
            // int.MaxValue. For example, VERSION.TXT (1) sorts before STATION.KWI (2), which sorts
            // before A.KWI, and two unlisted names fall back to an upper-case comparison of the
            // whole paths.
            int order1 = int.MaxValue;
            int order2 = int.MaxValue;
            string name1 = Path.GetFileName(pPath1).ToUpper();
            string name2 = Path.GetFileName(pPath2).ToUpper();
            if (dicMapName.ContainsKey(name1))
            {
                order1 = dicMapName[name1];
            }
            if (dicMapName.ContainsKey(name2))
            {
                order2 = dicMapName[name2];
            }

            if (order1 == order2)
            {
                return pPath1.ToUpper().CompareTo(pPath2.ToUpper());
            }
            // Reached only when the ranks differ, so this branch never reports equality.
            return order1 > order2 ? 1 : -1;
        }

        /// <summary>
        /// バックアップ対象ファイルリスト取得
        /// </summary>
        /// <param name="pTotalFileNum">ref バックアップ総数</param>
        /// <param name="pBackupDir">ref バックアップデータを保存するフォルダのパス</param>
        /// <returns>バックアップ対象ファイルのリスト(異常時はnull)</returns>
        private List<string> getBackupFiles(ref int pTotalFileNum, ref string pBackupDir)
        {
            common.writeLog(common.ErrorLevel.Level3, "バックアップファイル名取得");
            //現行地図が壊れている場合はバックアップしない
            if (common.IsCorruptedCurrentMap)
            {
                return new List<string>();
            }

            try
            {
                Settings setting = new Settings();
                // Temp folder, then update version, then current version; confBackup checks the
                // same path to tell whether a backup exists.
                pBackupDir = frmPrev.getTempCidDir(setting.TempFolder) + "/" + frmPrev.getUpdateMapVersion() + "/" + frmPrev.getCurrentMapVersion();

                List<string> retFilenames = new List<string>();
                // Takes only the files directly in the card's first drive folder; subfolders are
                // not listed.
                string[] sdFiles = Directory.GetFiles(common.SdDrive.firstDriver);
                retFilenames.AddRange(sdFiles);
                // Entries are removed from the copy in retFilenames while iterating sdFiles, so
                // the loop is not disturbed by the removals.
                foreach (string sdFile in sdFiles)
                {
                    FileAttributes attr = File.GetAttributes(sdFile);
                    if ((attr & FileAttributes.System) == FileAttributes.System
                        || (attr & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "システムファイルまたは隠しファイルのため削除:" + sdFile);
                        retFilenames.Remove(sdFile);
                    }
                }
                // Sorting with the same comparer as the backup folder listing keeps both lists in
                // the same order, so the "last file" in the folder is the one copied most
                // recently.
                retFilenames.Sort(new Comparison<string>(CompareByMapFileName));

                // Counted after hidden and system files are dropped but before already backed-up
                // files are removed, so it is the bar's maximum.
                pTotalFileNum = retFilenames.Count;
                common.writeLog(common.ErrorLevel.Level3, "バックアップファイル総数:" + pTotalFileNum.ToString());

                if (!Directory.Exists(pBackupDir))
                {
                    common.writeLog(common.ErrorLevel.Level3, "バックアップフォルダ作成");
                    Directory.CreateDirectory(pBackupDir);
                }
                else
                {
                    //バックアップ済みのファイルをリストから除外する
                    string[] backedFiles = Directory.GetFiles(pBackupDir);
                    // For example, if the folder already holds A, B and C in sorted order, A and B
                    // are removed from the list and C is copied again, since its copy may have
                    // been interrupted. With one file or none, nothing is excluded.
                    Array.Sort(backedFiles, new Comparison<string>(CompareByMapFileName));
                    //最後のファイルはコピー中の可能性がある為除外の対象外とする
                    for (int i = 0; i < backedFiles.Length - 1; i++)
                    {
                        // Rebuilds the card-side path from the file name so Remove can match the
                        // full paths that Directory.GetFiles put in the list.
                        backedFiles[i] = common.SdDrive.firstDriver + "/" + backedFiles[i].Substring(backedFiles[i].LastIndexOf("/") + 1);
                        common.writeLog(common.ErrorLevel.Level3, "バックアップ除外:" + backedFiles[i]);
                        retFilenames.Remove(backedFiles[i]);
                    }
                }

                return retFilenames;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                BeginInvokeOnMainThread(() =>
                {
                    //エラー発生
                    showErrDlg("E999");
                });
                // A null return tells threadUntilDownload to stop; the E999 dialog has already
                // been posted.
                return null;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップファイル名取得 END");
            }
        }

        /// <summary>
        /// 進捗状態更新(データバックアップ)
        /// </summary>
        /// <returns>True:成功,False:失敗</returns>
        private bool updateBackupProgress(double pValue, double pMaxValue)
        {
            // Runs on the worker thread: the bar setup is posted to the main thread, while the
            // progress file is written here synchronously.
            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(データバックアップ)");

            //進捗表示状態初期化
            BeginInvokeOnMainThread(() =>
            {
                initBackupProgress(pValue, pMaxValue);
            });

            //進捗管理ファイル更新
            progressState = "0";
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル更新:" + progressState);
            try
            {
                Settings setting = new Settings();
                // Records state "0" for this card's CID, which is what lets a later run read its
                // interrupted position.
                progFile.UpdateState(common.SdDrive.strCid, progressState, setting.TempFolder);
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
                BeginInvokeOnMainThread(() =>
                {
                    //進捗管理ファイルの更新エラー
                    showErrDlg("E999");
                });
                return false;
            }

            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(データバックアップ) END");
            return true;
        }

        /// <summary>
        /// 進捗表示状態初期化
        /// </summary>
        private void initBackupProgress(double pValue, double pMaxValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "バックアップ進捗状態準備"
                            + " value:" + pValue.ToString("0") + ",max:" + pMaxValue.ToString("0"));
            prgDataBackup.MaxValue = pMaxValue;
            prgDataBackup.DoubleValue = pValue;

            // When nothing remains (for example value 10 of max 10), the bar and count are hidden
            // and the done label shown.
            if (pMaxValue <= pValue)
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ進捗=完了");
                prgDataBackup.Hidden = true;
                lblDataBackupFileNum.Hidden = true;
                lblDataBackupComp.Hidden = false;
            }
            else
            {
                prgDataBackup.Hidden = false;
                lblDataBackup.StringValue = ">" + LBL_BACK_UP;
                lblDataBackupFileNum.StringValue = pValue.ToString("0") + "/" + pMaxValue.ToString("0");
                lblDataBackupFileNum.Hidden = false;
                lblDataBackupComp.Hidden = true;
            }
        }

        /// <summary>
        /// データバックアップ
        /// </summary>
        /// <param name="pBackFilenames">バックアップ対象ファイルのリスト</param>
        /// <param name="pBackupDir">バックアップ先フォルダ</param>
        /// <returns>処理結果</returns>
        private macApi.ResultStatus dataBackUp(List<string> pBackFilenames, string pBackupDir)
        {
            // Each file gets up to three attempts: delete any old copy, copy, then compare byte
            // for byte. A match adds one to the bar and moves to the next file, a mismatch
            // retries, and a third mismatch shows E012. A failed copy is not retried: it shows
            // E008 when the source is gone and E006 otherwise.
            common.writeLog(common.ErrorLevel.Level3, "データバックアップ");
            try
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ開始");
                for (int i = 0; i < pBackFilenames.Count; i++)
                {
                    //不整合時は3回まで再試行する
                    for (int retry = 1; retry <= 3; retry++)
                    {
                        // The destination keeps the source file name inside the backup folder.
                        string destFilename = pBackupDir + "/" + pBackFilenames[i].Substring(pBackFilenames[i].LastIndexOf("/") + 1);
                        common.writeLog(common.ErrorLevel.Level3, "バックアップ出力先:" + destFilename);
                        common.writeLog(common.ErrorLevel.Level3, "バックアップ開始：" + pBackFilenames[i]);

                        // An existing copy is removed first, because NSFileManager's copy fails
                        // when the destination already exists.
                        if (NSFileManager.DefaultManager.FileExists(destFilename))
                        {
                            NSError removeError = null;
                            NSFileManager.DefaultManager.Remove(destFilename, out removeError);
                        }

                        NSError error = null;
                        bool ret = NSFileManager.DefaultManager.Copy(pBackFilenames[i], destFilename, out error);
                        common.writeLog(common.ErrorLevel.Level3, "バックアップ終了：" + pBackFilenames[i]);

                        if (!ret)
                        {
                            // Waits while the cancel confirmation is open so a confirmed cancel is
                            // reported as Stoped instead of as a copy error.
                            while (flgCancelDlg)
                            {
                            }
                            if (canceled)
                            {
                                return macApi.ResultStatus.Stoped;
                            }
                            if (!File.Exists(pBackFilenames[i]))
                            {
                                //SD抜き取り
                                BeginInvokeOnMainThread(() =>
                                {
                                    showErrDlg("E008");
                                });
                            }
                            else
                            {
                                BeginInvokeOnMainThread(() =>
                                {
                                    showErrDlg("E006");
                                });
                            }
                            return macApi.ResultStatus.Failed;
                        }

                        // The new copy is removed before stopping, so the resume logic in
                        // getBackupFiles lists that file again on a later run.
                        if (canceled)
                        {
                            NSError cancelError = null;
                            NSFileManager.DefaultManager.Remove(destFilename, out cancelError);
                            return macApi.ResultStatus.Stoped;
                        }

                        if (binaryCompareCheck(pBackFilenames[i], destFilename))
                        {
                            common.writeLog(common.ErrorLevel.Level3, "整合性OK");
                            //プログレスバーに加算
                            BeginInvokeOnMainThread(() =>
                            {
                                // The added one is applied to the bar's value at the time the
                                // posted block runs on the main thread.
                                setBackupProgressValue(prgDataBackup.DoubleValue + 1);
                            });

                            //中止ダイアログ表示中は少し待機する
                            int waitCount = 0;
                            while (flgCancelDlg)
                            {
                                waitCount++;
                                if (waitCount == 100)
                                {
                                    break;
                                }
                            }
                            if (canceled)
                            {
                                return macApi.ResultStatus.Stoped;
                            }
                            // Leaves the retry loop and continues with the next file.
                            break;
                        }

                        if (canceled)
                        {
                            return macApi.ResultStatus.Stoped;
                        }
                        common.writeLog(common.ErrorLevel.Level3, "整合性NG");
                        while (flgCancelDlg)
                        {
                        }
                        if (canceled)
                        {
                            return macApi.ResultStatus.Stoped;
                        }

                        // Three mismatches in a row end the backup with the data-mismatch dialog.
                        if (retry == 3)
                        {
                            while (flgCancelDlg)
                            {
                            }
                            if (canceled)
                            {
                                return macApi.ResultStatus.Stoped;
                            }
                            //データ不整合
                            BeginInvokeOnMainThread(() =>
                            {
                                showErrDlg("E012");
                            });
                            return macApi.ResultStatus.Failed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ失敗");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                BeginInvokeOnMainThread(() =>
                {
                    // Any exception during copying is reported as E008 and fails the backup.
                    showErrDlg("E008");
                });
                return macApi.ResultStatus.Failed;
            }

            common.writeLog(common.ErrorLevel.Level3, "バックアップ終了");
            return macApi.ResultStatus.Completed;
        }

        /// <summary>
        /// データバックアップ状況を更新する
        /// </summary>
        /// <param name="pValue">値</param>
        private void setBackupProgressValue(double pValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "バックアップ進捗状態更新 value:" + pValue.ToString("0"));
            prgDataBackup.DoubleValue = pValue;

            lblDataBackupFileNum.StringValue = pValue.ToString("0") + "/" + prgDataBackup.MaxValue.ToString("0");

            //全てのバックアップが完了したとき
            if (pValue == prgDataBackup.MaxValue)
            {
                common.writeLog(common.ErrorLevel.Level3, "バックアップ進捗100%");
                prgDataBackup.Hidden = true;
                lblDataBackupComp.Hidden = false;
                lblDataBackup.StringValue = LBL_BACK_UP;
            }
        }

        /// <summary>
        /// バイナリ比較
        /// </summary>
        /// <param name="pFilePath1">ファイル1</param>
        /// <param name="pFilePath2">ファイル2</param>
        /// <returns>True:一致,False:不一致</returns>
        private bool binaryCompareCheck(string pFilePath1, string pFilePath2)
        {
            // Runs cmp through /bin/sh and waits for it. Exit status 0 means identical; any other
            // status means different, unreadable, or terminated by the cancel dialog. Output and
            // error are sent to pipes that are not read.
            try
            {
                common.writeLog(common.ErrorLevel.Level3, "バイナリチェック開始");
                common.writeLog(common.ErrorLevel.Level3, "binaryCompare ファイル1:" + pFilePath1 + ",ファイル2:" + pFilePath2);

                string shellPath = "/bin/sh";
                // The paths go in as positional parameters $1 and $2, with "sh" as $0, so they are
                // not parsed as part of the command text and spaces in them are kept.
                string[] cmd = { "-c", "cmp \"$1\" \"$2\"", "sh", pFilePath1, pFilePath2 };

                NSPipe outputPipe = new NSPipe();
                NSPipe errorPipe = new NSPipe();
                _binaryTask = new NSTask();
                _binaryTask.LaunchPath = shellPath;
                _binaryTask.Arguments = cmd;
                _binaryTask.StandardOutput = outputPipe;
                _binaryTask.StandardError = errorPipe;

                _binaryTask.Launch();
                // Blocks the calling worker thread until cmp ends or is terminated.
                _binaryTask.WaitUntilExit();

                if (_binaryTask.TerminationStatus == 0)
                {
                    common.writeLog(common.ErrorLevel.Level3, "バイナリチェック正常:" + pFilePath2);
                    return true;
                }

                // A non-zero exit after a cancel usually means the dialog terminated cmp; the copy
                // is then deleted so it is taken again on a later run.
                if (canceled)
                {
                    common.writeLog(common.ErrorLevel.Level3, "バイナリチェック キャンセル:" + pFilePath2);
                    NSError error = null;
                    NSFileManager.DefaultManager.Remove(pFilePath2, out error);
                    return false;
                }

                common.writeLog(common.ErrorLevel.Level3, "バイナリチェック 異常:" + pFilePath2);
                return false;
            }
            finally
            {
                // Clearing the field tells the cancel dialog there is no compare process left to
                // terminate.
                _binaryTask.Dispose();
                _binaryTask = null;
                common.writeLog(common.ErrorLevel.Level3, "バイナリチェック終了");
            }
        }

        #region データダウンロード関連
        /// <summary>
        /// 地図データダウンロード開始API通知
        /// </summary>
        /// <returns>True:成功,False:失敗</returns>
        private bool mapDataDownloadStartNotify()
        {
            // The API returns "0" on success; any other string is passed to showErrDlg as the
            // message code.
            string errCD = Api.StartDataDownload(common.SdDrive.strCid);
            if (errCD != "0")
            {
                BeginInvokeOnMainThread(() =>
                {
                    showErrDlg(errCD);
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// データ更新用XMLからダウンロードファイルのファイル名共通部分を取得
        /// </summary>
        /// <param name="pTotalFileNum">out 総ファイル数</param>
        /// <param name="pDownloadDir">out ダウンロードファイルを保存するディレクトリ</param>
        /// <returns>リスト取得成功:ファイル名の共通部分、リスト取得失敗:空文字</returns>
        private string getDlFileCommon(out int pTotalFileNum, out string pDownloadDir)
        {
            // Reads the map info XML, selects the YEAR node for the selected CMU range and update
            // year, and lets the parent pick the latest map node. For example, MAP_FILE_NAME M and
            // MAP_FILE_SPLIT_COUNT 3 return "M.7z" with pTotalFileNum 3. A missing node or
            // non-numeric count throws and returns "" after posting E999.
            common.writeLog(common.ErrorLevel.Level3, "地図更新XMLからダウンロードファイル名(共通部分)取得 開始");
            pDownloadDir = "";
            pTotalFileNum = 0;
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.Load(common.FILE_PATH_MAP_INFO);

                string cmu = frmPrev.selectedCmuDisp;
                string year = frmPrev.getUpdateMapVersionYear();

                //更新対象とするファイルの条件
                string xPath = "CMU[@range='" + cmu + "']/YEAR[@yyyy='" + year + "']";
                XmlNode yearNode = xml.DocumentElement.SelectSingleNode(xPath);
                XmlNode mapNode = frmPrev.getLatestMapNode(yearNode);

                string filenameCommon = mapNode.SelectSingleNode("MAP_FILE_NAME").InnerText + ".7z";
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイル名(共通):" + filenameCommon);

                pTotalFileNum = int.Parse(mapNode.SelectSingleNode("MAP_FILE_SPLIT_COUNT").InnerText);
                common.writeLog(common.ErrorLevel.Level3, "分割数:" + pTotalFileNum.ToString());

                string state = "";
                string tempDir = "";
                // The temp folder comes from the progress record here, so a resumed run downloads
                // into the folder the earlier run used.
                common.getProgState(ref state, ref tempDir);
                pDownloadDir = frmPrev.getTempCidDir(tempDir) + "/" + frmPrev.getUpdateMapVersion();
                return filenameCommon;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                BeginInvokeOnMainThread(() =>
                {
                    //エラー発生
                    showErrDlg("E999");
                });
                return "";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "地図更新XMLからダウンロードファイル名(共通部分)取得 終了");
            }
        }

        /// <summary>
        /// ファイル名共通部分
        /// </summary>
        /// <param name="pFilenameCommon">ファイル名の共通部分</param>
        /// <param name="pTotalFileNum">総ファイル数</param>
        /// <param name="pDownloadDir">ダウンロードディレクトリ</param>
        /// <returns>ファイル名のリスト</returns>
        private List<string> getDownloadFiles(string pFilenameCommon, int pTotalFileNum, string pDownloadDir)
        {
            common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイルリスト取得");
            try
            {
                //ファイル名の共通部分にシーケンスをつける.
                List<string> retFilenames = new List<string>();
                // Numbers parts from 1 with three digits, so 3 parts give "M.7z.001" to
                // "M.7z.003"; a part number of 1000 or more prints with four digits.
                for (int i = 0; i < pTotalFileNum; i++)
                {
                    retFilenames.Add(pFilenameCommon + "." + (i + 1).ToString("000"));
                }

                common.writeLog(common.ErrorLevel.Level3, "ダウンロードフォルダ存在CK");
                //ダウンロードフォルダの存在判定
                if (!Directory.Exists(pDownloadDir))
                {
                    //ダウンロードディレクトリを作成する
                    common.writeLog(common.ErrorLevel.Level3, "ダウンロードフォルダ作成");
                    Directory.CreateDirectory(pDownloadDir);
                }
                else
                {
                    //ダウンロードしない対象のファイルをリストから除外する.
                    common.writeLog(common.ErrorLevel.Level3, "除外ファイル(ダウンロード済み)取得");
                    // Lists parts already on disk and sorts them without regard to case, so the
                    // numeric suffixes sort in sequence.
                    string[] exclusionFiles = Directory.GetFiles(pDownloadDir, pFilenameCommon + ".*");
                    Array.Sort(exclusionFiles, StringComparer.OrdinalIgnoreCase);
                    //最後のファイルはローカルに保存中の可能性がある為Excludeの対象外とする
                    for (int i = 0; i < exclusionFiles.Length - 1; i++)
                    {
                        exclusionFiles[i] = exclusionFiles[i].Substring(exclusionFiles[i].LastIndexOf("/") + 1);
                        common.writeLog(common.ErrorLevel.Level3, "ダウンロード除外：" + exclusionFiles[i]);
                        retFilenames.Remove(exclusionFiles[i]);
                    }
                }

                return retFilenames;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイルリスト取得 例外発生");
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                BeginInvokeOnMainThread(() =>
                {
                    //エラー発生
                    showErrDlg("E999");
                });
                return null;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイルリスト取得 END");
            }
        }

        /// <summary>
        /// ファイルダウンロードスレッド
        /// </summary>
        private void threadDownloadStart()
        {
            // Runs on the main thread, posted from threadUntilDownloadEnd, so the progress helper
            // can show dialogs directly.
            common.writeLog(common.ErrorLevel.Level3, "ファイルダウンロードスレッド 開始");
            //進捗表示状態初期化
            if (!updateDownloadProgress(dlFilenames.Count, totalDownloadFileNum))
            {
                //進捗管理ファイル更新エラー
                canceled = true;
                screenBack();
                return;
            }

            //ファイルダウンロード開始
            dataDownload();
        }

        /// <summary>
        /// 進捗状態更新(データダウンロード)
        /// </summary>
        /// <returns>True:成功,False:失敗</returns>
        private bool updateDownloadProgress(int pFileNum, int pTotalNum)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データダウンロード)");

            //進捗表示状態初期化
            initDownloadProgress(pTotalNum - pFileNum, pTotalNum + 1);

            //SDドライブ確認
            //中止確認後で存在CK(コードの再利用)はSDアクセスはしていない
            //よって中止確認時にSDを抜かれてデータダウンロードスレッドが起動されてもエラーは発生しない
            if (!common.IsCorruptedCurrentMap)
            {
                if (!common.IsReadyTheSDdrive())
                {
                    showErrDlg("E008");
                    return false;
                }
            }

            //進捗管理ファイル更新
            progressState = "1-1";
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル更新:" + progressState);
            try
            {
                Settings setting = new Settings();
                progFile.UpdateState(common.SdDrive.strCid, progressState, setting.TempFolder);
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
                //進捗管理ファイルの更新エラー
                showErrDlg("E999");
                return false;
            }

            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データダウンロード) END");
            return true;
        }

        /// <summary>
        /// 進捗表示状態初期化
        /// </summary>
        private void initDownloadProgress(double pValue, double pMaxValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "ダウンロード進捗状態準備"
                            + " value:" + pValue.ToString("0") + ",max:" + pMaxValue.ToString("0"));
            prgDataDL.MaxValue = pMaxValue;
            prgDataDL.DoubleValue = pValue;

            // From updateDownloadProgress the value is at most the part count, below the max of
            // count plus one, so the else branch applies.
            if (pMaxValue <= pValue)
            {
                common.writeLog(common.ErrorLevel.Level3, "ダウンロード進捗=完了");
                prgDataDL.Hidden = true;
                lblDataDLFileNum.Hidden = true;
                lblDataDLComp.Hidden = false;
            }
            else
            {
                prgDataDL.Hidden = false;
                lblDataDLFileNum.Hidden = false;
                lblDataDLComp.Hidden = true;
                lblDataDL.StringValue = ">" + LBL_DOWNLOAD;
                lblDataDLFileNum.StringValue = pValue.ToString("0") + "/" + pMaxValue.ToString("0");
            }
        }

        /// <summary>
        /// データダウンロード
        /// </summary>
        private void dataDownload()
        {
            // Starts only the first remaining part; each later part is started from
            // HttpConnectAsync_DownloadFileCompleted after the previous one verifies.
            try
            {
                common.writeLog(common.ErrorLevel.Level3, "データダウンロード");

                //CMU版数名取得
                string cmuName;
                // The CMU version name becomes a folder segment of each part's URL.
                string errCD = common.getCmuVersionName(frmPrev.selectedCmuDisp, out cmuName);
                if (errCD != "0")
                {
                    BeginInvokeOnMainThread(() =>
                    {
                        showErrDlg(errCD);
                        screenBack();
                    });
                    canceled = true;
                    return;
                }

                // Throws when the XML cannot be read, which is handled by the catch below with
                // E999 and a return to the parent screen.
                string downloadUrl = getDownloadUrl();

                common.writeLog(common.ErrorLevel.Level3, "ダウンロード開始");
                bool ret = dataDownloadStart(downloadUrl, dlFilenames[0], cmuName);
                if (!ret)
                {
                    //ダウンロード異常（ダイアログ表示済み）
                    canceled = true;
                    BeginInvokeOnMainThread(() =>
                    {
                        screenBack();
                    });
                }
            }
            catch (Exception ex)
            {
                canceled = true;
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                BeginInvokeOnMainThread(() =>
                {
                    showErrDlg("E999");
                    screenBack();
                });
            }
        }

        /// <summary>
        /// データダウンロード(1ファイル分)
        /// </summary>
        /// <param name="pUrlCmn">URL共通部分</param>
        /// <param name="pDownloadFileName">ダウンロードファイル名</param>
        /// <returns>True:成功,False:失敗</returns>
        private bool dataDownloadStart(string pUrlCmn, string pDownloadFileName, string pCmuName)
        {
            try
            {
                //イベントハンドラ作成
                HttpConnectAsync.DlProgressChangedEventHandler dlProgFunc = new HttpConnectAsync.DlProgressChangedEventHandler(download_ProgressChanged);
                HttpConnectAsync.DlCompletedEventHandler dlCompFunc = new HttpConnectAsync.DlCompletedEventHandler(HttpConnectAsync_DownloadFileCompleted);

                string destPath = downloadDir + "/" + pDownloadFileName;
                common.writeLog(common.ErrorLevel.Level3, "ダウンロード出力先:" + destPath);

                //ダウンロードファイルパス作成
                string filepath = pUrlCmn + pCmuName + "/" + pDownloadFileName;
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードURL:" + filepath);

                common.writeLog(common.ErrorLevel.Level3, "ダウンロード開始：" + pDownloadFileName);

                // A false return means the transfer was not started; E999 is posted and the caller
                // returns to the parent screen.
                if (!httpCon.Download(pUrlCmn, pCmuName, filepath, destPath, pDownloadFileName, dlProgFunc, dlCompFunc))
                {
                    BeginInvokeOnMainThread(() =>
                    {
                        showErrDlg("E999");
                    });
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                BeginInvokeOnMainThread(() =>
                {
                    showErrDlg("E999");
                });
                return false;
            }
        }

        /// <summary>
        /// 地図データダウンロードURL取得
        /// </summary>
        /// <returns>地図データダウンロードURL</returns>
        private string getDownloadUrl()
        {
            common.writeLog(common.ErrorLevel.Level3, "地図データダウンロードURL取得");
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.Load(common.FILE_PATH_MAP_INFO);

                string dlUrl = xml.DocumentElement.SelectSingleNode("DOWNLOAD_URL").InnerText;
                // Adds the trailing slash that dataDownloadStart relies on when appending the CMU
                // name.
                if (dlUrl[dlUrl.Length - 1] != '/')
                    dlUrl += "/";
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードURL:" + dlUrl);

                return dlUrl;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Called as the transfer progresses; when canceled is set it marks the event cancelled,
        /// which is how the cancel dialog's choice reaches the running download.
        /// </summary>
        private void download_ProgressChanged(Object sender, CancelEventArgs e)
        {
            //中止ボタン押下時
            if (canceled)
            {
                e.Cancel = true;
                threadStatus = macApi.ResultStatus.Stoped;
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードキャンセル");
            }
        }

        /// <summary>
        /// ダウンロード終了後
        /// </summary>
        /// <param name="sender">機能ユーザトークン</param>
        /// <param name="pUrlCmn">URL共通部分</param>
        /// <param name="pCmuName">CMU版数名</param>
        /// <param name="pDestPath">完了ファイル出力先パス</param>
        /// <param name="pDownloadFileName">ダウンロードファイル名</param>
        /// <param name="e">ダウンロードイベント情報</param>
        private void HttpConnectAsync_DownloadFileCompleted(object sender, string pUrlCmn, string pCmuName, string pDestPath, string pDownloadFileName, AsyncCompletedEventArgs e)
        {
            // Handles one finished part in three ways. A cancel removes the partial file and
            // returns to the parent screen. An error shows E005, or E999 if the partial file
            // cannot be removed. A successful transfer is checked against its MD5, then either
            // adds one to the bar and starts the next part or extraction, or deletes the file and
            // shows E005 or E999.
            common.writeLog(common.ErrorLevel.Level3, "ダウンロード終了：" + pDownloadFileName);
            string errCd = "";
            if (e.Cancelled)
            {
                //中止処理
                httpCon.Abort();

                //ダウンロード先のファイル削除
                NSError error = null;
                // When no file exists, error stays null and the return to the parent screen below
                // still runs.
                if (NSFileManager.DefaultManager.FileExists(pDestPath))
                {
                    NSFileManager.DefaultManager.Remove(pDestPath, out error);
                    if (error == null)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "ダウンロード未完了データ削除:" + pDestPath);
                    }
                    else
                    {
                        // A failed delete posts its own dialog and return, and the wait-and-return
                        // below is skipped because error is set.
                        threadStatus = macApi.ResultStatus.Failed;
                        //ファイル削除失敗
                        BeginInvokeOnMainThread(() =>
                        {
                            showErrDlg("E999");
                            screenBack();
                        });
                    }
                }
                // Waits for any open dialog to close before posting the return, as the other end
                // handlers do.
                if (error == null)
                {
                    //ダイアログ表示中はフリーズするため非同期で画面遷移する
                    while (!closed)
                    {
                    }
                    BeginInvokeOnMainThread(() =>
                    {
                        screenBack();
                    });
                }
            }
            else if (e.Error != null)
            {
                //ダウンロード失敗
                common.writeLog(common.ErrorLevel.Level3, "ダウンロード失敗");
                //ダウンロード失敗(ダイアログ表示のエラーコード)
                errCd = "E005";

                //ダウンロード途中のファイルを削除する
                if (NSFileManager.DefaultManager.FileExists(pDestPath))
                {
                    NSError error;
                    NSFileManager.DefaultManager.Remove(pDestPath, out error);
                    if (error == null)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "ダウンロード未完了データ削除:" + pDestPath);
                    }
                    else
                    {
                        //ダウンロード完了データ削除失敗場合のダイアログ表示エラーコード
                        errCd = "E999";
                    }
                }

                BeginInvokeOnMainThread(() =>
                {
                    showErrDlg(errCd);
                    screenBack();
                });
            }
            else
            {
                // MD5 CKSUM 検証
                if (verifyDownloadData(pDestPath))
                {
                    common.writeLog(common.ErrorLevel.Level3, "整合性OK");
                    //プログレスバーに加算
                    BeginInvokeOnMainThread(() =>
                    {
                        setDownloadProgressValue(prgDataDL.DoubleValue + 1);
                    });

                    // Finds the finished part's position in dlFilenames to choose what comes next;
                    // for example, finishing index 2 of 3 parts starts extraction.
                    int dlIndex = dlFilenames.IndexOf(pDownloadFileName);
                    //最終ファイルの着
                    if (dlIndex + 1 == dlFilenames.Count)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "ファイルダウンロードスレッド 終了");
                        BeginInvokeOnMainThread(() =>
                        {
                            // Extraction setup is posted to the main thread because
                            // threadDownloadJoin touches the views and may show a dialog directly.
                            threadDownloadJoin();
                        });
                    }
                    else
                    {
                        //次のファイルダウンロード開始
                        bool ret = dataDownloadStart(pUrlCmn, dlFilenames[dlIndex + 1], pCmuName);
                        if (!ret)
                        {
                            //処理でエラーの場合は待機して退避
                            while (!closed)
                            {
                            }
                            BeginInvokeOnMainThread(() =>
                            {
                                screenBack();
                            });
                        }
                    }
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level3, "整合性NG");
                    common.writeLog(common.ErrorLevel.Level3, "不整合データ削除");

                    //ダウンロード途中のファイルを削除する
                    NSError error;
                    // The bad file is removed so a later run does not count it as already
                    // downloaded when building the part list.
                    NSFileManager.DefaultManager.Remove(pDestPath, out error);
                    //ダウンロード失敗(ダイアログ表示のエラーコード)
                    errCd = "E005";

                    if (error != null)
                    {
                        //ダウンロード失敗
                        errCd = "E999";
                    }
                    BeginInvokeOnMainThread(() =>
                    {
                        showErrDlg(errCd);
                        screenBack();
                    });
                }
            }
        }

        /// <summary>
        /// ダウンロードデータ検証
        /// </summary>
        /// <returns>True:検証成功,False:検証失敗</returns>
        private bool verifyDownloadData(string pCkFilename)
        {
            // Looks up the expected archive checksum by part name and compares it with the file's
            // MD5 ignoring case, so lowercase values in the XML match the uppercase hex from
            // getFileMD5Hash. Exceptions are logged and rethrown to the completion handler.
            common.writeLog(common.ErrorLevel.Level3, "ダウンロードデータ検証");
            try
            {
                //ファイル名
                string filename = pCkFilename.Substring(pCkFilename.LastIndexOf("/") + 1);
                common.writeLog(common.ErrorLevel.Level3, "検証ファイル名：" + filename);

                //XMLのハッシュ値取得
                string checkSumValue = getArcCheckSumValue(filename);
                common.writeLog(common.ErrorLevel.Level3, "XMLのARCHIVE_CHECK_SUM:" + checkSumValue);

                //ダウンロード済みデータのハッシュ値取得
                string fileHash = getFileMD5Hash(pCkFilename);
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードデータのMD5:" + fileHash);

                //不整合チェック
                if (String.Compare(checkSumValue, fileHash, true) == 0)
                {
                    common.writeLog(common.ErrorLevel.Level3, "同一ハッシュ値");
                    return true;
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level3, "不整合ハッシュ値");
                    return false;
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードデータ検証 END");
            }
        }

        /// <summary>
        /// ARCHIVE_CHECK_SUM_VALUE取得
        /// </summary>
        /// <param name="pFilename">ファイル名</param>
        /// <returns>ARCHIVE_CHECK_SUM_VALUE</returns>
        private string getArcCheckSumValue(string pFilename)
        {
            // Returns the CHECK_SUM_VALUE of the first ARCHIVE_CHECK_SUM whose FILE_NAME equals
            // the part name exactly, including case.
            common.writeLog(common.ErrorLevel.Level3, "ARCHIVE_CHECK_SUM_VALUE取得");
            try
            {
                //更新用ファイルを取得する為の条件を作成する
                XmlDocument xml = new XmlDocument();
                xml.Load(common.FILE_PATH_MAP_INFO);

                string cmu = frmPrev.selectedCmuDisp;
                string year = frmPrev.getUpdateMapVersionYear();

                //更新対象とするファイルの条件
                string xPath = "CMU[@range='" + cmu + "']/YEAR[@yyyy='" + year + "']";
                XmlNode yearNode = xml.DocumentElement.SelectSingleNode(xPath);
                XmlNode mapNode = frmPrev.getLatestMapNode(yearNode);
                XmlNodeList arks = mapNode.SelectNodes("ARCHIVE_CHECK_SUM");

                for (int i = 0; i < arks.Count; i++)
                {
                    if (arks[i].SelectSingleNode("FILE_NAME").InnerText == pFilename)
                    {
                        string ret = arks[i].SelectSingleNode("CHECK_SUM_VALUE").InnerText;
                        common.writeLog(common.ErrorLevel.Level3, "Filename:" + pFilename
                                        + ",  CHECK_SUM_VALUE:" + ret);
                        return ret;
                    }
                }
                common.writeLog(common.ErrorLevel.Level3, "対象CHECK_SUM_VALUE無し");
                return "";
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ARCHIVE_CHECK_SUM_VALUE取得 END");
            }
        }

        /// <summary>
        /// データダウンロード状況を更新する
        /// </summary>
        /// <param name="pValue">値</param>
        private void setDownloadProgressValue(double pValue)
        {
            // Called on the main thread for each verified part and for the extraction step.
            common.writeLog(common.ErrorLevel.Level3, "ダウンロード進捗状態更新 value:" + pValue.ToString("0"));
            prgDataDL.DoubleValue = pValue;

            lblDataDLFileNum.StringValue = pValue.ToString("0") + "/" + prgDataDL.MaxValue.ToString("0");

            //全てのダウンロードが完了したとき
            if (pValue == prgDataDL.MaxValue)
            {
                common.writeLog(common.ErrorLevel.Level3, "ダウンロード進捗100%");
                prgDataDL.Hidden = true;
                lblDataDLComp.Hidden = false;
                lblDataDL.StringValue = LBL_DOWNLOAD;
            }
        }
        #endregion

        /// <summary>
        /// ファイル結合(解凍)スレッド
        /// </summary>
        private void threadDownloadJoin()
        {
            // Runs on the main thread: it records state "1-2", then hands the extraction to a
            // background operation whose completion block picks the next stage.
            common.writeLog(common.ErrorLevel.Level3, "ファイル結合スレッド 開始");
            //進捗表示状態初期化
            if (!updateDownloadProgress2())
            {
                //進捗管理ファイル更新エラー
                canceled = true;
                screenBack();
                return;
            }

            //ファイル結合開始
            NSBlockOperation operation0 = new NSBlockOperation();
            operation0.AddExecutionBlock(() =>
            {
                threadDownloadJoinStart(); //ダウンロードデータを結合(解凍)するスレッド
            });

            operation0.CompletionBlock = () =>
            {
                threadDownloadJoinEnd();
            };

            NSOperationQueue queue = new NSOperationQueue();
            queue.AddOperation(operation0);
        }

        /// <summary>
        /// 進捗状態更新(地図データダウンロード)
        /// </summary>
        /// <returns>True:成功,False:失敗</returns>
        private bool updateDownloadProgress2()
        {
            // Called on the main thread, so the card error is shown directly, while the
            // progress-file error is posted.
            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データ結合前)");

            //進捗表示状態初期化(存在CK以外はないので表示しない)
            //SDドライブ確認
            //中止確認後で存在CK(コードの再利用)はSDアクセスはしていない
            //よって中止確認時にSDを抜かれてデータダウンロードスレッドが起動されてもエラーは発生しない
            if (!common.IsCorruptedCurrentMap)
            {
                if (!common.IsReadyTheSDdrive())
                {
                    showErrDlg("E008");
                    return false;
                }
            }

            //進捗管理ファイル更新
            progressState = "1-2";
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル更新:" + progressState);
            try
            {
                Settings setting = new Settings();
                progFile.UpdateState(common.SdDrive.strCid, progressState, setting.TempFolder);
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
                BeginInvokeOnMainThread(() =>
                {
                    //進捗管理ファイルの更新エラー
                    showErrDlg("E999");
                });
                return false;
            }

            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データ結合前) END");
            return true;
        }

        /// <summary>
        /// データ統合スレッド(解凍)
        /// </summary>
        private void threadDownloadJoinStart()
        {
            // The map update start notice goes out before extraction; a non-"0" reply cancels the
            // run after its dialog.
            if (!mapDataUpdateStartNotify())
            {
                //地図データ更新開始API通知異常（ダイアログ表示済み）
                canceled = true;
                return;
            }
            extractDir = downloadDir + "/" + DIR_EXTRACT;
            //分割された最初の一つのファイル名取得
            string extractFilename = downloadDir + "/" + dlNameCommon + ".001";
            if (extractDownloadData(extractDir, extractFilename))
            {
                //プログレスバーに加算
                BeginInvokeOnMainThread(() =>
                {
                    // Fills the extra extraction step on the bar; for example, with 3 parts it
                    // goes from 3/4 to 4/4 and the done label appears.
                    setDownloadProgressValue(prgDataDL.DoubleValue + 1);
                });
            }
            else
            {
                canceled = true;
            }
        }

        /// <summary>
        /// データ統合終了
        /// </summary>
        private void threadDownloadJoinEnd()
        {
            // Runs on the background thread after extraction; success disables cancelling, because
            // from here on the card is rewritten.
            common.writeLog(common.ErrorLevel.Level3, "ファイル結合スレッド 終了");
            if (canceled)
            {
                //ダイアログ表示中はフリーズするため非同期で画面遷移する
                while (!closed)
                {
                }
                BeginInvokeOnMainThread(() =>
                {
                    screenBack();
                });
            }
            else
            {
                common.writeLog(common.ErrorLevel.Level3, "中止不可");
                cancelEnable = false;
                //地図を更新する
                BeginInvokeOnMainThread(() =>
                {
                    mainProcAfterDownload();
                });
            }
        }

        /// <summary>
        /// 地図データ更新開始API通知
        /// </summary>
        /// <returns>True:成功,False:失敗</returns>
        private bool mapDataUpdateStartNotify()
        {
            // Same reply rule as the download start notice: "0" succeeds and any other string is
            // shown as a dialog code.
            string errCD = Api.StartMapUpdate(common.SdDrive.strCid);
            if (errCD != "0")
            {
                BeginInvokeOnMainThread(() =>
                {
                    showErrDlg(errCD);
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// ダウンロードデータを結合する
        /// </summary>
        /// <param name="pDestDir">結合先</param>
        /// <param name="pExtractFilename">結合ファイル名</param>
        /// <returns>True:成功,False:失敗</returns>
        private bool extractDownloadData(string pDestDir, string pExtractFilename)
        {
            // Extracts the split archive into pDestDir with the archive tool at common.FILE_7ZIP,
            // overwriting existing files without prompting, and waits for the process. Exit status
            // 0 is success. A non-zero exit posts no dialog here; the caller sets canceled and
            // threadDownloadJoinEnd returns to the parent screen.
            common.writeLog(common.ErrorLevel.Level3, "ダウンロードデータ結合");
            try
            {
                //圧縮解凍ツールのオプションを直うちする
                byte[] b = System.Text.Encoding.UTF8.GetBytes(common.sum);
                byte[] steel = common.EncodeByte(bData, b);
                String str = System.Text.Encoding.UTF8.GetString(steel);

                // This string is written only to the log; the command that runs is the one in
                // shellCmd.
                string option = String.Format("x -aoa -y -r \"{0}\" -o\"{1}\"/*",
                                                pExtractFilename, pDestDir);
                common.writeLog(common.ErrorLevel.Level3, "結合オプション：" + option);

                //解凍・結合（プロセスが生成されるためタイムアウト回避）
                string shellPath = "/bin/sh";           //安全性確認済：システム資源
                string shellCmd = String.Format("{0} x -aoa -y -r \"$1\" -o\"$2\"/* -p\"$3\"", common.FILE_7ZIP);
                // The part path, destination folder and password become $1, $2 and $3 of the shell
                // command, with "sh" as $0.
                string[] cmd = { "-c", shellCmd, "sh", pExtractFilename, pDestDir, str };      //安全性確認済：システム資源/シグネチャ取得ファイルパス

                NSPipe outputPipe = new NSPipe();
                NSPipe errorPipe = new NSPipe();
                _joinTask = new NSTask();
                _joinTask.LaunchPath = shellPath;
                _joinTask.Arguments = cmd;
                _joinTask.StandardOutput = outputPipe;
                _joinTask.StandardError = errorPipe;

                _joinTask.Launch();
                _joinTask.WaitUntilExit();

                common.writeLog(common.ErrorLevel.Level3, "結合終了");
                //成功
                if (_joinTask.TerminationStatus == 0)
                {
                    common.writeLog(common.ErrorLevel.Level3, "結合成功");
                    return true;
                }
                else
                {
                    //中断
                    if (canceled)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "結合中断");
                        return false;
                    }
                    else
                    {
                        common.writeLog(common.ErrorLevel.Level3, "結合失敗");
                        common.Trace = String.Join("\r\n", NSThread.NativeCallStack);
                        common.writeLog(common.ErrorLevel.Level1, "結合エラー エラーコード:" + _joinTask.TerminationStatus);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                BeginInvokeOnMainThread(() =>
                {
                    showErrDlg("E999");
                });
                return false;
            }
            finally
            {
                // Clearing the field tells the cancel dialog there is no extraction process left
                // to terminate.
                _joinTask.Dispose();
                _joinTask = null;
                common.writeLog(common.ErrorLevel.Level3, "ダウンロードデータ結合 END");
            }
        }

        /// <summary>
        /// データ更新メイン処理(解凍後)
        /// </summary>
        private void mainProcAfterDownload()
        {
            // Shows the download row as done, which matters on a retry where that row was never
            // updated in this view.
            lblDataDLComp.Hidden = false;

            stoped = false;

            threadAfterDownload();
        }

        /// <summary>
        /// ファイル更新スレッド
        /// </summary>
        private void threadAfterDownload()
        {
            // Runs on the main thread despite its name; a false result means threadMapUpdate has
            // already shown its dialog modally, so closed is true by the time it is checked.
            common.writeLog(common.ErrorLevel.Level3, "地図データ更新スレッド 開始");
            if (!threadMapUpdate())
            {
                while (!closed)
                {
                }
                screenBack();
            }
        }

        /// <summary>
        /// 地図データ更新スレッド
        /// </summary>
        /// <returns>True:スレッド開始,False:スレッド未開始</returns>
        private bool threadMapUpdate()
        {
            //更新データ一覧の一時フォルダまでのパスを取得する
            string fDownloadDir;
            int totalFileNum;
            // Recomputes the archive name and folders from the XML so the update stage works on a
            // retry too.
            dlNameCommon = getDlFileCommon(out totalFileNum, out fDownloadDir);
            extractDir = fDownloadDir + "/" + DIR_EXTRACT;

            //地図更新ファイルリストを作成する
            //更新データファイルの一時フォルダパス + 圧縮ファイルの拡張子を除いた名前
            updMapFiles = getUpdateMapFiles(extractDir + "/" + dlNameCommon.Substring(0, dlNameCommon.IndexOf(".")));
            if (updMapFiles == null)
            {
                //ファイル名リスト取得失敗
                showErrDlg("E999");
                return false;
            }

            //進捗表示状態初期化
            if (!updateMapUpdProgress(updMapFiles.Count))
            {
                //処理でエラーの場合は待機
                return false;
            }

            NSBlockOperation operation0 = new NSBlockOperation();
            operation0.AddExecutionBlock(() =>
            {
                threadMapUpdateStart();//地図データ更新スレッド
            });

            operation0.CompletionBlock = () =>
            {
                threadMapUpdateEnd();//地図データ更新スレッド終了
            };

            NSOperationQueue queue = new NSOperationQueue();
            queue.AddOperation(operation0);
            return true;
        }

        /// <summary>
        /// 進捗状態更新(地図データ更新)
        /// </summary>
        /// <returns>True:成功,False:失敗</returns>
        private bool updateMapUpdProgress(int pFileNum)
        {
            // For example, 5 files give a bar of 0/6; updateMapData moves it to 1/6 before copying
            // and to 6/6 after the fifth file.
            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データ更新)");

            //進捗表示状態初期化
            initMapUpdProgress(0, pFileNum + 1);

            //進捗管理ファイル更新
            progressState = "2";
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル更新:" + progressState);
            try
            {
                Settings setting = new Settings();
                progFile.UpdateState(common.SdDrive.strCid, progressState, setting.TempFolder);
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
                //進捗管理ファイルの更新エラー
                showErrDlg("E999");
                return false;
            }

            common.writeLog(common.ErrorLevel.Level3, "SD状態変更：書き換え中");
            // From here an E999 message reports the card as being written.
            common.SDState = common.eSdState.Writing;

            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データ更新) END");
            return true;
        }

        /// <summary>
        /// 進捗表示状態初期化
        /// </summary>
        private void initMapUpdProgress(double pValue, double pMaxValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "地図データ更新進捗状態準備"
                            + " value:" + pValue.ToString("0") + ",max:" + pMaxValue.ToString("0"));
            prgMapUpd.MaxValue = pMaxValue;
            prgMapUpd.DoubleValue = pValue;

            prgMapUpd.Hidden = false;
            lblMapUpd.StringValue = ">" + LBL_UPDATE;
            lblMapUpdFileNum.StringValue = pValue.ToString("0") + "/" + pMaxValue.ToString("0");
            lblMapUpdFileNum.Hidden = false;
        }

        /// <summary>
        /// 更新地図ファイルリスト作成
        /// </summary>
        /// <param name="pExtDir">解凍されたフォルダ名パス</param>
        /// <returns>更新地図ファイルリスト</returns>
        private List<string> getUpdateMapFiles(string pExtDir)
        {
            // Lists only the files directly inside the extracted folder, in the order the file
            // system returns them, and throws when the folder is missing.
            common.writeLog(common.ErrorLevel.Level3, "更新地図ファイル名取得");
            List<string> retFilenames = new List<string>();
            //指定したディレクトリの全ファイル名を配列として得る
            retFilenames.AddRange(Directory.GetFiles(pExtDir));

            return retFilenames;
        }

        /// <summary>
        /// 地図データ更新スレッド
        /// </summary>
        private void threadMapUpdateStart()
        {
            //削除対象は再更新する地図データのみ
            if (!deleteSDData())
            {
                // SD消去エラー（ダイアログ表示済み）
                stoped = true;
                return;
            }

            if (!updateMapData(updMapFiles, out ckFiles))
            {
                //地図データ更新異常（ダイアログ表示済み）
                stoped = true;
                return;
            }
        }

        /// <summary>
        /// 地図データ更新スレッド終了
        /// </summary>
        private void threadMapUpdateEnd()
        {
            // Runs on the background thread after the update operation; verification starts only
            // when neither step failed.
            common.writeLog(common.ErrorLevel.Level3, "地図データ更新スレッド 終了");
            if (stoped)
            {
                //何もしない
                common.writeLog(common.ErrorLevel.Level3, "地図データ更新スレッド内で異常発生");
            }
            else
            {
                //地図データ検証に移行
                BeginInvokeOnMainThread(() =>
                {
                    threadMapVerification();
                });
            }
        }

        /// <summary>
        /// SDデータ削除
        /// </summary>
        /// <returns>True:成功,False:失敗</returns>
        private bool deleteSDData()
        {
            // Formats the first partition of the card's device (its device name plus "s1"). A
            // false result is thrown into the catch, which shows E008 when the card's drive folder
            // is gone and E016 when it is present.
            common.writeLog(common.ErrorLevel.Level3, "SDデータ削除");
            bool formatResult = false;
            try
            {
                common.writeLog(common.ErrorLevel.Level3, "ドライブフォーマット");
                formatResult = common.formatDrive(common.SdDrive.deviceName + "s1");
                if (!formatResult)
                {
                    throw new Exception();
                }
                return true;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;

                bool isDir = false;
                if (!NSFileManager.DefaultManager.FileExists(common.SdDrive.firstDriver, ref isDir))
                {
                    //存在してない場合
                    BeginInvokeOnMainThread(() =>
                    {
                        showErrDlg("E008");
                        screenBack();
                    });
                }
                else if (!formatResult)
                {
                    BeginInvokeOnMainThread(() =>
                    {
                        showErrDlg("E016");
                        //ダイアログ表示中はフリーズするため非同期で画面遷移する
                        screenBack();
                    });
                }
                else
                {
                    //SD初期化エラー
                    BeginInvokeOnMainThread(() =>
                    {
                        showErrDlg("E999");
                        //ダイアログ表示中はフリーズするため非同期で画面遷移する
                        screenBack();
                    });
                }
                return false;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "SDデータ削除 END");
            }

        }

        /// <summary>
        /// 地図データ更新
        /// </summary>
        /// <param name="pUpdateFilenames">コピー元のファイルパス</param>
        /// <param name="pDestFilenames">out コピー先のファイルパス</param>
        /// <returns>True:成功,False:失敗</returns>
        private bool updateMapData(List<string> pUpdateFilenames, out List<string> pDestFilenames)
        {
            // Copies each extracted file into the root of the card's first drive. Before each copy
            // the card is checked on the main thread through the IsSDCheck handshake. A failed
            // copy shows E007 when LCINFO.KWI exists on the card and E008 otherwise, and every
            // failure posts a return to the parent screen.
            common.writeLog(common.ErrorLevel.Level3, "地図データ更新");
            pDestFilenames = new List<string>();
            try
            {
                BeginInvokeOnMainThread(() =>
                {
                    // Uses up the extra bar step at the start, so the bar then counts one per
                    // copied file.
                    setMapUpdProgressValue(1);
                });

                //地図データを更新する
                common.writeLog(common.ErrorLevel.Level3, "地図データ更新開始");
                for (int i = 0; i < pUpdateFilenames.Count; i++)
                {
                    //SD抜き取りCK
                    IsSDCheck = macApi.SDCheckStatus.Continue;
                    BeginInvokeOnMainThread(() =>
                    {
                        mainIsReadyTheSDdrive();
                    });
                    while (IsSDCheck == macApi.SDCheckStatus.Continue)
                    {
                    }
                    if (IsSDCheck == macApi.SDCheckStatus.Failed)
                    {
                        //SD状態異常（ダイアログ表示済み）
                        BeginInvokeOnMainThread(() =>
                        {
                            showErrDlg("E008");
                            //ダイアログ表示中はフリーズするため非同期で画面遷移する
                            screenBack();
                        });
                        return false;
                    }

                    //ファイル名取得
                    string destFilename = common.SdDrive.firstDriver + "/" + pUpdateFilenames[i].Substring(pUpdateFilenames[i].LastIndexOf("/") + 1);
                    common.writeLog(common.ErrorLevel.Level3, "更新地図出力先:" + destFilename);
                    // The destination is added before copying; verifyMapData hashes the paths
                    // collected here.
                    pDestFilenames.Add(destFilename);

                    common.writeLog(common.ErrorLevel.Level3, "地図データ更新開始：" + pUpdateFilenames[i]);

                    NSError error = null;
                    bool ret = NSFileManager.DefaultManager.Copy(pUpdateFilenames[i], destFilename, out error);
                    common.writeLog(common.ErrorLevel.Level3, "地図データ更新終了：" + pUpdateFilenames[i]);

                    if (ret)
                    {
                        //プログレスバーに加算
                        BeginInvokeOnMainThread(() =>
                        {
                            setMapUpdProgressValue(prgMapUpd.DoubleValue + 1);
                        });
                    }
                    else
                    {
                        common.Trace = String.Join("\r\n", NSThread.NativeCallStack);
                        //地図削除によるエラーか
                        if (NSFileManager.DefaultManager.FileExists(common.SdDrive.firstDriver + "/LCINFO.KWI"))
                        {
                            BeginInvokeOnMainThread(() =>
                            {
                                //地図削除エラー
                                showErrDlg("E007");
                                //ダイアログ表示中はフリーズするため非同期で画面遷移する
                                screenBack();
                            });
                        }
                        else
                        {
                            BeginInvokeOnMainThread(() =>
                            {
                                showErrDlg("E008");
                                //ダイアログ表示中はフリーズするため非同期で画面遷移する
                                screenBack();
                            });
                        }
                        return false;
                    }
                }
                common.writeLog(common.ErrorLevel.Level3, "地図データ更新終了");
                return true;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
                BeginInvokeOnMainThread(() =>
                {
                    showErrDlg("E999");
                    //ダイアログ表示中はフリーズするため非同期で画面遷移する
                    screenBack();
                });

                return false;
            }
        }

        /// <summary>
        /// 地図データ更新状況を更新する
        /// </summary>
        /// <param name="pValue">値</param>
        private void setMapUpdProgressValue(double pValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "地図データ更新進捗状態更新 value:" + pValue.ToString("0"));
            prgMapUpd.DoubleValue = pValue;

            lblMapUpdFileNum.StringValue = pValue.ToString("0") + "/" + prgMapUpd.MaxValue.ToString("0");

            //全ての地図データ更新が完了したとき
            if (pValue == prgMapUpd.MaxValue)
            {
                common.writeLog(common.ErrorLevel.Level3, "地図データ更新進捗100%");
                prgMapUpd.Hidden = true;
                lblMapUpdComp.Hidden = false;
                lblMapUpd.StringValue = LBL_UPDATE;
            }
        }

        /// <summary>
        /// 地図データ検証スレッド
        /// </summary>
        private void threadMapVerification()
        {
            // Runs on the main thread. The stage start is prepared and a background operation
            // hashes the card files, then its completion block picks the completion, restoration
            // or return path.
            common.writeLog(common.ErrorLevel.Level3, "地図データ検証スレッド 開始");

            //進捗表示状態初期化
            if (!updateMapVerifyProgress(ckFiles.Count))
            {
                //ダイアログ表示中はフリーズするため非同期で画面遷移する
                while (!closed)
                {
                }
                // The E999 dialog from updateMapVerifyProgress is posted to the main thread, so it
                // appears only after this method returns.
                screenBack();
            }
            else
            {
                NSBlockOperation operation0 = new NSBlockOperation();

                operation0.AddExecutionBlock(() =>
                {
                //地図データ検証スレッド
                threadMapVerificationStart();
                });

                operation0.CompletionBlock = () =>
                {
                //地図データ検証スレッド終了
                threadMapVerificationEnd();
                };

                NSOperationQueue queue = new NSOperationQueue();
                queue.AddOperation(operation0);
            }
        }

        /// <summary>
        /// 進捗状態更新(地図データ検証)
        /// </summary>
        /// <returns>True:成功,False:失敗</returns>
        private bool updateMapVerifyProgress(int pFileNum)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データ検証)");

            //進捗表示状態初期化
            BeginInvokeOnMainThread(() =>
            {
                // The bar maximum is the file count plus one, the extra step being the management
                // info write in threadMapVerificationStart.
                initVerifyProgress(0, pFileNum + 1);
            });

            //進捗管理ファイル更新
            progressState = "3";
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル更新:" + progressState);
            try
            {
                Settings setting = new Settings();
                progFile.UpdateState(common.SdDrive.strCid, progressState, setting.TempFolder);
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                common.Trace = ex.StackTrace;
                BeginInvokeOnMainThread(() =>
                {
                    //進捗管理ファイルの更新エラー
                    showErrDlg("E999");
                });
                return false;
            }

            common.writeLog(common.ErrorLevel.Level3, "進捗状態更新(地図データ検証) END");
            return true;
        }

        /// <summary>
        /// 地図データ検証スレッド
        /// </summary>
        private void threadMapVerificationStart()
        {
            // Verifies the card, writes the management info for the card's CID and new version,
            // notifies the user service, deletes the temp folder and progress row, and sets the
            // card back to its pre-write state. Only full success sets flgComplete. A mismatch
            // sets flgRestoration, and an Error or failed write sets neither flag, which leads
            // back to the parent screen.
            string ret;

            //地図データ検証
            resultStatus ckStatus = verifyMapData(ckFiles);

            if (ckStatus == resultStatus.Failed)
            {
                flgRestoration = true;
                return;
            }
            else if (ckStatus == resultStatus.Error)
            {
                return;
            }
            //管理情報を更新する
            ret = common.writeCpyGrd(common.CidBytes, frmPrev.getUpdateMapVersion());
            if (ret == "0")
            {
                //プログレスバーに加算
                BeginInvokeOnMainThread(() =>
                {
                    setVerifyProgressValue(prgMapVerify.DoubleValue + 1);
                });
            }
            else
            {
                //管理情報ファイルの更新エラー
                BeginInvokeOnMainThread(() =>
                {
                    showErrDlg(ret);
                });
                return;
            }

            //CID単位でデータを更新した日をユーザ管理に更新通知する
            callUserInfoUpdateNotify();

            //一時フォルダのデータを削除する
            deleteTempFileData(false);

            //進捗管理ファイルの該当CID行を削除する
            mainDeleteProg(false);

            common.writeLog(common.ErrorLevel.Level3, "SD状態変更：書き換え前");
            common.SDState = common.eSdState.PreWrite;

            flgComplete = true;
        }

        /// <summary>
        /// 地図データ検証スレッド終了
        /// </summary>
        private void threadMapVerificationEnd()
        {
            // Runs on the background thread after verification and chooses between restoration,
            // completion and return from the flags the worker set.
            common.writeLog(common.ErrorLevel.Level3, "地図データ検証スレッド 終了");
            if (flgRestoration)
            {
                common.writeLog(common.ErrorLevel.Level3, "地図データ検証エラー発生");
                flgRestoration = false;

                //ダイアログ表示中はフリーズするため非同期で画面遷移する
                while (!closed)
                {
                }
                BeginInvokeOnMainThread(() =>
                {
                    confBackup();
                });
            }
            else if (flgComplete)
            {
                //ダイアログ表示中はフリーズするため非同期で画面遷移する
                BeginInvokeOnMainThread(() =>
                {
                    showCompDlg();
                });
            }
            else
            {
                common.writeLog(common.ErrorLevel.Level3, "地図データ検証処理中例外発生");

                //ダイアログ表示中はフリーズするため非同期で画面遷移する
                while (!closed)
                {
                }
                BeginInvokeOnMainThread(() =>
                {
                    screenBack();
                });
            }
        }

        /// <summary>
        /// 進捗表示状態初期化
        /// </summary>
        private void initVerifyProgress(double pValue, double pMaxValue)
        {
            // Unlike the backup and download rows, this always shows the bar, since a new
            // verification starts at 0.
            common.writeLog(common.ErrorLevel.Level3, "地図データ検証進捗状態準備"
                            + " value:" + pValue.ToString("0") + ",max:" + pMaxValue.ToString("0"));
            prgMapVerify.MaxValue = pMaxValue;
            prgMapVerify.DoubleValue = pValue;

            prgMapVerify.Hidden = false;
            lblMapVerify.StringValue = ">" + LBL_VERIFY;
            lblMapVerifyFileNum.StringValue = pValue.ToString("0") + "/" + pMaxValue.ToString("0");
            lblMapVerifyFileNum.Hidden = false;
        }

        /// <summary>
        /// 地図データ検証状況を更新する
        /// </summary>
        /// <param name="pValue">値</param>
        private void setVerifyProgressValue(double pValue)
        {
            common.writeLog(common.ErrorLevel.Level3, "地図データ検証進捗状態更新 value:" + pValue.ToString("0"));
            prgMapVerify.DoubleValue = pValue;

            lblMapVerifyFileNum.StringValue = pValue.ToString("0") + "/" + prgMapVerify.MaxValue.ToString("0");

            //全ての地図データ検証が完了したとき
            if (pValue == prgMapVerify.MaxValue)
            {
                common.writeLog(common.ErrorLevel.Level3, "地図データ検証進捗100%");
                prgMapVerify.Hidden = true;
                lblMapVerifyComp.Hidden = false;
                lblMapVerify.StringValue = LBL_VERIFY;
            }
        }

        /// <summary>
        /// 地図データ検証
        /// </summary>
        /// <param name="ckFiles">ハッシュ値計算ファイル名</param>
        /// <returns>検証結果</returns>
        private resultStatus verifyMapData(List<string> ckFiles)
        {
            // For each card file: checks the card, gets the accepted checksums from the XML,
            // hashes the file on the main thread and compares. Any mismatch stops with E012 and
            // Failed. A missing card, failed hash or other exception returns Error, with E008 when
            // the first file is gone and E999 otherwise.
            common.writeLog(common.ErrorLevel.Level3, "地図データ検証");
            try
            {
                for (int i = 0; i < ckFiles.Count; i++)
                {
                    //SD抜き取りCK
                    IsSDCheck = macApi.SDCheckStatus.Continue;
                    BeginInvokeOnMainThread(() =>
                    {
                        mainIsReadyTheSDdrive();
                    });
                    while (IsSDCheck == macApi.SDCheckStatus.Continue)
                    {
                    }
                    if (IsSDCheck == macApi.SDCheckStatus.Failed)
                    {
                        //SD状態異常（ダイアログ表示済み）
                        BeginInvokeOnMainThread(() =>
                        {
                            showErrDlg("E008");
                        });
                        return resultStatus.Error;
                    }
                    //ファイル名取得
                    string filename = ckFiles[i].Substring(ckFiles[i].LastIndexOf("/") + 1);
                    common.writeLog(common.ErrorLevel.Level3, "検証ファイル名：" + filename);

                    //XMLのハッシュ値取得
                    List<string> checkSumValue = getCheckSumValue(filename);

                    //ダウンロード済みデータのハッシュ値取得
                    fileHash = string.Empty;
                    BeginInvokeOnMainThread(() =>
                    {
                        // The closure captures the loop variable i, which keeps its value until
                        // the block has run, because the loop spins below until fileHash changes.
                        mainGetFileMD5Hash(ckFiles[i]);
                    });
                    while (fileHash == string.Empty)
                    {
                    }
                    // Null is how mainGetFileMD5Hash reports a failed hash; the throw sends it to
                    // the catch below.
                    if (fileHash == null)
                    {
                        throw new IOException("ファイルハッシュ値取得失敗：" + ckFiles[i]);
                    }

                    //不整合チェック
                    if (checkSumValue.Contains(fileHash.ToUpper()))
                    {
                        common.writeLog(common.ErrorLevel.Level3, "同一ハッシュ値");
                        //プログレスバーに加算
                        BeginInvokeOnMainThread(() =>
                        {
                            setVerifyProgressValue(prgMapVerify.DoubleValue + 1);
                        });
                    }
                    else
                    {
                        common.writeLog(common.ErrorLevel.Level3, "不整合ハッシュ値");
                        //地図データが壊れています
                        BeginInvokeOnMainThread(() =>
                        {
                            showErrDlg("E012");
                        });
                        return resultStatus.Failed;
                    }
                }
                return resultStatus.Success;
            }
            catch (Exception ex)
            {
                common.Trace = ex.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                //SD抜き取りCK
                if (!NSFileManager.DefaultManager.FileExists(ckFiles[0]))
                {
                    BeginInvokeOnMainThread(() =>
                    {
                        showErrDlg("E008");
                    });
                }
                else
                {
                    BeginInvokeOnMainThread(() =>
                    {
                        showErrDlg("E999");
                    });
                }
                return resultStatus.Error;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "地図データ検証 END");
            }
        }

        /// <summary>
        /// CHECK_SUM_VALUE取得
        /// </summary>
        /// <param name="pFilename">ファイル名</param>
        /// <returns>CHECK_SUM_VALUEのリスト</returns>
        private List<String> getCheckSumValue(string pFilename)
        {
            // Collects the accepted MD5 values for a card file from the first CHECK_SUM entry
            // whose FILE_NAME matches exactly: its CHECK_SUM_VALUE, then each '@'-separated
            // ALTERNATE_CHECK_SUM_VALUE item that regexMd5sum accepts. For example, an alternate
            // text with a 32-digit value, "bad" and another 32-digit value adds two values and
            // drops "bad". No matching entry gives an empty list, so the file fails verification.
            common.writeLog(common.ErrorLevel.Level3, "CHECK_SUM_VALUE取得");
            try
            {
                //更新用ファイルを取得する為の条件を作成する
                XmlDocument xml = new XmlDocument();
                xml.Load(common.FILE_PATH_MAP_INFO);

                string cmu = frmPrev.selectedCmuDisp;
                string year = frmPrev.getUpdateMapVersionYear();

                //更新対象とするファイルの条件
                string xPath = "CMU[@range='" + cmu + "']/YEAR[@yyyy='" + year + "']";
                XmlNode yearNode = xml.DocumentElement.SelectSingleNode(xPath);
                XmlNode mapNode = frmPrev.getLatestMapNode(yearNode);
                XmlNodeList arks = mapNode.SelectNodes("CHECK_SUM");
                var checkSums = new List<string>();

                for (int i = 0; i < arks.Count; i++)
                {
                    if (arks[i].SelectSingleNode("FILE_NAME").InnerText == pFilename)
                    {
                        string ret = arks[i].SelectSingleNode("CHECK_SUM_VALUE").InnerText;
                        common.writeLog(common.ErrorLevel.Level3, "Filename:" + pFilename
                                        + "\tCHECK_SUM_VALUE:" + ret.ToUpper());
                        checkSums.Add(ret.ToUpper());

                        XmlNode alternateCheckSum = arks[i].SelectSingleNode("ALTERNATE_CHECK_SUM_VALUE");
                        if (alternateCheckSum != null)
                        {
                            string[] checkSumsOthers = alternateCheckSum.InnerText.Trim().Split('@');
                            foreach (var element in checkSumsOthers)
                            {
                                common.writeLog(common.ErrorLevel.Level3, "Filename:" + pFilename
                                                + "\talternateCheckSum:" + element.ToUpper());
                                Match match = regexMd5sum.Match(element);
                                if (match.Success)
                                {
                                    string checkSumOther = match.Groups["md5"].Value;
                                    common.writeLog(common.ErrorLevel.Level3, "Filename:" + pFilename
                                                    + "\tALTERNATE_CHECK_SUM_VALUE:" + checkSumOther.ToUpper());
                                    checkSums.Add(checkSumOther.ToUpper());
                                }
                            }
                        }
                        return checkSums;
                    }
                }
                common.writeLog(common.ErrorLevel.Level3, "対象CHECK_SUM_VALUE無し");
                return checkSums;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "CHECK_SUM_VALUE取得 END");
            }
        }

        /// <summary>
        /// ユーザ情報更新時API通知
        /// </summary>
        private bool callUserInfoUpdateNotify()
        {
            //CMU版数名取得
            string cmuName;
            // Failures here are only logged, with no alert, and the result does not stop the
            // update.
            string errCD = common.getCmuVersionName(frmPrev.selectedCmuDisp, out cmuName);
            if (errCD != "0")
            {
                common.writeLog(common.ErrorLevel.Level3, "ユーザ情報更新エラー(アラート非表示) ErrCD:" + errCD);
                return false;
            }

            errCD = Api.UpdateUserInfo(common.SdDrive.strCid, frmPrev.getUpdateMapVersion(), cmuName);
            if (errCD != "0")
            {
                common.writeLog(common.ErrorLevel.Level3, "ユーザ情報更新エラー(アラート非表示) ErrCD:" + errCD);
                return false;
            }

            return true;
        }
        #region データ削除

        /// <summary>
        /// 一時ファイル削除
        /// </summary>
        /// <param name="pIsDlgShow">ダイアログ(False)orエラー(True)</param>
        private void deleteTempFileData(bool pIsDlgShow)
        {
            // Removes this card's whole temp folder, downloads and backups included. NSError's
            // failure reason is preferred to its description for the log. With pIsDlgShow true the
            // error is also shown as E999; with false it is only logged.
            common.writeLog(common.ErrorLevel.Level3, "一時ファイル削除");
            try
            {
                Settings setting = new Settings();
                string tempDir = frmPrev.getTempCidDir(setting.TempFolder);
                bool isDir = false;
                if (NSFileManager.DefaultManager.FileExists(tempDir, ref isDir))
                {
                    NSError error = null;
                    //ファイル削除
                    bool ret = NSFileManager.DefaultManager.Remove(tempDir, out error);
                    if (!ret)
                    {
                        string errMsg = error.LocalizedDescription;
                        if (error.LocalizedFailureReason != null)
                            errMsg = error.LocalizedFailureReason;
                        throw new Exception(errMsg);
                    }

                    common.writeLog(common.ErrorLevel.Level3, "更新対象ダウンロードファイルフォルダ削除:" + tempDir);
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                if (pIsDlgShow)
                {
                    common.Trace = ex.StackTrace;
                    //地図更新中にダウンロードデータを削除する
                    BeginInvokeOnMainThread(() =>
                    {
                        showErrDlg("E999");
                    });
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level1, "一時ファイル削除時エラー：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 進捗管理ファイル削除
        /// </summary>
        /// <param name="pIsDlgShow">ダイアログ(False)orエラー(True)</param>
        private void deleteProg(bool pIsDlgShow)
        {
            // Removes this card's row from the progress file on the calling thread; the cancel
            // dialog uses it on the main thread.
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル削除");
            try
            {
                progFile.deleteState(common.SdDrive.strCid);
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                if (pIsDlgShow)
                {
                    common.Trace = ex.StackTrace;
                    //地図更新中にダウンロードデータを削除する
                    BeginInvokeOnMainThread(() =>
                    {
                        showErrDlg("E999");
                    });
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level1, "進捗管理ファイルの該当CID行削除削除時エラー：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 進捗管理ファイル削除(スレッド化)
        /// </summary>
        /// <param name="pIsDlgShow">ダイアログ(False)orエラー(True)</param>
        private void mainDeleteProg(bool pIsDlgShow)
        {
            // Worker-thread version of deleteProg: posts mainDeleteState and spins until
            // IsDeleteCidFlg leaves Continue.
            common.writeLog(common.ErrorLevel.Level3, "進捗管理ファイル削除");
            //アプリケーションの進捗管理ファイルの該当CID行を削除する
            IsDeleteCidFlg = macApi.SDCheckStatus.Continue;
            BeginInvokeOnMainThread(() =>
            {
                mainDeleteState(common.SdDrive.strCid, pIsDlgShow);
            });
            while (IsDeleteCidFlg == macApi.SDCheckStatus.Continue)
            {
            }
            if (IsDeleteCidFlg == macApi.SDCheckStatus.Failed)
            {
                //処理でエラーの場合は表示
                if (pIsDlgShow)
                {
                    BeginInvokeOnMainThread(() =>
                    {
                        showErrDlg("E999");
                    });
                }
            }
        }

        /// <summary>
        /// 進捗管理ファイルを削除(スレッド用メソッド)
        /// 当メソッドを使用する際は使用後に進捗削除フラグの監視処理を追加する
        /// </summary>
        /// <param name="pIsDlgShow">ダイアログ(False)orエラー(True)</param>
        private void mainDeleteState(string pCid, bool pIsDlgShow)
        {
            // Each path, including the exception path, sets IsDeleteCidFlg to Completed or Failed,
            // which is what ends the waiting loop in mainDeleteProg.
            try
            {
                if (progFile.deleteState(pCid))
                {
                    IsDeleteCidFlg = macApi.SDCheckStatus.Completed;
                }
                else
                {
                    IsDeleteCidFlg = macApi.SDCheckStatus.Failed;
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                if (pIsDlgShow)
                    common.Trace = ex.StackTrace;
                else
                    common.writeLog(common.ErrorLevel.Level1, "進捗管理ファイルの該当CID行削除削除時エラー：" + ex.Message);
                IsDeleteCidFlg = macApi.SDCheckStatus.Failed;
            }
        }
        #endregion

        /// <summary>
        /// SDドライブ確認(スレッド用メソッド)
        /// </summary>
        private void mainIsReadyTheSDdrive()
        {
            // Both branches set a final value, which ends the worker's wait on IsSDCheck.
            if (common.IsReadyTheSDdrive())
            {
                //SDドライブ可視
                IsSDCheck = macApi.SDCheckStatus.Completed;
            }
            else
            {
                IsSDCheck = macApi.SDCheckStatus.Failed;
            }
        }

        /// <summary>
        /// ファイルハッシュ値取得(スレッド用メソッド)
        /// </summary>
        private void mainGetFileMD5Hash(string pFilename)
        {
            // Any exception becomes null, and a successful hash is 32 characters, so the field
            // never stays string.Empty and the waiting loop ends.
            try
            {
                fileHash = getFileMD5Hash(pFilename);
            }
            catch (Exception)
            {
                //取得失敗はスレッド側で異常として扱う
                fileHash = null;
            }
        }

        /// <summary>
        /// ファイルハッシュ値取得
        /// </summary>
        /// <param name="pFilename">ファイル名</param>
        /// <returns>ハッシュ値(文字列16進数)</returns>
        private string getFileMD5Hash(string pFilename)
        {
            // Hashes the whole file with MD5 while allowing other readers. BitConverter gives
            // dash-separated uppercase pairs such as "0A-1B-…", and removing the dashes leaves 32
            // uppercase hex characters.
            common.writeLog(common.ErrorLevel.Level3, "ファイルハッシュ値取得");
            try
            {
                using (FileStream fs = new FileStream(pFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                    byte[] hash = md5.ComputeHash(fs);
                    fs.Close();
                    //16進数文字列に変換
                    string retStr = BitConverter.ToString(hash).Replace("-", "");
                    common.writeLog(common.ErrorLevel.Level3, "ファイルハッシュ:" + retStr);
                    return retStr;
                }
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);
                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ファイルハッシュ値取得 END");
            }
        }
        /// <summary>
        /// 項目初期化(非表示)
        /// </summary>
        private void initVisible()
        {
            // The backup row starts marked done and the other rows hidden; confBackup calls this
            // again before a re-run.
            common.writeLog(common.ErrorLevel.Level3, "項目初期化");
            lblDataBackup.StringValue = LBL_BACK_UP;
            lblDataBackupComp.Hidden = false;
            prgDataBackup.Hidden = true;
            lblDataBackupFileNum.Hidden = true;

            lblDataDL.StringValue = LBL_DOWNLOAD;
            lblDataDLComp.Hidden = true;
            prgDataDL.Hidden = true;
            lblDataDLFileNum.Hidden = true;

            lblMapUpd.StringValue = LBL_UPDATE;
            lblMapUpdComp.Hidden = true;
            prgMapUpd.Hidden = true;
            lblMapUpdFileNum.Hidden = true;

            lblMapVerify.StringValue = LBL_VERIFY;
            lblMapVerifyComp.Hidden = true;
            prgMapVerify.Hidden = true;
            lblMapVerifyFileNum.Hidden = true;
        }

        #region Dialog処理

        /// <summary>
        /// 完了ダイアログ
        /// </summary>
        private void showCompDlg()
        {
            // Shows the finished message modally, then goes back to the parent screen once it is
            // dismissed.
            dlg1ButtonsController dlg1 = new dlg1ButtonsController(messages.getMsg("I002"),
                "015");
            dlg1.MsgAlign = NSTextAlignment.Left;
            NSApplication.SharedApplication.RunModalForWindow(dlg1.Window);
            dlg1.Close();
            dlg1.Dispose();

            screenBack();
        }

        /// <summary>
        /// エラーダイアログ
        /// </summary>
        /// <param name="pErrCD">エラーコード</param>
        private void showErrDlg(string pErrCD)
        {
            // Runs a modal loop, so worker threads post it to the main thread. closed stays false
            // until the dialog is dismissed, which is what the end handlers wait on. For E999, %1
            // becomes "010" plus the progress code, such as "0101-1" during download, and %2 the
            // text for the current card state.
            flgShowDlg = false;
            closed = false;
            string msg;
            if (pErrCD != "E999")
            {
                msg = messages.getMsg(pErrCD);
            }
            else
            {
                msg = messages.getMsg("E999").Replace("%1", "010" + progressState)
                                 .Replace("%2", common.strSDState[(int)common.SDState]);
            }
            //エラーダイアログ表示
            dlg1ButtonsController dlg1 = new dlg1ButtonsController(msg, "017");
            NSApplication.SharedApplication.RunModalForWindow(dlg1.Window);
            dlg1.Close();
            dlg1.Dispose();
            closed = true;
        }

        /// <summary>
        /// 中止確認ダイアログ
        /// </summary>
        private void showInterrupConfDlg()
        {
            // After a completed cancel it shows W006, and once cancelling is disabled it shows
            // W004. Otherwise it asks W002 with flgCancelDlg set; on YES it sets canceled,
            // terminates any running compare or extraction process, and asks whether to keep the
            // downloads, removing the temp folder and progress row on a NO result.
            common.writeLog(common.ErrorLevel.Level3, "中止確認ダイアログ表示");
            closed = false;
            //中断完了してたら中止ダイアログは中止完了ダイアログに
            if (cancelEnd)
            {
                dlg1ButtonsController dlg1 = new dlg1ButtonsController(messages.getMsg("W006"),
                    "017");
                NSApplication.SharedApplication.RunModalForWindow(dlg1.Window);
                dlg1.Close();
                dlg1.Dispose();
                closed = true;
            }
            else
            {
                if (!cancelEnable)
                {
                    //中止不可なら
                    common.writeLog(common.ErrorLevel.Level3, "データ更新以降に中止ボタン押下");
                    dlg1ButtonsController dlg1 = new dlg1ButtonsController(messages.getMsg("W004"),
                                                              "017");

                    NSApplication.SharedApplication.RunModalForWindow(dlg1.Window);
                    dlg1.Close();
                    dlg1.Dispose();
                    closed = true;
                }
                else
                {
                    common.writeLog(common.ErrorLevel.Level3, "データダウンロード以前に中止ボタン押下");
                    //中止ダイアログ表示する
                    flgCancelDlg = true;

                    dlg2ButtonsController dlg2 = new dlg2ButtonsController(messages.getMsg("W002"),
                                                                           "011");

                    nint ret = NSApplication.SharedApplication.RunModalForWindow(dlg2.Window);
                    dlg2.Close();
                    dlg2.Dispose();
                    if (ret != dlg2ButtonsController.YES)
                    {
                        flgCancelDlg = false;
                    }
                    else
                    {
                        common.writeLog(common.ErrorLevel.Level3, "更新処理中止");
                        canceled = true;
                        flgCancelDlg = false;
                        //スレッド側で破棄・クリアされても同じタスクを参照する
                        NSTask binaryTask = _binaryTask;
                        NSTask joinTask = _joinTask;
                        if (binaryTask != null && binaryTask.IsRunning)
                            binaryTask.Terminate();
                        else
                        {
                            bool existsTask = binaryTask != null;
                            common.writeLog(common.ErrorLevel.Level3, "_binaryTask:" + existsTask);
                            if (existsTask)
                            {
                                common.writeLog(common.ErrorLevel.Level3, "_binaryTask IsRunning:" + binaryTask.IsRunning);
                            }
                        }
                        if (joinTask != null && joinTask.IsRunning)
                            joinTask.Terminate();

                        //ダウンロードデータ削除有無
                        dlg2 = new dlg2ButtonsController(messages.getMsg("W003"), "残す", "削除",
                                                                            "012");

                        ret = NSApplication.SharedApplication.RunModalForWindow(dlg2.Window);
                        dlg2.Close();
                        dlg2.Dispose();
                        // Keeping the data lets a later run skip the parts already downloaded and
                        // the files already backed up.
                        if (ret == dlg2ButtonsController.NO)
                        {
                            deleteTempFileData(true);
                            deleteProg(true);
                        }
                        cancelEnd = true;
                        closed = true;
                    }
                }
            }
        }

        #endregion
        /// <summary>
        /// データバックアップ復元画面へ遷移する。
        /// 中断状態に応じてダイアログを出力し、処理継続を分岐する
        /// </summary>
        private void confBackup()
        {
            // Offers re-run or restore after an interrupted update or a verification mismatch. The
            // prompt depends on whether the backup folder for the current version exists, built
            // the same way as in getBackupFiles. Re-run resets the rows and restarts at the update
            // stage as a retry; the other choice replaces the content view with the restoration
            // screen.
            common.writeLog(common.ErrorLevel.Level3, "画面013(バックアップ復元画面)表示");

            dlg2ButtonsController dlg2;
            string state = "";
            string saveDir = "";
            common.getProgState(ref state, ref saveDir);

            //tempフォルダ取得
            string tempDir = frmPrev.getTempCidDir(saveDir);

            //更新ファイルフォルダ
            string dldir = System.IO.Path.Combine(tempDir, frmPrev.getUpdateMapVersion());

            //現行の地図の1つ前まで（更新前にバックアップしている日付）の退避データフォルダ
            string bkdir = System.IO.Path.Combine(dldir, frmPrev.getCurrentMapVersion());

            //バックアップが存在（=データ更新済み）するかどうか
            if (System.IO.Directory.Exists(bkdir))
            {
                dlg2 = new dlg2ButtonsController(messages.getMsg("I003"), "再実行", "復元",
                                                 "013", true);
            }
            else
            {
                dlg2 = new dlg2ButtonsController(messages.getMsg("I003_2"), "再実行", "復元",
                                                 "013", false);
            }

            nint ret = NSApplication.SharedApplication.RunModalForWindow(dlg2.Window);
            dlg2.Close();
            dlg2.Dispose();

            //再実行の場合は途中再開
            if (ret == dlg2ButtonsController.YES)
            {
                isRetry = true;
                flgShowDlg = true;
                //項目初期化
                initVisible();
                mainProcAfterDownload();
            }
            else
            {

                //データ復元画面へ遷移する
                common.writeLog(common.ErrorLevel.Level3, "画面014(地図データ復元画面)へ遷移");
                frm014MapRestorationController frmMap = new frm014MapRestorationController(frmPrev);

                // The window is sized to the next screen before its view is swapped in.
                View.Window.SetContentSize(frmMap.View.Frame.Size);
                View.Window.ContentMaxSize = frmMap.View.Frame.Size;
                View.Window.ContentMinSize = frmMap.View.Frame.Size;

                // Lets the pipeline start again if this view is shown later.
                firstView = true;

                View.Window.ContentView = frmMap.View;
            }
        }

        /// <summary>
        /// 地図更新情報を設定するに戻る
        /// </summary>
        private void screenBack()
        {
            // Restores the parent screen's title, size and view, and resets firstView so showing
            // this screen again starts a new run.
            common.writeLog(common.ErrorLevel.Level3, "画面007へ遷移");

            common.writeLog(common.ErrorLevel.Level3, "画面007(ヘッダー)設定");
            NSApplication.SharedApplication.Windows[AppDelegate.windowsCount].Title =
                "地図更新ツール(v" + common.CURRENT_VERSION + ") 007";
            View.Window.SetContentSize(frmPrev.viewSize);
            View.Window.ContentMaxSize = frmPrev.viewSize;
            View.Window.ContentMinSize = frmPrev.viewSize;

            firstView = true;

            View.Window.ContentView = frmPrev.View;
        }

        #endregion

        #region アウトレット
        /// <summary>
        /// Typed access to the view loaded from the XIB.
        /// </summary>
        public new frm010MapUpdate View
        {
            get { return (frm010MapUpdate)base.View; }
        }

        [Outlet]
        AppKit.NSButton btnCancel { get; set; }

        [Outlet]
        AppKit.NSTextField lblDataBackup { get; set; }

        [Outlet]
        AppKit.NSTextField lblDataBackupComp { get; set; }

        [Outlet]
        AppKit.NSTextField lblDataBackupFileNum { get; set; }

        [Outlet]
        AppKit.NSTextField lblDataDL { get; set; }

        [Outlet]
        AppKit.NSTextField lblDataDLComp { get; set; }

        [Outlet]
        AppKit.NSTextField lblDataDLFileNum { get; set; }

        [Outlet]
        AppKit.NSTextField lblMapUpd { get; set; }

        [Outlet]
        AppKit.NSTextField lblMapUpdComp { get; set; }

        [Outlet]
        AppKit.NSTextField lblMapUpdFileNum { get; set; }

        [Outlet]
        AppKit.NSTextField lblMapVerify { get; set; }

        [Outlet]
        AppKit.NSTextField lblMapVerifyComp { get; set; }

        [Outlet]
        AppKit.NSTextField lblMapVerifyFileNum { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator prgDataBackup { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator prgDataDL { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator prgMapUpd { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator prgMapVerify { get; set; }

        /// <summary>
        /// Disposes each outlet that is set and clears its reference.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (btnCancel != null)
            {
                btnCancel.Dispose();
                btnCancel = null;
            }

            if (lblDataDLFileNum != null)
            {
                lblDataDLFileNum.Dispose();
                lblDataDLFileNum = null;
            }

            if (lblDataBackup != null)
            {
                lblDataBackup.Dispose();
                lblDataBackup = null;
            }

            if (lblDataBackupComp != null)
            {
                lblDataBackupComp.Dispose();
                lblDataBackupComp = null;
            }

            if (lblDataBackupFileNum != null)
            {
                lblDataBackupFileNum.Dispose();
                lblDataBackupFileNum = null;
            }

            if (lblDataDL != null)
            {
                lblDataDL.Dispose();
                lblDataDL = null;
            }

            if (lblDataDLComp != null)
            {
                lblDataDLComp.Dispose();
                lblDataDLComp = null;
            }

            if (lblMapUpd != null)
            {
                lblMapUpd.Dispose();
                lblMapUpd = null;
            }

            if (lblMapUpdComp != null)
            {
                lblMapUpdComp.Dispose();
                lblMapUpdComp = null;
            }

            if (lblMapUpdFileNum != null)
            {
                lblMapUpdFileNum.Dispose();
                lblMapUpdFileNum = null;
            }

            if (lblMapVerify != null)
            {
                lblMapVerify.Dispose();
                lblMapVerify = null;
            }

            if (lblMapVerifyComp != null)
            {
                lblMapVerifyComp.Dispose();
                lblMapVerifyComp = null;
            }

            if (lblMapVerifyFileNum != null)
            {
                lblMapVerifyFileNum.Dispose();
                lblMapVerifyFileNum = null;
            }

            if (prgDataBackup != null)
            {
                prgDataBackup.Dispose();
                prgDataBackup = null;
            }

            if (prgDataDL != null)
            {
                prgDataDL.Dispose();
                prgDataDL = null;
            }

            if (prgMapUpd != null)
            {
                prgMapUpd.Dispose();
                prgMapUpd = null;
            }

            if (prgMapVerify != null)
            {
                prgMapVerify.Dispose();
                prgMapVerify = null;
            }
        }

        #endregion

        #region ボタンイベント

        /// <summary>
        /// 中止ボタン押下
        /// </summary>
        [Action("btnCancelClick:")]
        private void btnCancelClick(Foundation.NSObject sender)
        {
            // What the button does depends on the stage: it can ask to stop, say stopping is no
            // longer allowed, or report that stopping has finished.
            common.writeLog(common.ErrorLevel.Level3, "中止ボタン押下");
            showInterrupConfDlg();
        }

        #endregion
    }
}
