using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using Foundation;
using Security;

namespace mapUpdate
{
    class HttpConnect
    {
        private string errMsg = "";

        /// <summary>
        /// エラーメッセージ取得
        /// </summary>
        /// <returns>エラーメッセージ</returns>
        public string GetErr()
        {
            return errMsg;
        }

        /// <summary>
        /// GET送信
        /// </summary>
        /// <param name="pUrl">送信URL</param>
        /// <param name="pParam">送信パラメータリスト（キー、値）</param>
        /// <param name="data">応答（コンテント情報）</param>
        /// <param name="isApiKey">APIキー使用判定</param>
        /// <returns>応答（ヘッダー情報）</returns>
        public NSHttpUrlResponse Get(string pUrl, List<KeyValuePair<string, string>> pParam, ref NSData data, bool isApiKey, bool isTmi)
        {
            common.writeLog(common.ErrorLevel.Level3, "GET送信");
            errMsg = "";

            if (pUrl == "")
            {
                errMsg = "URLが指定されていません。";
                return null;
            }

            //パラメータを整形してURLに付与
            if (pParam != null)
            {
                string strParam = "";
                for (int i = 0; i < pParam.Count; i++)
                {
                    if (i > 0) strParam += "&";
                    strParam += pParam[i].Key + "=" + pParam[i].Value;
                }

                pUrl += "?" + strParam;
            }
            common.writeLog(common.ErrorLevel.Level3, "URL:" + pUrl);
            NSUrl targetUrl = new NSUrl(pUrl);

            NSMutableUrlRequest request = new NSMutableUrlRequest(targetUrl);

            request["Content-Type"] = "application/x-www-form-urlencoded";
            if (isApiKey)
            {
                request["x-api-key"] = common.getKey(isTmi);
            }
            request["User-Agent"] = "map-update";

            NSError error;
            NSUrlResponse response;
            data = NSUrlConnection.SendSynchronousRequest(request, out response, out error);
            if (error != null)
            {
                common.writeLog(common.ErrorLevel.Level1, error.LocalizedDescription);
                common.writeLog(common.ErrorLevel.Level1, error.LocalizedFailureReason);
                common.writeLog(common.ErrorLevel.Level1, error.LocalizedRecoverySuggestion);
                errMsg = error.LocalizedDescription;
                return null;
            }

            return (NSHttpUrlResponse)response;
        }

        /// <summary>
        /// 応答データ取得
        /// </summary>
        /// <param name="pData">応答データ</param>
        /// <returns>応答データ（文字列）</returns>
        public string GetResponseString(NSData pData)
        {
            string strRes = "";

            common.writeLog(common.ErrorLevel.Level3, "応答データ取得");

            strRes = new NSString(pData, NSStringEncoding.UTF8).ToString();

            return strRes;
        }

        public void SaveDlFile(HttpWebResponse pRes, string pFilePath)
        {
            common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイル保存　保存先:" + pFilePath);
            using (Stream rs = pRes.GetResponseStream())
            using (FileStream fs = new FileStream(pFilePath, FileMode.Create, FileAccess.Write))
            {
                var bytes = new byte[4096];
                var readSize = 0;

                while (true)
                {
                    readSize = rs.Read(bytes, 0, bytes.Length);
                    if (readSize == 0)
                    {
                        break;
                    }
                    fs.Write(bytes, 0, readSize);
                }
            }
            common.writeLog(common.ErrorLevel.Level3, "ダウンロードファイル保存 END");
        }
    }
}
