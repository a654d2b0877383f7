/*
 * Downloads one URL to a file through an NSUrlConnection and reports progress and completion
 * through two handler delegates. Download stores the target details and starts the connection,
 * retrying according to the Settings retry count and interval. The connection then calls
 * ReceivedResponse, ReceivedData, and either FinishedLoading or FailedWithError on this object.
 * Response bytes build up in responsData and are written to destPath only when the connection
 * finishes. Abort and the finishing and failure callbacks release the request, connection and
 * buffer through closeProc, and each outcome reaches the completion handler as an
 * AsyncCompletedEventArgs together with the stored URL, names and paths.
 */
using System;
using System.Collections.Generic;
using Foundation;
using AppKit;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Security.Cryptography;


namespace mapUpdate
{
    /// <summary>
    /// The instance is passed as the delegate to NSUrlConnection, so these overrides run on that
    /// connection's events.
    /// </summary>
    internal class HttpConnectAsync : NSUrlConnectionDataDelegate
    {
        private NSUrlRequest webReq = null;
        private string urlCmn;
        private string cmuName;
        private string destPath;
        private string downloadFileName;
        /// <summary>
        /// Stays non-null from a successful start until closeProc; Abort uses that to decide
        /// whether there is anything to cancel, and Download cancels a leftover connection before
        /// it starts a new one.
        /// </summary>
        private NSUrlConnection connection;

        // 次に処理できる入力データ (初期化済み or 受信済みデータ)
        // FinishedLoading で受信が完了した時点で、処理していないデータがあるかもしれないので、リクエスト送信前に初期化してはだめ
        private NSMutableData responsData;

        /// <summary>
        /// Holds the arguments of the most recent completion report; each report overwrites it just
        /// before invoking dlCompleted.
        /// </summary>
        private AsyncCompletedEventArgs compArgs;

        /// <summary>
        /// 通信のキャンセル処理
        /// </summary>
        public bool Abort()
        {
            // Stays false when no connection exists or cancelling throws; true is returned only
            // after Cancel and cleanup both succeed.
            bool result = false;

            try
            {
                if (this.connection != null)
                {
                    // 通信を手動でキャンセル
                    this.connection.Cancel();
                    // Cleanup sets connection to null, so a second Abort call finds nothing to
                    // cancel and returns false.
                    closeProc();

                    // 通信中キャンセル
                    return true;
                }

            }
            catch (Exception ex)
            {
                // 通信中キャンセル処理に失敗

                common.writeLog(common.ErrorLevel.Level3, "ダウンロード中断処理中に失敗");
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                common.Trace = ex.StackTrace;
            }

            return result;
        }

        /// <summary>
        /// 非同期ダウンロード
        /// </summary>
        public bool Download(string pUrlCmn
                            , string pCmuName
                            , string pUrl
                            , string pDestPath
                            , string pDownloadFileName
                            , DlProgressChangedEventHandler pProgressChangeHandler
                            , DlCompletedEventHandler pCompleteHandler)
        {
            common.writeLog(common.ErrorLevel.Level3, "非同期ダウンロード url:" + pUrl + "\r\n\t\tsaveFile:" + pDestPath);

            // Rejects an empty URL or destination before any handler or field is changed.
            if (pUrl == "")
                return false;

            if (pDestPath == "")
                return false;

            // 開始要求された進捗通知ハンドラがすでにあるならそれは再登録しない
            if (this.dlProgressChanged == null)
                this.dlProgressChanged = pProgressChangeHandler;

            // 開始要求された完了通知ハンドラがすでにあるならそれは再登録しない
            if (this.dlCompleted == null)
                this.dlCompleted = pCompleteHandler;

            this.urlCmn = pUrlCmn;
            this.cmuName = pCmuName;
            this.destPath = pDestPath;
            this.downloadFileName = pDownloadFileName;

            Settings commonSettings = new Settings();
            // RetryCount is the number of start attempts; with zero attempts connection is left as
            // it was.
            int tryCount = commonSettings.RetryCount;

            // The loop ends on the first attempt whose connection gets created; an exception
            // instead logs and waits before the next attempt.
            for (int i = 0; i < tryCount; i++)
            {
                try
                {
                    NSUrl url = new NSUrl(pUrl);

                    // HTTPダウンロードのリクエストを用意
                    this.webReq = new NSUrlRequest(url);

                    // 過去の通信状態をクリア
                    if (this.connection != null)
                        this.connection.Cancel();

                    // 非同期通信を開始
                    common.ex = null;
                    // Clearing common.ex matters because FailedWithError reports a null-connection
                    // failure as a cancellation only while common.ex is still null.
                    this.connection = new NSUrlConnection(this.webReq, this);

                    if (this.connection != null)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    common.writeLog(common.ErrorLevel.Level3, "非同期ダウンロード開始時に失敗");
                    common.writeLog(common.ErrorLevel.Level1, ex.Message);
                    common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                    common.Trace = ex.StackTrace;

                    // 停止で無ければNW再接続中のインターバルSLEEP
                    if (i < tryCount)
                    {
                        // Waits about RetryInterval seconds in 5-second sleeps and checks the exit
                        // flag before each one; with an interval of 12 it sleeps at 0, 5 and 10
                        // elapsed seconds and stops after about 15.
                        DateTime dtFrom = DateTime.Now;
                        DateTime dtTo = DateTime.Now;
                        TimeSpan intInterval = dtTo - dtFrom;

                        while (intInterval.TotalSeconds < commonSettings.RetryInterval)
                        {
                            // Setting i to RetryCount also ends the outer retry loop once this
                            // wait exits, so no further attempt is made.
                            if (common.flagAppExit)
                            {
                                // 停止
                                i = commonSettings.RetryCount;
                                break;
                            }

                            NSThread.SleepFor(5);

                            dtTo = DateTime.Now;

                            intInterval = dtTo - dtFrom;
                        }
                    }
                }
            }

            // True means only that the connection object exists; the download result arrives later
            // through dlCompleted.
            if (this.connection == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// 送信リクエストに対したレスポンスを受け取ったときに呼ばれるデリゲートメソッド
        /// </summary>
        public override void ReceivedResponse(NSUrlConnection connection, NSUrlResponse response)
        {
            // 次に処理できるデータ (受信) 用の配列を初期化
            this.responsData = new NSMutableData();

            // HTTPステータスコード取得
            nint intStatusCode = ((NSHttpUrlResponse)response).StatusCode;

            // Any status other than 200, for example 404, cancels the connection and reports an
            // error whose message carries the code; the cast assumes an HTTP response.
            if (intStatusCode != 200)
            {
                // 正常応答以外は通信を中止し、異常として完了通知
                connection.Cancel();
                string strMsg = string.Format("ネットワーク異常を検知しました。ステータスコード:{0}", intStatusCode);
                Exception exStatus = new Exception(strMsg);
                this.compArgs = new AsyncCompletedEventArgs(exStatus, false, null);
                this.dlCompleted(this, this.urlCmn, this.cmuName, this.destPath, this.downloadFileName, this.compArgs);

                // Passing null makes FinishedLoading skip saving and its own report, so only the
                // error above reaches the handler.
                FinishedLoading(null);
            }
        }

        /// <summary>
        /// 送信リクエストに対したレスポンスデータを受け取り続けるときに呼ばれるデリゲートメソッド
        /// </summary>
        public override void ReceivedData(NSUrlConnection connection, NSData data)
        {
            // データをNSMutableDataのインスタンスへ追加
            // Append メソッドを使って、受信データをキューにツッコんでいく
            this.responsData.AppendData(data);

            //ダウンロードの進捗状況を表示
            CancelEventArgs eProg = new CancelEventArgs();
            // Runs once for every received chunk, with no null check, so a progress handler must
            // have been supplied; it can set Cancel to stop the download.
            this.dlProgressChanged(this, eProg);

            // 進捗通知の結果、中断ならダウンロードを中断する
            if (eProg.Cancel == true && connection != null)
            {
                connection.Cancel();

                // 外部からの中断要求によるダウンロード中止
                this.compArgs = new AsyncCompletedEventArgs(null, true, null);
                // Cancelled is true with no error, which tells the handler that a stop was
                // requested rather than a failure.
                this.dlCompleted(this, this.urlCmn, this.cmuName, this.destPath, this.downloadFileName, this.compArgs);

                // Null again makes FinishedLoading skip the save and a second report.
                FinishedLoading(null);
            }
        }

        /// <summary>
        /// 通信完了受信時
        /// </summary>
        /// <param name="connection"></param>
        public override void FinishedLoading(NSUrlConnection connection)
        {
            // Only a call from the connection itself carries a non-null connection; the internal
            // calls pass null and do nothing here.
            if (connection != null)
            {
                // サーバから受信したHTTPレスポンスデータ NSData を受け取る
                // データはメソッド中のみで有効になる
                Exception exSave = null;
                // An empty body writes no file and is still reported as success; otherwise the
                // data is written atomically to destPath, and a failed write becomes the reported
                // error.
                if (this.responsData.Length > 0)
                {
                    if (!this.responsData.Save(this.destPath, true))
                        exSave = new Exception("ダウンロードデータの保存に失敗しました。" + this.destPath);
                }
                // Resources are released before the handler runs, so a handler that starts a new
                // Download on this instance finds no old connection.
                closeProc();

                // すべてのダウンロード完了 (保存失敗は異常として完了通知)
                this.compArgs = new AsyncCompletedEventArgs(exSave, false, null);
                this.dlCompleted(this, this.urlCmn, this.cmuName, this.destPath, this.downloadFileName, this.compArgs);
            }
        }     

        /// <summary>
        /// 通信失敗時
        /// </summary>
        /// <param name="connection">Connection</param>
        /// <param name="error">Error.</param>
        public override void FailedWithError(NSUrlConnection connection, NSError error)
        {
            common.writeLog(common.ErrorLevel.Level3, "非同期終了コールバック内で異常");

            // The failure reason, when present, replaces the description as the reported message.
            string strMsg = error.LocalizedDescription;
            
            if (error.LocalizedFailureReason != null)
                strMsg = error.LocalizedFailureReason;

                // A null connection is reported as a cancellation only while common.ex is null,
                // and otherwise nothing is reported in this branch; a real connection reports the
                // error text.
                if (connection == null)
                {
                    // Abort()での中断がFailedWithErrorを通ってくる時のためここでも例外中断扱いするためのフラグ確認
                    if (common.ex == null)
                    {
                        // 外部からの中断要求によるダウンロード中止
                        this.compArgs = new AsyncCompletedEventArgs(null, true, null);
                        this.dlCompleted(this, this.urlCmn, this.cmuName, this.destPath, this.downloadFileName, this.compArgs);
                    }
                    
                }
                else
                {
                    Exception exCompAbort = new Exception(strMsg);
                    this.compArgs = new AsyncCompletedEventArgs(exCompAbort, false, null);
                    this.dlCompleted(this, this.urlCmn, this.cmuName, this.destPath, this.downloadFileName, this.compArgs);
                }

                closeProc();                

                // The destination file is removed after any failure; if removal fails, the handler
                // gets a second completion with that error, and an exception here produces yet
                // another completion.
                try
                {
                    // ファイル生成後エラーの場合ファイルを書きかけの状態の為ファイル削除
                    if (this.destPath != null && NSFileManager.DefaultManager.FileExists(this.destPath))
                    {
                        NSError nsError;
                        NSFileManager.DefaultManager.Remove(this.destPath, out nsError);

                        if (nsError != null)
                        {
                            strMsg = nsError.LocalizedDescription;
                            
                            if (nsError.LocalizedFailureReason != null)
                                strMsg = nsError.LocalizedFailureReason;

                            Exception exDelFile = new Exception(strMsg);
                            this.compArgs = new AsyncCompletedEventArgs(exDelFile, false, null);
                            this.dlCompleted(this, this.urlCmn, this.cmuName, this.destPath, this.downloadFileName, this.compArgs);
                        }
                    }
                }
                catch (Exception ex)
                {
                    common.writeLog(common.ErrorLevel.Level3, "非同期終了コールバック内で異常");
                    common.writeLog(common.ErrorLevel.Level1, ex.Message);
                    common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                    common.Trace = ex.StackTrace;

                    this.compArgs = new AsyncCompletedEventArgs(ex, false, null);
                    this.dlCompleted(this, this.urlCmn, this.cmuName, this.destPath, this.downloadFileName, this.compArgs);
                }
        }

        /// <summary>
        /// 通信終了に関する後始末
        /// </summary>
        private void closeProc()
        {
            // Each resource is disposed and then set to null, so calling closeProc again or with
            // nothing open does nothing.
            if (this.responsData != null)
            {
                this.responsData.Dispose();
                this.responsData = null;
            }

            if (this.webReq != null)
            {
                this.webReq.Dispose();
                this.webReq = null;
            }

            if (this.connection != null)
            {
                this.connection.Dispose();
                this.connection = null;
            }
        }

        /// <summary>
        /// Progress handler; setting e.Cancel to true stops the download at the current chunk.
        /// </summary>
        public delegate void DlProgressChangedEventHandler(object sender, CancelEventArgs e);

        private event DlProgressChangedEventHandler dlProgressChanged;

        /// <summary>
        /// Completion handler; it receives the values given to Download together with the outcome,
        /// where Error holds a failure and Cancelled marks a requested stop.
        /// </summary>
        public delegate void DlCompletedEventHandler(object sender, string pUrlCmn, string pCmuName, string pDestPath, string pDownloadFileName, AsyncCompletedEventArgs e);

        private event DlCompletedEventHandler dlCompleted;
    }

}
