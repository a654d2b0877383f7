// 代替macOS: コンソール画面。アイドル時に表示中のウィンドウ (モーダルを優先) が変わっていれば出力し、
// 標準入力の1行を1コマンドとして実行する:
//   click <outlet> / set <outlet> <text> / choose <path> / cancel / mount / unmount / wait <text> / show
// 入力の終わりでアプリケーションを終了する。
using System;
using System.Linq;
using System.Threading;
using Foundation;

namespace AppKit
{
    static class Screen
    {
        static readonly object sync = new object();
        static string last = "";
        static long printed;
        static Thread reader;

        /// <summary>表示中のウィンドウを出力 (変わったときだけ、force なら常に)</summary>
        internal static void Show(bool force)
        {
            NSWindow w = NSApplication.SharedApplication.ShownWindow;
            if (w == null) return;
            string text = "==== " + w.Title + " ====\n" + string.Concat(w.ScreenLines().Select(l => l + "\n"));
            if (!force && text == last) return;
            Console.Write(text);
            Console.Out.Flush();
            lock (sync) { last = text; printed++; Monitor.PulseAll(sync); }
        }

        /// <summary>ウィンドウを表示するプロセスだけが入力を読む</summary>
        internal static void StartConsole()
        {
            if (reader != null) return;
            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }

        static void Read()
        {
            long id = 0;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("wait "))
                {
                    if (!WaitFor(line.Substring(5), TimeSpan.FromMinutes(10))) break;
                    continue;
                }
                MainLoop.WaitIdle(id);
                string command = line;
                id = MainLoop.Post(() => Execute(command));
            }
            MainLoop.WaitIdle(id);
            MainLoop.Post(() => NSApplication.SharedApplication.Terminate(null));
        }

        static bool WaitFor(string text, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            lock (sync)
            {
                while (!last.Contains(text))
                {
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero) return false;
                    Monitor.Wait(sync, left);
                }
            }
            return true;
        }

        static void Execute(string line)
        {
            string[] words = line.Split(' ', 2);
            string arg = words.Length > 1 ? words[1] : "";
            NSApplication app = NSApplication.SharedApplication;
            NSWindow w = app.ShownWindow;
            NSView control = w?.Controls().FirstOrDefault(c => c.OutletName == arg.Split(' ')[0] && c.Shown);
            switch (words[0])
            {
                case "click":
                    if (control is NSButton b && b.Enabled && b.Action != null) NSObject.Invoke(b.Target, b.Action, b);
                    else Console.WriteLine("!! no button " + arg);
                    break;
                case "set":
                    if (control is NSControl c) c.StringValue = arg.Contains(' ') ? arg.Split(' ', 2)[1] : "";
                    else Console.WriteLine("!! no field " + arg);
                    break;
                case "choose":
                case "cancel":
                    if (w is NSOpenPanel panel)
                    {
                        panel.Filename = arg;
                        app.StopModalWithCode(words[0] == "choose" ? (nint)NSModalResponse.OK : (nint)NSModalResponse.Cancel);
                    }
                    else Console.WriteLine("!! no open panel");
                    break;
                case "mount":
                    NSWorkspace.SharedWorkspace.NotificationCenter.PostNotificationName(NSWorkspace.DidMountNotification);
                    break;
                case "unmount":
                    NSWorkspace.SharedWorkspace.NotificationCenter.PostNotificationName(NSWorkspace.DidUnmountNotification);
                    break;
                case "show":
                    Show(true);
                    break;
                default:
                    Console.WriteLine("!! unknown command " + words[0]);
                    break;
            }
        }
    }
}
