using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace MapUpdate.Tests
{
    /// <summary>ジョブごとに、README のとおりに起動したツールをコンソールで操作する</summary>
    public class JobTests
    {
        const string Screen007 = "==== 地図更新ツール(v3.0.0) 007 ====";
        static readonly string Old = Env.Version(Env.Year - 2), Newest = Env.Version(Env.Year);
        // 代替サーバーが作ったボリュームのフォルダ
        static readonly string Pack = Path.GetTempPath() + "MapServer-18080/CMU" + (Env.Year - 3) % 100 + "/";

        [Fact]
        public void StartReachesMapInfoAndASecondStartEndsAtOnce()
        {
            using var env = new Env();
            env.StartServer();
            var first = new App(env);
            first.WaitFor("[lblUpdExists] 有り");
            var second = new App(env);
            Assert.True(second.Exited(30));
            Assert.DoesNotContain("====", second.Output);
            Assert.Contains("既に起動済みのため、終了", env.AppLog);
            Assert.Contains("特権レベルでの起動", env.AppLog);
            first.End();
        }

        [Fact]
        public void WithoutDarwinShowsE015AndEnds()
        {
            using var env = new Env();
            env.StartServer();
            string screen = new App(env, direct: true, shim: false).End();
            Assert.Contains("[E015]", screen);
            Assert.DoesNotContain(Screen007, screen);
        }

        [Fact]
        public void WithoutServerShowsE001AndEnds()
        {
            using var env = new Env();
            var app = new App(env, direct: true);
            app.WaitFor("[E001]");
            app.Send("click btn1");
            Assert.True(app.Exited(30));
            Assert.DoesNotContain(Screen007, app.Output);
            Assert.Matches("応答なし:\\S", env.AppLog);
        }

        [Fact]
        public void NewToolVersionShowsBothVersionsAndEnds()
        {
            using var env = new Env();
            env.StartServer("--latest", "3.1.0");
            var app = new App(env);
            app.WaitFor("==== 地図更新ツール(v3.0.0) 001 ====");
            app.Send("click btnUrl", "click btnEnd");
            Assert.True(app.Exited(30));
            Assert.Contains("[lblOldVersion] 3.0.0", app.Output);
            Assert.Contains("[lblNewVersion] 3.1.0", app.Output);
            Assert.Contains("OpenUrl https://mapportal.example/index.html", app.Output);
        }

        [Fact]
        public void CardInformationRegistersThenGetsTheUser()
        {
            using var env = new Env();
            env.StartServer();
            string screen = env.Run("wait 有り");
            int y = Env.Year;
            Assert.Contains($"[lblCmuVersion] {y - 3}-{y}", screen);
            Assert.Contains($"[lblMapVersion] {y - 2}年度版", screen);
            Assert.Contains($"[lblUpdLimit] {y + 1}年度", screen);
            Assert.Contains($"[lblMapVersionAft] {y}年度版", screen);
            Assert.Matches($"{y - 2}年度版\\s+使用開始\\s+{y - 1}年度版\\s+{y - 1}/04\\s+{y}年度版\\s+{y}/04\\s+{y + 1}年度版\\s+未配信", screen);
            Assert.Contains($"<MAP_VERSION>{Old}</MAP_VERSION>", env.Api("getUserData?cid=" + env.Cid));

            env.Run("wait 有り");
            Assert.Single(env.ServerLog.Split('\n'), l => l.StartsWith("api/registUserData"));
            Assert.Equal(2, env.ServerLog.Split('\n').Count(l => l.StartsWith("api/getUserData cid=" + env.Cid + " -> 0")));
        }

        [Fact]
        public void CardWithAFileOfTheWrongSizeShowsI007()
        {
            using var env = new Env();
            env.StartServer();
            File.AppendAllText(env.Navi + "/VERSION.TXT", "x");
            string screen = env.Run("wait [I007]", "click btn1", "wait 有り");
            Assert.Contains("[I007]", screen);
        }

        [Fact]
        public void NoCardTwoCardsAndTheirRechecks()
        {
            using var env = new Env();
            env.StartServer();
            string card = File.ReadAllText(env.Cards);
            File.WriteAllText(env.Cards, "");
            var app = new App(env);
            app.WaitFor("[lblSDInsertMsg]");
            app.Send("click btnUpdate", "wait [E002]", "click btn1");
            app.WaitFor("[E002]");
            File.WriteAllText(env.Cards, card);
            app.Send("click btnSDReload");
            app.WaitFor("[lblUpdExists] 有り");
            app.End();

            File.WriteAllText(env.Cards, card + card.Replace("/dev/disk4 " + env.Cid, "/dev/disk5 00112233445566778899AABBCCDDEEFF"));
            app = new App(env);
            app.WaitFor("[btnUpdate]");
            app.Send("click btnUpdate");
            app.WaitFor("[E003]");
            Assert.DoesNotContain("[lblSDInsertMsg]", app.Output);
            File.WriteAllText(env.Cards, card);
            app.Send("click btn1", "mount");
            app.WaitFor("[lblUpdExists] 有り");

            // 地図データの無いカードに差し替えても、前のカードの地図バージョンを使わない
            const string cid2 = "00112233445566778899AABBCCDDEEFF";
            Directory.CreateDirectory(env.Dir + "/card2/NAVI");
            File.Copy(env.Navi + "/LCINFO.KWI", env.Dir + "/card2/NAVI/LCINFO.KWI");
            File.WriteAllText(env.Cards, $"/dev/disk4 {cid2} {env.Dir}/card2/NAVI {env.Dir}/card2/NAVI2\n");
            app.Send("mount", "wait [I007]", "click btn1", "wait なし");
            string screen = app.End();
            Assert.DoesNotContain($"[lblMapVersion] {Env.Year - 2}年度版", screen.Substring(screen.LastIndexOf(Screen007)));
            Assert.Contains("<MAP_VERSION>MMM4M0JP0200301</MAP_VERSION>", env.Api("getUserData?cid=" + cid2));
        }

        [Fact]
        public void ChosenTemporaryFolderIsShownAndUsed()
        {
            using var env = new Env();
            env.StartServer();
            string dir = env.Dir + "/tmpdir";
            Directory.CreateDirectory(dir);
            string screen = env.Run("wait 有り", "click btnFileRef", "wait ==== 開く ====", "choose " + dir,
                "wait [txtTmpFilePath] " + dir, "click btnUpdate", "wait [I001]", "click btnYes", "wait [I002]", "click btn1", "wait なし");
            Assert.Contains("[DirectoryUrl] " + env.Home + "/Documents", screen);
            Assert.Contains("一時フォルダ(CIDフォルダ)作成:" + dir + "/MapUpdate/", env.AppLog);

            // 保存した一時フォルダが無くなっていれば空き容量不足 (E004)
            Directory.Delete(dir, true);
            env.PutMap(Old);
            screen = env.Run("wait 有り", "click btnUpdate", "wait [E004]", "click btn1");
            Assert.Contains("[txtTmpFilePath] " + dir, screen);
            Assert.Contains("[E004]", screen);

            // 一時フォルダに再開用のデータを書けなければ、更新を始めずに E999
            Directory.CreateDirectory(dir + "/MapUpdate/" + mapUpdate.common.MD5(env.Cid) + "/updateInfo.csv");
            screen = env.Run("wait 有り", "click btnUpdate", "wait [I001]", "click btnYes", "wait [E999]", "click btn1");
            Assert.DoesNotContain("010 ====", screen);
        }

        [Fact]
        public void HelpLinksOpenTheirAddresses()
        {
            using var env = new Env();
            env.StartServer();
            string screen = env.Run("wait 有り", "click btnManual", "click btnLicense");
            Assert.Contains("OpenUrl https://map-update.example/flow2.html", screen);
            Assert.Contains("OpenUrl https://map-update.example/download.html", screen);
        }

        [Fact]
        public void UpdateWritesTheNewestMap()
        {
            using var env = new Env();
            env.StartServer();
            string screen = env.Run("wait 有り", "click btnUpdate", "wait [I001]", "click btnYes", "wait [I002]", "click btn1", "wait なし");
            Assert.Contains("[I001] 0.3GBのファイルをダウンロードします。", screen);
            Assert.Contains($"[lblMapVersion] {Env.Year}年度版", screen.Substring(screen.LastIndexOf(Screen007)));

            string[] map = Directory.GetFiles(env.Data + "/" + Newest).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(map.Append("LCINFO.KWI").OrderBy(n => n), Directory.GetFiles(env.Navi).Select(Path.GetFileName).OrderBy(n => n));
            foreach (string f in map) Assert.Equal(File.ReadAllBytes(env.Data + "/" + Newest + "/" + f), File.ReadAllBytes(env.Navi + "/" + f));
            byte[] guard = File.ReadAllBytes(env.Navi + "/LCINFO.KWI");
            Assert.Equal(Convert.FromHexString(env.Cid), guard.Skip(8).Take(16));
            Assert.False(Directory.Exists(env.TempCidDir));
            Assert.DoesNotContain(mapUpdate.common.MD5(env.Cid), File.ReadAllText(env.AppData + "/progress.inc"));
            Assert.Contains($"<MAP_VERSION>{Newest}</MAP_VERSION>", env.Api("getUserData?cid=" + env.Cid));
        }

        [Fact]
        public void DownloadErrorsShowTheirDialogAndGoBackTo007()
        {
            using var env = new Env();
            env.StartServer();
            // 2つ目のボリュームはサーバーが 404 を返す
            File.Delete(Pack + Newest + ".7z.002");
            // 1つ目のボリュームの保存先に書けない (同名のフォルダ)
            Directory.CreateDirectory(env.TempCidDir + "/" + Newest + "/" + Newest + ".7z.001");
            var app = new App(env);
            app.WaitFor("[lblUpdExists] 有り");
            // 地図更新情報に DOWNLOAD_URL が無い
            string xml = env.AppData + "/mapInfo.xml";
            File.WriteAllText(xml, Regex.Replace(File.ReadAllText(xml), "<DOWNLOAD_URL>.*?</DOWNLOAD_URL>", ""));
            string[] update = { "click btnUpdate", "wait [I001]", "click btnYes" };
            app.Send(update.Concat(new[] { "wait [E999]", "click btn1", "wait 有り" }).ToArray());
            app.Send(update.Concat(new[] { "wait [E005]", "click btn1", "wait 有り" }).ToArray());
            app.Send(update.Concat(new[] { "wait [E005]", "click btn1", "wait 有り" }).ToArray());
            string screen = app.End();
            Assert.Contains("[lblMsg] [E999]", screen);
            Assert.Equal(2, Regex.Matches(screen, @"\[lblMsg\] \[E005\]").Count);
            Assert.Contains("[lblUpdExists] 有り", screen.Substring(screen.LastIndexOf("[E005]")));
            Assert.Equal(File.ReadAllBytes(env.Data + "/" + Old + "/MAPDATA.KWI"), File.ReadAllBytes(env.Navi + "/MAPDATA.KWI"));
        }

        [Fact]
        public void UpdatePeriodOverShowsW005AndNewestShowsW001()
        {
            using var env = new Env();
            string old = Env.Version(Env.Year - 5);
            env.AddVersion(old, Env.Year - 5);
            env.StartServer();
            env.PutMap(old);
            string screen = env.Run("wait なし", "click btnUpdate", "wait [W005]", "click btn1");
            Assert.Contains("[W005]", screen);
            Assert.Equal(File.ReadAllBytes(env.Data + "/" + old + "/ALLDATA.KWI"), File.ReadAllBytes(env.Navi + "/ALLDATA.KWI"));

            using var env2 = new Env();
            env.Dispose();
            env2.StartServer();
            env2.PutMap(Newest);
            screen = env2.Run("wait なし", "click btnUpdate", "wait [W001]", "click btnNo");
            Assert.Contains("[W001]", screen);
            Assert.DoesNotContain("[I001]", screen);
        }

        [Fact]
        public void CancelDeletesOrKeepsTheDownloadedData()
        {
            using var env = new Env();
            env.StartServer();
            string screen = env.Run("wait 有り", "click btnUpdate", "wait [I001]", "click btnYes", "click btnCancel",
                "wait [W002]", "click btnYes", "wait [W003]", "click btnNo", "wait 有り");
            Assert.Contains("[W002]", screen);
            Assert.False(Directory.Exists(env.TempCidDir));
            Assert.DoesNotContain(mapUpdate.common.MD5(env.Cid), File.ReadAllText(env.AppData + "/progress.inc"));
            Assert.Equal(File.ReadAllBytes(env.Data + "/" + Old + "/MAPDATA.KWI"), File.ReadAllBytes(env.Navi + "/MAPDATA.KWI"));

            env.Run("wait 有り", "click btnUpdate", "wait [I001]", "click btnYes", "click btnCancel",
                "wait [W002]", "click btnYes", "wait [W003]", "click btnYes", "wait 有り");
            Assert.True(Directory.Exists(env.TempCidDir));
            Assert.Contains(mapUpdate.common.MD5(env.Cid), File.ReadAllText(env.AppData + "/progress.inc"));
        }

        /// <summary>ダウンロード中に止まった状態 (進捗 "1-1"、2つ目までのボリューム) を作る</summary>
        static void StoppedDuringDownload(Env env)
        {
            Directory.CreateDirectory(env.TempCidDir + "/" + Newest);
            foreach (string n in new[] { ".7z.001", ".7z.002" }) File.Copy(Pack + Newest + n, env.TempCidDir + "/" + Newest + "/" + Newest + n);
            Directory.CreateDirectory(env.AppData);
            File.WriteAllText(env.AppData + "/progress.inc", mapUpdate.common.MD5(env.Cid) + ",1-1," + env.Home + "/Documents\n");
        }

        [Fact]
        public void ResumeSkipsWhatWasDownloadedAndNoDeletesIt()
        {
            using var env = new Env();
            env.StartServer();
            StoppedDuringDownload(env);
            string screen = env.Run("wait [I005]", "click btnNo", "wait 有り");
            Assert.Contains("[btnYes] 再開", screen);
            Assert.False(Directory.Exists(env.TempCidDir));

            // 進捗が残っていてもカードの一時フォルダが無ければ、バックアップから始める
            StoppedDuringDownload(env);
            Directory.Delete(env.TempCidDir, true);
            env.Run("wait 有り", "click btnUpdate", "wait [I001]", "click btnYes", "wait [I002]", "click btn1", "wait なし");
            Assert.DoesNotContain("バックアップ処理をスキップ", env.AppLog);
            env.PutMap(Old);

            // 別の一時フォルダを選ぶと、消すのはこのカードの一時データだけ
            StoppedDuringDownload(env);
            string other = env.Home + "/Documents/MapUpdate/OTHER";
            Directory.CreateDirectory(other);
            env.Run("wait [I005]", "click btnYes", "wait 有り", "click btnFileRef", "wait ==== 開く ====", "choose " + env.Dir,
                "wait [txtTmpFilePath] " + env.Dir, "click btnUpdate", "wait [I001]", "click btnNo");
            Assert.True(Directory.Exists(other));
            Assert.False(Directory.Exists(env.TempCidDir));

            StoppedDuringDownload(env);
            env.Run("wait [I005]", "click btnYes", "wait 有り", "click btnUpdate", "wait [I001]", "click btnYes", "wait [I002]", "click btn1", "wait なし");
            Assert.Contains("バックアップ処理をスキップ", env.AppLog);
            Assert.Contains("ダウンロード除外：" + Newest + ".7z.001", env.AppLog);
            Assert.DoesNotContain("ダウンロード除外：" + Newest + ".7z.002", env.AppLog);
            Assert.Equal(File.ReadAllBytes(env.Data + "/" + Newest + "/MAPDATA.KWI"), File.ReadAllBytes(env.Navi + "/MAPDATA.KWI"));
        }

        /// <summary>書き換え中で止まった状態 (進捗 "2"、展開済みデータとバックアップ) を作る</summary>
        static void BrokenDuringWrite(Env env)
        {
            string dir = env.TempCidDir + "/" + Newest;
            Directory.CreateDirectory(dir + "/ext/" + Newest);
            Directory.CreateDirectory(dir + "/" + Old);
            foreach (string f in Directory.GetFiles(env.Data + "/" + Newest)) File.Copy(f, dir + "/ext/" + Newest + "/" + Path.GetFileName(f));
            foreach (string f in Directory.GetFiles(env.Navi)) File.Copy(f, dir + "/" + Old + "/" + Path.GetFileName(f));
            int y = Env.Year;
            File.WriteAllText(env.TempCidDir + "/updateInfo.csv", $"{y - 3}-{y},{Old},{Newest},{y},{y - 2},-");
            Directory.CreateDirectory(env.AppData);
            File.WriteAllText(env.AppData + "/progress.inc", mapUpdate.common.MD5(env.Cid) + ",2," + env.Home + "/Documents\n");
            File.Delete(env.Navi + "/MAPDATA.KWI");
        }

        [Fact]
        public void BrokenCardIsWrittenAgain()
        {
            using var env = new Env();
            env.StartServer();
            env.Run("wait 有り");
            BrokenDuringWrite(env);
            string screen = env.Run("wait [I003]", "click btnYes", "click btnCancel", "wait [W004]", "click btn1", "wait [I002]", "click btn1", "wait なし");
            Assert.Contains("[btnNo] 復元", screen);
            Assert.Equal(File.ReadAllBytes(env.Data + "/" + Newest + "/MAPDATA.KWI"), File.ReadAllBytes(env.Navi + "/MAPDATA.KWI"));
            Assert.False(Directory.Exists(env.TempCidDir));
        }

        [Fact]
        public void RestoreCopiesTheBackupBack()
        {
            using var env = new Env();
            env.StartServer();
            env.Run("wait 有り");
            BrokenDuringWrite(env);
            int max = Directory.GetFiles(env.TempCidDir + "/" + Newest + "/" + Old).Length + 1;
            string screen = env.Run("wait [I003]", "click btnNo", "wait 014", "wait 有り");
            Assert.Contains("[lblRestorationComp] 完了", screen);
            Assert.Contains($"[lblRestorationFileNum] {max}/{max}", screen);
            Assert.DoesNotContain($"{max + 1}/{max}", screen);
            Assert.Equal(File.ReadAllBytes(env.Data + "/" + Old + "/MAPDATA.KWI"), File.ReadAllBytes(env.Navi + "/MAPDATA.KWI"));
            Assert.False(Directory.Exists(env.TempCidDir));
            Assert.DoesNotContain(mapUpdate.common.MD5(env.Cid), File.ReadAllText(env.AppData + "/progress.inc"));
        }

        [Fact]
        public void MaintenanceShowsScreen018AndEnds()
        {
            using var env = new Env();
            env.StartServer("--maintenance");
            var app = new App(env);
            app.WaitFor("==== 地図更新ツール(v3.0.0) 018 ====");
            app.Send("click btnLabel", "click btnEnd");
            Assert.True(app.Exited(30));
            Assert.Contains("[I006]", app.Output);
            Assert.Contains("OpenUrl https://support.navi-maps.example/", app.Output);
            Assert.DoesNotContain(Screen007, app.Output);
        }

        static bool CaffeinateRuns() => Directory.GetDirectories("/proc").Any(d =>
        {
            try { return File.ReadAllText(d + "/cmdline").Contains("stubs/caffeinate"); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        });

        [Fact]
        public void CaffeinateRunsWhileTheToolRuns()
        {
            using var env = new Env();
            env.StartServer();
            var app = new App(env);
            app.WaitFor(Screen007);
            Assert.True(CaffeinateRuns());
            app.End();
            Assert.False(CaffeinateRuns());
        }

        [Fact]
        public void EndDeletesTheCatalogAndEnds()
        {
            using var env = new Env();
            env.StartServer();
            var app = new App(env);
            app.WaitFor("有り");
            Assert.True(File.Exists(env.AppData + "/mapInfo.xml"));
            app.Send("click btnEnd");
            Assert.True(app.Exited(30));
            Assert.False(File.Exists(env.AppData + "/mapInfo.xml"));
        }
    }
}
