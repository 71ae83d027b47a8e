/*
 * Accepts TCP clients on one port and reads one HTTP request from each. A /ws upgrade becomes a
 * WebSocket connection, and every other request gets one response before the socket closes. A
 * background accept thread passes each client to the thread pool. HandleClient parses the request
 * through a BufferedConn, asks HandshakeReject, answers the handshake, and gives the WsConnection
 * to ClientAccepted before reading starts. Fixed routes serve the APK file, version JSON and
 * health JSON, and any other path gets HttpHandler's page or the built-in install page.
 * MirrorConfig holds the server settings and finds a person by connection code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace brideRio
{
    // 단일 포트에서 WebSocket과 HTTP(웹 클라이언트/폰 APK 배포)를 모두 처리한다.
    internal sealed class WsServer
    {
        TcpListener _listener;
        Thread _thread;
        /// <summary>
        /// Volatile so the accept thread sees the flag that Stop clears on another thread.
        /// </summary>
        volatile bool _running;
        /// <summary>
        /// Returns a rejection message, or null to allow. A non-null message becomes a 401 with the
        /// JSON body {"ok":false,"error":message}.
        /// </summary>
        public Func<HttpRequest, string> HandshakeReject;   // null이면 항상 허용
        /// <summary>
        /// Its bytes are always sent as text/html with status 200.
        /// </summary>
        public Func<HttpRequest, byte[]> HttpHandler;        // 기본 페이지
        public string ApkPath;                               // /app.apk 응답 파일

        public event Action<WsConnection, HttpRequest> ClientAccepted;
        public event Action<string> Error;
        public int Port { get; private set; }
        public bool Running { get { return _running; } }

        public void Start(int port)
        {
            // Calling Stop first means a second Start replaces the old listener instead of leaking
            // it.
            Stop();
            var l = new TcpListener(IPAddress.Any, port);
            l.Start();
            _listener = l;
            // Reads the port actually bound, so Start(0) reports the port the OS picked and not 0.
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            _running = true;
            _thread = new Thread(AcceptLoop);
            _thread.IsBackground = true;
            _thread.Name = "brideRio-http";
            _thread.Start();
        }

        public void Stop()
        {
            // The flag is cleared before the listener stops, so the AcceptTcpClient call that then
            // fails makes the loop break instead of retrying.
            _running = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
            _listener = null;
        }

        void AcceptLoop()
        {
            while (_running)
            {
                TcpClient c = null;
                try { c = _listener.AcceptTcpClient(); }
                catch (Exception) { if (!_running) break; continue; }
                try
                {
                    c.NoDelay = true;
                    // Zero means no socket-level limit; HandleClient sets the read timeouts on the
                    // stream instead.
                    c.ReceiveTimeout = 0;
                    // Each client runs on a pool thread so a slow request never blocks further
                    // accepts.
                    ThreadPool.QueueUserWorkItem(delegate(object state) { HandleClient((TcpClient)state); }, c);
                }
                catch (Exception) { try { c.Close(); } catch { } }
            }
        }

        void HandleClient(TcpClient client)
        {
            NetworkStream ns = null;
            try
            {
                ns = client.GetStream();
                // Limits the wait for the request head to 15 seconds. A silent client makes the
                // read throw, and the catch below reports it through Error and closes the socket.
                ns.ReadTimeout = 15000;
                BufferedConn bc = new BufferedConn(ns);
                HttpRequest req = ReadRequest(bc);
                if (req == null) { client.Close(); return; }

                string upgrade = "";
                // TryGetValue leaves upgrade null when the header is absent, which the null test
                // below covers.
                req.Headers.TryGetValue("Upgrade", out upgrade);
                if (upgrade != null && "websocket".Equals(upgrade, StringComparison.OrdinalIgnoreCase)
                    && req.Path.Equals("/ws", StringComparison.OrdinalIgnoreCase))
                {
                    // The rejection check runs before the key check, so a rejected client gets 401
                    // even when it sent no Sec-WebSocket-Key.
                    string reason = HandshakeReject == null ? null : HandshakeReject(req);
                    if (reason != null)
                    {
                        WriteHttp(ns, 401, "application/json; charset=utf-8", Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":" + Json.Stringify(reason) + "}"), "");
                        client.Close();
                        return;
                    }
                    string key;
                    if (!req.Headers.TryGetValue("Sec-WebSocket-Key", out key) || string.IsNullOrEmpty(key))
                    {
                        WriteHttp(ns, 400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("no key"), "");
                        client.Close();
                        return;
                    }
                    // The WebSocket handshake answer: SHA-1 of the trimmed client key joined with
                    // the protocol's fixed GUID, then Base64-encoded.
                    string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key.Trim() + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    string resp = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n";
                    byte[] rb = Encoding.ASCII.GetBytes(resp);
                    ns.Write(rb, 0, rb.Length);
                    ns.Flush();
                    // After the handshake the connection may sit idle for any time, so the
                    // 15-second request limit must not apply.
                    ns.ReadTimeout = System.Threading.Timeout.Infinite;   // 핸드셰이크 후에는 무기한 대기
                    // The same BufferedConn used to read the headers is passed on, so reading
                    // continues from that buffer.
                    WsConnection ws = new WsConnection(client, ns, bc);
                    // The writer starts before ClientAccepted runs, and reading starts only after
                    // the handler returns.
                    ws.StartWriter();
                    // The event is copied to a local so an unsubscribe between the null test and
                    // the call cannot leave it null.
                    Action<WsConnection, HttpRequest> accepted = ClientAccepted;
                    // Without a subscriber, or when the handler throws, the upgraded connection is
                    // closed and never read; the handler's exception goes on to the catch below and
                    // Error.
                    if (accepted == null) { ws.Close(); return; }
                    try { accepted(ws, req); }
                    catch { ws.Close(); throw; }
                    ws.StartReading();
                    return;
                }

                if (req.Path.Equals("/app.apk", StringComparison.OrdinalIgnoreCase))
                {
                    if (ApkPath != null && File.Exists(ApkPath))
                    {
                        // The whole file is read into memory so its length can go in
                        // Content-Length.
                        byte[] data = File.ReadAllBytes(ApkPath);
                        WriteHttp(ns, 200, "application/vnd.android.package-archive", data, "Content-Disposition: attachment; filename=\"brideRio.apk\"\r\n");
                    }
                    else WriteHttp(ns, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("brideRio.apk 파일이 없습니다."), "");
                    client.Close();
                    return;
                }
                if (req.Path.Equals("/version.json", StringComparison.OrdinalIgnoreCase))
                {
                    string vj = "{\"app\":\"brideRio\",\"version\":\"1.1.9\",\"maker\":\"하늘바람\",\"apk\":\"/app.apk\",\"note\":\"PC와 폰을 함께 업데이트하세요.\"}";
                    WriteHttp(ns, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(vj), "");
                    client.Close();
                    return;
                }
                if (req.Path.Equals("/health", StringComparison.OrdinalIgnoreCase))
                {
                    WriteHttp(ns, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes("{\"ok\":true,\"app\":\"brideRio\",\"ver\":\"1.1.9\"}"), "");
                    client.Close();
                    return;
                }
                // Every non-WebSocket path not matched above, including unknown ones, gets a 200
                // page.
                byte[] page = HttpHandler == null ? DefaultPage(req) : HttpHandler(req);
                WriteHttp(ns, 200, "text/html; charset=utf-8", page, "");
                client.Close();
            }
            catch (Exception ex)
            {
                Action<string> err = Error;
                if (err != null) err(ex.ToString());
                try { if (client != null) client.Close(); } catch { }
            }
        }

        byte[] DefaultPage(HttpRequest req)
        {
            // PcName is HTML-encoded before it is put into the page.
            string html = "<!doctype html><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>brideRio</title><body style='font-family:sans-serif;background:#0b1220;color:#e8eefc;padding:24px;line-height:1.6'><h2 style='margin:0 0 4px'>brideRio</h2><div style='color:#9fb3d1;font-size:14px;margin-bottom:18px'>PC ↔ Android 화면·파일·클립보드 공유 · 제작자 하늘바람</div><div style='background:#16213c;border-radius:14px;padding:16px;margin-bottom:14px'><b>1.</b> 아래 버튼으로 앱을 설치하세요.<br><br><a href='/app.apk' style='display:block;text-align:center;background:#3b82f6;color:#fff;text-decoration:none;padding:16px;border-radius:12px;font-size:19px;font-weight:700'>brideRio.apk 설치</a></div><div style='background:#16213c;border-radius:14px;padding:16px'><b>2.</b> 앱을 열고 <b>연결 코드</b>를 한 번만 넣으면, 다음부터는 <b>[연결하기]</b> 한 번으로 붙습니다.<br><b>3.</b> 화면 공유·원격 터치 권한 두 개를 허용해 주세요.</div><div style='color:#7f94b3;font-size:12px;margin-top:18px'>PC 이름: " + System.Net.WebUtility.HtmlEncode(PcName) + "</div></body>";
            return Encoding.UTF8.GetBytes(html);
        }

        public string PcName = "";

        /// <summary>
        /// Writes one full response with Content-Length and Connection: close, which matches every
        /// HTTP branch closing the socket afterwards. extraHeaders must be empty or end in CRLF,
        /// because the blank line follows it directly. Codes other than the four listed get the
        /// status text Error, so 500 becomes "500 Error".
        /// </summary>
        static void WriteHttp(Stream stream, int code, string contentType, byte[] body, string extraHeaders)
        {
            string status = code == 200 ? "OK" : code == 404 ? "Not Found" : code == 401 ? "Unauthorized" : code == 400 ? "Bad Request" : "Error";
            string head = "HTTP/1.1 " + code.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + status + "\r\n"
                        + "Content-Type: " + contentType + "\r\nContent-Length: " + body.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\r\n"
                        + "Cache-Control: no-store\r\nConnection: close\r\n" + extraHeaders + "\r\n";
            byte[] h = Encoding.ASCII.GetBytes(head);
            stream.Write(h, 0, h.Length);
            if (body.Length > 0) stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Returns null when the first line is empty or has fewer than two space-separated parts.
        /// The request line is limited to 4096 characters and each header line to 8192. For
        /// example, "GET /ws?code=12+3&amp;x HTTP/1.1" gives Path "/ws" with Query code="12 3" and
        /// x="". A repeated query key or header keeps its last value.
        /// </summary>
        static HttpRequest ReadRequest(BufferedConn bc)
        {
            string first = bc.ReadLine(4096);
            if (string.IsNullOrEmpty(first)) return null;
            string[] parts = first.Split(' ');
            if (parts.Length < 2) return null;
            HttpRequest r = new HttpRequest();
            r.Method = parts[0];
            r.RawPath = parts[1];
            string full = parts[1];
            int q = full.IndexOf('?');
            if (q >= 0)
            {
                r.Path = full.Substring(0, q);
                string[] qs = full.Substring(q + 1).Split('&');
                for (int i = 0; i < qs.Length; i++)
                {
                    // Empty pieces from "&&" or a trailing "&" are skipped.
                    if (qs[i].Length == 0) continue;
                    int eq = qs[i].IndexOf('=');
                    string k = eq >= 0 ? qs[i].Substring(0, eq) : qs[i];
                    string v = eq >= 0 ? qs[i].Substring(eq + 1) : "";
                    r.Query[UrlDecode(k)] = UrlDecode(v);
                }
            }
            else r.Path = full;
            while (true)
            {
                string line = bc.ReadLine(8192);
                // A blank line ends the headers, and so does a null from the end of the stream.
                if (line == null || line.Length == 0) break;
                int c = line.IndexOf(':');
                // Lines with no colon, or a colon in first place, are ignored.
                if (c > 0) r.Headers[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
            }
            return r;
        }

        public static string UrlDecode(string s)
        {
            if (s == null) return "";
            // '+' becomes a space before unescaping, so an encoded "%2B" still decodes to a
            // literal '+'.
            return Uri.UnescapeDataString(s.Replace("+", " "));
        }
    }

    // 사람별 접속 코드(폰 자동 접속용)
    internal sealed class PersonCode
    {
        public string Name = "";
        public string Code = "";
        public string Note = "";
        public PersonCode() { }
        public PersonCode(string name, string code) { Name = name; Code = code; }
    }

    internal sealed class MirrorConfig
    {
        public int Port = 8765;
        public List<PersonCode> People = new List<PersonCode>();
        public string OneTimeCode = "";
        public DateTime OneTimeExpires = DateTime.MinValue;
        public int Quality = 65;
        public int Fps = 12;
        public int FpsChoice = 0;
        public int MaxDim = 1080;
        public int Preset = StreamPreset.Default;
        public bool PublicTunnel = true;
        public string SaveDirOverride = "";
        /// <summary>
        /// Valid only when the code has exactly six characters and local time is before
        /// OneTimeExpires. The default MinValue therefore starts it expired.
        /// </summary>
        public bool OneTimeValid() { return OneTimeCode.Length == 6 && DateTime.Now < OneTimeExpires; }
        /// <summary>
        /// Both sides are normalized with Protocol.NormalizeCode before comparing. An input that
        /// normalizes to empty returns null instead of matching, and the first match in list order
        /// wins.
        /// </summary>
        public PersonCode FindPerson(string code)
        {
            string c = Protocol.NormalizeCode(code);
            if (c.Length == 0) return null;
            for (int i = 0; i < People.Count; i++) if (Protocol.NormalizeCode(People[i].Code) == c) return People[i];
            return null;
        }
    }
}
