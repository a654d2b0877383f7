/*
 * Wraps the tool's server requests. Each request method builds a list of name/value pairs and
 * hands it to common.GetResponseString, passing E001 or E999 straight back. Otherwise it parses
 * the reply as XML and returns its CODE element, and any exception becomes E999 after the stack
 * trace is saved in common.Trace. GetLatestVersion stores the SUM element in common.sum;
 * GetUserInfo and RegistUserInfo then use that value inside their HMAC signatures, so their checks
 * depend on it. GetCid lists SD cards through libRdCIDinfo and probes each card's partitions by
 * running diskutil through /bin/sh, and changeDriveName uses the same diskutil loop to collect
 * mount paths.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Foundation;




namespace mapUpdate
{
    /// <summary>
    /// サーバ通信用インターフェース
    /// </summary>
    public static class Api
    {
        #region 圧縮伸長API
        /// <summary>
        /// 7-Zipを使って圧縮ファイル展開処理
        /// </summary>
        /// <param name="hwnd">親画面のハンドル</param>
        /// <param name="szCmdLine">呼出し用コマンド</param>
        /// <param name="szOutput">ダイアログ表示文字列</param>
        /// <param name="dwSize">szOutputのサイズ</param>
        /// <returns>処理結果</returns>
        [DllImport("7-zip32.dll", CharSet = CharSet.Ansi)]
        private static extern int SevenZip(IntPtr hwnd, string szCmdLine, StringBuilder szOutput, int dwSize);
        #endregion

        /// <summary>
        /// 最新バッチバージョン取得
        /// </summary>
        /// <param name="toolVersion">最新ツールバージョン</param>
        /// <returns>最新バッチバージョン取得結果</returns>
        public static string GetLatestVersion(ref string toolVersion)
        {
            // Returns the server's CODE text, E001 or E999 from the transport, or E999 on any
            // exception. toolVersion and common.sum are written only when CODE is "0", so on other
            // results toolVersion keeps the value the caller passed in.
            common.writeLog(common.ErrorLevel.Level3, "最新バージョン取得");
            try
            {
                // リクエスト用データ作成
                string response = common.GetResponseString(common.URL_TOOL_VER, new List<KeyValuePair<string, string>>(), false, true);

                // サーバ通信でタイムアウトと判定した場合は処理中断する。
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument doc = new XmlDocument();
                // With no resolver, Load does not fetch external DTDs or entities that the reply
                // may reference.
                doc.XmlResolver = null;
                doc.Load(new System.IO.StringReader(response));

                // SelectSingleNode returns null for a missing element, so a reply without CODE,
                // the version path or SUM throws on InnerText, and the catch block turns that into
                // E999.
                var resultCD = doc.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + resultCD);
                if (resultCD == "0")
                {
                    // The XPath is relative to the document element, so VERSION must sit under
                    // TOOLS/FOR_MAC_USER directly below the root.
                    toolVersion = doc.DocumentElement.SelectSingleNode("TOOLS/FOR_MAC_USER/VERSION").InnerText;
                    common.writeLog(common.ErrorLevel.Level3, "LatestVer:" + toolVersion);
                    // common.sum is shared state: GetUserInfo and RegistUserInfo build their HMAC
                    // key as sum written twice and append sum to the signed text, so their hashes
                    // use whatever this call last stored here.
                    common.sum = doc.DocumentElement.SelectSingleNode("SUM").InnerText;
                }
                return resultCD;
            }
            catch (Exception e)
            {
                // common.Trace keeps the stack trace so dlg1ButtonsController can log it again
                // when it shows a message carrying E999.
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "最新バージョン取得 End");
            }
        }


        #region User information struct
        /// <summary>
        /// ユーザ情報構造体
        /// </summary>
        public struct _userInfo
        {
            /// <summary>
            /// 初期登録年度
            /// </summary>
            public string firstRegistYear;
            /// <summary>
            /// 現地図バージョン
            /// </summary>
            public string mapVersion;
            /// <summary>
            /// 更新期限
            /// </summary>
            public string updateLimit;
        };
        #endregion

        /// <summary>
        /// ユーザ情報取得
        /// </summary>
        /// <param name="cid">CID</param>
        /// <param name="userInfo">ユーザ情報構造体</param>
        /// <returns>ユーザ情報取得結果</returns>
        public static string GetUserInfo(string cid, ref _userInfo userInfo)
        {
            // Fills userInfo from the server for cid and returns CODE. The three fields stay empty
            // unless CODE is "0" and both the reply's HASH and CID verify; a failed check returns
            // E999 through the catch block.
            common.writeLog(common.ErrorLevel.Level3, "ユーザ情報取得");
            try
            {
                // ユーザ情報クリア
                userInfo.firstRegistYear = string.Empty;
                userInfo.mapVersion = string.Empty;
                userInfo.updateLimit = string.Empty;

                // リクエスト用データ作成
                List<KeyValuePair<string, string>> requestedData = new List<KeyValuePair<string, string>>();
                // cid is the only parameter, and the same value is later compared with the CID
                // echoed back in the reply.
                requestedData.Add(new KeyValuePair<string, string>("cid", cid));
                // The same transport call and flags are used by the other cid-based requests
                // below; only the URL and parameters differ.
                string response = common.GetResponseString(common.URL_GET_USER_DATA, requestedData, true, true);

                // サーバ通信でタイムアウトと判定した場合は処理中断する。
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(new System.IO.StringReader(response));

                var result = doc.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + result);
                if (result == "0")
                {
                    // The fields are assigned before verification so they can be logged and
                    // hashed; the else branch clears them again if the check fails.
                    userInfo.firstRegistYear = doc.DocumentElement.SelectSingleNode("FIRST_REGIST_YEAR").InnerText;
                    userInfo.mapVersion = doc.DocumentElement.SelectSingleNode("MAP_VERSION").InnerText;
                    userInfo.updateLimit = doc.DocumentElement.SelectSingleNode("UPDATE_LIMIT").InnerText;
                    common.writeLog(common.ErrorLevel.Level3, "初期登録年度:" + userInfo.firstRegistYear + ",現地図バージョン:" + userInfo.mapVersion + ",更新期限:" + userInfo.updateLimit);

                    var resultCid = doc.DocumentElement.SelectSingleNode("CID").InnerText;
                    var hash = doc.DocumentElement.SelectSingleNode("HASH").InnerText;

                    // Rebuilds the server's signature: HMAC-SHA256 over CID + MAP_VERSION +
                    // FIRST_REGIST_YEAR + UPDATE_LIMIT + sum, keyed with sum twice. For CID "C1",
                    // map "M2", year "Y3", limit "L4" and sum "s", the text is "C1M2Y3L4s" and the
                    // key "ss". The order differs from the element order above and must match the
                    // server's, since the Base64 strings are compared ordinally.
                    var resultHash = ComputeHmac(resultCid + userInfo.mapVersion + userInfo.firstRegistYear + userInfo.updateLimit + common.sum, common.sum + common.sum);

                    // Both values must match, so a reply for a different cid is rejected even when
                    // its hash is valid.
                    if ((hash.Equals(resultHash)) && (resultCid.Equals(cid)))
                    {
                        //check ok
                    }
                    else
                    {
                        userInfo.firstRegistYear = string.Empty;
                        userInfo.mapVersion = string.Empty;
                        userInfo.updateLimit = string.Empty;

                        //  illegal request: 
                        common.writeLog(common.ErrorLevel.Level1, "illegal request");
                        // Throwing sends the failure through the catch block, so the caller gets
                        // E999 instead of CODE "0".
                        throw new Exception("illegal request");
                    }
                }
                // Non-zero CODE values are returned as they are, with userInfo left empty from the
                // clearing at the start.
                return result;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ユーザ情報取得 END");
            }
        }


        /// <summary>
        /// Returns the Base64 form of HMAC-SHA256 with both strings encoded as UTF-8. The 32-byte
        /// digest always gives 44 characters, ending in one '='.
        /// </summary>
        private static string ComputeHmac(string data, string key)
        {
            using (var sha256 = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                var hashdata = sha256.ComputeHash(Encoding.UTF8.GetBytes(data));
                return Convert.ToBase64String(hashdata);
            }

        }


        /// <summary>
        /// ユーザ情報登録
        /// </summary>
        /// <param name="cid">CID</param>
        /// <param name="vin">VIN</param>
        /// <param name="mapVersion">地図バージョン</param>
        /// <param name="userInfo">ユーザ情報構造体</param>
        /// <returns>ユーザ情報登録結果</returns>
        /// <remarks>_userInfo構造体の初期登録年度、現地図バージョン、更新期限を返却。</remarks>
        public static string RegistUserInfo(string cid, int vin, string mapVersion, ref _userInfo userInfo)
        {
            // Registers cid with vin and mapVersion, signs the request in the cf field, then
            // verifies the reply the same way GetUserInfo does. Returns CODE, E001 or E999 from
            // the transport, or E999 after an exception or a failed check.
            common.writeLog(common.ErrorLevel.Level3, "ユーザ情報登録");
            try
            {
                // ユーザ情報クリア
                userInfo.firstRegistYear = string.Empty;
                userInfo.mapVersion = string.Empty;
                userInfo.updateLimit = string.Empty;

                // リクエスト用データ作成
                List<KeyValuePair<string, string>> requestedData = new List<KeyValuePair<string, string>>();
                requestedData.Add(new KeyValuePair<string, string>("cid", cid));
                // vin is sent as decimal text, and the same vin.ToString() goes into the cf
                // signature below, so the two must stay in step.
                requestedData.Add(new KeyValuePair<string, string>("vin", vin.ToString()));
                requestedData.Add(new KeyValuePair<string, string>("mapVersion", mapVersion));

                // cf is HMAC-SHA256 over cid + vin + mapVersion + sum, keyed with sum twice. For
                // cid "C1", vin 7, mapVersion "M2" and sum "s", the signed text is "C17M2s" and
                // the key "ss".
                var cf = ComputeHmac(cid + vin.ToString() + mapVersion + common.sum, common.sum + common.sum);
                requestedData.Add(new KeyValuePair<string, string>("cf", cf));

                string response = common.GetResponseString(common.URL_REG_USER_DATA, requestedData, true, true);

                // サーバ通信でタイムアウトと判定した場合は処理中断する。
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(new System.IO.StringReader(response));

                var result = doc.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + result);
                if (result == "0")
                {
                    // Filled before the check so they can be logged and hashed; they are cleared
                    // again in the else branch if verification fails.
                    userInfo.firstRegistYear = doc.DocumentElement.SelectSingleNode("FIRST_REGIST_YEAR").InnerText;
                    userInfo.mapVersion = doc.DocumentElement.SelectSingleNode("MAP_VERSION").InnerText;
                    userInfo.updateLimit = doc.DocumentElement.SelectSingleNode("UPDATE_LIMIT").InnerText;
                    common.writeLog(common.ErrorLevel.Level3, "初期登録年度:" + userInfo.firstRegistYear + ",現地図バージョン:" + userInfo.mapVersion + ",更新期限:" + userInfo.updateLimit);

                    var resultCid = doc.DocumentElement.SelectSingleNode("CID").InnerText;
                    var hash = doc.DocumentElement.SelectSingleNode("HASH").InnerText;

                    // Same signature layout as in GetUserInfo: CID, MAP_VERSION,
                    // FIRST_REGIST_YEAR, UPDATE_LIMIT, then sum, keyed with sum twice.
                    var resultHash = ComputeHmac(resultCid + userInfo.mapVersion + userInfo.firstRegistYear + userInfo.updateLimit + common.sum, common.sum + common.sum);

                    if ((hash.Equals(resultHash)) && (resultCid.Equals(cid)))
                    {
                        //check ok
                    }
                    else
                    {
                        userInfo.firstRegistYear = string.Empty;
                        userInfo.mapVersion = string.Empty;
                        userInfo.updateLimit = string.Empty;

                        //  illegal request: 
                        common.writeLog(common.ErrorLevel.Level1, "illegal request.");
                        // Caught just below, so the caller sees E999 and an emptied userInfo.
                        throw new Exception("illegal request.");
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ユーザ情報登録 END");
            }
        }

        /// <summary>
        /// ユーザ情報更新
        /// </summary>
        /// <param name="cid">CID</param>
        /// <param name="mapVersion">更新地図バージョン</param>
        /// <param name="cmuVersion">CMUバージョン</param>
        /// <returns>ユーザ情報更新結果</returns>
        public static string UpdateUserInfo(string cid, string mapVersion, string cmuVersion)
        {
            // Reports the new map version and cmuVersion for cid and returns only the CODE text;
            // no other reply fields are read or signed here.
            common.writeLog(common.ErrorLevel.Level3, "ユーザ情報更新");
            try
            {
                // リクエスト用データ作成
                List<KeyValuePair<string, string>> requestedData = new List<KeyValuePair<string, string>>();
                requestedData.Add(new KeyValuePair<string, string>("cid", cid));
                // The server field is named updateMapVersion here, whereas RegistUserInfo and
                // StartDataUpdate send the version as mapVersion.
                requestedData.Add(new KeyValuePair<string, string>("updateMapVersion", mapVersion));
                requestedData.Add(new KeyValuePair<string, string>("cmuVersion", cmuVersion));
                string response = common.GetResponseString(common.URL_UPD_USER_DATA, requestedData, true, true);

                // サーバ通信でタイムアウトと判定した場合は処理中断する。
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(new System.IO.StringReader(response));
                var result = doc.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + result);
                return result;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "ユーザ情報更新 END");
            }
        }

        /// <summary>
        /// 更新開始通知
        /// </summary>
        /// <param name="cid">CID</param>
        /// <param name="mapVersion">更新地図バージョン</param>
        /// <param name="cmuVersion">CMUバージョン</param>
        /// <returns>更新開始通知結果</returns>
        public static string StartDataUpdate(string cid, string mapVersion, string cmuVersion)
        {
            // Like UpdateUserInfo, but it also sends common.CompanyCD as storeCode and
            // common.DealerCD as dealerCode. Both are read at call time.
            common.writeLog(common.ErrorLevel.Level3, "更新開始通知");
            try
            {
                // リクエスト用データ作成
                List<KeyValuePair<string, string>> requestedData = new List<KeyValuePair<string, string>>();
                requestedData.Add(new KeyValuePair<string, string>("cid", cid));
                requestedData.Add(new KeyValuePair<string, string>("storeCode", common.CompanyCD));
                requestedData.Add(new KeyValuePair<string, string>("dealerCode", common.DealerCD));
                requestedData.Add(new KeyValuePair<string, string>("mapVersion", mapVersion));
                requestedData.Add(new KeyValuePair<string, string>("cmuVersion", cmuVersion));
                string response = common.GetResponseString(common.URL_START_DATA_UPD, requestedData, true, true);

                // サーバ通信でタイムアウトと判定した場合は処理中断する。
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(new System.IO.StringReader(response));
                var result = doc.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + result);
                return result;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "更新開始通知 END");
            }
        }

        /// <summary>
        /// 転送開始通知
        /// </summary>
        /// <param name="cid">CID</param>
        /// <returns>転送開始通知結果</returns>
        public static string StartDataDownload(string cid)
        {
            // Sends only cid and returns CODE; StartMapUpdate has the same shape but a different
            // URL.
            common.writeLog(common.ErrorLevel.Level3, "転送開始通知");
            try
            {
                // リクエスト用データ作成
                List<KeyValuePair<string, string>> requestedData = new List<KeyValuePair<string, string>>();
                requestedData.Add(new KeyValuePair<string, string>("cid", cid));
                string response = common.GetResponseString(common.URL_START_DATA_DL, requestedData, true, true);

                // サーバ通信でタイムアウトと判定した場合は処理中断する。
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(new System.IO.StringReader(response));
                var result = doc.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + result);
                return result;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "転送開始通知 END");
            }
        }

        /// <summary>
        /// 地図データ更新開始通知
        /// </summary>
        /// <param name="cid">CID</param>
        /// <returns>地図データ更新開始通知結果</returns>
        public static string StartMapUpdate(string cid)
        {
            // Same request and reply handling as StartDataDownload, sent to
            // common.URL_START_MAP_UPD.
            common.writeLog(common.ErrorLevel.Level3, "地図データ更新開始通知");
            try
            {
                // リクエスト用データ作成
                List<KeyValuePair<string, string>> requestedData = new List<KeyValuePair<string, string>>();
                requestedData.Add(new KeyValuePair<string, string>("cid", cid));
                string response = common.GetResponseString(common.URL_START_MAP_UPD, requestedData, true, true);

                // サーバ通信でタイムアウトと判定した場合は処理中断する。
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(new System.IO.StringReader(response));
                var result = doc.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + result);
                return result;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "地図データ更新開始通知 END");
            }
        }

        /// <summary>
        /// 地図更新情報取得
        /// </summary>
        /// <returns>地図更新情報</returns>
        public static string GetMapInfo()
        {
            // Takes no parameters. When CODE is "0", the whole XML reply text is written to
            // common.FILE_PATH_MAP_INFO, not just the parsed CODE.
            common.writeLog(common.ErrorLevel.Level3, "地図更新情報取得");
            try
            {
                // リクエスト用データ作成
                List<KeyValuePair<string, string>> requestedData = new List<KeyValuePair<string, string>>();
                string response = common.GetResponseString(common.URL_GET_MAP_INFO, requestedData, true, true);

                // サーバ通信でタイムアウトと判定した場合は処理中断する。
                if (response == "E001" || response == "E999")
                    return response;

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(new System.IO.StringReader(response));

                var result = doc.DocumentElement.SelectSingleNode("CODE").InnerText;
                common.writeLog(common.ErrorLevel.Level3, "resultCD:" + result);
                if (result == "0")
                {
                    common.writeLog(common.ErrorLevel.Level3, "更新情報XML上書き:" + common.FILE_PATH_MAP_INFO);
                    // append is false, so an existing file is replaced, and Encoding.UTF8 makes
                    // the writer start the file with a byte order mark. A write failure is caught
                    // below and returns E999 even though CODE was "0".
                    using (StreamWriter Sr = new StreamWriter(common.FILE_PATH_MAP_INFO, false, Encoding.UTF8))
                    {
                        Sr.Write(response);
                        Sr.Close();
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                common.Trace = e.StackTrace;
                common.writeLog(common.ErrorLevel.Level1, e.Message);
                common.writeLog(common.ErrorLevel.Level1, e.StackTrace);
                return "E999";
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "地図更新情報取得 END");
            }
        }

        /// <summary>
        /// CID取得処理
        /// </summary>
        /// <param name="pDict">取得したCIDとドライブ文字の配列のポインタ</param>
        /// <returns>true:成功、false:失敗</returns>
        public static bool GetCid(ref Dictionary<Int32, SdCardDrives> pDict)
        {
            // Returns true when at least one card's CID was read and added to pDict, keyed by its
            // 1-based card index. Cards whose ATPSDCid result is not 1 get no entry.
            common.writeLog(common.ErrorLevel.Level3, "CID取得処理");
            bool ret = false;

            // ライブラリのバッファ
            byte[] libRdCIDinfoBuffer = new byte[1024];

            // SDカードの枚数取得
            var cnt = libRdCIDinfo.scan_ATPCards(libRdCIDinfoBuffer);
            // The whole 1024-byte buffer is decoded, so unused bytes come through as NUL
            // characters in the text after the last colon.
            string devs = System.Text.Encoding.ASCII.GetString(libRdCIDinfoBuffer);
            common.writeLog(common.ErrorLevel.Level3, String.Format("sdCardCount:{0} dev:{1}", cnt.ToString(), devs));

            // SDカードのドライブ名
            int index = devs.IndexOf(":");
            // With no colon there are no device names to pair with the cards, so the method
            // returns false before any ATPSDCid call.
            if (index < 0)
            {
                common.writeLog(common.ErrorLevel.Level3, "SDカードドライバ名未取得");
                return ret;
            }
            // Segment i-1 is taken as the device name of card i. For example, "A:B:" gives "A" for
            // card 1 and "B" for card 2.
            string[] sdDrives = devs.Split(':');

            // 上記で取得したドライブ数分ループ
            byte[] cid = new byte[128];
            uint[] retCount = { 0 };
            // SDカードのコントローラ名取得用
            byte[] cotroller = new byte[32];
            // Cards are numbered from 1 to cnt, and the cid, retCount and controller buffers are
            // reused for each card without being cleared.
            for (int i = 1; i <= cnt; i++)
            {
                // CID取得処理
                Int32 result = libRdCIDinfo.ATPSDCid(i, cid, retCount, cotroller);

                common.writeLog(common.ErrorLevel.Level3, "CID取得結果コード:" + result.ToString());
                if (result == 1)
                {
                    // ドライブ文字のチェック
                    List<string> driveNames = new List<string>();
                    // Probes partitions s1 and s2 of this device; driveNames ends up with zero,
                    // one or two entries.
                    checkDriveName(sdDrives[i - 1], ref driveNames);

                    // CIDの長さは空白後の１６文字正解
                    Byte[] temp = new Byte[16];
                    // Copies bytes 0 to 15 of the 128-byte buffer; the remaining bytes are
                    // ignored.
                    Array.Copy(cid, temp, 16);

                    SdCardDrives gets = new SdCardDrives();
                    gets.driveNames = driveNames;

                    gets.deviceName = sdDrives[i - 1];

                    {
                        String tmpWork = "";
                        String SP = " ";
                        for (int k = 0; k < temp.Length; k++)
                        {
                            // Builds a log line of the bytes in decimal, each followed by a space
                            // (bytes 3 and 65 give "3 65 "), while the same loop copies each byte
                            // into gets.cid.
                            tmpWork = tmpWork + temp[k].ToString() + SP;
                            gets.cid[k] = temp[k];
                        }
                        common.writeLog(common.ErrorLevel.Level3, tmpWork);
                    }

                    if (gets.driveNames.Count != 0)
                    {
                        // firstDriver is the first entry checkDriveName added, or an empty string
                        // when neither partition was reported.
                        gets.firstDriver = gets.driveNames[0];
                        common.writeLog(common.ErrorLevel.Level3, "firstFriver:" + gets.firstDriver);
                    }
                    else
                    {
                        gets.firstDriver = "";
                    }
                    // pDict is not cleared first. Add throws if the caller's dictionary already
                    // holds key i, and this method does not catch that exception.
                    pDict.Add(i, gets);
                }
            }
            if (pDict.Count > 0)
            {
                ret = true;
            }

            common.writeLog(common.ErrorLevel.Level3, "CID取得処理 戻り値:" + ret.ToString());
            return ret;
        }

        /// <summary>
        /// For partitions s1 and s2 of driveName, runs diskutil info through /bin/sh. Each time the
        /// command exits with status 0, it adds the fixed name DUMMYVOLUME to drives, so drives
        /// grows by zero, one or two entries.
        /// </summary>
        static private void checkDriveName(String driveName, ref List<string> drives)
        {

            string[] s_argment = { "s1", "s2" }; // 検索対象のパーティション
            string app = "/bin/sh";


            foreach (var s in s_argment)
            {
                string work = driveName + s;
                // The name is wrapped in single quotes, and each embedded quote becomes '\''
                // (close, escaped quote, reopen). A name like a'b reaches the shell as 'a'\''b'
                // and is passed to diskutil as one argument.
                string st = string.Format(@"diskutil info '{0}'", work.Replace("'", "'\\''"));

                string[] launch_args = { "-c", st };

                NSPipe pipe = new NSPipe();
                NSTask task = new NSTask();
                task.LaunchPath = app;
                task.Arguments = launch_args;
                task.StandardOutput = pipe;
                // The loop polls every 0.1 s and checks wcnt after incrementing it, so it stops
                // waiting after 51 polls, about 5 seconds, and goes on even if diskutil is still
                // running.
                task.Launch();
                // diskutilコマンドの完了待ち
                int wcnt = 0;
                for (; ; )
                {
                    if (task.IsRunning)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "diskutil コマンド終了待ち");
                        NSThread.SleepFor(0.1);
                        wcnt++;
                        if (wcnt > 50)
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                // The output is read for logging only; the decision below rests on the exit status
                // alone.
                NSData data = pipe.ReadHandle.ReadDataToEndOfFile();
                NSString outStr = new NSString(data, NSStringEncoding.UTF8);
                common.writeLog(common.ErrorLevel.Level3, "diskutil infoコマンド結果:" + outStr.ToString());

                // A non-zero status, for example when the partition does not exist, adds nothing
                // for this suffix.
                if (task.TerminationStatus == 0)
                {
                    common.writeLog(common.ErrorLevel.Level3, "パーティション取得。ディスク名はダミー");
                    drives.Add("DUMMYVOLUME");
                }

                task.Terminate();
                task.Dispose();
                pipe.Dispose();
            }
        }

        /// <summary>
        /// Runs the same diskutil loop as checkDriveName, but grep keeps only the Mount Point line,
        /// and the path on it is added to drives. Each mounted partition of s1 and s2 contributes
        /// its real path.
        /// </summary>
        public static void changeDriveName(String driveName, ref List<string> drives)
        {

            string[] s_argment = { "s1", "s2" }; // 検索対象のパーティション
            string app = "/bin/sh";


            foreach (var s in s_argment)
            {
                string work = driveName + s;
                // grep runs inside the shell command, so only matching lines reach the pipe; the
                // device name is quoted the same way as in checkDriveName.
                string st = string.Format(@"diskutil info '{0}' | grep 'Mount Point'", work.Replace("'", "'\\''"));

                string[] launch_args = { "-c", st };

                NSPipe pipe = new NSPipe();
                NSTask task = new NSTask();
                task.LaunchPath = app;
                task.Arguments = launch_args;
                task.StandardOutput = pipe;
                task.Launch();
                // diskutilコマンドの完了待ち
                int wcnt = 0;
                for (; ; )
                {
                    if (task.IsRunning)
                    {
                        common.writeLog(common.ErrorLevel.Level3, "diskutil コマンド終了待ち");
                        NSThread.SleepFor(0.1);
                        wcnt++;
                        if (wcnt > 50)
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                NSData data = pipe.ReadHandle.ReadDataToEndOfFile();
                NSString outStr = new NSString(data, NSStringEncoding.UTF8);
                common.writeLog(common.ErrorLevel.Level3, "diskutil infoコマンド結果:" + outStr.ToString());

                // Everything from the first '/' to the end of the output is taken as the path,
                // with newlines removed. For example, "   Mount Point:   /Volumes/CARD\n" yields
                // "/Volumes/CARD". Output with no '/' adds nothing.
                if (outStr.ToString().IndexOf("Mount Point") >= 0)
                {
                    int n = outStr.ToString().IndexOf("/");
                    common.writeLog(common.ErrorLevel.Level3, "/のファーストインデックス:" + n.ToString());
                    if (n >= 0)
                    {
                        string str = outStr.ToString().Substring(n);
                        if (str.Length > 0)
                        {
                            str = str.Replace("\n", "");
                            drives.Add(str);
                        }
                    }
                }

                task.Terminate();
                task.Dispose();
                pipe.Dispose();
            }
        }
    }
}
