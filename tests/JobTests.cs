/*
 * One test a job of ../shared/JOBS.md, through MainForm and MirrorServer as Program.Main joins
 * them, with a phone played by a WebSocket client.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace brideRio.Tests
{
    [Collection("app")]
    public sealed class JobTests
    {
        readonly AppFixture _app;
        public JobTests(AppFixture app) { _app = app; }

        internal static byte[] Jpeg(Color c, int w = 60, int h = 120)
        {
            using (Bitmap b = new Bitmap(w, h))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(c);
                b.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        [Fact]
        public void Job01_start_listens_on_the_port_and_shows_state()
        {
            Assert.Equal(_app.Port, _app.Server.Port);
            Assert.Equal(200, AppFixture.Http(_app.Port, "/health").Key);
            Assert.Equal(4, _app.Server.Config.People.Count);   // settings loaded
            _app.WaitLog("서버 시작 · 와이파이 주소 http://");
            Assert.StartsWith("와이파이: http://", _app.StatusText(3));
            Assert.StartsWith("외부: ", _app.StatusText(2));
            Assert.Equal("일회용: 없음", AppFixture.WaitUntil(() => _app.Server.Config.OneTimeValid() ? null : _app.StatusText(4)));
        }

        [Fact]
        public void Job02_web_pages()
        {
            KeyValuePair<int, string> page = AppFixture.Http(_app.Port, "/");
            Assert.Equal(200, page.Key);
            Assert.Contains("PC 이름: " + WebUtility.HtmlEncode(_app.Server.PcName), page.Value);
            Assert.Equal(404, AppFixture.Http(_app.Port, "/app.apk").Key);
            Assert.Contains("\"version\":\"1.1.9\"", AppFixture.Http(_app.Port, "/version.json").Value);
            Assert.Contains("\"ok\":true", AppFixture.Http(_app.Port, "/health").Value);
        }

        [Fact]
        public void Job03_phone_connects_with_a_person_code()
        {
            KeyValuePair<int, string> bad = AppFixture.Http(_app.Port, "/ws?code=NOPE1", true);
            Assert.Equal(401, bad.Key);
            Assert.Contains("연결 코드가 맞지 않거나", bad.Value);
            using (Phone p = _app.Connect("mom-7", name: "엄마폰"))
            {
                Dictionary<string, object> welcome = p.WaitFor("welcome");
                Assert.Equal(_app.Server.PcName, Json.Str(welcome, "pc", ""));
                p.WaitFor("cfg");
                _app.WaitLog("엄마 연결됨 · TestModel");
                AppFixture.WaitUntil(() => _app.StatusText(0).StartsWith("기기 1대"));
                using (Phone again = _app.Connect("MOM7"))
                {
                    again.WaitFor("welcome");
                    AppFixture.WaitUntil(() => p.Closed);
                    _app.WaitLog("새로 연결 (이전 연결 정리)");
                }
            }
        }
    }
}
