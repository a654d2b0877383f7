using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Configuration;
using AppKit;
using Foundation;

namespace mapUpdate
{
    /// <summary>
    /// 共通処理・共通定義
    /// </summary>
    public static class common
    {
        #region ログ

        /// <summary>
        /// ログ出力レベル
        /// </summary>
        public enum ErrorLevel
        {
            /// <summary>エラー</summary>
            Level1,
            /// <summary>トレース</summary>
            Level3
        }

        private static readonly object logLock = new object();

        /// <summary>
        /// ログ出力
        /// </summary>
        /// <param name="pLevel">ログ出力レベル</param>
        /// <param name="pMsg">メッセージ</param>
        public static void writeLog(ErrorLevel pLevel, string pMsg)
        {
            try
            {
                lock (logLock)
                {
                    File.AppendAllText(FILE_PATH_LOG, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " [" + pLevel.ToString() + "] " + pMsg + "\n", Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                //ログ出力失敗は処理を継続する
            }
        }

        #endregion

        #region 共有情報

        /// <summary>最後に発生した例外のスタックトレース</summary>
        public static string Trace = "";

        /// <summary>非同期ダウンロード中の例外</summary>
        public static Exception ex = null;

        /// <summary>終了ボタン押下フラグ</summary>
        public static bool flagAppExit = false;

        /// <summary>現行地図データ破損フラグ</summary>
        public static bool IsCorruptedCurrentMap = false;

        /// <summary>OSメジャーバージョン</summary>
        public static int OsVersionMajor = 0;

        /// <summary>OSマイナーバージョン</summary>
        public static int OsVersionMinor = 0;

        /// <summary>接続サーバーステージ</summary>
        public static string TMISTAGE = "";

        /// <summary>販売店コード(ユーザツールは空)</summary>
        public static string CompanyCD = "";

        /// <summary>ディーラーコード(ユーザツールは空)</summary>
        public static string DealerCD = "";

        /// <summary>最新バージョン取得時のSUM</summary>
        public static string sum = "";

        /// <summary>ツールバージョン</summary>
        public const string CURRENT_VERSION = "3.0.0";

        #endregion

        #region SD状態

        /// <summary>
        /// SD状態
        /// </summary>
        public enum eSdState
        {
            PreInsert,
            PreWrite,
            Writing
        }

        /// <summary>SD状態</summary>
        public static eSdState SDState = eSdState.PreInsert;

        /// <summary>SD状態表示文字列(eSdStateの順)</summary>
        public static readonly string[] strSDState = { "挿入前", "書き換え前", "書き換え中" };

        #endregion

        #region 進捗状態

        /// <summary>
        /// 進捗状態
        /// </summary>
        public enum _progState
        {
            NoData,
            Backup,
            Download,
            Update
        }

        /// <summary>
        /// 処理中SDの進捗状態取得
        /// </summary>
        /// <param name="pState">進捗状態文字列</param>
        /// <param name="pTempDir">一時フォルダ</param>
        /// <returns>進捗状態</returns>
        public static _progState getProgState(ref string pState, ref string pTempDir)
        {
            writeLog(ErrorLevel.Level3, "進捗状態取得");
            progFile.getState(SdDrive.strCid, ref pState, ref pTempDir);

            switch (pState)
            {
                case "0":
                    return _progState.Backup;
                case "1-1":
                case "1-2":
                    return _progState.Download;
                case "2":
                case "3":
                    return _progState.Update;
                default:
                    return _progState.NoData;
            }
        }

        #endregion

        #region ファイルパス

        /// <summary>ツールのデータフォルダ</summary>
        private static readonly string DIR_APP_DATA = createAppDataDir();

        /// <summary>地図更新情報XML</summary>
        public static readonly string FILE_PATH_MAP_INFO = DIR_APP_DATA + "/mapInfo.xml";

        /// <summary>進捗管理ファイル</summary>
        public static readonly string FILE_PATH_PROG_MNG = DIR_APP_DATA + "/progress.inc";

        /// <summary>ログファイル</summary>
        private static readonly string FILE_PATH_LOG = DIR_APP_DATA + "/MapUpdate.log";

        /// <summary>7-Zipコマンド</summary>
        public const string FILE_7ZIP = "7za";

        private static string createAppDataDir()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create) + "/MapUpdate";
            Directory.CreateDirectory(dir);
            return dir;
        }

        #endregion

        #region サーバ

        /// <summary>本番サーバ</summary>
        private const string URL_ADDR_PRD = "https://api.map-update.example/";

        /// <summary>T検証サーバ</summary>
        public static readonly string URL_ADDR_DEV = ConfigurationManager.AppSettings["URL_ADDR_DEV"];

        /// <summary>T開発サーバ</summary>
        public static readonly string URL_ADDR_RAD = ConfigurationManager.AppSettings["URL_ADDR_RAD"];

        public static string URL_TOOL_VER;
        public static string URL_GET_USER_DATA;
        public static string URL_REG_USER_DATA;
        public static string URL_UPD_USER_DATA;
        public static string URL_START_DATA_UPD;
        public static string URL_START_DATA_DL;
        public static string URL_START_MAP_UPD;
        public static string URL_GET_MAP_INFO;

        static common()
        {
            UpdateTmiUrl(URL_ADDR_PRD);
        }

        /// <summary>
        /// 接続先サーバの切替
        /// </summary>
        /// <param name="pBaseUrl">サーバアドレス</param>
        public static void UpdateTmiUrl(string pBaseUrl)
        {
            writeLog(ErrorLevel.Level3, "接続先サーバ:" + pBaseUrl);
            URL_TOOL_VER = pBaseUrl + "api/toolVersion";
            URL_GET_USER_DATA = pBaseUrl + "api/getUserData";
            URL_REG_USER_DATA = pBaseUrl + "api/registUserData";
            URL_UPD_USER_DATA = pBaseUrl + "api/updateUserData";
            URL_START_DATA_UPD = pBaseUrl + "api/startDataUpdate";
            URL_START_DATA_DL = pBaseUrl + "api/startDataDownload";
            URL_START_MAP_UPD = pBaseUrl + "api/startMapUpdate";
            URL_GET_MAP_INFO = pBaseUrl + "api/getMapInfo";
        }

        /// <summary>
        /// APIキー取得
        /// </summary>
        /// <param name="isTmi">T社サーバ判定</param>
        /// <returns>x-api-key</returns>
        public static string getKey(bool isTmi)
        {
            return isTmi ? "mU7kT2xQ9pLw4NvR8sYd3ZbH6cFj1Ae5" : "";
        }

        /// <summary>
        /// GET送信して応答文字列を取得
        /// </summary>
        /// <returns>応答文字列 (応答なし:E001、異常:E999)</returns>
        public static string GetResponseString(string pUrl, List<KeyValuePair<string, string>> pParam, bool isApiKey, bool isTmi)
        {
            writeLog(ErrorLevel.Level3, "サーバ通信");
            try
            {
                HttpConnect con = new HttpConnect();
                NSData data = null;
                NSHttpUrlResponse res = con.Get(pUrl, pParam, ref data, isApiKey, isTmi);
                if (res == null)
                {
                    writeLog(ErrorLevel.Level1, "応答なし:" + con.GetErr());
                    return "E001";
                }
                if (res.StatusCode != 200)
                {
                    writeLog(ErrorLevel.Level1, "ステータスコード:" + res.StatusCode.ToString());
                    return "E999";
                }
                return con.GetResponseString(data);
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                writeLog(ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                writeLog(ErrorLevel.Level3, "サーバ通信 END");
            }
        }

        /// <summary>
        /// サーバエラー時の表示
        /// </summary>
        /// <param name="pErrCD">エラーコード</param>
        /// <param name="pScreenID">画面ID</param>
        /// <param name="isEnd">処理終了</param>
        public static void serverErrorProc(string pErrCD, string pScreenID, bool isEnd)
        {
            writeLog(ErrorLevel.Level3, "サーバエラー表示 code:" + pErrCD + ",画面:" + pScreenID + ",終了:" + isEnd.ToString());
            if (pErrCD == messages.RESPONSE_MAINTENANCE)
            {
                //メンテナンス中画面
                frm018MaintenanceController frm = new frm018MaintenanceController();
                NSApplication.SharedApplication.RunModalForWindow(frm.Window);
                frm.Close();
                frm.Dispose();
                return;
            }

            string msg;
            if (pErrCD == "E001")
            {
                msg = messages.getMsg("E001");
            }
            else
            {
                msg = messages.getMsg("E999").Replace("%1", pScreenID).Replace("%2", strSDState[(int)SDState]);
            }
            dlg1ButtonsController dlg = new dlg1ButtonsController(msg, "017");
            NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
            dlg.Close();
            dlg.Dispose();
        }

        #endregion

        #region SDカード

        /// <summary>処理対象のSDドライブ</summary>
        public static SdCardDrives SdDrive = null;

        /// <summary>処理中のCID</summary>
        public static byte[] CidBytes = new byte[16];

        /// <summary>コピーガードレコードサイズ(libNavCXと同じ)</summary>
        public const int CPY_GRD_SIZE = 512;

        /// <summary>
        /// SDカード挿入チェック
        /// </summary>
        /// <param name="pScreenID">画面ID</param>
        /// <param name="pShowDlg">ダイアログ表示</param>
        /// <returns>0:1枚、E002:なし、E003:複数</returns>
        public static string sdInsertCK(string pScreenID, bool pShowDlg)
        {
            writeLog(ErrorLevel.Level3, "SDカード挿入チェック 画面:" + pScreenID);
            Dictionary<Int32, SdCardDrives> dict = new Dictionary<Int32, SdCardDrives>();
            Api.GetCid(ref dict);

            string ret = "0";
            if (dict.Count == 0)
            {
                ret = "E002";
            }
            else if (dict.Count > 1)
            {
                ret = "E003";
            }
            else
            {
                foreach (SdCardDrives drive in dict.Values)
                {
                    drive.strCid = BitConverter.ToString(drive.cid).Replace("-", "");
                    SdDrive = drive;
                }
                SDState = eSdState.PreWrite;
                writeLog(ErrorLevel.Level3, "SD状態変更:書き換え前 cid:" + SdDrive.strCid);
            }

            if (ret != "0" && pShowDlg)
            {
                dlg1ButtonsController dlg = new dlg1ButtonsController(messages.getMsg(ret), "017");
                NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
                dlg.Close();
                dlg.Dispose();
            }
            writeLog(ErrorLevel.Level3, "SDカード挿入チェック END:" + ret);
            return ret;
        }

        /// <summary>
        /// 処理中のCIDを保持する
        /// </summary>
        public static void StoreProcCID()
        {
            writeLog(ErrorLevel.Level3, "処理中CID保持");
            Array.Copy(SdDrive.cid, CidBytes, CidBytes.Length);
        }

        /// <summary>
        /// 同じSDカードかチェック
        /// </summary>
        /// <param name="pOldDrive">前回のSDドライブ</param>
        /// <returns>true:同じ</returns>
        public static bool chkSdDrive(SdCardDrives pOldDrive)
        {
            if (pOldDrive == null || SdDrive == null)
            {
                return false;
            }
            return pOldDrive.strCid == SdDrive.strCid;
        }

        /// <summary>
        /// SDドライブ接続チェック
        /// </summary>
        public static bool IsReadyTheSDdrive()
        {
            return SdDrive != null && Directory.Exists(SdDrive.firstDriver);
        }

        /// <summary>
        /// SDドライブ書き込み可能チェック
        /// </summary>
        public static bool IsSDwritable()
        {
            writeLog(ErrorLevel.Level3, "SD書き込みチェック");
            try
            {
                string path = SdDrive.firstDriver + "/.mapUpdateWriteCheck";
                File.WriteAllBytes(path, new byte[] { 0 });
                File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                writeLog(ErrorLevel.Level1, e.Message);
                return false;
            }
        }

        /// <summary>
        /// ドライブフォーマット(ボリューム名、マウントポイントは維持)
        /// </summary>
        /// <param name="pPartition">パーティション(/dev/diskNs1)</param>
        /// <returns>true:成功</returns>
        public static bool formatDrive(string pPartition)
        {
            string volName = Path.GetFileName(SdDrive.firstDriver);
            writeLog(ErrorLevel.Level3, "フォーマット:" + pPartition + ",ボリューム名:" + volName);

            string[] args = { "-c", "diskutil eraseVolume FAT32 \"$1\" \"$2\"", "sh", volName, pPartition };
            NSTask task = new NSTask();
            task.LaunchPath = "/bin/sh";
            task.Arguments = args;
            task.Launch();
            task.WaitUntilExit();
            int status = task.TerminationStatus;
            task.Dispose();

            writeLog(ErrorLevel.Level3, "フォーマット END:" + status.ToString());
            return status == 0;
        }

        /// <summary>
        /// バイナリ比較
        /// </summary>
        /// <returns>true:一致</returns>
        public static bool binaryCompare(string pFile1, string pFile2)
        {
            writeLog(ErrorLevel.Level3, "バイナリ比較:" + pFile1 + "," + pFile2);
            using (FileStream f1 = File.OpenRead(pFile1), f2 = File.OpenRead(pFile2))
            {
                if (f1.Length != f2.Length)
                {
                    return false;
                }
                //大容量ファイルのため分割して比較する
                byte[] b1 = new byte[65536];
                byte[] b2 = new byte[65536];
                int size;
                while ((size = f1.Read(b1, 0, b1.Length)) > 0)
                {
                    f2.ReadExactly(b2, 0, size);
                    if (!b1.AsSpan(0, size).SequenceEqual(b2.AsSpan(0, size)))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// コピーガード(LCINFO.KWI)書き込み
        /// </summary>
        /// <param name="pCid">CID</param>
        /// <param name="pMapVersion">地図バージョン</param>
        /// <returns>0:成功、E007:書き込み失敗</returns>
        public static string writeCpyGrd(byte[] pCid, string pMapVersion)
        {
            writeLog(ErrorLevel.Level3, "コピーガード書き込み 地図バージョン:" + pMapVersion);
            try
            {
                byte[] code = new byte[CPY_GRD_SIZE];
                int ret = libNavCX.fs_nav_SDCpyGrdMak(pCid, pMapVersion, code);
                if (ret != 0)
                {
                    writeLog(ErrorLevel.Level1, "コピーガード作成失敗:" + ret.ToString());
                    return "E007";
                }
                File.WriteAllBytes(SdDrive.firstDriver + "/LCINFO.KWI", code);
                return "0";
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                writeLog(ErrorLevel.Level1, e.StackTrace);
                return "E007";
            }
            finally
            {
                writeLog(ErrorLevel.Level3, "コピーガード書き込み END");
            }
        }

        /// <summary>
        /// 文字列のMD5(16進数)
        /// </summary>
        public static string MD5(string pValue)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(pValue));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        /// <summary>
        /// バイト列の符号化(キーを繰り返してXOR)
        /// </summary>
        public static byte[] EncodeByte(byte[] pKey, byte[] pSrc)
        {
            byte[] ret = new byte[pSrc.Length];
            for (int i = 0; i < pSrc.Length; i++)
            {
                ret[i] = (byte)(pSrc[i] ^ pKey[i % pKey.Length]);
            }
            return ret;
        }

        #endregion

        #region 地図更新情報XML

        /// <summary>
        /// 地図更新情報XMLの取得
        /// </summary>
        /// <param name="pScreenID">画面ID</param>
        /// <returns>true:成功</returns>
        public static bool getMapInfo(string pScreenID)
        {
            writeLog(ErrorLevel.Level3, "地図更新情報XML取得");
            string ret = Api.GetMapInfo();
            if (ret != "0")
            {
                serverErrorProc(ret, pScreenID, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 地図更新情報XMLの存在、読込チェック
        /// </summary>
        /// <param name="pScreenID">画面ID</param>
        /// <returns>true:正常</returns>
        public static bool ckMapInfoXml(string pScreenID)
        {
            writeLog(ErrorLevel.Level3, "地図更新情報XMLチェック");
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(FILE_PATH_MAP_INFO);
                return true;
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                string msg = messages.getMsg("E999").Replace("%1", pScreenID).Replace("%2", strSDState[(int)SDState]);
                dlg1ButtonsController dlg = new dlg1ButtonsController(msg, "017");
                NSApplication.SharedApplication.RunModalForWindow(dlg.Window);
                dlg.Close();
                dlg.Dispose();
                return false;
            }
        }

        /// <summary>
        /// CMU版数名取得
        /// </summary>
        /// <param name="pRange">CMUバージョン(range)</param>
        /// <param name="pName">CMU版数名</param>
        /// <returns>0:成功、E999:失敗</returns>
        public static string getCmuVersionName(string pRange, out string pName)
        {
            writeLog(ErrorLevel.Level3, "CMU版数名取得:" + pRange);
            pName = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(FILE_PATH_MAP_INFO);
                XmlNode cmu = doc.DocumentElement.SelectSingleNode("CMU[@range='" + pRange + "']");
                pName = cmu.Attributes["name"].Value;
                return "0";
            }
            catch (Exception e)
            {
                Trace = e.StackTrace;
                writeLog(ErrorLevel.Level1, e.Message);
                return "E999";
            }
        }

        #endregion
    }
}
