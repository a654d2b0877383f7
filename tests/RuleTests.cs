using System.Net;
using System.Security.Cryptography;
using System.Text;
using mapUpdate;
using Xunit;

namespace MapUpdate.Tests
{
    /// <summary>ジョブが頼る規則: 進捗状態、メッセージ、符号化、サーバー応答の検査、更新期限、更新地図の選択</summary>
    public class RuleTests
    {
        [Fact]
        public void ProgressStatesFollowTheCardsLineOfTheProgressFile()
        {
            common.SdDrive = new SdCardDrives { strCid = "00FF" };
            string state = "", dir = "";
            Assert.Equal(common._progState.NoData, common.getProgState(ref state, ref dir));
            progFile.UpdateState("OTHER", "2", "/other");
            var expected = new Dictionary<string, common._progState>
            {
                { "0", common._progState.Backup }, { "1-1", common._progState.Download }, { "1-2", common._progState.Download },
                { "2", common._progState.Update }, { "3", common._progState.Update },
            };
            foreach (var e in expected)
            {
                progFile.UpdateState("00FF", e.Key, "/tmp/x");
                state = dir = "";
                Assert.Equal(e.Value, common.getProgState(ref state, ref dir));
                Assert.Equal((e.Key, "/tmp/x"), (state, dir));
            }
            // 一時フォルダのパスにカンマがあっても切らない
            progFile.UpdateState("00FF", "1-1", "/tmp/a,b");
            progFile.getState("00FF", ref state, ref dir);
            Assert.Equal(("1-1", "/tmp/a,b"), (state, dir));
            progFile.deleteState("00FF");
            state = dir = "";
            Assert.Equal(common._progState.NoData, common.getProgState(ref state, ref dir));
            progFile.getState("OTHER", ref state, ref dir);
            Assert.Equal(("2", "/other"), (state, dir));
        }

        [Fact]
        public void UnknownMessageFallsBackToE999()
        {
            Assert.Equal(messages.getMsg("E999"), messages.getMsg("X123"));
            Assert.StartsWith("[W005]", messages.getMsg("W005"));
        }

        [Fact]
        public void EncodeByteXorsWithTheRepeatedKey()
        {
            Assert.Equal(new byte[] { 0x11, 0x22, 0x31 }, common.EncodeByte(new byte[] { 1, 2 }, new byte[] { 0x10, 0x20, 0x30 }));
            byte[] sum = Encoding.UTF8.GetBytes("MapUpdateSum");
            Assert.Equal(sum, common.EncodeByte(new byte[16], sum));
        }

        /// <summary>1つの応答を返し続けるサーバー</summary>
        sealed class FakeServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly List<string> Requests = new List<string>();
            public int Status = 200;
            public string Body = "";

            public FakeServer()
            {
                listener.Prefixes.Add("http://127.0.0.1:18099/");
                listener.Start();
                common.UpdateTmiUrl("http://127.0.0.1:18099/");
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext ctx;
                        try { ctx = listener.GetContext(); } catch (HttpListenerException) { return; }
                        lock (Requests) Requests.Add(ctx.Request.RawUrl);
                        ctx.Response.StatusCode = Status;
                        ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(Body));
                        ctx.Response.Close();
                    }
                });
            }

            public void Dispose() => listener.Close();
        }

        static string Hmac(string text, string key) => Convert.ToBase64String(new HMACSHA256(Encoding.UTF8.GetBytes(key)).ComputeHash(Encoding.UTF8.GetBytes(text)));

        static string UserAnswer(string cid, string hash) =>
            $"<RESULT><CODE>0</CODE><FIRST_REGIST_YEAR>2024</FIRST_REGIST_YEAR><MAP_VERSION>M1</MAP_VERSION><UPDATE_LIMIT>2027</UPDATE_LIMIT><CID>{cid}</CID><HASH>{hash}</HASH></RESULT>";

        [Fact]
        public void UserAnswersAreAcceptedOnlyWithTheirHmac()
        {
            common.sum = "S+/";
            string hash = Hmac("C1M120242027S+/", "S+/S+/");
            using var server = new FakeServer { Body = UserAnswer("C1", hash) };
            var info = new Api._userInfo();
            Assert.Equal("0", Api.GetUserInfo("C1", ref info));
            Assert.Equal(("2024", "M1", "2027"), (info.firstRegistYear, info.mapVersion, info.updateLimit));

            Assert.Equal("0", Api.RegistUserInfo("C1", 1, "M1", ref info));
            Assert.EndsWith("cid=C1&vin=1&mapVersion=M1&cf=" + Hmac("C11M1S+/", "S+/S+/"), server.Requests.Last());

            server.Body = UserAnswer("C1", hash.Replace(hash[0], hash[0] == 'A' ? 'B' : 'A'));
            Assert.Equal("E999", Api.GetUserInfo("C1", ref info));
            Assert.Equal("", info.mapVersion);
            server.Body = UserAnswer("C2", Hmac("C2M120242027S+/", "S+/S+/"));
            Assert.Equal("E999", Api.GetUserInfo("C1", ref info));
            Assert.Equal("E999", Api.RegistUserInfo("C1", 1, "M1", ref info));
        }

        [Fact]
        public void ServerFailuresBecomeE001OrE999()
        {
            string version = "";
            using (var server = new FakeServer { Status = 500 })
            {
                Assert.Equal("E999", Api.GetLatestVersion(ref version));
                server.Status = 200;
                server.Body = "<RESULT><CODE>E001-002</CODE></RESULT>";
                Assert.Equal(messages.RESPONSE_MAINTENANCE, Api.GetLatestVersion(ref version));
            }
            Assert.Equal("E001", Api.GetLatestVersion(ref version));
        }

        [Fact]
        public void UpdateIsAllowedUpToTheFiscalYearOfTheLimit()
        {
            using var env = new Env();
            env.StartServer();
            env.PutMap(Env.Version(Env.Year - 3));
            string screen = env.Run("wait 有り");
            Assert.Contains($"[lblUpdLimit] {Env.Year}年度", screen);
            Assert.Contains($"[lblMapVersionAft] {Env.Year}年度版", screen);
        }

        [Fact]
        public void UpdateTakesTheLatestMapOfTheLatestYearWithinTheLimit()
        {
            using var env = new Env();
            int y = Env.Year;
            env.AddVersion("MMM4M0JP" + y + "002", y);
            env.AddVersion(Env.Version(y + 2), y + 2);
            env.StartServer();
            string screen = env.Run("wait 有り", "click btnUpdate", "wait [I001]", "click btnYes", "wait [I002]", "click btn1", "wait なし");
            Assert.Contains($"[lblMapVersionAft] {y}年度版", screen);
            Assert.Equal("MMM4M0JP" + y + "002", Encoding.ASCII.GetString(File.ReadAllBytes(env.Navi + "/ALLDATA.KWI"), 424, 15));
        }
    }
}
