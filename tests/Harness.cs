using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using mapUpdate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapUpdate.Tests
{
    static class TestData
    {
        // このプロセスで使う common のデータフォルダを利用者のものと分ける
        [ModuleInitializer]
        internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("mapupdate-rules").FullName);
    }

    /// <summary>テストごとの見本 (地図データ、カード、カード一覧、ホーム) と代替サーバー</summary>
    public sealed class Env : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Dir, Home, Data, Cards, Navi, Cid;
        public static readonly int Year = DateTime.Now.Month >= 4 ? DateTime.Now.Year : DateTime.Now.Year - 1;
        Process server;
        internal readonly List<Process> Apps = new List<Process>();
        readonly StringBuilder serverOut = new StringBuilder();

        static string FindRoot()
        {
            string d = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "build.sh"))) d = Path.GetDirectoryName(d);
            return d;
        }

        public Env()
        {
            Dir = Directory.CreateTempSubdirectory("mapupdate-test").FullName;
            Process.Start(Root + "/stubs/make_sample.sh", Dir).WaitForExit();
            Home = Dir + "/home";
            Directory.CreateDirectory(Home);
            Data = Dir + "/data";
            Cards = Dir + "/cards.txt";
            Navi = Dir + "/card/NAVI";
            Cid = File.ReadAllText(Cards).Split(' ')[1];
        }

        /// <summary>年度の地図バージョン (見本は Year-3 から Year まで)</summary>
        public static string Version(int year) => "MMM4M0JP" + year + "001";

        public string AppData => Home + "/.local/share/MapUpdate";
        public string AppLog => File.ReadAllText(AppData + "/MapUpdate.log");
        public string TempCidDir => Home + "/Documents/MapUpdate/" + common.MD5(Cid);

        /// <summary>カードの地図を見本データのバージョンに置き換える</summary>
        public void PutMap(string version)
        {
            foreach (string f in Directory.GetFiles(Navi)) if (!f.EndsWith("LCINFO.KWI")) File.Delete(f);
            foreach (string f in Directory.GetFiles(Data + "/" + version)) File.Copy(f, Navi + "/" + Path.GetFileName(f));
        }

        /// <summary>最新年度の地図を写して、別の地図バージョンを地図データに加える</summary>
        public void AddVersion(string version, int year)
        {
            Directory.CreateDirectory(Data + "/" + version);
            foreach (string f in Directory.GetFiles(Data + "/" + Version(Year))) File.Copy(f, Data + "/" + version + "/" + Path.GetFileName(f));
            byte[] all = File.ReadAllBytes(Data + "/" + version + "/ALLDATA.KWI");
            Encoding.ASCII.GetBytes(version).CopyTo(all, 424);
            File.WriteAllBytes(Data + "/" + version + "/ALLDATA.KWI", all);
            File.WriteAllText(Data + "/" + version + ".info", $"CMU{(Year - 3) % 100} {Year - 3}-{Year} {year} {year}/05");
        }

        public void StartServer(params string[] options)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in new[] { Root + "/stubs/MapServer/bin/MapServer.dll", "--data", Data, "--volume", "256k" }.Concat(options)) psi.ArgumentList.Add(a);
            server = Process.Start(psi);
            server.OutputDataReceived += (s, e) => { lock (serverOut) serverOut.AppendLine(e.Data); };
            server.ErrorDataReceived += (s, e) => { lock (serverOut) serverOut.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            for (int i = 0; i < 600 && !ServerLog.Contains("listening"); i++) Thread.Sleep(100);
            Assert.Contains("listening", ServerLog);
        }

        public string ServerLog { get { lock (serverOut) return serverOut.ToString(); } }

        /// <summary>代替サーバーの API を直接呼ぶ</summary>
        public string Api(string pathAndQuery)
        {
            using var client = new HttpClient();
            var msg = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:18080/api/" + pathAndQuery);
            msg.Headers.Add("x-api-key", common.getKey(true));
            return client.Send(msg).Content.ReadAsStringAsync().Result;
        }

        /// <summary>README のとおりに起動し、入力を送って終了までの画面を返す</summary>
        public string Run(params string[] input)
        {
            var app = new App(this);
            app.Send(input);
            return app.End();
        }

        public void Dispose()
        {
            foreach (Process p in Apps.Append(server).Where(p => p != null && !p.HasExited)) { p.Kill(true); p.WaitForExit(); }
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>起動したツール (標準入力がコマンド、標準出力が画面)</summary>
    public sealed class App
    {
        readonly Process p;
        readonly StringBuilder output = new StringBuilder();

        /// <param name="direct">stubs/start.sh を通さずバンドルを直接起動する (サーバーを起動しない)</param>
        /// <param name="shim">uname の代替 (Darwin 20.6.0) を使う</param>
        public App(Env env, bool direct = false, bool shim = true)
        {
            string stubs = Env.Root + "/stubs";
            var psi = new ProcessStartInfo(direct ? Env.Root + "/src/bin/MapUpdate.app/Contents/MacOS/MapUpdate" : stubs + "/start.sh")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            psi.Environment["HOME"] = env.Home;
            psi.Environment["MAPUPDATE_SDCARDS"] = env.Cards;
            psi.Environment.Remove("XDG_DATA_HOME");
            if (direct)
            {
                Directory.CreateDirectory(env.Home + "/Documents");
                psi.Environment["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
                psi.Environment["LD_LIBRARY_PATH"] = stubs + "/bin";
                psi.Environment["XDG_DOCUMENTS_DIR"] = env.Home;
                if (shim) psi.Environment["LD_PRELOAD"] = stubs + "/bin/libuname.so";
            }
            p = Process.Start(psi);
            env.Apps.Add(p);
            p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Send(params string[] lines)
        {
            foreach (string l in lines) p.StandardInput.WriteLine(l);
            p.StandardInput.Flush();
        }

        public void WaitFor(string text, int seconds = 120)
        {
            for (int i = 0; i < seconds * 10 && !Output.Contains(text); i++) Thread.Sleep(100);
            Assert.True(Output.Contains(text), "not shown: " + text + "\n" + Output);
        }

        public bool Exited(int seconds) => p.WaitForExit(seconds * 1000);

        /// <summary>入力を閉じて終了を待つ</summary>
        public string End(int seconds = 300)
        {
            p.StandardInput.Close();
            if (!p.WaitForExit(seconds * 1000))
            {
                p.Kill(true);
                Assert.Fail("did not end\n" + Output);
            }
            // 落ちたツールの残した子プロセス (caffeinate) が出力を開いたままでも待ち続けない
            Assert.True(Task.Run(() => p.WaitForExit()).Wait(30000), "output not closed\n" + Output);
            return Output;
        }
    }
}
