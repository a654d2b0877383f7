// 代替macOS: AppKit の src/ が呼ぶ型。ウィンドウはコンソールに表示する (Screen.cs)。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSTextAlignment { Left = 0 }

    public enum NSModalResponse { OK = 1, Cancel = 0 }

    public class NSColor : NSObject
    {
        public static NSColor Blue { get; } = new NSColor();
    }

    public class NSFont : NSObject { }

    public class NSAttributedString : NSObject
    {
        public NSAttributedString(string str, NSDictionary attributes) { Value = str; }
        public string Value { get; }
    }

    public class NSView : NSObject
    {
        internal readonly List<NSView> Subviews = new List<NSView>();
        internal NSView Superview;
        internal NSWindow HostWindow;
        internal NSViewController Controller;
        internal string OutletName;

        public NSView() { }
        public NSView(IntPtr handle) : base(handle) { }
        public NSView(NSCoder coder) : base(coder) { }

        public CGRect Frame { get; set; }
        public bool Hidden { get; set; }
        public NSWindow Window => Superview != null ? Superview.Window : HostWindow;

        internal bool Shown => !Hidden && (Superview == null || Superview.Shown);
        internal virtual string ScreenText => null;
    }

    public class NSControl : NSView
    {
        public virtual string StringValue { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public NSTextAlignment Alignment { get; set; }
        public NSFont Font { get; set; } = new NSFont();
    }

    public class NSTextField : NSControl
    {
        internal override string ScreenText => StringValue;
    }

    public class NSButton : NSControl
    {
        internal string Action;
        internal NSObject Target;

        public string Title { get; set; } = "";
        public NSAttributedString AttributedTitle
        {
            get => new NSAttributedString(Title, null);
            set => Title = value.Value;
        }
        public override string StringValue { get => Title; set => Title = value; }
        internal override string ScreenText => Title;
    }

    public class NSProgressIndicator : NSView
    {
        public double MaxValue { get; set; } = 100;
        public double DoubleValue { get; set; }
        internal override string ScreenText => DoubleValue.ToString("0") + "/" + MaxValue.ToString("0");
    }

    public class NSWindow : NSObject
    {
        NSView contentView;

        public NSWindow() { }
        public NSWindow(IntPtr handle) : base(handle) { }
        public NSWindow(NSCoder coder) : base(coder) { }

        public string Title { get; set; } = "";
        public CGSize ContentMaxSize { get; set; }
        public CGSize ContentMinSize { get; set; }
        public CGSize MaxSize { get; set; }
        public CGSize MinSize { get; set; }
        public void SetContentSize(CGSize size) { }

        /// <summary>差し替えたビューのコントローラーに ViewDidDisappear / ViewDidAppear を送る</summary>
        public NSView ContentView
        {
            get => contentView;
            set
            {
                NSView old = contentView;
                if (old == value) return;
                if (old != null)
                {
                    old.HostWindow = null;
                    old.Controller?.ViewDidDisappear();
                }
                contentView = value;
                value.HostWindow = this;
                if (value.Controller != null) MainLoop.Post(() => { if (contentView == value) value.Controller.ViewDidAppear(); });
            }
        }

        internal virtual IEnumerable<string> ScreenLines()
        {
            var stack = new Stack<NSView>();
            if (contentView != null) stack.Push(contentView);
            while (stack.Count > 0)
            {
                NSView v = stack.Pop();
                if (!v.Shown) continue;
                if (v.OutletName != null && v.ScreenText != null)
                    yield return "[" + v.OutletName + "] " + v.ScreenText.Replace("\r\n", " ").Replace("\n", " ");
                for (int i = v.Subviews.Count - 1; i >= 0; i--) stack.Push(v.Subviews[i]);
            }
        }

        internal IEnumerable<NSView> Controls()
        {
            var all = new List<NSView>();
            void walk(NSView v) { all.Add(v); v.Subviews.ForEach(walk); }
            if (contentView != null) walk(contentView);
            return all;
        }
    }

    public class NSViewController : NSObject
    {
        readonly string nibName;
        internal NSView view;

        public NSViewController(IntPtr handle) : base(handle) { }
        public NSViewController(NSCoder coder) : base(coder) { }
        public NSViewController(string nibNameOrNull, NSBundle nibBundleOrNull) { nibName = nibNameOrNull; }

        public NSView View
        {
            get
            {
                if (view == null && nibName != null) Nib.Load(this, nibName);
                return view;
            }
        }

        public virtual void ViewDidLoad() { }
        public virtual void ViewDidAppear() { }
        public virtual void ViewDidDisappear() { }
    }

    public class NSWindowController : NSObject
    {
        readonly string nibName;
        internal NSWindow window;

        public NSWindowController(IntPtr handle) : base(handle) { }
        public NSWindowController(NSCoder coder) : base(coder) { }
        public NSWindowController(string windowNibName) { nibName = windowNibName; }

        public NSWindow Window
        {
            get
            {
                if (window == null && nibName != null) Nib.Load(this, nibName);
                return window;
            }
        }

        public void Close() => NSApplication.SharedApplication.OpenWindows.Remove(window);
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification) { }
        public virtual void WillTerminate(NSNotification notification) { }
    }

    public class NSApplication : NSObject
    {
        class Modal { public NSWindow Window; public bool Stopped; public nint Code; }

        readonly Stack<Modal> modals = new Stack<Modal>();
        internal readonly List<NSWindow> OpenWindows = new List<NSWindow>();
        internal NSApplicationDelegate Delegate;

        public static NSApplication SharedApplication { get; } = new NSApplication();

        public static void Init() { }

        /// <summary>Info.plist のストーリーボードからデリゲートとメインウィンドウを作り、終了までランループを回す</summary>
        public static void Main(string[] args)
        {
            NSApplication app = SharedApplication;
            RunningApps.Register();
            NSWindow main = Nib.LoadStoryboard(NSBundle.MainBundle.InfoPlist("NSMainStoryboardFile"), out app.Delegate);
            app.OpenWindows.Insert(0, main);
            app.Delegate.DidFinishLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification"));
            Screen.StartConsole();
            MainLoop.Run(() => false);
        }

        public NSWindow[] Windows => OpenWindows.ToArray();

        internal NSWindow ShownWindow => modals.Count > 0 ? modals.Peek().Window : OpenWindows.FirstOrDefault();

        public nint RunModalForWindow(NSWindow window)
        {
            var modal = new Modal { Window = window };
            modals.Push(modal);
            MainLoop.ModalDepth++;
            Screen.StartConsole();
            try
            {
                MainLoop.Run(() => modal.Stopped);
            }
            finally
            {
                MainLoop.ModalDepth--;
                modals.Pop();
            }
            return modal.Code;
        }

        public void StopModalWithCode(nint returnCode)
        {
            if (modals.Count == 0) return;
            modals.Peek().Stopped = true;
            modals.Peek().Code = returnCode;
        }

        public void Terminate(NSObject sender)
        {
            Delegate?.WillTerminate(new NSNotification("NSApplicationWillTerminateNotification"));
            RunningApps.Unregister();
            Console.Out.Flush();
            Environment.Exit(0);
        }
    }

    /// <summary>フォルダ選択パネル (コンソールの choose / cancel で閉じる)</summary>
    public class NSOpenPanel : NSWindow
    {
        public NSOpenPanel() { Title = "開く"; }
        public NSUrl DirectoryUrl { get; set; }
        public bool CanChooseDirectories { get; set; }
        public bool CanChooseFiles { get; set; }
        public string Filename { get; internal set; }

        public nint RunModal() => NSApplication.SharedApplication.RunModalForWindow(this);

        internal override IEnumerable<string> ScreenLines()
        {
            yield return "[DirectoryUrl] " + DirectoryUrl?.Path;
        }
    }

    public class NSRunningApplication : NSObject
    {
        public string BundleIdentifier { get; internal set; }
        public int ProcessIdentifier { get; internal set; }
    }

    /// <summary>NSApplication.Main 実行中のアプリ (このマシンのプロセスごとに一時フォルダへ登録)</summary>
    static class RunningApps
    {
        static readonly string dir = Path.Combine(Path.GetTempPath(), "NSWorkspace-RunningApplications");
        static string Mine => Path.Combine(dir, Environment.ProcessId.ToString());

        internal static void Register()
        {
            // 一時フォルダと同じく全ユーザーが書き込めるようにする (1777: 消せるのは自分のものだけ)
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir).UnixFileMode = (UnixFileMode)Convert.ToInt32("1777", 8);
            File.WriteAllText(Mine, NSBundle.MainBundle.BundleIdentifier);
        }

        internal static void Unregister() => File.Delete(Mine);

        /// <summary>動いているプロセス (スレッドIDやゾンビではない)</summary>
        static bool Alive(int pid)
        {
            try
            {
                string[] status = File.ReadAllLines("/proc/" + pid + "/status");
                return status.Contains("Tgid:\t" + pid) && !status.Any(l => l.StartsWith("State:\tZ"));
            }
            catch (IOException) { return false; }
        }

        internal static NSRunningApplication[] List()
        {
            if (!Directory.Exists(dir)) return new NSRunningApplication[0];
            return Directory.GetFiles(dir)
                .Where(f => int.TryParse(Path.GetFileName(f), out int pid) && Alive(pid))
                .Select(f => new NSRunningApplication { ProcessIdentifier = int.Parse(Path.GetFileName(f)), BundleIdentifier = File.ReadAllText(f) })
                .ToArray();
        }
    }

    public class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();
        public static NSString DidMountNotification { get; } = new NSString("NSWorkspaceDidMountNotification");
        public static NSString DidUnmountNotification { get; } = new NSString("NSWorkspaceDidUnmountNotification");

        static readonly NSNotificationCenter center = new NSNotificationCenter();
        public NSNotificationCenter NotificationCenter => center;

        public NSRunningApplication[] RunningApplications => RunningApps.List();

        /// <summary>カード一覧 (MAPUPDATE_SDCARDS) のカードのマウントポイント</summary>
        public string[] MountedRemovableMedia
        {
            get
            {
                string list = Environment.GetEnvironmentVariable("MAPUPDATE_SDCARDS");
                if (string.IsNullOrEmpty(list) || !File.Exists(list)) return new string[0];
                return File.ReadAllLines(list)
                    .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    .SelectMany(f => f.Skip(2))
                    .Where(Directory.Exists)
                    .ToArray();
            }
        }

        public bool OpenUrl(NSUrl url)
        {
            Console.WriteLine("OpenUrl " + url.AbsoluteString);
            return true;
        }
    }
}
