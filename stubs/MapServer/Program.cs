// 代替地図更新サーバー: 地図更新ツールが呼ぶ API と地図データのダウンロードを 127.0.0.1 で提供する。
// 起動時にデータフォルダの地図バージョンごとのフォルダを 7za で分割・パスワード付きアーカイブにし、地図更新情報を作る。
//   データフォルダ: <地図バージョン>/ (地図ファイル) と <地図バージョン>.info (1行: CMU名 CMU範囲 年度 配信年月)
// オプション: --data DIR --port N --latest VERSION --sum SECRET --volume SIZE --maintenance
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

class User
{
    public string FirstRegistYear, MapVersion, UpdateLimit;
    public List<string> Steps = new List<string>();
}

static class MapServer
{
    // common.getKey(true) の x-api-key
    const string ApiKey = "mU7kT2xQ9pLw4NvR8sYd3ZbH6cFj1Ae5";

    static string dataDir, latest = "3.0.0", sum = "MapUpdateSum", volume = "100m", packDir;
    static int port = 18080;
    static bool maintenance;
    static XElement catalog;
    static readonly Dictionary<string, string> versionYear = new Dictionary<string, string>();
    static readonly ConcurrentDictionary<string, User> users = new ConcurrentDictionary<string, User>();

    static int Main(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--data": dataDir = Path.GetFullPath(args[++i]); break;
                case "--port": port = int.Parse(args[++i]); break;
                case "--latest": latest = args[++i]; break;
                case "--sum": sum = args[++i]; break;
                case "--volume": volume = args[++i]; break;
                case "--maintenance": maintenance = true; break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        if (dataDir == null) { Console.Error.WriteLine("--data DIR is required"); return 2; }
        packDir = Path.Combine(Path.GetTempPath(), "MapServer-" + port);
        BuildCatalog();

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + port + (maintenance ? " (maintenance)" : ""));
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            Task.Run(() => Handle(ctx));
        }
    }

    /// <summary>現在の年度 (4月から3月)</summary>
    static int FiscalYear => DateTime.Now.Month >= 4 ? DateTime.Now.Year : DateTime.Now.Year - 1;

    static string Md5(string file)
    {
        using (FileStream fs = File.OpenRead(file)) return Convert.ToHexString(MD5.HashData(fs));
    }

    static string Hmac(string text) =>
        Convert.ToBase64String(new HMACSHA256(Encoding.UTF8.GetBytes(sum + sum)).ComputeHash(Encoding.UTF8.GetBytes(text)));

    /// <summary>アーカイブのパスワード: common.EncodeByte(16バイトの0, UTF8(SUM))</summary>
    static string Password()
    {
        byte[] key = new byte[16], src = Encoding.UTF8.GetBytes(sum);
        for (int i = 0; i < src.Length; i++) src[i] ^= key[i % key.Length];
        return Encoding.UTF8.GetString(src);
    }

    static void BuildCatalog()
    {
        if (Directory.Exists(packDir)) Directory.Delete(packDir, true);
        var cmus = new Dictionary<string, XElement>();
        foreach (string info in Directory.GetFiles(dataDir, "*.info").OrderBy(f => f, StringComparer.Ordinal))
        {
            string version = Path.GetFileNameWithoutExtension(info);
            string[] f = File.ReadAllText(info).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string name = f[0], range = f[1], year = f[2], delivery = f[3];
            versionYear[version] = year;
            string src = Path.Combine(dataDir, version), dest = Path.Combine(packDir, name);
            Directory.CreateDirectory(dest);
            string[] files = Directory.GetFiles(src).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

            var psi = new ProcessStartInfo("7za") { WorkingDirectory = src, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string a in new[] { "a", "-bd", "-y", "-v" + volume, "-p" + Password(), Path.Combine(dest, version + ".7z") }.Concat(files)) psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("7za failed for " + version);
            }
            string[] volumes = Directory.GetFiles(dest, version + ".7z.*").OrderBy(v => v, StringComparer.Ordinal).ToArray();
            long size = files.Sum(n => new FileInfo(Path.Combine(src, n)).Length);

            var map = new XElement("MAP",
                new XElement("MAP_VERSION", version),
                new XElement("MAP_DELIVERY_DATE", delivery),
                new XElement("MAP_SIZE", Math.Ceiling(size / 1048576.0 * 10) / 10 + "M"),
                new XElement("MAP_FILE_NAME", version),
                new XElement("MAP_FILE_SPLIT_COUNT", volumes.Length),
                volumes.Select(v => new XElement("ARCHIVE_CHECK_SUM", new XElement("FILE_NAME", Path.GetFileName(v)), new XElement("CHECK_SUM_VALUE", Md5(v)))),
                files.Select(n => new XElement("CHECK_SUM", new XElement("FILE_NAME", n),
                    new XElement("SIZE", new FileInfo(Path.Combine(src, n)).Length), new XElement("CHECK_SUM_VALUE", Md5(Path.Combine(src, n))))));
            if (!cmus.TryGetValue(range, out XElement cmu)) cmus[range] = cmu = new XElement("CMU", new XAttribute("range", range), new XAttribute("name", name));
            XElement yearNode = cmu.Elements("YEAR").FirstOrDefault(y => (string)y.Attribute("yyyy") == year);
            if (yearNode == null) cmu.Add(yearNode = new XElement("YEAR", new XAttribute("yyyy", year)));
            yearNode.Add(map);
            Console.WriteLine("packed " + version + ": " + volumes.Length + " volumes");
        }
        catalog = new XElement("RESULT", new XElement("CODE", "0"), new XElement("CONSIDER_YEAR", FiscalYear),
            new XElement("DOWNLOAD_URL", "http://127.0.0.1:" + port + "/download/"), cmus.Values);
    }

    static XElement Result(string code, params object[] content) => new XElement("RESULT", new XElement("CODE", code), content);

    static XElement UserResult(string cid, User u) => Result("0",
        new XElement("FIRST_REGIST_YEAR", u.FirstRegistYear), new XElement("MAP_VERSION", u.MapVersion),
        new XElement("UPDATE_LIMIT", u.UpdateLimit), new XElement("CID", cid),
        new XElement("HASH", Hmac(cid + u.MapVersion + u.FirstRegistYear + u.UpdateLimit + sum)));

    static void Handle(HttpListenerContext ctx)
    {
        string[] target = ctx.Request.RawUrl.TrimStart('/').Split('?', 2);
        string path = target[0];
        // 値はエンコードされずに届く: & と最初の = で分け、+ はそのまま
        var q = new Dictionary<string, string>();
        foreach (string kv in (target.Length > 1 ? target[1] : "").Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] p = kv.Split('=', 2);
            q[p[0]] = p.Length > 1 ? p[1] : "";
        }
        string Q(string key) => q.TryGetValue(key, out string v) ? v : "";

        try
        {
            if (path.StartsWith("download/"))
            {
                string[] parts = path.Split('/');
                string file = parts.Length == 3 ? Path.Combine(packDir, Path.GetFileName(parts[1]), Path.GetFileName(parts[2])) : "";
                if (!File.Exists(file)) { Reply(ctx, 404, null); return; }
                Reply(ctx, 200, File.ReadAllBytes(file));
                return;
            }
            XElement answer;
            User user = users.TryGetValue(Q("cid"), out User found) ? found : null;
            if (!path.StartsWith("api/")) answer = null;
            else if (maintenance) answer = Result("E001-002");
            else if (path != "api/toolVersion" && ctx.Request.Headers["x-api-key"] != ApiKey) answer = Result("E999");
            else switch (path)
            {
                case "api/toolVersion":
                    answer = Result("0", new XElement("TOOLS", new XElement("FOR_MAC_USER", new XElement("VERSION", latest))), new XElement("SUM", sum));
                    break;
                case "api/getUserData":
                    answer = user == null ? Result("E001-001") : UserResult(Q("cid"), user);
                    break;
                case "api/registUserData":
                    if (Q("cf") != Hmac(Q("cid") + Q("vin") + Q("mapVersion") + sum)) { answer = Result("E999"); break; }
                    string first = versionYear.TryGetValue(Q("mapVersion"), out string y) ? y : FiscalYear.ToString();
                    user = new User { FirstRegistYear = first, MapVersion = Q("mapVersion"), UpdateLimit = (int.Parse(first) + 3).ToString() };
                    users[Q("cid")] = user;
                    answer = UserResult(Q("cid"), user);
                    break;
                case "api/updateUserData":
                    if (user == null) { answer = Result("E999"); break; }
                    user.MapVersion = Q("updateMapVersion");
                    answer = Result("0");
                    break;
                case "api/startDataUpdate":
                case "api/startDataDownload":
                case "api/startMapUpdate":
                    if (user == null) { answer = Result("E999"); break; }
                    lock (user.Steps) user.Steps.Add(path.Substring(4));
                    answer = Result("0");
                    break;
                case "api/getMapInfo":
                    answer = catalog;
                    break;
                default:
                    answer = null;
                    break;
            }
            Console.WriteLine(path + " " + (target.Length > 1 ? target[1] : "") + " -> " + (answer?.Element("CODE")?.Value ?? "404"));
            Reply(ctx, answer == null ? 404 : 200, answer == null ? null : Encoding.UTF8.GetBytes(answer.ToString(SaveOptions.DisableFormatting)));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            Reply(ctx, 500, null);
        }
    }

    static void Reply(HttpListenerContext ctx, int status, byte[] body)
    {
        ctx.Response.StatusCode = status;
        if (body != null)
        {
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body);
        }
        ctx.Response.Close();
    }
}
