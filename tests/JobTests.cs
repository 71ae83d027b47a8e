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
    /// <summary>
    /// All tests share the single running app. People, settings and open connections carry over
    /// between tests, so several tests put back what they change.
    /// </summary>
    [Collection("app")]
    public sealed class JobTests
    {
        readonly AppFixture _app;
        /// <summary>기록 창을 비우고 시작해, 기다리는 기록이 이 시험에서 나온 것이게 한다.</summary>
        public JobTests(AppFixture app)
        {
            // xUnit creates a new instance for every test, so this clearing runs before each one.
            _app = app;
            TextBox log = _app.LogBox();
            _app.Ui(() => log.Clear());
        }

        /// <summary>
        /// Draws a solid-color picture, 60×120 by default. The tests compare the exact bytes they
        /// sent with the bytes the viewer kept, so the picture's content is never inspected.
        /// </summary>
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
            // The port given on the command line wins over the 8765 stored in the settings file.
            Assert.Equal(_app.Port, _app.Server.Port);
            Assert.Equal(200, AppFixture.Http(_app.Port, "/health").Key);
            Assert.Equal(4, _app.Server.Config.People.Count);   // settings loaded
            Assert.Contains("서버 시작 · 와이파이 주소 http://", _app.StartLog);
            Assert.Contains("APK 배포: http://", _app.StartLog);
            Assert.StartsWith("와이파이: http://", _app.StatusText(3));
            Assert.StartsWith("외부: ", _app.StatusText(2));
            MirrorConfig cfg = _app.Server.Config;
            // The fourth status item depends on whether a one-time code is still valid, so the
            // test accepts whichever text matches the current config.
            AppFixture.WaitUntil(() => cfg.OneTimeValid() ? _app.StatusText(4).StartsWith("일회용: " + cfg.OneTimeCode + " (") : _app.StatusText(4) == "일회용: 없음");
        }

        [Fact]
        public void Job02_web_pages()
        {
            // The root page must contain the PC name HTML-encoded. The test expects /app.apk to be
            // 404 in this setup.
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
            // A code that no person has is refused during the handshake with 401 and an error text
            // in the body.
            KeyValuePair<int, string> bad = AppFixture.Http(_app.Port, "/ws?code=NOPE1", true);
            Assert.Equal(401, bad.Key);
            Assert.Contains("연결 코드가 맞지 않거나", bad.Value);
            // The phone connects with "mom-7" while settings hold MOM7, so code matching ignores
            // case and the dash. The log shows the person's name from settings, followed by the
            // model.
            using (Phone p = _app.Connect("mom-7", name: "엄마폰"))
            {
                Dictionary<string, object> welcome = p.WaitFor("welcome");
                Assert.Equal(_app.Server.PcName, Json.Str(welcome, "pc", ""));
                p.WaitFor("cfg");
                _app.WaitLog("엄마 연결됨 · TestModel");
                AppFixture.WaitUntil(() => _app.StatusText(0).StartsWith("기기 1대"));
                // A second connection with the same code replaces the first one: the older phone
                // is closed and the log notes the replacement.
                using (Phone again = _app.Connect("MOM7"))
                {
                    again.WaitFor("welcome");
                    AppFixture.WaitUntil(() => p.Closed);
                    _app.WaitLog("새로 연결 (이전 연결 정리)");
                }
            }
        }

        static string Rec(Dictionary<string, object> m, string key) { return Json.Str(m, key, ""); }

        [Fact]
        public void Job04_one_time_code()
        {
            // The menu item opens a message box. Click therefore only posts it, and
            // AnswerMessageBox reads the box's text and closes it.
            _app.Click("일회용 코드 새로 만들기");
            string box = _app.AnswerMessageBox();
            string code = _app.Server.Config.OneTimeCode;
            // A one-time code is exactly six digits.
            Assert.Matches("^[0-9]{6}$", code);
            Assert.StartsWith("일회용 코드: " + code, box);
            Assert.Equal(code, _app.Ui(() => Clipboard.GetText()));
            // The status item shows the code followed by a value in parentheses that starts with
            // 1.
            AppFixture.WaitUntil(() => _app.StatusText(4).StartsWith("일회용: " + code + " (1"));
            // The clipboard is overwritten first, so the click on the code label has to copy the
            // code again for the assert to pass.
            _app.Ui(() => { Clipboard.SetText("다른 글"); AppFixture.Get<ToolStripStatusLabel>(_app.Form, "_lblCode").PerformClick(); });
            Assert.Equal(code, _app.Ui(() => Clipboard.GetText()));
            using (Phone p = _app.Connect(code, name: "손님폰"))
            {
                p.WaitFor("welcome");
                // WaitUntil needs a non-null result, which Find returns once a session with the
                // phone's name exists.
                AppFixture.WaitUntil(() => _app.Server.Find("손님폰"));
            }
            // Moving the expiry into the past makes the same code fail the handshake with 401.
            _app.Server.Config.OneTimeExpires = DateTime.Now.AddSeconds(-1);
            Assert.Equal(401, AppFixture.Http(_app.Port, "/ws?code=" + code, true).Key);
        }

        [Fact]
        public void Job05_screen_mirroring_shows_the_selected_device_only()
        {
            ViewerControl viewer = AppFixture.Get<ViewerControl>(_app.Form, "_viewer");
            byte[] red = Jpeg(Color.Red), blue = Jpeg(Color.Blue);
            using (Phone a = _app.Connect("KID9"))
            using (Phone b = _app.Connect("누나폰"))
            {
                a.WaitFor("welcome"); b.WaitFor("welcome");
                // Once KID9 is selected, only its frames should reach the viewer.
                _app.Select("KID9");
                a.SendFrame(red, 60, 120);
                AppFixture.WaitUntil(() => viewer.LastJpeg != null && viewer.LastJpeg.SequenceEqual(red));
                b.SendFrame(blue, 60, 120);
                // LastFrame proves that b's frame reached the server. The 200 ms pause gives a
                // wrong repaint time to appear before the viewer is checked for red.
                AppFixture.WaitUntil(() => _app.Server.FindByCode("누나폰").LastFrame != null);
                Thread.Sleep(200);
                Assert.Equal(red, viewer.LastJpeg);
                _app.Select("누나폰");
                // Switching the selection shows the other device's last frame without that phone
                // sending again.
                AppFixture.WaitUntil(() => viewer.LastJpeg.SequenceEqual(blue));
                Assert.True(viewer.HasFrame);

                // 그리는 동안(UI 스레드가 바쁜 동안) 받는 스레드가 새 프레임으로 바꿔도, 그리던 그림은 그 뒤에 지운다.
                _app.Ui(() =>
                {
                    // This runs on the UI thread, so the viewer cannot repaint meanwhile. The
                    // image it holds now plays the part of an image in the middle of being drawn.
                    Image drawing = AppFixture.Get<Image>(viewer, "_image");
                    // The frame arrives on the server's receiving thread while the UI thread is
                    // still busy inside this call.
                    b.SendFrame(red, 60, 120);
                    // The receiving thread replaces _image even though the UI thread has not let
                    // go of it.
                    AppFixture.WaitUntil(() => AppFixture.Get<Image>(viewer, "_image") != drawing);
                    // Reading Width on a disposed Image throws. This line passing shows the old
                    // picture is still alive while drawing is in progress.
                    Assert.Equal(60, drawing.Width);
                });
            }
        }

        [Fact]
        public void Job06_viewer_input_becomes_touch_and_text()
        {
            ViewerControl v = AppFixture.Get<ViewerControl>(_app.Form, "_viewer");
            using (Phone p = _app.Connect("KID9", w: 540, h: 1200))
            {
                p.WaitFor("welcome");
                _app.Select("KID9");
                // A 54×120 JPEG is sent as a 540×1200 screen, so touch coordinates must scale to
                // the size the phone reported, not to the pixel size of the JPEG.
                p.SendFrame(Jpeg(Color.Green, 54, 120), 540, 1200);
                AppFixture.WaitUntil(() => v.HasFrame);
                // ImageRect is where the picture is drawn inside the control. Its centre should
                // map to the middle of the phone screen.
                Rectangle r = _app.Ui(() => v.ImageRect());
                int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
                // Protected input handlers are called directly on the UI thread through
                // reflection, instead of simulating real mouse and key events.
                Action<string, object> on = (m, e) => _app.Ui(() => AppFixture.Call(v, m, e));
                Func<int, int, MouseEventArgs> at = (x, y) => new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);

                on("OnMouseDown", at(cx, cy)); on("OnMouseUp", at(cx, cy));
                Dictionary<string, object> tap = p.WaitFor("touch", m => Rec(m, "a") == "tap");
                // The centre of 540×1200 is (270, 600). The ranges allow for rounding when the
                // picture is scaled into the control.
                Assert.InRange(Json.Int(tap, "x", -1), 268, 272);
                Assert.InRange(Json.Int(tap, "y", -1), 597, 603);

                // Holding the button for 650 ms turns the press into a long touch, which carries
                // ms 700.
                on("OnMouseDown", at(cx, cy)); Thread.Sleep(650); on("OnMouseUp", at(cx, cy));
                Assert.Equal(700, Json.Int(p.WaitFor("touch", m => Rec(m, "a") == "long"), "ms", 0));

                // Moving 40 pixels down before release makes a swipe with a 60 ms duration whose
                // end y lies below its start y.
                on("OnMouseDown", at(cx, cy)); on("OnMouseMove", at(cx, cy + 40)); on("OnMouseUp", at(cx, cy + 40));
                Dictionary<string, object> sw = p.WaitFor("touch", m => Rec(m, "a") == "swipe");
                Assert.Equal(60, Json.Int(sw, "ms", 0));
                Assert.True(Json.Int(sw, "y2", 0) > Json.Int(sw, "y", 0));

                // A wheel delta of 120 becomes scroll dy 240, and -120 becomes -240.
                on("OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, cx, cy, 120));
                on("OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, cx, cy, -120));
                AppFixture.WaitUntil(() => p.Texts("touch").Count(m => Rec(m, "a") == "scroll") == 2);
                Assert.Equal(new[] { 240, -240 }, p.Texts("touch").Where(m => Rec(m, "a") == "scroll").Select(m => Json.Int(m, "dy", 0)));

                // Back and Enter become key messages with codes 8 and 13. Shift+Enter becomes a
                // newline text, a typed character becomes text, and Ctrl+V sends the clipboard as
                // text. That gives two key messages and three text messages.
                on("OnKeyDown", new KeyEventArgs(Keys.Back));
                on("OnKeyDown", new KeyEventArgs(Keys.Enter));
                on("OnKeyDown", new KeyEventArgs(Keys.Enter | Keys.Shift));
                on("OnKeyPress", new KeyPressEventArgs('가'));
                _app.Ui(() => Clipboard.SetText("붙여넣기"));
                on("OnKeyDown", new KeyEventArgs(Keys.V | Keys.Control));
                AppFixture.WaitUntil(() => p.Texts("touch").Count(m => Rec(m, "a") == "key") == 2);
                Assert.Equal(new[] { 8, 13 }, p.Texts("touch").Where(m => Rec(m, "a") == "key").Select(m => Json.Int(m, "code", 0)));
                AppFixture.WaitUntil(() => p.Texts("text").Count == 3);
                Assert.Equal(new[] { "\n", "가", "붙여넣기" }, p.Texts("text").Select(m => Rec(m, "text")));
            }
        }

        [Fact]
        public void Job07_phone_buttons()
        {
            using (Phone p = _app.Connect("KID9"))
            {
                p.WaitFor("welcome");
                _app.Select("KID9");
                // Each toolbar button sends one touch message whose "a" field names the action, in
                // the order the buttons were clicked.
                string[] labels = { "◀ 뒤로", "🏠 홈", "▢ 최근앱", "🔔 알림", "🔊 소리 -", "🔊 소리 +" };
                foreach (string l in labels) _app.Click(l);
                AppFixture.WaitUntil(() => p.Texts("touch").Count == 6);
                Assert.Equal(new[] { "back", "home", "recents", "notif", "voldown", "volup" }, p.Texts("touch").Select(m => Rec(m, "a")));
                // With nothing selected, a button only logs a request to choose a device. Counting
                // occurrences handles the case where the same line is already in the log.
                _app.Ui(() => AppFixture.Get<ListBox>(_app.Form, "_deviceList").ClearSelected());
                int before = Count(_app.LogText(), "먼저 왼쪽에서 기기를 선택하세요.");
                _app.Click("◀ 뒤로");
                AppFixture.WaitUntil(() => Count(_app.LogText(), "먼저 왼쪽에서 기기를 선택하세요.") > before);
                // The short pause shows that no seventh touch message arrives.
                Thread.Sleep(200);
                Assert.Equal(6, p.Texts("touch").Count);
            }
        }

        /// <summary>
        /// Restarts the search one character after each hit, so overlapping matches count: "aa" in
        /// "aaa" gives 2.
        /// </summary>
        static int Count(string text, string part)
        {
            int n = 0;
            for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }

        [Fact]
        public void Job08_keyboard_box()
        {
            using (Phone p = _app.Connect("KID9"))
            {
                p.WaitFor("welcome");
                _app.Select("KID9");
                // The box is looked up among open forms after the click has been posted.
                _app.Click("⌨ 키보드");
                KeyboardForm f = _app.WaitForm<KeyboardForm>();
                // Send delivers the whole box text as one text message, newline included.
                _app.Ui(() => { _app.Find<TextBox>(f).Text = "안녕하세요\n엄마"; _app.Find<Button>(f, b => b.Text == "보내기").PerformClick(); });
                Assert.Equal("안녕하세요\n엄마", Rec(p.WaitFor("text"), "text"));
                _app.Click("⌨ 키보드");
                // Waits for a newly opened box rather than the one used before.
                f = _app.WaitForm<KeyboardForm>(k => k != f);
                // Closing without sending must send nothing. After a 300 ms pause there is still
                // only the one text from before.
                _app.Ui(() => { _app.Find<TextBox>(f).Text = "보내지 않음"; _app.Find<Button>(f, b => b.Text == "닫기").PerformClick(); });
                AppFixture.WaitUntil(() => _app.Ui(() => !f.Visible));
                Thread.Sleep(300);
                Assert.Single(p.Texts("text"));
            }
        }

        /// <summary>
        /// Seeded random bytes: the same seed always gives the same content, and the content is
        /// unlikely to match anything by chance.
        /// </summary>
        static byte[] Bytes(int n, int seed)
        {
            byte[] b = new byte[n];
            new Random(seed).NextBytes(b);
            return b;
        }

        /// <summary>
        /// Joins, in arrival order, the payloads of all chunks with the given id. The result equals
        /// the file only when the chunks arrive in offset order.
        /// </summary>
        static byte[] Join(List<BinFrame> chunks, string id)
        {
            MemoryStream ms = new MemoryStream();
            foreach (BinFrame f in chunks.Where(c => Json.Str(c.Meta, "id", "") == id)) ms.Write(f.Payload, 0, f.Payload.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// Calls the viewer's OnDragDrop with a file-drop data object, as if the paths had been
        /// dropped onto it.
        /// </summary>
        void Drop(params string[] paths)
        {
            ViewerControl v = AppFixture.Get<ViewerControl>(_app.Form, "_viewer");
            _app.Ui(() => AppFixture.Call(v, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)));
        }

        [Fact]
        public void Job09_send_files_to_phones()
        {
            string dir = Path.Combine(AppFixture.Root, "send9");
            Directory.CreateDirectory(Path.Combine(dir, "inner"));
            byte[] big = Bytes(150000, 9);
            File.WriteAllBytes(Path.Combine(dir, "큰파일.bin"), big);
            File.WriteAllText(Path.Combine(dir, "작은.txt"), "작다");
            File.WriteAllText(Path.Combine(dir, "inner", "안쪽.txt"), "열지 않음");
            using (Phone a = _app.Connect("KID9"))
            using (Phone b = _app.Connect("누나폰"))
            {
                a.WaitFor("welcome"); b.WaitFor("welcome");
                _app.Select("KID9");
                // 1.5 초 타이머가 상태 글을 곧 덮어쓰니, 바뀐 글을 모두 적어 둔다.
                List<string> shown = new List<string>();
                ToolStripStatusLabel status = AppFixture.Get<ToolStripStatusLabel>(_app.Form, "_lblStatus");
                _app.Ui(() => status.TextChanged += delegate { lock (shown) shown.Add(status.Text); });
                // Dropping the folder sends the files that sit directly inside it. The file in the
                // inner subfolder is not sent, so two files arrive.
                Drop(dir);
                // Each file ends with exactly one chunk marked last, so two such chunks mean both
                // files are complete.
                AppFixture.WaitUntil(() => a.Frames(2).Count(f => Json.Bool(f.Meta, "last", false)) == 2);
                List<BinFrame> chunks = a.Frames(2);
                Assert.Equal(4, chunks.Count);   // 64 KiB 조각: 3 + 1
                BinFrame last = chunks.First(f => Json.Str(f.Meta, "name", "") == "큰파일.bin" && Json.Bool(f.Meta, "last", false));
                // 150000 bytes split as 65536 + 65536 + 18928. Joining the chunks by their id must
                // give back the original bytes.
                Assert.Equal(big, Join(chunks, Json.Str(last.Meta, "id", "")));
                // The last chunk carries the SHA-256 of the whole file, in the same form
                // MirrorServer.FileSha256 returns.
                Assert.Equal(MirrorServer.FileSha256(Path.Combine(dir, "큰파일.bin")), Json.Str(last.Meta, "sha256", ""));
                // Every earlier chunk is exactly 64 KiB and carries no hash.
                Assert.True(chunks.Where(f => !Json.Bool(f.Meta, "last", false)).All(f => f.Payload.Length == 65536 && !f.Meta.ContainsKey("sha256")));
                // The status timer overwrites the text quickly, so the recorded history is
                // searched for the 100% line.
                AppFixture.WaitUntil(() => { lock (shown) return shown.Any(t => t.StartsWith("보내는 중 100%")); });
                // The phone that was not selected received no file chunks.
                Assert.Empty(b.Frames(2));

                // With all devices ticked, one more file reaches both phones: b's first chunk and
                // a's fifth.
                _app.Ui(() => AppFixture.Get<CheckBox>(_app.Form, "_allDevices").Checked = true);
                Drop(Path.Combine(dir, "작은.txt"));
                AppFixture.WaitUntil(() => b.Frames(2).Count == 1 && a.Frames(2).Count == 5);
                // Unticking restores the single-device state that later tests expect.
                _app.Ui(() => AppFixture.Get<CheckBox>(_app.Form, "_allDevices").Checked = false);
            }
        }

        /// <summary>폰 → PC 파일을 64 KiB 조각으로(size·sha256 은 바꿔 보낼 수 있다).</summary>
        static string SendFile(Phone p, string name, byte[] data, long size, string sha)
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 10);
            // The off == 0 test makes an empty file still send one chunk with len 0 and last true.
            // For 100000 bytes, chunks start at 0 and 65536, with lengths 65536 and 34464.
            for (int off = 0; off == 0 || off < data.Length; off += 65536)
            {
                int n = Math.Min(65536, data.Length - off);
                Dictionary<string, object> m = Json.NewObj();
                m["id"] = id; m["name"] = name; m["size"] = size; m["off"] = off; m["len"] = n;
                m["last"] = off + n >= data.Length;
                // Only the last chunk carries sha256, matching the layout the PC uses when it
                // sends files.
                if (off + n >= data.Length) m["sha256"] = sha;
                p.SendBinary(Protocol.BuildBinary(2, Json.Stringify(m), data, off, n));
            }
            return id;
        }

        static string Sha(byte[] d)
        {
            // Hashes with Protocol.Hex, so the string has the same form as the one the server
            // compares against.
            using (var s = System.Security.Cryptography.SHA256.Create()) return Protocol.Hex(s.ComputeHash(d));
        }

        [Fact]
        public void Job10_receive_a_file_from_a_phone()
        {
            byte[] data = Bytes(100000, 10);
            using (Phone p = _app.Connect("KID9", name: "동생폰"))
            {
                p.WaitFor("welcome");
                // The name contains characters that file names cannot hold. The assert below
                // expects them to be removed from the saved name.
                string id = SendFile(p, "사진:1?.jpg", data, data.Length, Sha(data));
                Dictionary<string, object> hit = p.WaitFor("filehit", m => Rec(m, "id") == id);
                Assert.True(Json.Bool(hit, "ok", false));
                string saved = Path.Combine(_app.RecvDir, Rec(hit, "path"));
                // A " (n)" suffix is allowed, in case a file with that name already exists in the
                // folder.
                Assert.Matches(@"^사진1( \(\d+\))?\.jpg$", Rec(hit, "path"));
                Assert.Equal(data, File.ReadAllBytes(saved));
                // No .part temporary file is left once the file is complete.
                Assert.Empty(Directory.GetFiles(_app.RecvDir, "*.part"));
                _app.WaitLog("파일 받음: " + saved);
                NotifyIcon tray = AppFixture.Get<NotifyIcon>(_app.Form, "_tray");
                // Clicking the tray balloon opens the receive folder through explorer.exe.
                _app.WaitFolderOpened(() => _app.Ui(() => AppFixture.Call(tray, "OnBalloonTipClicked", EventArgs.Empty)));
            }
        }

        [Fact]
        public void File_receive_with_a_wrong_size_or_hash_is_refused()
        {
            byte[] data = Bytes(70000, 11);
            // The number of files before the test, so the test can show the refused files leave
            // nothing behind.
            int before = Directory.GetFiles(_app.RecvDir).Length;
            using (Phone p = _app.Connect("KID9"))
            {
                p.WaitFor("welcome");
                // The declared size is one byte more than the bytes sent.
                string a = SendFile(p, "크기.bin", data, data.Length + 1, Sha(data));
                // The hash is of a one-byte zero array instead of the data, so it cannot match.
                string b = SendFile(p, "해시.bin", data, data.Length, Sha(new byte[1]));
                Assert.False(Json.Bool(p.WaitFor("filehit", m => Rec(m, "id") == a), "ok", true));
                Assert.False(Json.Bool(p.WaitFor("filehit", m => Rec(m, "id") == b), "ok", true));
                _app.WaitLog("파일 수신 실패(크기 불일치): 크기.bin");
                _app.WaitLog("파일 수신 실패(해시 불일치): 해시.bin");
            }
            // Neither refused file remains in the receive folder.
            Assert.Equal(before, Directory.GetFiles(_app.RecvDir).Length);
        }

        [Fact]
        public void Job11_clipboard_both_ways()
        {
            using (Phone p = _app.Connect("KID9"))
            {
                p.WaitFor("welcome");
                _app.Select("KID9");
                _app.Ui(() => Clipboard.SetText("PC에서 보낸 글"));
                // Sends the PC clipboard text to the selected phone with paste set.
                _app.Click("📋 클립보드 보내기");
                Dictionary<string, object> clip = p.WaitFor("clip");
                Assert.Equal("PC에서 보낸 글", Rec(clip, "text"));
                Assert.True(Json.Bool(clip, "paste", false));
                // Asks the phone for its clipboard. The phone's clip reply must land in the PC
                // clipboard and in the log.
                _app.Click("📋 받아오기");
                p.WaitFor("clipget");
                p.Send("{\"t\":\"clip\",\"text\":\"폰에서 온 글\"}");
                AppFixture.WaitUntil(() => _app.Ui(() => Clipboard.GetText()) == "폰에서 온 글");
                _app.WaitLog("클립보드 → PC: 폰에서 온 글");
            }
        }

        [Fact]
        public void Job12_screenshot_saves_the_last_frame()
        {
            byte[] pic = Jpeg(Color.Purple);
            using (Phone p = _app.Connect("KID9"))
            {
                p.WaitFor("welcome");
                _app.Select("KID9");
                p.SendFrame(pic, 60, 120);
                ViewerControl v = AppFixture.Get<ViewerControl>(_app.Form, "_viewer");
                AppFixture.WaitUntil(() => v.LastJpeg != null && v.LastJpeg.SequenceEqual(pic));
                _app.Click("📸 캡처");
                // The name starts with the name of the person who owns KID9, followed by digit
                // groups. Matching bytes pick out this test's capture from files that earlier
                // tests saved.
                string shot = AppFixture.WaitUntil(() => Directory.GetFiles(_app.RecvDir, "캡처_동생_*.jpg").FirstOrDefault(f => File.ReadAllBytes(f).SequenceEqual(pic)));
                Assert.Matches(@"캡처_동생_\d{8}_\d{6}( \(\d+\))?\.jpg$", shot);
            }
        }

        [Fact]
        public void Job13_quality_and_fps()
        {
            // Both phones use the same person's code, with and without the dash. One is the host,
            // and the other connects as a viewer and watches it.
            using (Phone host = _app.Connect("DAD-1234"))
            using (Phone viewer = _app.Connect("DAD1234", role: "viewer"))
            {
                host.WaitFor("welcome");
                viewer.WaitFor("devices");
                viewer.Watch("host:DAD1234");
                // Clears earlier messages, so WaitFor only sees the cfg sent after the click.
                host.Clear();
                _app.Click("✨ 화질");
                Dictionary<string, object> cfg = host.WaitFor("cfg");
                // The quality button sends preset 2 with quality 85.
                Assert.Equal(2, Json.Int(cfg, "preset", -1));
                Assert.Equal(85, Json.Int(cfg, "quality", 0));
                _app.Click("24");
                // Choosing 24 sends fpsChoice 24 and fps 24, ticks both buttons and saves the
                // choice in the settings file.
                Assert.Equal(24, Json.Int(host.WaitFor("cfg", m => Json.Int(m, "fpsChoice", 0) == 24), "fps", 0));
                Assert.True(_app.Ui(() => ((ToolStripButton)_app.Item("✨ 화질")).Checked && ((ToolStripButton)_app.Item("24")).Checked));
                Assert.Equal(24, Settings.Load().FpsChoice);

                // A cfg from the phone changes the PC's choice. preset 0 with fpsChoice 0 must
                // tick the speed and auto buttons, be saved, set quality 42 and reach the viewer.
                host.Send("{\"t\":\"cfg\",\"preset\":0,\"fpsChoice\":0}");
                AppFixture.WaitUntil(() => _app.Ui(() => ((ToolStripButton)_app.Item("⚡ 속도")).Checked && ((ToolStripButton)_app.Item("자동")).Checked));
                // 앱은 UI 스레드에서 저장하고, 같은 프로세스가 읽는 동안에는 Mono 가 그 쓰기를 막으니 UI 스레드에서 읽는다.
                AppFixture.WaitUntil(() => _app.Ui(() => Settings.Load()).Preset == 0);
                Assert.Equal(42, _app.Server.Config.Quality);
                viewer.WaitFor("cfg", m => Json.Int(m, "preset", -1) == 0);
                // This button sends preset 1 to the host.
                _app.Click("\u2696\uFE0F 균형");
                host.WaitFor("cfg", m => Json.Int(m, "preset", -1) == 1);
            }
        }

        [Fact]
        public void Job14_options_dialog()
        {
            using (Phone p = _app.Connect("KID9"))
            {
                p.WaitFor("welcome");
                p.Clear();
                _app.Click("⚙ 설정...");
                OptionsForm f = _app.WaitForm<OptionsForm>();
                // Cancel throws away the edited value.
                _app.Ui(() => { _app.Find<NumericUpDown>(f).Value = 33; _app.Find<Button>(f, b => b.Text == "취소").PerformClick(); });
                AppFixture.WaitUntil(() => _app.Ui(() => !f.Visible));
                Assert.NotEqual(33, _app.Settings.Quality);

                _app.Click("화질 · FPS · 저장 폴더 설정...");
                f = _app.WaitForm<OptionsForm>(o => o != f);
                _app.Ui(() =>
                {
                    // Sorting by Top makes n[0] the upper box and n[1] the lower one. The cfg
                    // below shows they hold quality and fps.
                    NumericUpDown[] n = AppFixture.Descendants(f).OfType<NumericUpDown>().OrderBy(c => c.Top).ToArray();
                    n[0].Value = 90; n[1].Value = 20;
                    // Together with the two boxes, this gives the quality 90, fps 20, maxDim 1440
                    // and saved preset 2 checked below.
                    _app.Find<ComboBox>(f).SelectedIndex = 2;
                    // Resetting to the default folder saves an empty SaveDir. The end of the test
                    // restores RecvDir.
                    _app.Find<Button>(f, b => b.Text == "기본 폴더로 되돌리기").PerformClick();
                    // PublicUrl is emptied just before OK, and the test then waits for the log
                    // line about restarting external access.
                    _app.Server.PublicUrl = "";
                    _app.Find<Button>(f, b => b.Text == "확인").PerformClick();
                });
                Dictionary<string, object> cfg = p.WaitFor("cfg");
                Assert.Equal(90, Json.Int(cfg, "quality", 0));
                Assert.Equal(20, Json.Int(cfg, "fps", 0));
                Assert.Equal(1440, Json.Int(cfg, "maxDim", 0));
                Settings saved = Settings.Load();
                Assert.Equal(2, saved.Preset);
                Assert.Equal("", saved.SaveDir);
                _app.WaitLog("외부 접속을 다시 시작합니다.");
                // Puts RecvDir back as the save folder, so later tests find received files there.
                _app.Ui(() => { _app.Settings.SaveDir = _app.RecvDir; _app.Settings.Save(); });
            }
        }

        [Fact]
        public void Job15_person_codes_dialog()
        {
            _app.Click("사람별 코드 관리...");
            CodeForm f = _app.WaitForm<CodeForm>();
            TextBox name = AppFixture.Get<TextBox>(f, "_name"), code = AppFixture.Get<TextBox>(f, "_code");
            TextBox guide = AppFixture.Get<TextBox>(f, "_guide");
            ListView list = AppFixture.Get<ListView>(f, "_list");
            Func<string, Button> btn = t => _app.Find<Button>(f, b => b.Text == t);
            _app.Ui(() => { btn("코드 자동 만들기").PerformClick(); name.Text = "할머니"; });
            string auto = _app.Ui(() => code.Text);
            Assert.Matches("^[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}$", auto);
            _app.Ui(() => btn("추가").PerformClick());
            // The code is stored without its dash.
            Assert.Contains(_app.Server.Config.People, pc => pc.Name == "할머니" && pc.Code == auto.Replace("-", ""));
            _app.Ui(() => { foreach (ListViewItem i in list.Items) i.Selected = i.Text == "할머니"; });
            // Selecting the person fills the guide text with that person's name and the dashed
            // code.
            Assert.Contains("할머니 님 폰에서", _app.Ui(() => guide.Text));
            Assert.Contains("코드: " + auto, _app.Ui(() => guide.Text));
            // This button makes a new one-time code and puts it into the guide text.
            _app.Ui(() => btn("일회용 코드 새로 만들기 (15분)").PerformClick());
            Assert.Contains("일회용 코드(15분): " + _app.Server.Config.OneTimeCode, _app.Ui(() => guide.Text));
            // Copying shows a message box, so the click is posted instead of waited on.
            _app.Post(() => btn("안내문 복사").PerformClick());
            Assert.StartsWith("안내문을 복사했습니다.", _app.AnswerMessageBox());
            // Line endings are normalized, because the clipboard may store newlines differently
            // from the TextBox.
            Assert.Equal(_app.Ui(() => guide.Text).Replace("\r\n", "\n"), _app.Ui(() => Clipboard.GetText()).Replace("\r\n", "\n"));
            _app.Ui(() => btn("닫기").PerformClick());
            // Polls the settings file until it contains the new person.
            AppFixture.WaitUntil(() => _app.Ui(() => Settings.Load()).People.Any(pc => pc.Name == "할머니"));
            using (Phone p = _app.Connect(auto))
                p.WaitFor("welcome");
        }

        [Fact]
        public void Person_code_rules_in_the_dialog()
        {
            _app.Click("사람별 코드 관리...");
            CodeForm f = _app.WaitForm<CodeForm>();
            TextBox name = AppFixture.Get<TextBox>(f, "_name"), code = AppFixture.Get<TextBox>(f, "_code");
            ListView list = AppFixture.Get<ListView>(f, "_list");
            Func<string, Button> btn = t => _app.Find<Button>(f, b => b.Text == t);
            // Fills both boxes, posts the button click because it may open a modal box, and
            // returns that box's text.
            Func<string, string, string, string> add = (n, c, button) =>
            {
                _app.Ui(() => { name.Text = n; code.Text = c; });
                _app.Post(() => btn(button).PerformClick());
                return _app.AnswerMessageBox();
            };
            // A blank name is refused before the code is even checked.
            Assert.Equal("이름을 입력하세요.", add(" ", "ABCD", "추가"));
            // A one-character code is too short.
            Assert.StartsWith("코드는 한글·영문·숫자 2~20자로", add("고모", "A", "추가"));
            // "mom 7" clashes with MOM7 because the comparison ignores the space and case, and the
            // message names the owner.
            Assert.Equal("'엄마' 이(가) 이미 쓰는 코드입니다.", add("고모", "mom 7", "추가"));
            // A valid add opens no message box, so it can run directly on the UI thread.
            _app.Ui(() => { name.Text = "고모"; code.Text = "고모-22"; btn("추가").PerformClick(); });
            _app.Ui(() => { foreach (ListViewItem i in list.Items) i.Selected = i.Text == "고모"; });
            // Changing this person's code to one that someone else holds is refused.
            Assert.Equal("다른 사람이 이미 쓰는 코드입니다.", add("고모", "KID9", "수정"));
            // A valid edit changes both the name and the code of the selected entry.
            _app.Ui(() => { name.Text = "큰고모"; code.Text = "고모22"; btn("수정").PerformClick(); });
            Assert.Contains(_app.Server.Config.People, pc => pc.Name == "큰고모" && pc.Code == "고모22");
            _app.Ui(() => { foreach (ListViewItem i in list.Items) i.Selected = i.Text == "큰고모"; });
            _app.Post(() => btn("삭제").PerformClick());
            // The delete confirmation is answered Yes.
            Assert.StartsWith("'큰고모' 코드를 지울까요?", _app.AnswerMessageBox(DialogResult.Yes));
            AppFixture.WaitUntil(() => !_app.Server.Config.People.Any(pc => pc.Name == "큰고모"));
            _app.Ui(() => btn("닫기").PerformClick());
        }

        /// <summary>한 요청마다 정해진 답을 하는 작은 HTTP 서버.</summary>
        static int ServeOnce(int status, string body)
        {
            // Serves exactly one connection on a free loopback port. It reads once, replies with
            // the given status and body, closes, and stops listening. The port is returned before
            // any client connects; Start is already listening, so a client can connect at any
            // time.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                using (TcpClient c = l.AcceptTcpClient())
                {
                    NetworkStream ns = c.GetStream();
                    byte[] buf = new byte[8192];
                    // One read is enough here, because the request is small.
                    ns.Read(buf, 0, buf.Length);
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " X\r\nContent-Type: application/json\r\nContent-Length: " + b.Length + "\r\nConnection: close\r\n\r\n");
                    ns.Write(h, 0, h.Length);
                    ns.Write(b, 0, b.Length);
                }
                l.Stop();
            });
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        [Fact]
        public void Job16_about_and_update_check()
        {
            _app.Click("정보 / 업데이트 확인");
            AboutForm f = _app.WaitForm<AboutForm>();
            ListBox notes = _app.Find<ListBox>(f);
            // The notes list has one row per changelog entry, and the first row is marked as the
            // current version.
            Assert.Equal(Changelog.Count, _app.Ui(() => notes.Items.Count));
            Assert.Equal("▸ " + Changelog.Line(0) + "   (지금 버전)", _app.Ui(() => (string)notes.Items[0]));
            Label info = _app.Find<Label>(f, l => l.Text.StartsWith("포트 "));
            Assert.Equal("포트 " + _app.Port + " · 받은 파일 " + _app.RecvDir, _app.Ui(() => info.Text));
            string[] answers =
            {
                "최신 버전입니다. (v1.1.9)",
                "새 버전 v1.2.0 이 있습니다. 고친 것",
                "업데이트 확인 실패: ",
            };
            // Three single-reply servers: the same version, a newer version with a note, and a 404
            // failure. Each answers the check in its round.
            int[] ports = { ServeOnce(200, "{\"version\":\"1.1.9\"}"), ServeOnce(200, "{\"version\":\"1.2.0\",\"note\":\"고친 것\"}"), ServeOnce(404, "없음") };
            string old = _app.Settings.UpdateUrl;
            for (int i = 0; i < 3; i++)
            {
                // UpdateUrl is changed before each round and restored after the loop.
                _app.Settings.UpdateUrl = "http://127.0.0.1:" + ports[i] + "/version.json";
                _app.Post(() => _app.Find<Button>(f, b => b.Text == "업데이트 확인").PerformClick());
                // Each round waits up to 10 s for the info label to start with that round's
                // answer.
                AppFixture.WaitUntil(() => _app.Ui(() => info.Text).StartsWith(answers[i]), 10000);
            }
            _app.Settings.UpdateUrl = old;
            _app.Ui(() => _app.Find<Button>(f, b => b.Text == "닫기").PerformClick());
        }

        [Fact]
        public void Job17_help()
        {
            _app.Click("사용법");
            // The help opens as a message box, which is read and closed.
            Assert.StartsWith("brideRio 사용법\n\n1) 어머님(또는 상대) 폰에 앱 설치", _app.AnswerMessageBox());
        }

        [Fact]
        public void Job18_disconnect()
        {
            using (Phone a = _app.Connect("KID9"))
            using (Phone b = _app.Connect("누나폰"))
            using (Phone c = _app.Connect("MOM7"))
            {
                a.WaitFor("welcome"); b.WaitFor("welcome"); c.WaitFor("welcome");
                _app.Select("KID9");
                // Disconnect closes only the selected phone. It also removes the phone from the
                // server and from the device list.
                _app.Click("⛔ 연결 끊기");
                AppFixture.WaitUntil(() => a.Closed);
                _app.WaitLog("동생 연결을 끊었습니다.");
                AppFixture.WaitUntil(() => _app.Server.FindByCode("KID9") == null);
                AppFixture.WaitUntil(() => !_app.Ui(() => AppFixture.Get<ListBox>(_app.Form, "_deviceList").Items.Cast<DeviceSession>().Any(d => d.Code == "KID9")));
                // This menu item closes every remaining phone, and the count drops to zero.
                _app.Click("연결된 기기 모두 끊기");
                AppFixture.WaitUntil(() => b.Closed && c.Closed);
                _app.WaitLog("모든 연결을 끊었습니다.");
                AppFixture.WaitUntil(() => _app.StatusText(0) == "기기 0대");
            }
        }

        [Fact]
        public void Job19_viewer_phones()
        {
            using (Phone host = _app.Connect("DAD-1234", pin: "1234", name: "아빠폰"))
            {
                host.WaitFor("welcome");
                using (Phone viewer = _app.Connect("dad1234", role: "viewer", pin: "1234"))
                {
                    // The viewer waits until the device list is non-empty, then checks it for the
                    // host's id.
                    Dictionary<string, object> devices = viewer.WaitFor("devices", m => ((List<object>)Json.Get(m, "list")).Count > 0);
                    Assert.Contains(((List<object>)Json.Get(devices, "list")).Cast<Dictionary<string, object>>(), d => Rec(d, "id") == "host:DAD1234");
                    // Watching an unknown target gives the state "offline".
                    viewer.Send("{\"t\":\"watch\",\"target\":\"없는기기\"}");
                    viewer.WaitFor("watch", m => Rec(m, "state") == "offline");
                    viewer.Watch("host:DAD1234");
                    byte[] pic = Jpeg(Color.Orange);
                    host.SendFrame(pic, 60, 120);
                    AppFixture.WaitUntil(() => viewer.Frames(1).Any(fr => fr.Payload.SequenceEqual(pic)));
                    // Messages from the host, such as hb and file_offer, are relayed to the viewer
                    // that watches it.
                    host.Send("{\"t\":\"hb\",\"ts\":1}");
                    host.Send("{\"t\":\"file_offer\",\"id\":\"f1\",\"name\":\"a.txt\"}");
                    viewer.WaitFor("hb");
                    viewer.WaitFor("file_offer");
                    // Touch, text, clip and cursor from the viewer are relayed to the host.
                    viewer.Send("{\"t\":\"touch\",\"a\":\"tap\",\"x\":5,\"y\":6}");
                    viewer.Send("{\"t\":\"text\",\"text\":\"뷰어 글\"}");
                    viewer.Send("{\"t\":\"clip\",\"to\":\"host:DAD1234\",\"text\":\"뷰어 클립\"}");
                    viewer.Send("{\"t\":\"cursor\",\"x\":1,\"y\":2}");
                    // The relayed touch arrives without a "to" field.
                    Assert.False(host.WaitFor("touch").ContainsKey("to"));
                    host.WaitFor("text", m => Rec(m, "text") == "뷰어 글");
                    host.WaitFor("clip", m => Rec(m, "text") == "뷰어 클립");
                    host.WaitFor("cursor");
                    // When the host leaves, the viewer gets "offline" with the person's name from
                    // settings.
                    host.Dispose();
                    viewer.WaitFor("watch", m => Rec(m, "state") == "offline" && Rec(m, "name") == "아빠");
                }
            }
        }

        [Fact]
        public void Viewer_pin_rules()
        {
            using (Phone host = _app.Connect("DAD-1234", pin: "1234"))
            {
                host.WaitFor("welcome");
                // A viewer with the wrong PIN is refused during the handshake.
                Assert.Contains("보안 번호(4자리)가 맞지 않습니다", AppFixture.Http(_app.Port, "/ws?code=DAD1234&role=viewer&pin=9999", true).Value);
                using (Phone other = _app.Connect("KID9", role: "viewer"))
                {
                    other.WaitFor("devices");
                    // A viewer with another person's code cannot send touch to this host. Watching
                    // it leads to the state "pin".
                    other.Send("{\"t\":\"touch\",\"to\":\"host:DAD1234\",\"a\":\"home\"}");
                    other.Send("{\"t\":\"watch\",\"target\":\"host:DAD1234\"}");
                    other.WaitFor("watch", m => Rec(m, "state") == "pin");
                    // The pause shows that the touch never reached the host.
                    Thread.Sleep(300);
                    Assert.Empty(host.Texts("touch"));
                }
            }
            // The viewer connects first with PIN 1111. When the host then arrives with PIN 2222,
            // the viewer is told "pin" and disconnected.
            using (Phone viewer = _app.Connect("누나폰", role: "viewer", pin: "1111"))
            {
                viewer.WaitFor("devices");
                using (Phone host = _app.Connect("누나폰", pin: "2222"))
                {
                    host.WaitFor("welcome");
                    viewer.WaitFor("watch", m => Rec(m, "state") == "pin");
                    AppFixture.WaitUntil(() => viewer.Closed);
                }
            }
        }

        [Fact]
        public void Handshake_refusals()
        {
            // Reads the "error" field from the JSON body of a refused handshake.
            Func<string, string> reason = q => Json.Str(Json.ParseObject(AppFixture.Http(_app.Port, "/ws?" + q, true).Value), "error", "");
            // A code made only of punctuation is treated as malformed.
            Assert.Equal("연결 코드가 비어 있거나 형식이 맞지 않습니다.", reason("code=%21%21"));
            // A missing code gives the same message.
            Assert.Equal("연결 코드가 비어 있거나 형식이 맞지 않습니다.", reason("role=host"));
            // A PIN containing a letter is refused.
            Assert.Equal("보안 번호는 숫자 4자리여야 합니다.", reason("code=MOM7&pin=12a4"));
            // A well-formed code that nobody has.
            Assert.Equal("연결 코드가 맞지 않거나 일회용 코드가 만료되었습니다.", reason("code=ZZZZ9"));
        }

        [Fact]
        public void Job20_keep_alive()
        {
            using (Phone host = _app.Connect("누나폰"))
            using (Phone viewer = _app.Connect("누나폰", role: "viewer"))
            {
                host.WaitFor("welcome");
                viewer.Watch("host:누나폰");
                // An app-level ping from the host is answered with pong.
                host.Send("{\"t\":\"ping\"}");
                host.WaitFor("pong");
                // The PC sends its own hb, marked from "pc", within 6 s.
                host.WaitFor("hb", m => Rec(m, "from") == "pc", 6000);
                // The PC pings the host within 16 s.
                host.WaitFor("ping", null, 16000);
                // After the host leaves, the viewer receives a fresh device list within 16 s.
                host.Dispose();
                viewer.Clear();
                viewer.WaitFor("devices", null, 16000);
            }
        }

        /// <summary>받다 멈춘 파일: 30분 넘게 진행이 없으면 1분마다 도는 정리가 지운다.</summary>
        [Fact]
        public void Stalled_receive_is_aborted()
        {
            using (Phone host = _app.Connect("MOM7"))
            {
                host.WaitFor("welcome");
                byte[] part = Bytes(1000, 21);
                Dictionary<string, object> m0 = Json.NewObj();
                // First chunk of a file declared as 5000 bytes. It is not marked last, so the
                // receive stays open.
                m0["id"] = "stall2"; m0["name"] = "멈춤.bin"; m0["size"] = 5000; m0["last"] = false;
                host.SendBinary(Protocol.BuildBinary(2, Json.Stringify(m0), part, 0, part.Length));
                host.WaitFor("filestart");
                DeviceSession hs = _app.Server.FindByCode("MOM7");
                string tmp = hs.Incoming["stall2"].TempPath;
                // Moving progress back 31 minutes puts the receive past the 30-minute limit. The
                // cleanup runs once a minute, so the wait allows 65 s for the temp file and the
                // entry to disappear.
                hs.Incoming["stall2"].LastProgress = DateTime.Now.AddMinutes(-31);
                AppFixture.WaitUntil(() => !File.Exists(tmp) && !hs.Incoming.ContainsKey("stall2"), 65000);
            }
        }

        [Fact]
        public void Job21_tunnel_address()
        {
            TunnelManager tunnel = AppFixture.Get<TunnelManager>(_app.Form, "_tunnel");
            // Waits up to 20 s for a public address.
            string url = AppFixture.WaitUntil(() => _app.Server.PublicUrl.Length > 0 ? _app.Server.PublicUrl : null, 20000);
            // The public address must have the trycloudflare.com form.
            Assert.Matches(@"^https://[a-z]+(-[a-z]+)+\.trycloudflare\.com$", url);
            AppFixture.WaitUntil(() => _app.StatusText(2) == "외부: " + url);
            // Clicking the tunnel label copies the address.
            _app.Ui(() => AppFixture.Get<ToolStripStatusLabel>(_app.Form, "_lblTunnel").PerformClick());
            Assert.Equal(url, _app.Ui(() => Clipboard.GetText()));

            // 끊기면 메뉴를 쓰지 않아도 새 주소로 다시 붙는다.
            AppFixture.Get<System.Diagnostics.Process>(tunnel, "_proc").Kill();
            // Killing the process makes the app log the loss and reconnect on its own.
            _app.WaitLog("외부 접속이 끊겼습니다. 다시 연결합니다.");
            AppFixture.WaitUntil(() => _app.StatusText(2) == "외부: 준비 중...");
            string back = AppFixture.WaitUntil(() => _app.Server.PublicUrl.Length > 0 ? _app.Server.PublicUrl : null, 20000);
            Assert.NotEqual(url, back);
            AppFixture.WaitUntil(() => _app.StatusText(2) == "외부: " + back);
            // Exactly one tunnel process runs for this port.
            Assert.Equal(1, Tunnels());

            // 메뉴로 다시 시작하면, Stop 이 끝낸 프로세스는 다시 띄워지지 않고 하나만 돈다.
            _app.Click("외부 접속 다시 시작");
            _app.WaitLog("외부 접속을 다시 시작합니다.");
            // Waits for an address that differs from the one before the restart.
            string again = AppFixture.WaitUntil(() => _app.Server.PublicUrl.Length > 0 && _app.Server.PublicUrl != back ? _app.Server.PublicUrl : null, 20000);
            AppFixture.WaitUntil(() => _app.StatusText(2) == "외부: " + again);
            _app.WaitLog("외부 주소 준비: " + again);
            // The 3 s pause gives a second process time to show up and change the address.
            Thread.Sleep(3000);
            Assert.Equal(again, _app.Server.PublicUrl);
            Assert.Equal(1, Tunnels());

            // 찾지 못하면 내려받는데, 여기서는 밖으로 나갈 수 없어 실패를 알린다.
            TunnelManager fresh = new TunnelManager();
            List<string> log = new List<string>();
            fresh.Log += log.Add;
            // With no way out of the test machine, the download reports failure.
            Assert.False(fresh.Download());
            Assert.Contains(log, l => l.StartsWith("cloudflared 내려받기 실패"));
        }

        /// <summary>이 앱의 포트로 돌고 있는 cloudflared 수.</summary>
        int Tunnels()
        {
            // /proc/<pid>/cmdline separates arguments with NUL bytes. Matching the whole sequence,
            // port included, counts only tunnels that belong to this app instance.
            string args = "cloudflared.exe\0tunnel\0--url\0http://127.0.0.1:" + _app.Port + "\0";
            return Directory.GetDirectories("/proc").Count(d =>
            {
                try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(args); } catch (Exception) { return false; }
            });
        }

        [Fact]
        public void Job22_address_directory_publishes_and_reports_failures()
        {
            AliasDirectory alias = AppFixture.Get<AliasDirectory>(_app.Form, "_alias");
            AppFixture.WaitUntil(() => _app.Server.PublicUrl.Length > 0, 20000);
            _app.Click("일회용 코드 새로 만들기");
            _app.AnswerMessageBox();
            // 폰은 코드의 주제에서 지금 주소를 읽는다.
            Func<string, Dictionary<string, object>> read = topic => AppFixture.WaitUntil(() =>
            {
                // Each poll is repeated until the topic's post carries the current public address.
                Dictionary<string, object> post = Json.ParseObject(AliasDirectory.Poll(topic, 5000));
                return Json.Str(post, "url", "") == _app.Server.PublicUrl ? post : null;
            }, 20000);
            foreach (PersonCode p in _app.Server.Config.People)
            {
                // Each person's topic carries that person's name, with "one" false.
                Dictionary<string, object> post = read(Protocol.TopicFor(p.Code));
                Assert.Equal(p.Name, Json.Str(post, "name", ""));
                Assert.False(Json.Bool(post, "one", true));
            }
            // The one-time code's topic carries "one" true.
            Assert.True(Json.Bool(read(Protocol.OtpTopicFor(_app.Server.Config.OneTimeCode)), "one", false));
            Assert.True(AppFixture.Get<bool>(alias, "_running"));
            Assert.DoesNotContain("주소 게시 실패", _app.LogText());

            // 서버에 닿지 못하면 게시마다 실패를 기록한다.
            _app.StopDirectory();
            _app.Click("일회용 코드 새로 만들기");
            _app.AnswerMessageBox();
            // Each republish fails and is logged: at least one per person plus one for the
            // one-time code.
            AppFixture.WaitUntil(() => Count(_app.LogText(), "주소 게시 실패") >= _app.Server.Config.People.Count + 1, 30000);
        }

        [Fact]
        public void Job23_same_wifi_beacon_answers()
        {
            // Sends queries to the beacon port on loopback and retries up to 10 times, with a 2 s
            // receive timeout for each try. Both query strings must get the same JSON answer.
            using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                u.Client.ReceiveTimeout = 2000;
                foreach (string ask in new[] { "DWMD?", "DWM?" })
                {
                    Dictionary<string, object> info = null;
                    for (int i = 0; i < 10 && info == null; i++)
                    {
                        byte[] q = Encoding.UTF8.GetBytes(ask);
                        u.Send(q, q.Length, new IPEndPoint(IPAddress.Loopback, LanBeacon.BeaconPort));
                        try
                        {
                            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                            info = Json.ParseObject(Encoding.UTF8.GetString(u.Receive(ref from)));
                        }
                        catch (SocketException) { }
                    }
                    Assert.Equal("brideRio", Json.Str(info, "app", ""));
                    Assert.Equal(1, Json.Int(info, "v", 0));
                    Assert.Equal(_app.Port, Json.Int(info, "port", 0));
                    Assert.Equal(_app.Server.PcName, Json.Str(info, "name", ""));
                }
            }
            // 3초마다 하는 알림은 같은 포트에 함께 묶인 수신자도 듣는다.
            using (UdpClient l = new UdpClient())
            {
                // ReuseAddress lets this socket bind the beacon port beside the app's own socket
                // and hear its periodic announcement.
                l.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                l.Client.Bind(new IPEndPoint(IPAddress.Any, LanBeacon.BeaconPort));
                l.Client.ReceiveTimeout = 4000;
                // Announcements from other instances with different ports are skipped.
                Dictionary<string, object> hello = AppFixture.WaitUntil(() =>
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    Dictionary<string, object> m = Json.ParseObject(Encoding.UTF8.GetString(l.Receive(ref from)));
                    return Json.Int(m, "port", 0) == _app.Port ? m : null;
                }, 8000);
                Assert.Equal("brideRio", Json.Str(hello, "app", ""));
                Assert.Equal(1, Json.Int(hello, "v", 0));
                Assert.Equal(_app.Server.PcName, Json.Str(hello, "name", ""));
            }
        }

        [Fact]
        public void Job24_settings_file()
        {
            // The current file is kept and written back in finally, so the other tests still see
            // their settings.
            string path = Settings.FilePath, kept = File.ReadAllText(path);
            try
            {
                File.WriteAllText(path, "{ 깨진 파일");
                // A file that cannot be parsed falls back to the defaults: port 8765 and no
                // people.
                Settings broken = Settings.Load();
                Assert.Equal(8765, broken.Port);
                Assert.Empty(broken.People);
                // Invalid entries are dropped: an empty name, the code "!" and a bare number. Only
                // the valid person stays.
                File.WriteAllText(path, "{\"quality\":90,\"fps\":30,\"people\":[{\"name\":\"\",\"code\":\"AB12\"},{\"name\":\"가\",\"code\":\"!\"},{\"name\":\"나\",\"code\":\"NA-12\"},7]}");
                Settings partial = Settings.Load();
                Assert.Equal(new[] { "나" }, partial.People.Select(pc => pc.Name));
                // quality 90 with fps 30 is read as the quality-first preset with automatic fps.
                Assert.Equal(StreamPreset.QualityFirst, partial.Preset);
                Assert.Equal(StreamPreset.FpsAuto, partial.FpsChoice);   // 화질 우선의 기본 30fps
                Assert.Equal(8765, partial.Port);
                // Saving and loading again keeps MaxDim, and keeps the code exactly as written,
                // dash included.
                partial.MaxDim = 720;
                partial.Save();
                Settings back = Settings.Load();
                Assert.Equal(720, back.MaxDim);
                Assert.Equal("NA-12", back.People[0].Code);
            }
            finally { File.WriteAllText(path, kept); }
        }

        [Fact]
        public void Job25_window_and_tray()
        {
            NotifyIcon tray = AppFixture.Get<NotifyIcon>(_app.Form, "_tray");
            _app.Ui(() => _app.Form.Hide());
            // Double-clicking the tray icon shows the window again in its normal state.
            _app.Ui(() => AppFixture.Call(tray, "OnDoubleClick", EventArgs.Empty));
            AppFixture.WaitUntil(() => _app.Ui(() => _app.Form.Visible && _app.Form.WindowState == FormWindowState.Normal));
            _app.Ui(() => _app.Form.Hide());
            // The first tray menu item opens the window.
            _app.Ui(() => tray.ContextMenu.MenuItems[0].PerformClick());   // 열기
            AppFixture.WaitUntil(() => _app.Ui(() => _app.Form.Visible));

            Panel logPanel = AppFixture.Get<Panel>(_app.Form, "_logPanel");
            // The menu item toggles the log panel. Two clicks bring it back.
            _app.Click("기록 창 보이기/숨기기");
            AppFixture.WaitUntil(() => _app.Ui(() => !logPanel.Visible));
            _app.Click("기록 창 보이기/숨기기");
            AppFixture.WaitUntil(() => _app.Ui(() => logPanel.Visible));

            _app.WaitFolderOpened(() => _app.Click("받은 파일 폴더 열기"));

            // The second tray item asks before exiting. Answering No leaves the server running, as
            // the next health check shows.
            _app.Post(() => tray.ContextMenu.MenuItems[1].PerformClick());   // 종료 → 아니요
            Assert.StartsWith("brideRio 를 종료할까요?", _app.AnswerMessageBox(DialogResult.No));
            Thread.Sleep(300);
            Assert.Equal(200, AppFixture.Http(_app.Port, "/health").Key);

            // 두 번째 창을 열고, 창 닫기 → 예: 서버가 멈추고 설정이 저장된다.
            int port = AppFixture.FreePort();
            // A second MainForm on a free port starts its own server. Minimizing hides it, and
            // closing it with Yes stops that server and saves settings holding its port.
            MainForm second = _app.Ui(() => { MainForm m = new MainForm(port); m.Show(); return m; });
            Assert.Equal(200, AppFixture.Http(port, "/health").Key);
            AppFixture.WaitUntil(() => _app.Ui(() => second.Visible));
            _app.Ui(() => second.WindowState = FormWindowState.Minimized);   // 트레이로 숨는다
            AppFixture.WaitUntil(() => _app.Ui(() => !second.Visible));
            _app.Post(() => second.Close());
            _app.AnswerMessageBox(DialogResult.Yes);
            AppFixture.WaitUntil(() => _app.Ui(() => second.IsDisposed));
            // Once the server has stopped, the connection is refused.
            Assert.ThrowsAny<SocketException>(() => AppFixture.Http(port, "/health"));
            Assert.Equal(port, Settings.Load().Port);
            // Saves the first form's settings again, so its port is back in the file.
            _app.Ui(() => _app.Settings.Save());
        }

        [Fact]
        public void Job26_errors_are_reported()
        {
            // An exception thrown from a posted UI action ends up in a message box with its
            // message, and the server keeps answering.
            _app.Post(() =>
            {
                Control c = new Control();
                c.HandleCreated += delegate { throw new InvalidOperationException("시험 오류"); };
                c.CreateControl();
            });
            Assert.Equal("오류가 발생했습니다.\n\n시험 오류", _app.AnswerMessageBox());
            Assert.Equal(200, AppFixture.Http(_app.Port, "/health").Key);

            // 다른 스레드의 오류: 캐시 폴더를 만들 수 없으면 터널 스레드가 실패하고, 그 내용이 last_error.txt 에 남는다.
            string home = Path.Combine(AppFixture.Root, "crash");
            Directory.CreateDirectory(Path.Combine(home, "config"));
            File.WriteAllText(Path.Combine(home, "not-a-folder"), "");
            var si = new System.Diagnostics.ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --port " + AppFixture.FreePort());
            si.UseShellExecute = false;
            si.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
            si.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "not-a-folder");
            string errFile = Path.Combine(home, "config", "brideRio", "last_error.txt");
            using (var p = System.Diagnostics.Process.Start(si))
            {
                try
                {
                    // Waits up to 30 s for last_error.txt to record the IOException, then checks
                    // that it names TunnelManager.
                    AppFixture.WaitUntil(() => File.Exists(errFile) && File.ReadAllText(errFile).Contains("IOException"), 30000);
                    Assert.Contains("TunnelManager", File.ReadAllText(errFile));
                }
                finally { if (!p.WaitForExit(5000)) p.Kill(); }
            }
        }
    }
}
