using Foundation;
using AppKit;


/// <summary>
/// mapUpdate
/// アプリケーションのデリゲートを実装
/// </summary>
namespace mapUpdate
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        static int _windowsCount;

        static public int windowsCount
        {
            get
            {
                return _windowsCount;
            }
        }

        public AppDelegate()
        {
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
            if(MainClass.chkEnd)
            {
                NSApplication.SharedApplication.Terminate(this);
            }
            else
            {
                macApi.SetThreadExecutionState();

                common.writeLog(common.ErrorLevel.Level3, "CurrentVer=" + common.CURRENT_VERSION);
                common.writeLog(common.ErrorLevel.Level3, "初期画面へ遷移");

                _windowsCount = NSApplication.SharedApplication.Windows.Length - 1;

                if (common.CURRENT_VERSION != MainClass.latestVer)
                {
                    frm001VerUpController wnd_frm_001 = new frm001VerUpController(common.CURRENT_VERSION, MainClass.latestVer);
                    NSApplication.SharedApplication.Windows[_windowsCount].SetContentSize(wnd_frm_001.View.Frame.Size);
                    NSApplication.SharedApplication.Windows[_windowsCount].ContentMaxSize = wnd_frm_001.View.Frame.Size;
                    NSApplication.SharedApplication.Windows[_windowsCount].ContentMinSize = wnd_frm_001.View.Frame.Size;
                    NSApplication.SharedApplication.Windows[_windowsCount].ContentView = wnd_frm_001.View;
                }
                else
                {
                    frm007MapInfoController wnd_frm_007 = new frm007MapInfoController();
                    NSApplication.SharedApplication.Windows[_windowsCount].SetContentSize(wnd_frm_007.View.Frame.Size);
                    NSApplication.SharedApplication.Windows[_windowsCount].ContentMaxSize = wnd_frm_007.View.Frame.Size;
                    NSApplication.SharedApplication.Windows[_windowsCount].ContentMinSize = wnd_frm_007.View.Frame.Size;

                    NSApplication.SharedApplication.Windows[_windowsCount].ContentView = wnd_frm_007.View;
                }
            }
        }

        public override void WillTerminate(NSNotification notification)
        {
            common.writeLog(common.ErrorLevel.Level3, "アプリ終了");
            macApi.EndThreadExecutionState();
        }
    }
}
