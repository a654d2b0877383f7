// 代替macOS: Foundation の src/ が呼ぶ型 (実プロセス、実ファイル、実HTTPで動く)。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Foundation
{
    public enum NSStringEncoding { UTF8 = 4 }

    public class NSString : NSObject
    {
        readonly string value;
        public NSString(string str) { value = str; }
        public NSString(NSData data, NSStringEncoding encoding) { value = Encoding.UTF8.GetString(data.Bytes); }
        public override string ToString() => value;
    }

    public class NSData : NSObject
    {
        readonly byte[] bytes;
        internal NSData(byte[] bytes) { this.bytes = bytes; }
        internal virtual byte[] Bytes => bytes;
        public virtual nuint Length => (nuint)bytes.Length;
    }

    public class NSMutableData : NSData
    {
        readonly MemoryStream stream = new MemoryStream();
        public NSMutableData() : base(null) { }
        internal override byte[] Bytes => stream.ToArray();
        public override nuint Length => (nuint)stream.Length;
        public void AppendData(NSData data) => stream.Write(data.Bytes);
        /// <summary>macOS と同じく、書けなければ例外でなく false</summary>
        public bool Save(string file, bool auxiliaryFile)
        {
            try { File.WriteAllBytes(file, Bytes); return true; }
            catch (Exception) { return false; }
        }
    }

    public class NSDictionary : NSObject
    {
        internal readonly Dictionary<string, NSObject> Values = new Dictionary<string, NSObject>();
    }

    public class NSMutableDictionary : NSDictionary
    {
        public void SetValueForKey(NSObject value, NSString key) { Values[key.ToString()] = value; }
    }

    public class NSError : NSObject
    {
        internal NSError(Exception e) { LocalizedDescription = e.Message; LocalizedFailureReason = e.InnerException?.Message; }
        public string LocalizedDescription { get; }
        public string LocalizedFailureReason { get; }
        public string LocalizedRecoverySuggestion => null;
    }

    public class NSUrl : NSObject
    {
        public NSUrl(string urlString) { AbsoluteString = urlString; }
        public NSUrl(string path, bool isDir) { Path = path; AbsoluteString = "file://" + path; }
        public string AbsoluteString { get; }
        public string Path { get; }
    }

    public class NSUrlRequest : NSObject
    {
        internal readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
        public NSUrlRequest(NSUrl url) { Url = url; }
        public NSUrl Url { get; }
    }

    public class NSMutableUrlRequest : NSUrlRequest
    {
        public NSMutableUrlRequest(NSUrl url) : base(url) { }
        public string this[string key] { set { Headers[key] = value; } }
    }

    public class NSUrlResponse : NSObject { }

    public class NSHttpUrlResponse : NSUrlResponse
    {
        internal NSHttpUrlResponse(int status) { StatusCode = status; }
        public nint StatusCode { get; }
    }

    public abstract class NSUrlConnectionDataDelegate : NSObject
    {
        public virtual void ReceivedResponse(NSUrlConnection connection, NSUrlResponse response) { }
        public virtual void ReceivedData(NSUrlConnection connection, NSData data) { }
        public virtual void FinishedLoading(NSUrlConnection connection) { }
        public virtual void FailedWithError(NSUrlConnection connection, NSError error) { }
    }

    /// <summary>HttpClient による NSURLConnection (同期と、デリゲートをメインスレッドで呼ぶ非同期)</summary>
    public class NSUrlConnection : NSObject
    {
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(60) };
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        volatile bool cancelled;

        static HttpRequestMessage Message(NSUrlRequest request)
        {
            var msg = new HttpRequestMessage(HttpMethod.Get, request.Url.AbsoluteString);
            foreach (var h in request.Headers) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
            return msg;
        }

        public static NSData SendSynchronousRequest(NSUrlRequest request, out NSUrlResponse response, out NSError error)
        {
            try
            {
                using (HttpResponseMessage res = client.Send(Message(request)))
                {
                    response = new NSHttpUrlResponse((int)res.StatusCode);
                    error = null;
                    return new NSData(res.Content.ReadAsByteArrayAsync().Result);
                }
            }
            catch (Exception e)
            {
                response = null;
                error = new NSError(e);
                return null;
            }
        }

        public NSUrlConnection(NSUrlRequest request, NSUrlConnectionDataDelegate del)
        {
            Task.Run(async () =>
            {
                try
                {
                    using (HttpResponseMessage res = await client.SendAsync(Message(request), HttpCompletionOption.ResponseHeadersRead, cts.Token))
                    {
                        var response = new NSHttpUrlResponse((int)res.StatusCode);
                        Deliver(() => del.ReceivedResponse(this, response));
                        Stream stream = await res.Content.ReadAsStreamAsync(cts.Token);
                        byte[] buf = new byte[65536];
                        int n;
                        while ((n = await stream.ReadAsync(buf, cts.Token)) > 0)
                        {
                            var data = new NSData(buf.Take(n).ToArray());
                            Deliver(() => del.ReceivedData(this, data));
                        }
                    }
                    Deliver(() => del.FinishedLoading(this));
                }
                catch (Exception e)
                {
                    if (!cancelled) Deliver(() => del.FailedWithError(this, new NSError(e)));
                }
            });
        }

        void Deliver(Action action) => MainLoop.Post(() => { if (!cancelled) action(); }, true);

        public void Cancel()
        {
            cancelled = true;
            cts.Cancel();
        }
    }

    public class NSFileHandle : NSObject
    {
        internal Task<byte[]> Reading = Task.FromResult(Array.Empty<byte>());
        public NSData ReadDataToEndOfFile() => new NSData(Reading.Result);
    }

    public class NSPipe : NSObject
    {
        public NSFileHandle ReadHandle { get; } = new NSFileHandle();
    }

    /// <summary>System.Diagnostics.Process による NSTask</summary>
    public class NSTask : NSObject
    {
        Process process;
        public string LaunchPath { get; set; }
        public string[] Arguments { get; set; }
        public NSObject StandardOutput { get; set; }
        public NSObject StandardError { get; set; }

        public void Launch()
        {
            var psi = new ProcessStartInfo(LaunchPath) { UseShellExecute = false, RedirectStandardInput = true };
            foreach (string a in Arguments ?? new string[0]) psi.ArgumentList.Add(a);
            psi.RedirectStandardOutput = StandardOutput is NSPipe;
            psi.RedirectStandardError = StandardError is NSPipe;
            process = Process.Start(psi);
            process.StandardInput.Close();
            if (StandardOutput is NSPipe o) o.ReadHandle.Reading = ReadAll(process.StandardOutput.BaseStream);
            if (StandardError is NSPipe e) e.ReadHandle.Reading = ReadAll(process.StandardError.BaseStream);
        }

        static Task<byte[]> ReadAll(Stream s) => Task.Run(() =>
        {
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        });

        public bool IsRunning => process != null && !process.HasExited;

        public void WaitUntilExit() => process.WaitForExit();

        public int TerminationStatus
        {
            get { process.WaitForExit(); return process.ExitCode; }
        }

        /// <summary>起動したコマンドごと終了する (dash は sh -c のコマンドを子プロセスとして残すため)</summary>
        public void Terminate()
        {
            if (IsRunning) process.Kill(true);
        }
    }

    public class NSFileSystemAttributes
    {
        public ulong FreeSize { get; internal set; }
    }

    public class NSFileManager : NSObject
    {
        public static NSFileManager DefaultManager { get; } = new NSFileManager();

        public bool FileExists(string path) => File.Exists(path) || Directory.Exists(path);

        public bool FileExists(string path, ref bool isDirectory)
        {
            isDirectory = Directory.Exists(path);
            return FileExists(path);
        }

        static bool Try(Action action, out NSError error)
        {
            try { action(); error = null; return true; }
            catch (Exception e) { error = new NSError(e); return false; }
        }

        public bool Remove(string path, out NSError error) => Try(() =>
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
            else throw new FileNotFoundException("No such file", path);
        }, out error);

        public bool Copy(string srcPath, string dstPath, out NSError error) => Try(() => File.Copy(srcPath, dstPath, false), out error);

        public NSFileSystemAttributes GetFileSystemAttributes(string path, out NSError error)
        {
            var attr = new NSFileSystemAttributes();
            // macOS と同じく、取得できなければ null (error に理由)
            return Try(() => attr.FreeSize = (ulong)new DriveInfo(path).AvailableFreeSpace, out error) ? attr : null;
        }
    }

    public static class NSThread
    {
        public static void SleepFor(double secs) => Thread.Sleep(TimeSpan.FromSeconds(secs));
        public static string[] NativeCallStack => Environment.StackTrace.Split('\n');
    }

    /// <summary>実行ファイルのある MapUpdate.app/Contents/MacOS から求めるバンドル</summary>
    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        public string BundlePath => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));

        public string BundleIdentifier => InfoPlist("CFBundleIdentifier");

        internal string InfoPlist(string key)
        {
            var items = XDocument.Load(BundlePath + "/Contents/Info.plist").Root.Element("dict").Elements().ToList();
            int i = items.FindIndex(e => e.Name == "key" && e.Value == key);
            return i < 0 ? null : items[i + 1].Value;
        }
    }

    public class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();
        public int ProcessIdentifier => Environment.ProcessId;
    }

    public class NSNotification : NSObject
    {
        internal NSNotification(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>オブザーバーの [Export] セレクタを呼ぶ通知センター</summary>
    public class NSNotificationCenter : NSObject
    {
        readonly List<(NSObject observer, string selector, string name)> observers = new List<(NSObject, string, string)>();

        public void AddObserver(NSObject observer, ObjCRuntime.Selector aSelector, NSString aName, NSObject anObject)
        {
            observers.Add((observer, aSelector.Name, aName.ToString()));
        }

        public void RemoveObserver(NSObject observer, NSString aName, NSObject anObject)
        {
            observers.RemoveAll(o => o.observer == observer && o.name == aName.ToString());
        }

        internal void PostNotificationName(NSString aName)
        {
            foreach (var o in observers.Where(o => o.name == aName.ToString()).ToList())
            {
                NSObject.Invoke(o.observer, o.selector, new NSNotification(o.name));
            }
        }
    }

    public abstract class NSOperation : NSObject
    {
        internal abstract void Run();
    }

    public class NSBlockOperation : NSOperation
    {
        readonly List<Action> blocks = new List<Action>();
        public Action CompletionBlock { get; set; }
        public void AddExecutionBlock(Action block) => blocks.Add(block);
        internal override void Run()
        {
            foreach (Action b in blocks) b();
            CompletionBlock?.Invoke();
        }
    }

    /// <summary>操作をワーカースレッドで実行するキュー</summary>
    public class NSOperationQueue : NSObject
    {
        public void AddOperation(NSOperation op) => new Thread(op.Run) { IsBackground = true }.Start();
    }
}

namespace ObjCRuntime
{
    public class Selector
    {
        public Selector(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace CoreGraphics
{
    public struct CGSize
    {
        public CGSize(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct CGRect
    {
        public CGRect(double x, double y, double width, double height) { Size = new CGSize(width, height); }
        public CGSize Size { get; set; }
    }
}

namespace CoreAnimation
{
    /// <summary>src/ は名前空間だけを参照する</summary>
    public class CALayer { }
}
