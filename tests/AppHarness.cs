/*
 * Runs brideRio as the program joins it: Program.Main on one STA thread with "--port N", in a
 * temporary home (settings, cache and receive folders), with the cloudflared stand-in where
 * TunnelManager finds it, and the address directory's server stand-in trusted in that home. Tests
 * talk to it as a phone does (ClientWebSocket, raw HTTP) and as a user does (menu items, toolbar
 * buttons, dialogs found among the open forms).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace brideRio.Tests
{
    /// <summary>
    /// Every test class marked with the "app" collection shares one AppFixture. The program starts
    /// only once, and xUnit runs these tests one after another instead of in parallel.
    /// </summary>
    [CollectionDefinition("app")]
    public sealed class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>
    /// Starts the whole program once and gives tests helpers to drive it. Reflection reaches
    /// private fields and protected handlers, Invoke and BeginInvoke run code on the UI thread, and
    /// WaitUntil polls for state that other threads change.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        /// <summary>
        /// Each run gets its own randomly named temp folder, so settings and received files from
        /// other runs do not leak in.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "brideRio-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        /// <summary>
        /// Walks up from the test binaries' folder to the first folder that contains stubs.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public readonly string RecvDir = Path.Combine(Root, "recv");
        public readonly string OpenedLog = Path.Combine(Root, "opened.txt");
        /// <summary>
        /// A port that was free when the fixture was built. It is handed to the program with
        /// --port, which overrides the 8765 in the settings file.
        /// </summary>
        public readonly int Port = FreePort();
        internal MainForm Form;
        internal MirrorServer Server;
        internal Settings Settings;
        /// <summary>주소록 서버 대역(stubs/directory.py). 이 시험 프로세스의 Mono 가 그 인증서를 믿는다.</summary>
        public readonly System.Diagnostics.Process DirectoryStandIn;
        /// <summary>시작 직후의 기록 창(나중 기록에 밀려 잘리기 전).</summary>
        public readonly string StartLog;

        /// <summary>
        /// Runs before the first instance is built, so HOME, the XDG paths and PATH already point
        /// under Root when the program starts in the constructor.
        /// </summary>
        static AppFixture()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            // An explorer.exe that records the folder it was asked to open.
            string bin = Path.Combine(Root, "bin");
            Directory.CreateDirectory(bin);
            string p = Path.Combine(bin, "explorer.exe");
            // A shell script named explorer.exe is put first on PATH. Each time it is called, it
            // appends "explorer.exe" and its arguments as one line to opened.txt, and
            // WaitFolderOpened reads that file.
            File.WriteAllText(p, "#!/bin/sh\necho \"explorer.exe $*\" >> '" + Path.Combine(Root, "opened.txt") + "'\n");
            Chmod(p);
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public AppFixture()
        {
            // The settings file is written before the program starts, so the program loads four
            // people and saves received files to RecvDir.
            Directory.CreateDirectory(Path.GetDirectoryName(global::brideRio.Settings.FilePath));
            File.WriteAllText(global::brideRio.Settings.FilePath,
                "{\"port\":8765,\"saveDir\":" + Json.Stringify(RecvDir) + ",\"people\":[{\"name\":\"엄마\",\"code\":\"MOM7\"},"
                + "{\"name\":\"아빠\",\"code\":\"DAD-1234\"},{\"name\":\"누나\",\"code\":\"누나폰\"},{\"name\":\"동생\",\"code\":\"KID9\"}]}");
            // The executable from the stubs folder is copied into TunnelManager.CacheDir under the
            // name cloudflared.exe and marked executable.
            string cf = Path.Combine(TunnelManager.CacheDir, "cloudflared.exe");
            File.Copy(Path.Combine(Repo, "stubs", "cloudflared.exe"), cf, true);
            Chmod(cf);
            string cert = Path.Combine(Root, "directory.pem");
            // directory.py writes its certificate to directory.pem. The fixture waits up to 20 s
            // for that file, then adds it to the user's trusted store with cert-sync.
            var si = new System.Diagnostics.ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "directory.py") + "\" --cert \"" + cert + "\"");
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;
            DirectoryStandIn = System.Diagnostics.Process.Start(si);
            // Standard output is read asynchronously, so the child process never blocks on a full
            // pipe.
            DirectoryStandIn.BeginOutputReadLine();
            WaitUntil(() => File.Exists(cert), 20000);
            System.Diagnostics.Process.Start("cert-sync", "--quiet --user \"" + cert + "\"").WaitForExit();

            // Program.Main is called through the assembly's entry point on a dedicated STA thread,
            // which Windows Forms needs. The thread is a background thread, so it does not keep
            // the test process alive.
            Thread ui = new Thread(() =>
            {
                MethodInfo main = typeof(MainForm).Assembly.EntryPoint;
                main.Invoke(null, new object[] { new[] { "--port", Port.ToString() } });
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // The setup waits in stages: first for MainForm to appear in OpenForms, then for it to
            // have a handle and be visible, and then for the start line in the log. Only after
            // that does it read the private _server and _settings fields.
            Form = (MainForm)WaitUntil(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is MainForm), 20000);
            WaitUntil(() => Form.IsHandleCreated && Form.Visible, 10000);
            // The probe returns null until the log contains the start message, so WaitUntil keeps
            // polling until then.
            StartLog = WaitUntil(() => { string l = LogText(); return l.Contains("서버 시작") ? l : null; }, 10000);
            Server = Get<MirrorServer>(Form, "_server");
            Settings = Get<Settings>(Form, "_settings");
        }

        public void Dispose()
        {
            // Application.Exit is run on the UI thread. If that fails, for example because the
            // form is already gone, the error is ignored so the directory process is still
            // stopped.
            try { Form.Invoke(new MethodInvoker(Application.Exit)); } catch { }
            StopDirectory();
        }

        /// <summary>주소록 서버 대역을 끝낸다(SIGTERM: 자기 키 폴더를 지우고 나간다).</summary>
        public void StopDirectory()
        {
            // Uses the kill command with its default signal, then waits up to 5 s for the process
            // to exit. Job22 also calls this in the middle of a test.
            System.Diagnostics.Process.Start("kill", DirectoryStandIn.Id.ToString()).WaitForExit();
            DirectoryStandIn.WaitForExit(5000);
        }

        // ---------- helpers ----------

        static string FindRepo()
        {
            // Returns null if no ancestor folder has a stubs folder.
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (d != null && !Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            return d;
        }

        public static void Chmod(string path)
        {
            System.Diagnostics.Process.Start("chmod", "+x '" + path + "'").WaitForExit();
        }

        /// <summary>
        /// Binds to port 0 so the system picks a free loopback port, then releases it at once and
        /// returns its number.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>
        /// Polls every 50 ms until probe returns something that is neither null nor the type's
        /// default, so false, 0 and null all mean "not yet". An exception inside probe also counts
        /// as "not yet". After ms milliseconds (5 s by default) it throws TimeoutException. With a
        /// bool probe, the returned value is always true.
        /// </summary>
        public static T WaitUntil<T>(Func<T> probe, int ms = 5000)
        {
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            while (true)
            {
                T v = default(T);
                try { v = probe(); } catch (Exception) { }
                // v.Equals(default(T)) is what makes a false bool or a zero int keep the wait
                // going.
                if (v != null && !v.Equals(default(T))) return v;
                if (DateTime.Now > until) throw new TimeoutException("기다린 상태가 오지 않았습니다.");
                Thread.Sleep(50);
            }
        }

        public static T Get<T>(object o, string field)
        {
            // Reads a field by name, public or not, through reflection on the object's runtime
            // type.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);
        }

        /// <summary>
        /// Chooses the overload from the runtime types of args, then tries base types in turn. This
        /// lets tests call protected handlers such as OnMouseDown directly. Every arg must be
        /// non-null, because its type is read.
        /// </summary>
        public static object Call(object o, string method, params object[] args)
        {
            Type[] types = args.Select(a => a.GetType()).ToArray();
            for (Type t = o.GetType(); ; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, types, null);
                if (m != null) return m.Invoke(o, args);
            }
        }

        /// <summary>UI 스레드에서 돌리고 결과를 돌려준다.</summary>
        public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }
        /// <summary>
        /// Invoke blocks until the action has run on the UI thread, and an exception thrown there
        /// is rethrown to the test.
        /// </summary>
        public void Ui(Action a) { Form.Invoke(a); }
        /// <summary>모달 창을 여는 동작: 기다리지 않는다.</summary>
        public void Post(Action a) { Form.BeginInvoke(a); }

        /// <summary>
        /// Walks the control tree from the main form with a stack and gathers the items of every
        /// ToolStrip it finds. Menus, the toolbar and the status bar are all ToolStrips. The
        /// resulting order is not the visual order.
        /// </summary>
        public IEnumerable<ToolStripItem> AllItems()
        {
            List<ToolStripItem> all = new List<ToolStripItem>();
            Stack<Control> st = new Stack<Control>();
            st.Push(Form);
            while (st.Count > 0)
            {
                Control c = st.Pop();
                ToolStrip ts = c as ToolStrip;
                if (ts != null) AddItems(ts.Items, all);
                foreach (Control k in c.Controls) st.Push(k);
            }
            return all;
        }

        /// <summary>
        /// Recurses into drop-down items, so menu entries at any depth are included.
        /// </summary>
        static void AddItems(ToolStripItemCollection items, List<ToolStripItem> all)
        {
            foreach (ToolStripItem i in items)
            {
                all.Add(i);
                ToolStripDropDownItem dd = i as ToolStripDropDownItem;
                if (dd != null) AddItems(dd.DropDownItems, all);
            }
        }

        /// <summary>
        /// Runs on the UI thread and takes the first item whose Text matches exactly. It throws if
        /// no item matches.
        /// </summary>
        public ToolStripItem Item(string text) { return Ui(() => AllItems().First(i => i.Text == text)); }
        /// <summary>메뉴·도구 단추 누르기. 모달 창이 뜰 수 있으니 기다리지 않는다.</summary>
        public void Click(string text) { ToolStripItem i = Item(text); Post(() => i.PerformClick()); }

        /// <summary>
        /// Depth-first: each control comes before its children.
        /// </summary>
        public static IEnumerable<Control> Descendants(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control d in Descendants(k)) yield return d;
            }
        }

        /// <summary>
        /// Without a predicate, it takes the first control of type T in depth-first order.
        /// </summary>
        public T Find<T>(Control root, Func<T, bool> pred = null) where T : Control
        {
            return Ui(() => Descendants(root).OfType<T>().First(c => pred == null || pred(c)));
        }

        public T WaitForm<T>(Func<T, bool> pred = null) where T : Form
        {
            // Only visible forms count. The predicate lets a test wait for a newly opened dialog
            // instead of the one it just used, as in k != f. The wait lasts up to 10 s.
            return WaitUntil(() => Ui(() => Application.OpenForms.Cast<Form>().OfType<T>().FirstOrDefault(f => f.Visible && (pred == null || pred(f)))), 10000);
        }

        /// <summary>
        /// A MessageBox is shown as a private nested form type. Looking that type up by name lets
        /// the open box be found among OpenForms.
        /// </summary>
        static readonly Type MessageBoxForm = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic);

        /// <summary>떠 있는 메시지 상자의 글을 읽고 answer 로 닫는다.</summary>
        public string AnswerMessageBox(DialogResult answer = DialogResult.OK)
        {
            // Waits up to 10 s for a visible message box.
            Form box = WaitUntil(() => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType() == MessageBoxForm && f.Visible)), 10000);
            return Ui(() =>
            {
                string text = (string)MessageBoxForm.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                // Setting DialogResult on the modal form closes it and makes its ShowDialog return
                // answer. The code that opened the box then carries on.
                box.DialogResult = answer;
                return text;
            });
        }

        /// <summary>act 뒤에 explorer.exe 가 받은 파일 폴더로 한 번 더 불렸는지 기다린다.</summary>
        public void WaitFolderOpened(Action act)
        {
            // If the log file does not exist yet, it counts as zero lines.
            Func<string[]> lines = () => File.Exists(OpenedLog) ? File.ReadAllLines(OpenedLog) : new string[0];
            int before = lines().Length;
            act();
            // Needs both a new line and a newest line that names exactly RecvDir. An earlier call
            // for some other folder therefore does not count.
            WaitUntil(() => lines().Length > before && lines().Last() == "explorer.exe " + RecvDir);
        }

        /// <summary>
        /// The first multiline, read-only TextBox in the form is taken as the log box.
        /// </summary>
        public TextBox LogBox() { return Find<TextBox>(Form, t => t.Multiline && t.ReadOnly); }
        public string LogText() { return Ui(() => LogBox().Text); }
        public void WaitLog(string part, int ms = 5000) { WaitUntil(() => LogText().Contains(part), ms); }

        /// <summary>
        /// index is an item position in the first StatusStrip. The tests read positions 0, 2, 3 and
        /// 4.
        /// </summary>
        public string StatusText(int index)
        {
            return Ui(() => Descendants(Form).OfType<StatusStrip>().First().Items[index].Text);
        }

        /// <summary>
        /// Waits until the server knows the code and the device list shows that session. It then
        /// unticks the all-devices box and selects the session, so later actions reach only this
        /// device.
        /// </summary>
        internal DeviceSession Select(string code)
        {
            DeviceSession d = WaitUntil(() => Server.FindByCode(code));
            ListBox list = Get<ListBox>(Form, "_deviceList");
            WaitUntil(() => Ui(() => list.Items.Contains(d)));
            // Both changes happen in one UI call, so no timer tick can run between them.
            Ui(() => { Get<CheckBox>(Form, "_allDevices").Checked = false; list.SelectedItem = d; });
            return d;
        }

        /// <summary>
        /// Builds the /ws query that a phone sends. name and code are URL-escaped, while role and
        /// pin are inserted as given.
        /// </summary>
        public Phone Connect(string code, string role = "host", string pin = "", string name = "테스트폰", int w = 1080, int h = 2400)
        {
            return Phone.Open(Port, "code=" + Uri.EscapeDataString(code) + "&role=" + role + "&name=" + Uri.EscapeDataString(name)
                + "&pin=" + pin + "&w=" + w + "&h=" + h + "&model=TestModel");
        }

        /// <summary>한 번의 HTTP 요청(원시 소켓). 상태 코드와 본문.</summary>
        public static KeyValuePair<int, string> Http(int port, string path, bool upgrade = false)
        {
            // Sends one raw GET and reads until the server closes the connection. With upgrade
            // set, it adds the WebSocket handshake headers, so a refused handshake comes back with
            // its status and error body.
            using (TcpClient c = new TcpClient("127.0.0.1", port))
            {
                NetworkStream ns = c.GetStream();
                string req = "GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n"
                    + (upgrade ? "Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n" : "") + "\r\n";
                byte[] b = Encoding.ASCII.GetBytes(req);
                ns.Write(b, 0, b.Length);
                MemoryStream all = new MemoryStream();
                // If the server keeps the connection open, the read times out after 5 s and
                // throws.
                ns.ReadTimeout = 5000;
                byte[] buf = new byte[65536];
                int n;
                while ((n = ns.Read(buf, 0, buf.Length)) > 0) all.Write(buf, 0, n);
                string text = Encoding.UTF8.GetString(all.ToArray());
                int body = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                // The status is the second space-separated word of the reply: "HTTP/1.1 401
                // Unauthorized" gives 401. The body is everything after the first blank line.
                return new KeyValuePair<int, string>(int.Parse(text.Split(' ')[1]), text.Substring(body + 4));
            }
        }
    }

    /// <summary>시험용 폰: 서버가 읽는 그대로 보내고, 받은 것을 모두 모은다.</summary>
    public sealed class Phone : IDisposable
    {
        /// <summary>
        /// _got keeps every received message in arrival order: text messages as parsed JSON objects
        /// and binary messages as byte arrays. Every access locks _got, because ReceiveLoop adds to
        /// it from its own thread.
        /// </summary>
        readonly ClientWebSocket _ws = new ClientWebSocket();
        readonly List<object> _got = new List<object>();
        /// <summary>
        /// Set when the server closes the socket or receiving fails, so tests can wait for a
        /// disconnect.
        /// </summary>
        public volatile bool Closed;

        public static Phone Open(int port, string query)
        {
            Phone p = new Phone();
            // Waits up to 10 s for the handshake, then starts a background thread for receiving.
            p._ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/ws?" + query), CancellationToken.None).Wait(10000);
            Thread t = new Thread(p.ReceiveLoop);
            t.IsBackground = true;
            t.Start();
            return p;
        }

        void ReceiveLoop()
        {
            // Parts are appended to msg until EndOfMessage is set, so messages larger than the 1
            // MiB buffer are put back together.
            byte[] buf = new byte[1 << 20];
            MemoryStream msg = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult r = _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                    // A close from the server ends the loop and sets Closed.
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    byte[] data = msg.ToArray();
                    msg = new MemoryStream();
                    lock (_got) _got.Add(r.MessageType == WebSocketMessageType.Text ? (object)Json.ParseObject(Encoding.UTF8.GetString(data)) : data);
                }
            }
            catch (Exception) { }
            Closed = true;
        }

        public void Send(string json)
        {
            // ClientWebSocket allows only one send at a time, so sends are serialized by locking
            // the socket.
            lock (_ws) _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
        }

        public void SendBinary(byte[] data)
        {
            lock (_ws) _ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None).Wait(5000);
        }

        public void SendFrame(byte[] jpeg, int w, int h)
        {
            // Opcode 1 of Protocol's binary layout carries a screen picture: a JSON meta with
            // width, height and format, followed by the JPEG bytes.
            SendBinary(Protocol.BuildBinary(1, "{\"w\":" + w + ",\"h\":" + h + ",\"fmt\":\"jpeg\"}", jpeg, 0, jpeg.Length));
        }

        internal List<Dictionary<string, object>> Texts(string t)
        {
            // Filters by the "t" field and returns a copied list, so callers can go through it
            // while more messages arrive.
            lock (_got) return _got.OfType<Dictionary<string, object>>().Where(m => Json.Str(m, "t", "") == t).ToList();
        }

        internal List<BinFrame> Frames(int op)
        {
            // Each binary message is parsed with Protocol.ParseBinary and kept only if its op
            // matches.
            lock (_got) return _got.OfType<byte[]>().Select(b => Protocol.ParseBinary(b, b.Length)).Where(f => f.Op == op).ToList();
        }

        internal Dictionary<string, object> WaitFor(string t, Func<Dictionary<string, object>, bool> pred = null, int ms = 5000)
        {
            // Returns the first match received so far, polling until one exists. Matches are never
            // consumed, so a test calls Clear first when it needs a later message.
            return AppFixture.WaitUntil(() => Texts(t).FirstOrDefault(m => pred == null || pred(m)), ms);
        }

        public void Clear() { lock (_got) _got.Clear(); }

        /// <summary>뷰어로서 호스트를 열람하고, 허락될 때까지 기다린다.</summary>
        public void Watch(string hostId)
        {
            Send("{\"t\":\"watch\",\"target\":" + Json.Stringify(hostId) + "}");
            // Waits until a watch reply with state "ok" arrives. Any other state ends in a
            // timeout.
            WaitFor("watch", m => Json.Str(m, "state", "") == "ok");
        }

        public void Dispose()
        {
            // Closing is best effort within 2 s. An exception from a socket that is already closed
            // is ignored.
            try { _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000); } catch { }
            _ws.Dispose();
        }
    }
}
