/*
 * The rules the jobs rest on: JSON, codes and PINs, file names, directory topics, the binary
 * layout, the WebSocket frame queue, the drop plan, quality presets and the tunnel address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace brideRio.Tests
{
    public sealed class RuleTests
    {
        [Fact]
        public void Json_round_trip_and_bad_input()
        {
            // The object mixes every value kind the writer handles, including a quote, a
            // backslash, a newline, a tab and a raw control character, so one round trip covers
            // escaping and each reader helper.
            Dictionary<string, object> o = Json.NewObj();
            o["s"] = "따옴표\" 역슬래시\\ 줄\n탭\t\u0001";
            o["i"] = 42; o["l"] = 1L << 40; o["d"] = 1.5; o["b"] = true; o["n"] = null;
            o["list"] = new List<object> { 1, "둘", false };
            string text = Json.Stringify(o);
            Assert.Contains("\"d\":1.5", text);
            Assert.Contains("\\u0001", text);
            Dictionary<string, object> back = Json.ParseObject(text);
            Assert.Equal(o["s"], Json.Str(back, "s", ""));
            Assert.Equal(42, Json.Int(back, "i", 0));
            Assert.Equal(1L << 40, Json.Long(back, "l", 0));
            Assert.True(Json.Bool(back, "b", false));
            Assert.Null(Json.Get(back, "n"));
            // Whole numbers come back as long, so the list's 1 compares equal only as 1L, while
            // strings and booleans keep their type.
            Assert.Equal(new object[] { 1L, "둘", false }, (List<object>)Json.Get(back, "list"));

            // 모자라거나 다른 종류면 기본값, 숫자는 참/거짓으로도 읽힌다.
            Dictionary<string, object> m = Json.ParseObject("{\"hq\":1,\"off\":0,\"s\":5,\"n\":\"7\",\"big\":99999999999}");
            // The number 1 reads as true and 0 as false. The string "7" is not turned into an int,
            // and 99999999999 does not fit an int, so both fall back to the default 3.
            Assert.True(Json.Bool(m, "hq", false));
            Assert.False(Json.Bool(m, "off", true));
            Assert.Equal("x", Json.Str(m, "s", "x"));
            Assert.Equal(3, Json.Int(m, "n", 3));
            Assert.Equal(3, Json.Int(m, "big", 3));
            Assert.Equal(3, Json.Int(m, "없음", 3));

            // ParseObject gives null unless the whole text is exactly one object: a top-level
            // array, a bare string, a missing closing brace, trailing text and empty input are all
            // refused.
            Assert.Null(Json.ParseObject("[1,2]"));
            Assert.Null(Json.ParseObject("\"글\""));
            Assert.Null(Json.ParseObject("{\"a\":1"));
            Assert.Null(Json.ParseObject("{\"a\":1} 꼬리"));
            Assert.Null(Json.ParseObject(""));
        }

        [Fact]
        public void Code_and_pin_rules()
        {
            // Normalizing removes spaces and hyphens and upper-cases the rest, so " mom-7f 3k "
            // becomes "MOM7F3K"; null becomes the empty string.
            Assert.Equal("MOM7F3K", Protocol.NormalizeCode(" mom-7f 3k "));
            Assert.Equal("", Protocol.NormalizeCode(null));
            Assert.True(Protocol.ValidCode("엄마"));
            Assert.True(Protocol.ValidCode("MOM-7F3K"));
            Assert.True(Protocol.ValidCode("1004"));
            Assert.False(Protocol.ValidCode("A-"));                       // 정리하면 1자
            Assert.False(Protocol.ValidCode(new string('가', 21)));
            Assert.False(Protocol.ValidCode("ㅋㅋ"));                       // 자모는 음절이 아니다
            Assert.False(Protocol.ValidCode("MOM!"));
            // Eight characters are split 4-4 with a hyphen and upper-cased, while the two-syllable
            // Korean code comes back unchanged.
            Assert.Equal("ABCD-2345", Protocol.PrettyCode("abcd2345"));
            Assert.Equal("엄마", Protocol.PrettyCode("엄마"));
            // A PIN is trimmed and kept only if exactly four digits remain; "123" and "12a4" both
            // yield the empty string.
            Assert.Equal("1234", Protocol.NormalizePin(" 1234 "));
            Assert.Equal("", Protocol.NormalizePin("123"));
            Assert.Equal("", Protocol.NormalizePin("12a4"));
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                // Fifty codes of eight characters give 400 characters, enough to check that the
                // alphabet never contains I, O, 0 or 1, which are easy to misread.
                string all = string.Concat(Enumerable.Range(0, 50).Select(i => Protocol.RandomCode(8, rng)));
                Assert.Equal(400, all.Length);
                Assert.DoesNotContain(all, c => "IO01".IndexOf(c) >= 0 || !char.IsLetterOrDigit(c));
                Assert.Matches("^[0-9]{6}$", Protocol.RandomDigits(6, rng));
            }
        }

        [Fact]
        public void Safe_file_names_and_unique_paths()
        {
            // Directory parts with either slash are dropped and the reserved characters <>:"|?*
            // are removed; a name that ends up as ".." or null becomes "file".
            Assert.Equal("evil.txt", Protocol.SafeFileName("..\\..\\Windows/evil.txt"));
            Assert.Equal("ab.c", Protocol.SafeFileName("a<>:\"|?*b.c"));
            Assert.Equal("file", Protocol.SafeFileName(".."));
            Assert.Equal("file", Protocol.SafeFileName(null));
            string dir = Path.Combine(Path.GetTempPath(), "brideRio-uniq-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Assert.Equal(Path.Combine(dir, "a.txt"), Protocol.UniquePath(dir, "a.txt"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "");
            File.WriteAllText(Path.Combine(dir, "a (1).txt"), "");
            // With "a.txt" and "a (1).txt" taken, the counter placed before the extension moves on
            // to 2.
            Assert.Equal(Path.Combine(dir, "a (2).txt"), Protocol.UniquePath(dir, "a.txt"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Directory_topics()
        {
            // Topics come from the normalized code, so spelling variants share a topic, and OTP
            // topics differ from code topics even for the same text.
            Assert.Equal(Protocol.TopicFor("mom-7f3k"), Protocol.TopicFor("MOM7F3K"));
            Assert.NotEqual(Protocol.TopicFor("MOM7F3K"), Protocol.TopicFor("MOM7F3L"));
            Assert.NotEqual(Protocol.TopicFor("123456"), Protocol.OtpTopicFor("123456"));
            foreach (string t in new[] { Protocol.TopicFor("엄마"), Protocol.OtpTopicFor("123456") })
                Assert.Matches("^[A-Za-z0-9_-]{1,64}$", t);
        }

        [Fact]
        public void Binary_frames()
        {
            byte[] payload = Encoding.ASCII.GetBytes("xxJPEGxx");
            byte[] msg = Protocol.BuildBinary(1, "{\"w\":540,\"h\":1200}", payload, 2, 4);
            // The header is one op byte and then a four-byte big-endian meta length: the meta
            // {"w":540,"h":1200} is 18 bytes. Offset 2 and count 4 take "JPEG" out of "xxJPEGxx".
            Assert.Equal(new byte[] { 1, 0, 0, 0, 18 }, msg.Take(5).ToArray());
            BinFrame f = Protocol.ParseBinary(msg, msg.Length);
            Assert.Equal(1, f.Op);
            Assert.Equal(540, Json.Int(f.Meta, "w", 0));
            Assert.Equal("JPEG", Encoding.ASCII.GetString(f.Payload));

            // Three bytes cannot hold the five-byte header, and cutting the message at 10 bytes
            // leaves less than the 5 + 18 that the meta needs.
            Assert.Null(Protocol.ParseBinary(new byte[] { 2, 0, 0 }, 3));
            Assert.Null(Protocol.ParseBinary(msg, 10));                        // 메타가 잘림
            // Setting the top length byte to 0xFF makes the meta claim far more bytes than the
            // message has.
            byte[] huge = (byte[])msg.Clone(); huge[1] = 0xFF;
            Assert.Null(Protocol.ParseBinary(huge, huge.Length));
            // The meta must parse as a JSON object; "[1]" is refused even though the framing is
            // correct.
            byte[] notJson = Protocol.BuildBinary(2, "[1]", payload, 0, 0);
            Assert.Null(Protocol.ParseBinary(notJson, notJson.Length));
        }

        [Fact]
        public void A_waiting_screen_frame_is_replaced_by_a_newer_one()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
                TcpClient server = l.AcceptTcpClient();
                l.Stop();
                NetworkStream ns = server.GetStream();
                WsConnection ws = new WsConnection(server, ns, new BufferedConn(ns));
                // All four sends are queued before StartWriter runs, so the replacement rule is
                // tested on frames that are still waiting to be written.
                Assert.True(ws.SendText("앞"));
                Assert.True(ws.SendFrameData(new byte[] { 1 }));
                Assert.True(ws.SendFrameData(new byte[] { 2 }));
                Assert.True(ws.SendBinary(new byte[] { 3 }));
                ws.StartWriter();
                ws.Flush(2000);
                // The second Close must do nothing, and sends after closing return false instead
                // of being queued.
                ws.Close();
                ws.Close();
                Assert.False(ws.IsOpen);
                Assert.False(ws.SendText("뒤"));
                MemoryStream got = new MemoryStream();
                // CopyTo only finishes once the server side has shut the socket, which Close must
                // do.
                client.GetStream().CopyTo(got);
                byte[] text = Encoding.UTF8.GetBytes("앞");
                // Server frames are unmasked. Frame data 1 was replaced by 2, so only 0x82 with
                // byte 2 appears, then the binary 3, then a close frame carrying status 1000
                // (0x03E8).
                byte[] want = new byte[] { 0x81, (byte)text.Length }.Concat(text)
                    .Concat(new byte[] { 0x82, 1, 2, 0x82, 1, 3, 0x88, 2, 0x03, 0xE8 }).ToArray();
                Assert.Equal(want, got.ToArray());
            }
        }

        [Fact]
        public void Drop_plan_expands_folders_and_caps_at_500()
        {
            string dir = Path.Combine(Path.GetTempPath(), "brideRio-drop-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "many", "sub"));
            File.WriteAllText(Path.Combine(dir, "one.txt"), "1");
            File.WriteAllText(Path.Combine(dir, "many", "sub", "deep.txt"), "x");
            // The 510 files in one folder exceed the cap, so the result is cut to MaxFiles.
            for (int i = 0; i < 510; i++) File.WriteAllText(Path.Combine(dir, "many", i + ".txt"), "");
            List<string> skipped = new List<string>();
            // The input order is kept, so one.txt comes first. The missing path goes to the
            // skipped list, and deep.txt, which lies in a subfolder, does not appear.
            List<string> files = DropPlan.Build(new[] { Path.Combine(dir, "one.txt"), Path.Combine(dir, "없음"), Path.Combine(dir, "many") }, skipped);
            Assert.Equal(DropPlan.MaxFiles, files.Count);
            Assert.Equal(Path.Combine(dir, "one.txt"), files[0]);
            Assert.DoesNotContain(files, f => f.EndsWith("deep.txt"));
            Assert.Equal(new[] { Path.Combine(dir, "없음") }, skipped);
            Assert.Empty(DropPlan.Build(null, null));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Quality_presets_and_phone_cfg()
        {
            // Auto resolves to 30 fps under QualityFirst, while an explicit 15 is kept under
            // Balanced; 20 is not an allowed choice and clamps to auto.
            Assert.Equal(30, StreamPreset.EffectiveFps(StreamPreset.QualityFirst, StreamPreset.FpsAuto));
            Assert.Equal(15, StreamPreset.EffectiveFps(StreamPreset.Balanced, 15));
            Assert.Equal(StreamPreset.FpsAuto, StreamPreset.ClampFpsChoice(20));
            // Quality 55 maps to Speed and 56 to Balanced, and the hq flag forces QualityFirst
            // even at quality 40.
            Assert.Equal(StreamPreset.Speed, StreamPreset.PresetForQuality(55, false));
            Assert.Equal(StreamPreset.Balanced, StreamPreset.PresetForQuality(56, false));
            Assert.Equal(StreamPreset.QualityFirst, StreamPreset.PresetForQuality(40, true));
            // Asking for 12 fps under Balanced gives auto, while 24 is kept as a choice of its
            // own.
            Assert.Equal(StreamPreset.FpsAuto, StreamPreset.FpsChoiceForFps(StreamPreset.Balanced, 12));
            Assert.Equal(24, StreamPreset.FpsChoiceForFps(StreamPreset.Balanced, 24));

            MirrorServer server = new MirrorServer(null);
            int changed = 0;
            server.ConfigChanged += () => changed++;
            // 새 폰은 preset 을 보내고, hq 는 숫자 1 로 온다.
            Assert.True(server.AdoptCfg(Json.ParseObject(StreamPreset.CfgJson(StreamPreset.Speed, 24, ""))));
            // The Speed preset at 24 fps sets quality 42 and a longest side of 720.
            Assert.Equal(new[] { 0, 24, 42, 720 }, new[] { server.Config.Preset, server.Config.FpsChoice, server.Config.Quality, server.Config.MaxDim });
            // Sending the same preset and fps again changes nothing, so AdoptCfg returns false and
            // ConfigChanged does not fire; that is why the count ends at 3, not 4.
            Assert.False(server.AdoptCfg(Json.ParseObject("{\"t\":\"cfg\",\"preset\":0,\"fpsChoice\":24}")));
            // 옛 폰은 quality/fps 만 보낸다: hq 숫자나 높은 화질이면 화질 우선.
            Assert.True(server.AdoptCfg(Json.ParseObject("{\"t\":\"cfg\",\"quality\":60,\"fps\":30,\"hq\":1}")));
            Assert.Equal(StreamPreset.QualityFirst, server.Config.Preset);
            Assert.Equal(StreamPreset.FpsAuto, server.Config.FpsChoice);
            Assert.True(server.AdoptCfg(Json.ParseObject("{\"t\":\"cfg\",\"quality\":60,\"fps\":15}")));
            Assert.Equal(new[] { 1, 15 }, new[] { server.Config.Preset, server.Config.FpsChoice });
            Assert.Equal(3, changed);
        }

        [Fact]
        public void Tunnel_address_is_parsed_from_its_log()
        {
            // The address is taken out from between the pipes and padding of the log line; a line
            // with no https address, or null, gives the empty string.
            Assert.Equal("https://apple-river-stone.trycloudflare.com",
                TunnelManager.ParseUrl("2026-12-15T00:00:00Z INF |  https://apple-river-stone.trycloudflare.com       |"));
            Assert.Equal("", TunnelManager.ParseUrl("INF Requesting new quick Tunnel on trycloudflare.com..."));
            Assert.Equal("", TunnelManager.ParseUrl(null));
        }
    }
}
