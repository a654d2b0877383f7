using System;
using System.Security.Cryptography;

using Foundation;
using AppKit;
using System.Configuration;
using System.IO;
using Security;
using ObjCRuntime;

namespace mapUpdate
{
    static class MainClass
    {
        static public bool chkEnd
        {
            get
            {
                return _chkEnd;
            }
        }
        static private bool _chkEnd = false;

        static public string latestVer
        {
            get
            {
                return _latestVer;
            }
        }
        static private string _latestVer = "";

        static void Main(string[] args)
        {
            NSApplication.Init();

            if (args.Length == 2 && args[0] == "Privilege")
            {
                PrivilegeStart(args);
            }
            else
            {
                GeneralStart(args);
            }
        }

        static private void GeneralStart(string[] arguments)
        {
            common.writeLog(common.ErrorLevel.Level3, "一般レベルでの起動");

            var myApp = NSBundle.MainBundle.BundlePath;
            myApp += "/Contents/MacOS/MapUpdate";

            String[] paraData = { "Privilege", "" };

            AuthorizationFlags authFlags = AuthorizationFlags.Defaults;

            using (Authorization auth = Authorization.Create(authFlags))
            {
                AuthorizationStatus status = (AuthorizationStatus)auth.ExecuteWithPrivileges(myApp, authFlags, paraData);
                if (status != AuthorizationStatus.Success)
                {
                    string errMsg = messages.getMsg("E017");
                    errMsg = errMsg.Replace("%1", status.ToString());
                    common.writeLog(common.ErrorLevel.Level1, errMsg);

                    var dlgController = new dlg1ButtonsController(errMsg, "017");
                    NSApplication.SharedApplication.RunModalForWindow(dlgController.Window);
                    dlgController.Close();
                    dlgController.Dispose();

                    _chkEnd = true;

                    //アプリを終了させるためにメインウィンドウを表示させる
                    NSApplication.Main(arguments);
                }
            }
        }
        static private void PrivilegeStart(string[] args)
        {
            common.writeLog(common.ErrorLevel.Level3, "特権レベルでの起動");

            Settings setting = new Settings();

            //多重起動チェック
            if (!chkMultpleStart())
            {
                common.writeLog(common.ErrorLevel.Level1, "既に起動済みのため、終了");
                _chkEnd = true;
                NSApplication.Main(args);
            }

            common.writeLog(common.ErrorLevel.Level3, "処理開始");

            common.writeLog(common.ErrorLevel.Level1, "接続サーバー設定T:" + ConfigurationManager.AppSettings["TcnSv"]);
            string sv = ConfigurationManager.AppSettings["TcnSv"];

            if(string.IsNullOrEmpty(sv))
            {
                sv = string.Empty;
            }

            if (sv.Equals("pp"))
            {
                common.writeLog(common.ErrorLevel.Level3, "T検証サーバー");
                common.UpdateTmiUrl(common.URL_ADDR_DEV);
                common.TMISTAGE = "pp";
            }
            else if (sv.Equals("dev"))
            {
                common.writeLog(common.ErrorLevel.Level3, "T開発サーバー");
                common.UpdateTmiUrl(common.URL_ADDR_RAD);
                common.TMISTAGE = "dev";
            }
            //OSが指定したもの以上でない場合
            string errCode = "0";
            System.OperatingSystem os = Environment.OSVersion;
            common.OsVersionMajor = os.Version.Major;
            common.OsVersionMinor = os.Version.Minor;
            if (os.Platform == System.PlatformID.Unix)
            {
                if (os.Version.Major < 16)
                {
                    errCode = "E015";
                    common.writeLog(common.ErrorLevel.Level3, "Mac OS X 10.11以前のOS");
                }
            }
            else
            {
                errCode = "E015";
                common.writeLog(common.ErrorLevel.Level3, "Mac OS X以外のOS");
            }

            if (errCode != "0")
            {
                string errMsg = messages.getMsg(errCode);
                var dlgController = new dlg1ButtonsController(errMsg, "015");
                NSApplication.SharedApplication.RunModalForWindow(dlgController.Window);
                dlgController.Close();
                dlgController.Dispose();
                common.writeLog(common.ErrorLevel.Level3, "処理終了");
                _chkEnd = true;
                NSApplication.Main(args);
            }

            common.writeLog(common.ErrorLevel.Level3, "前バージョンから設定の引継(初回のみ)");
            if (!setting.IsUpgrade)
            {
                setting.Upgrade();
                setting.IsUpgrade = true;
                setting.Save();
            }

            common.SDState = common.eSdState.PreInsert;
            common.writeLog(common.ErrorLevel.Level3, "SD状態変更:挿入前");

            // API最新バージョンチェック
            string result = Api.GetLatestVersion(ref _latestVer);

            if (result != "0")
            {
                common.serverErrorProc(result, "000", true);
                common.writeLog(common.ErrorLevel.Level3, "処理終了");
                _chkEnd = true;
            }

            NSApplication.Main(args);
        }

        static private bool chkMultpleStart()
        {
            string appID = NSBundle.MainBundle.BundleIdentifier;
            int myPID = NSProcessInfo.ProcessInfo.ProcessIdentifier;
            common.writeLog(common.ErrorLevel.Level3, "MY APP ID : [" + appID + "] PID[" + myPID.ToString() + "]");

            int chkPID = 0;
            NSRunningApplication[] procs = NSWorkspace.SharedWorkspace.RunningApplications;
            foreach (NSRunningApplication proc in procs)
            {
                common.writeLog(common.ErrorLevel.Level3, "RUNNING APP ID : [" + proc.BundleIdentifier + "] PID[" + proc.ProcessIdentifier.ToString() + "]");

                if (appID.Equals(proc.BundleIdentifier) && (myPID != proc.ProcessIdentifier))
                {
                    chkPID++;
                    if (chkPID > 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
