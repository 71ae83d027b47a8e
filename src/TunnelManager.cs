using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace brideRio
{
    /// <summary>공개 접속용 무료 터널. cloudflared(Cloudflare) 실행 → trycloudflare.com 주소 획득.</summary>
    sealed class TunnelManager
    {
        public const string DownloadUrl =
            "https://github.com/cloudflare/cloudflared/releases/latest/download/cloudflared-windows-amd64.exe";

        public event Action<string> Log;
        public event Action<string> UrlChanged;       // null/"" = 끊김
        public event Action<int> DownloadProgress;

        Process _proc;
        Thread _watch;
        volatile bool _running;
        readonly List<string> _tail = new List<string>();
        public string Url = "";
        public string LastError = "";
        public string ExePath = "";
        int _restarts;
        int _port;
        bool _useHttp2;

        public bool Running { get { return _running; } }

        public static string AppDir
        {
            get { return Path.GetDirectoryName(typeof(TunnelManager).Assembly.Location); }
        }
        public static string CacheDir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brideRio");
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>실행 파일 위치. 없으면 "" (앱 폴더, 캐시 폴더, Program Files, PATH 순서로 찾는다).</summary>
        public static string FindCloudflared()
        {
            try
            {
                string[] candidates = new string[] {
                    Path.Combine(AppDir, "cloudflared.exe"),
                    Path.Combine(CacheDir, "cloudflared.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "cloudflared", "cloudflared.exe")
                };
                foreach (string c in candidates) if (File.Exists(c)) return c;
                string[] paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';');
                foreach (string p in paths)
                {
                    try { string q = Path.Combine(p.Trim(), "cloudflared.exe"); if (File.Exists(q)) return q; } catch { }
                }
            }
            catch { }
            return "";
        }

        /// <summary>처음 공개 접속을 켤 때 1회 내려받기. (이후에는 재사용)</summary>
        public bool Download()
        {
            string dest = Path.Combine(CacheDir, "cloudflared.exe");
            string tmp = dest + ".download";
            try
            {
                Raise("cloudflared 내려받는 중... (공식 GitHub, 약 40MB)");
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(DownloadUrl);
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                req.UserAgent = "brideRio/1.1.9";
                req.AllowAutoRedirect = true;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    long total = resp.ContentLength;
                    using (Stream rs = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                    {
                        byte[] buf = new byte[64 * 1024];
                        long got = 0;
                        int last = -1;
                        int n;
                        while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                        {
                            fs.Write(buf, 0, n);
                            got += n;
                            if (total > 0)
                            {
                                int pct = (int)(got * 100 / total);
                                if (pct != last)
                                {
                                    last = pct;
                                    Action<int> p = DownloadProgress;
                                    if (p != null) p(pct);
                                }
                            }
                        }
                    }
                }
                // 무결성: Windows 앱(MZ)인지. HTML/오류 응답을 실행 파일로 저장하지 않는다.
                FileInfo fi = new FileInfo(tmp);
                if (fi.Length < 5 * 1024 * 1024)
                {
                    LastError = "내려받은 파일이 너무 작습니다.";
                    try { File.Delete(tmp); } catch { }
                    return false;
                }
                byte[] head = new byte[2];
                using (FileStream chk = File.OpenRead(tmp)) { chk.Read(head, 0, 2); }
                if (head[0] != 'M' || head[1] != 'Z')
                {
                    LastError = "내려받은 파일이 실행 파일이 아닙니다.";
                    try { File.Delete(tmp); } catch { }
                    return false;
                }
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
                ExePath = dest;
                Raise("cloudflared 준비 완료: " + dest);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Raise("cloudflared 내려받기 실패: " + ex.Message);
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        public bool EnsureExe()
        {
            string found = FindCloudflared();
            if (found.Length > 0) { ExePath = found; return true; }
            return Download();
        }

        public void Start(int port)
        {
            _port = port;
            _running = true;
            _restarts = 0;
            Watch();
        }

        /// <summary>감시 스레드를 새로 띄운다. 앞선 감시 스레드는 다음 차례에 스스로 물러난다.</summary>
        void Watch()
        {
            _watch = new Thread(WatchLoop);
            _watch.IsBackground = true;
            _watch.Name = "brideRio-tunnel";
            _watch.Start();
        }

        void WatchLoop()
        {
            while (_running && _watch == Thread.CurrentThread)
            {
                if (ExePath.Length == 0 && !EnsureExe())
                {
                    Raise("외부 접속을 켤 수 없습니다. (같은 와이파이 접속은 그대로 사용 가능)");
                    return;
                }
                if (StartProcess()) return;
                if (!_running || _watch != Thread.CurrentThread) break;
                _restarts++;
                if (_restarts > 3)
                {
                    Raise("외부 접속 주소를 만들지 못했습니다: " + LastError);
                    break;
                }
                // 주소를 못 받은 채 빠져나갔으면 다른 방식으로 한 번 더
                if (_restarts == 2 && !_useHttp2)
                {
                    _useHttp2 = true;
                    Raise("네트워크에 맞춰 HTTP/2 방식으로 다시 시도합니다.");
                }
                Thread.Sleep(3000);
            }
        }

        bool StartProcess()
        {
            try
            {
                ProcessStartInfo si = new ProcessStartInfo();
                si.FileName = ExePath;
                string args = "tunnel --url http://127.0.0.1:" + _port.ToString(CultureInfo.InvariantCulture) + " --no-autoupdate";
                if (_useHttp2) args += " --protocol http2";
                si.Arguments = args;
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
                si.StandardOutputEncoding = Encoding.UTF8;
                si.StandardErrorEncoding = Encoding.UTF8;
                si.EnvironmentVariables["NO_COLOR"] = "1";
                Process p = new Process();
                p.StartInfo = si;
                p.OutputDataReceived += OnData;
                p.ErrorDataReceived += OnData;
                p.EnableRaisingEvents = true;
                p.Exited += OnExited;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (_proc != null) _proc.Dispose();   // 앞서 끝난 프로세스
                _proc = p;
                Raise("외부 접속 주소를 만드는 중... (cloudflared)");
                for (int i = 0; i < 90 && _running; i++)
                {
                    Thread.Sleep(500);
                    if (Url.Length > 0) return true;
                    if (p.HasExited) break;
                }
                if (Url.Length > 0) return true;
                LastError = "cloudflared 가 주소를 만들지 못했습니다.";
                try { if (!p.HasExited) p.Kill(); } catch { }
                return false;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        void OnData(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null) return;
            string line = e.Data;
            lock (_tail)
            {
                _tail.Add(line);
                if (_tail.Count > 200) _tail.RemoveAt(0);
            }
            string url = ParseUrl(line);
            if (url.Length > 0 && url != Url)
            {
                Url = url;
                Raise("외부 주소: " + url);
                Action<string> f = UrlChanged;
                if (f != null) f(url);
            }
        }

        void OnExited(object sender, EventArgs e)
        {
            if (!_running || sender != _proc) return;   // Stop 이 끝낸 프로세스는 다시 띄우지 않는다
            string old = Url;
            Url = "";
            if (old.Length > 0)
            {
                Raise(_restarts < 3 ? "외부 접속이 끊겼습니다. 다시 연결합니다." : "외부 접속이 끊겼습니다. (보기 › 외부 접속 다시 시작)");
                Action<string> f = UrlChanged;
                if (f != null) f("");
            }
            if (old.Length > 0 && _restarts < 3)   // 주소를 못 받은 시작 실패는 감시 스레드가 센다
            {
                _restarts++;
                Thread.Sleep(2000);
                // 주소를 받은 뒤 끊겼으니 감시 스레드는 이미 끝났다. 새로 띄운다
                if (_running && sender == _proc) Watch();
            }
        }

        static readonly Regex UrlRe = new Regex(@"https://[a-zA-Z0-9][a-zA-Z0-9\-]*\.trycloudflare\.com");
        public static string ParseUrl(string line)
        {
            if (string.IsNullOrEmpty(line)) return "";
            Match m = UrlRe.Match(line);
            return m.Success ? m.Value : "";
        }

        /// <summary>실패 원인을 찾기 위한 마지막 출력(cloudflared 로그).</summary>
        public string TailText()
        {
            lock (_tail)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = Math.Max(0, _tail.Count - 20); i < _tail.Count; i++)
                    sb.AppendLine(_tail[i]);
                return sb.ToString();
            }
        }

        public void Stop()
        {
            _running = false;
            try { if (_proc != null && !_proc.HasExited) _proc.Kill(); } catch { }
            try { if (_proc != null) _proc.Dispose(); } catch { }
            _proc = null;
            Url = "";
        }

        void Raise(string msg)
        {
            Action<string> f = Log;
            if (f != null) f(msg);
        }
    }
}
