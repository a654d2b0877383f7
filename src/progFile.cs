/*
 * Keeps a progress record per CID in the text file at common.FILE_PATH_PROG_MNG, one line per CID
 * in the form MD5(cid),state,saveDir. getState scans for the line whose first field equals the MD5
 * of the given CID and returns its state and folder through the ref parameters. deleteState
 * rewrites the file without that CID's lines, and UpdateState calls deleteState before appending a
 * fresh line. All three log and rethrow any exception, so a return value is always true, and a
 * missing file counts as having no record.
 */
using System;
using System.IO;
using System.Text;

namespace mapUpdate
{
    internal static class progFile
    {
        /// <summary>
        /// 進捗情報取得
        /// </summary>
        /// <param name="pCid"></param>
        /// <param name="pState"></param>
        /// <param name="pSaveDir"></param>
        /// <returns></returns>
        public static bool getState(string pCid, ref string pState, ref string pSaveDir)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗情報取得 cid:" + pCid);

            try
            {
                // Without a file the ref values keep whatever the caller passed in, and the result
                // is still true.
                if (File.Exists(common.FILE_PATH_PROG_MNG) == false)
                {
                    common.writeLog(common.ErrorLevel.Level3, "進捗ファイルなし");
                    return true;
                }

                using (StreamReader sr = new StreamReader(common.FILE_PATH_PROG_MNG, Encoding.UTF8))
                {
                    while (sr.Peek() > -1)
                    {
                        string strRecode = sr.ReadLine();

                        // Splitting into at most three fields keeps commas inside the folder path:
                        // "h,2,/tmp/a,b" gives "h", "2" and "/tmp/a,b".
                        string[] strSplitRecode = strRecode.Split(new char[] { ',' }, 3);

                        // The MD5 of the CID is recomputed for every line; the first matching line
                        // wins, and if none matches the ref values stay unchanged.
                        if (strSplitRecode[0] == common.MD5(pCid))
                        {
                            // 進捗状態
                            pState = strSplitRecode[1];

                            // ダウンロード先フォルダ
                            pSaveDir = strSplitRecode[2];

                            common.writeLog(common.ErrorLevel.Level3, "進捗状態:" + pState + ",保存パス:" + pSaveDir);
                            break;
                        }
                    }

                    sr.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "進捗情報取得 END");
            }
        }

        /// <summary>
        /// 該当CIDの進捗情報削除
        /// </summary>
        /// <param name="pCid"></param>
        /// <returns></returns>
        public static bool deleteState(string pCid)
        {

            common.writeLog(common.ErrorLevel.Level3, "該当CIDの進捗情報削除 cid:" + pCid);

            try
            {
                //該当CIDの進捗情報削除
                if (File.Exists(common.FILE_PATH_PROG_MNG) == false)
                {
                    common.writeLog(common.ErrorLevel.Level3, "進捗ファイルなし");
                    return true;
                }

                string strText = "";

                using (StreamReader sr = new StreamReader(common.FILE_PATH_PROG_MNG, Encoding.UTF8))
                {
                    string strStr;
                    while (sr.Peek() > -1)
                    {
                        strStr = sr.ReadLine();

                        // Blank lines are dropped from the rewritten file rather than copied.
                        if (strStr == "")
                        {
                            continue;
                        }

                        // A line is kept unless its text before the first comma equals the CID's
                        // MD5; kept lines are joined again with \r\n endings.
                        if (strStr.Substring(0, strStr.IndexOf(",")) != common.MD5(pCid))
                        {
                            strText = strText + strStr + "\r\n";
                        }
                    }
                }

                //ファイルに書き出し
                using (StreamWriter sw = new StreamWriter(common.FILE_PATH_PROG_MNG, false, Encoding.UTF8))
                {
                    // The file is overwritten even when every line was kept, so deleting an
                    // unknown CID still removes blank lines and normalizes line endings.
                    sw.Write(strText);
                }

                return true;

            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "該当CIDの進捗情報削除 END");
            }
        }

        public static bool UpdateState(string pCid, string pProgress, string pTempPath)
        {
            common.writeLog(common.ErrorLevel.Level3, "進捗ファイル書き込み cid:" + pCid + ",進捗:" + pProgress + ",一時フォルダ:" + pTempPath);

            // Deleting first leaves exactly one line for the CID after the append; without it each
            // call would add a line, and getState would keep returning the oldest match.
            try
            {
                //重複を防止するためここで削除
                //普通は複数存在しないとは思うが同じキーで登録されると重複になる処理がある
                deleteState(pCid);

                // 読み込んだIDをMD5変換
                // MD5してながら進捗状況ファイルに追記モードで書き込む
                using (StreamWriter sw = new StreamWriter(common.FILE_PATH_PROG_MNG, true, Encoding.UTF8))
                {
                    // The append creates the file when it is missing; a comma inside pProgress
                    // would shift fields, because getState splits at the first two commas.
                    sw.WriteLine(common.MD5(pCid) + "," + pProgress + "," + pTempPath);
                    sw.Close();
                }

                return true;

            }
            catch (Exception ex)
            {
                common.writeLog(common.ErrorLevel.Level1, ex.Message);
                common.writeLog(common.ErrorLevel.Level1, ex.StackTrace);

                throw;
            }
            finally
            {
                common.writeLog(common.ErrorLevel.Level3, "進捗ファイル書き込み END");
            }
        }
    }
}
