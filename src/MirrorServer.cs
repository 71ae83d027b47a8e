/*
 * Runs a WebSocket relay between screen-sharing "host" devices and "viewer" devices, and lets the
 * PC itself exchange clipboard text, input and files with them. The WsServer first asks
 * RejectReason to vet each handshake, then hands the connection to OnAccepted. OnAccepted builds a
 * DeviceSession, stores it in the id-keyed table guarded by _lock, and wires OnText, OnBinary and
 * OnClosed. Those handlers route JSON control messages and binary frame or file chunks to a named
 * target, to the viewer's watched host, or to every viewer watching a host. A background timer
 * sends heartbeats and pings and drops file uploads that have stalled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Cryptography;
using System.Linq;

namespace brideRio
{
    /// <summary>
    /// Shared state is locked in three ways: the session table uses _lock, each session's Incoming
    /// dictionary is locked on itself, and each Sending dictionary is also locked on itself. Sends
    /// and event handlers run outside _lock, working from Snapshot copies.
    /// </summary>
    sealed class MirrorServer
    {
        readonly WsServer _ws = new WsServer();
        readonly IPlatform _platform;
        readonly object _lock = new object();
        /// <summary>
        /// Ids are "host:" or "viewer:" plus the normalized person code, or "otp" plus a counter. A
        /// second connection with the same person code and role therefore replaces the first, while
        /// a host and a viewer with one code can coexist.
        /// </summary>
        readonly Dictionary<string, DeviceSession> _devices = new Dictionary<string, DeviceSession>(StringComparer.Ordinal);
        Thread _timer;
        /// <summary>
        /// Volatile so the timer thread sees the false written by Stop and leaves its loop after
        /// its current one-second sleep.
        /// </summary>
        volatile bool _running;
        /// <summary>
        /// Incremented only under _lock and never reset, so one-time sessions get distinct ids such
        /// as otp1 and otp2 even when their codes match.
        /// </summary>
        int _otpCounter;

        /// <summary>
        /// Read on every handshake and accept, so edits to codes or stream settings apply to the
        /// next connection without a restart.
        /// </summary>
        public MirrorConfig Config = new MirrorConfig();
        /// <summary>
        /// Copied into the WsServer in the constructor and again in Start, so a name set before
        /// Start is the one the server reports.
        /// </summary>
        public string PcName = Environment.MachineName;
        // 앱이 채우는 접속 요약
        public string PublicUrl = "";
        public string LanUrl = "";

        /// <summary>
        /// Every event is raised inline on the thread running the callback, timer or send worker,
        /// so a slow handler delays whatever relay or reply follows it.
        /// </summary>
        public event Action<DeviceSession> DeviceConnected;
        public event Action<DeviceSession> DeviceDisconnected;
        public event Action<DeviceSession, byte[]> FrameReceived;
        public event Action<DeviceSession, string> LogLine;
        public event Action<DeviceSession, string> FileReceived;
        /// <summary>
        /// Reports a whole percent for both directions. For example, 196608 of 262144 bytes gives
        /// 75.
        /// </summary>
        public event Action<DeviceSession, string, int> TransferProgress;
        public event Action<DeviceSession, string> ClipboardFromDevice;
        public event Action<string> ServerLog;
        public event Action ConfigChanged;

        /// <summary>
        /// RejectReason returns null for a connection it lets through and a message otherwise.
        /// Accepted connections then arrive at OnAccepted.
        /// </summary>
        public MirrorServer(IPlatform platform)
        {
            _platform = platform;
            _ws.ClientAccepted += OnAccepted;
            _ws.HandshakeReject += RejectReason;
            _ws.PcName = PcName;
        }

        public int Port { get { return _ws.Port; } }
        public WsServer Ws { get { return _ws; } }

        /// <summary>
        /// Reads Config.Port at call time, so the port must be configured before Start. The timer
        /// starts only after the listener is running.
        /// </summary>
        public void Start()
        {
            _ws.PcName = PcName;
            _ws.Start(Config.Port);
            _running = true;
            _timer = new Thread(TimerLoop);
            // Background so the heartbeat thread does not keep the process alive after the app
            // exits.
            _timer.IsBackground = true;
            _timer.Name = "brideRio-timer";
            _timer.Start();
        }

        /// <summary>
        /// _running is cleared first so the timer stops. The table is copied and emptied under the
        /// lock, and connections are closed outside it. When a close then reaches OnClosed, the
        /// session id is no longer in the table, so no disconnect event or device broadcast follows
        /// during shutdown.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _ws.Stop();
            List<DeviceSession> list;
            lock (_lock) { list = new List<DeviceSession>(_devices.Values); _devices.Clear(); }
            for (int i = 0; i < list.Count; i++)
            {
                try { if (list[i].Conn != null) list[i].Conn.Close(); }
                catch { }
            }
        }

        /// <summary>
        /// Counts whole seconds and uses divisibility to set the schedule: heartbeats every 5
        /// seconds, pings every 15, and the stalled-upload sweep every 60. At second 60 all three
        /// run, in the order ping, heartbeat, sweep.
        /// </summary>
        void TimerLoop()
        {
            int sec = 0;
            while (_running)
            {
                Thread.Sleep(1000);
                sec++;
                List<DeviceSession> list = Snapshot();
                if (sec % 15 == 0)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        DeviceSession s = list[i];
                        if (s.Conn == null || !s.Conn.IsOpen) continue;
                        // A viewer whose watched host has gone gets a fresh device list each 15
                        // seconds, so it can choose another host.
                        if (s.Role == "viewer" && s.WatchTarget.Length > 0 && Find(s.WatchTarget) == null)
                            SendJson(s, DevicesPayload());
                        SendJson(s, "{\"t\":\"ping\",\"ts\":" + Protocol.NowUnix().ToString(CultureInfo.InvariantCulture) + "}");
                    }
                }
                if (sec % 5 == 0)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        DeviceSession s = list[i];
                        if (s.Conn == null || !s.Conn.IsOpen) continue;
                        SendJson(s, "{\"t\":\"hb\",\"ts\":" + Protocol.NowUnix().ToString(CultureInfo.InvariantCulture) + ",\"from\":\"pc\"}");
                    }
                }
                // A transfer with no new chunk for more than 30 minutes loses its temp file and
                // its entry. Ids are collected first because AbortIncoming removes entries from
                // the dictionary being enumerated.
                if (sec % 60 == 0)
                {
                    // 무응답 전송 정리(30분 진행 없으면 중단)
                    for (int i = 0; i < list.Count; i++)
                    {
                        List<string> dead = new List<string>();
                        // 받는 스레드가 같은 목록에 조각을 쓰는 중일 수 있어 잠그고 살핀다.
                        lock (list[i].Incoming)
                        {
                            foreach (KeyValuePair<string, IncomingFile> kv in list[i].Incoming)
                                if ((DateTime.Now - kv.Value.LastProgress).TotalMinutes > 30) dead.Add(kv.Key);
                            // Runs while still holding the Incoming lock, which AbortIncoming
                            // expects its callers to hold.
                            for (int k = 0; k < dead.Count; k++) AbortIncoming(list[i], dead[k]);
                        }
                    }
                }
            }
        }

        // ---------- 기기 조회 ----------
        public List<DeviceSession> Snapshot() { lock (_lock) return new List<DeviceSession>(_devices.Values); }
        /// <summary>
        /// Tries an exact id match first, then a case-insensitive name match. For example,
        /// "host:1234" hits by key and "pixel" matches a device named "Pixel". When names repeat,
        /// whichever match the enumeration reaches first is returned. Null or empty input returns
        /// null.
        /// </summary>
        public DeviceSession Find(string idOrName)
        {
            if (string.IsNullOrEmpty(idOrName)) return null;
            lock (_lock)
            {
                DeviceSession s;
                if (_devices.TryGetValue(idOrName, out s)) return s;
                foreach (DeviceSession d in _devices.Values)
                    if (string.Equals(d.Name, idOrName, StringComparison.OrdinalIgnoreCase)) return d;
            }
            return null;
        }
        /// <summary>
        /// Matches only host sessions, comparing normalized codes on both sides, so differently
        /// formatted codes for the same person still find the host.
        /// </summary>
        public DeviceSession FindByCode(string code)
        {
            string c = Protocol.NormalizeCode(code);
            lock (_lock)
                foreach (DeviceSession d in _devices.Values)
                    if (Protocol.NormalizeCode(d.Code) == c && d.Role == "host") return d;
            return null;
        }

        // ---------- 핸드쉐이크 / 수락 ----------
        string RejectReason(HttpRequest req)
        {
            string code = req.QueryValue("code");
            // The code's format is checked before anything else, so a malformed code is refused
            // before any PIN or lookup check.
            if (!Protocol.ValidCode(code)) return "연결 코드가 비어 있거나 형식이 맞지 않습니다.";
            string pinRaw = req.QueryValue("pin");
            string pin = Protocol.NormalizePin(pinRaw);
            // An absent PIN is allowed. A PIN that is present but normalizes to empty is refused
            // as malformed.
            if (!string.IsNullOrEmpty(pinRaw) && pin.Length == 0)
                return "보안 번호는 숫자 4자리여야 합니다.";
            // A viewer's PIN is checked here only when a host with this code is already online and
            // has a PIN. Otherwise the check happens later, in HandleWatch and CanReach.
            if (req.QueryValue("role") == "viewer")
            {
                DeviceSession host = FindByCode(code);
                if (host != null && host.Pin.Length > 0 && host.Pin != pin)
                    return "보안 번호(4자리)가 맞지 않습니다. 상대 기기 화면의 번호를 확인해 주세요.";
            }
            // Accepts a stored person code, or else the current one-time code while it is
            // unexpired, compared in normalized form.
            if (Config.FindPerson(code) != null) return null;
            if (Config.OneTimeValid() && Protocol.NormalizeCode(code) == Protocol.NormalizeCode(Config.OneTimeCode)) return null;
            return "연결 코드가 맞지 않거나 일회용 코드가 만료되었습니다.";
        }

        /// <summary>
        /// Draws 6 digits from a cryptographic generator and sets the expiry to 15 minutes from
        /// local time. Config holds a single one-time code, so issuing a new one replaces the old.
        /// </summary>
        public string GenerateOneTimeCode()
        {
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                Config.OneTimeCode = Protocol.RandomDigits(6, rng);
            Config.OneTimeExpires = DateTime.Now.AddMinutes(15);
            ServerLog("일회용 코드 " + Config.OneTimeCode + " (15분간 유효)");
            return Config.OneTimeCode;
        }

        void OnAccepted(WsConnection conn, HttpRequest req)
        {
            string code = req.QueryValue("code");
            string role = req.QueryValue("role");
            // Any role other than "viewer", including a missing one, is treated as a host.
            if (role != "viewer") role = "host";
            string name = req.QueryValue("name");

            PersonCode person = Config.FindPerson(code);
            bool otp = false;
            // The code is checked again here because acceptance happens after the handshake. If
            // the one-time code expired in between, the socket is closed with no session created.
            if (person == null && Config.OneTimeValid() && Protocol.NormalizeCode(code) == Protocol.NormalizeCode(Config.OneTimeCode)) otp = true;
            if (person == null && !otp) { conn.Close(); return; }

            DeviceSession s = new DeviceSession();
            s.Role = role;
            s.Pin = Protocol.NormalizePin(req.QueryValue("pin"));
            // One-time sessions keep the normalized code the device sent. Person sessions take the
            // stored code, so FindByCode and PIN matching compare like with like.
            s.Code = otp ? Protocol.NormalizeCode(code) : person.Code;
            if (otp)
            {
                s.Name = string.IsNullOrEmpty(name) ? "일회용 기기" : name;
                // Under _lock because two accepts can run at once and must not draw the same
                // counter value.
                lock (_lock) { _otpCounter++; s.Id = "otp" + _otpCounter.ToString(CultureInfo.InvariantCulture); }
            }
            else
            {
                s.Name = person.Name;
                s.Id = (role == "viewer" ? "viewer:" : "host:") + Protocol.NormalizeCode(person.Code);
            }
            s.Conn = conn;
            s.Remote = conn.RemoteAddress;
            s.Quality = Config.Quality;
            s.Fps = Config.Fps;
            // Tag is how OnText, OnBinary and OnClosed find the session. It is set before any
            // handler is attached, so those handlers never see an untagged connection from this
            // path.
            conn.Tag = s;

            DeviceSession old = null;
            lock (_lock)
            {
                // The previous session with this id is swapped out in one locked step. It is then
                // no longer the table entry, so its own OnClosed fails the identity check, and the
                // disconnect is raised only here, once.
                if (_devices.ContainsKey(s.Id)) { old = _devices[s.Id]; _devices.Remove(s.Id); }
                _devices[s.Id] = s;
            }
            if (old != null)
            {
                ServerLog(s.Name + " 새로 연결 (이전 연결 정리)");
                try { if (old.Conn != null) old.Conn.Close(); }
                catch { }
                AbortAllIncoming(old);
                RaiseDisconnected(old);
            }
            // When a host connects, every viewer on the same code whose PIN differs from the
            // host's is told "pin" and disconnected. The check is plain inequality, so a viewer
            // holding "1234" is removed even when the host has no PIN at all.
            if (role == "host")
            {
                List<DeviceSession> stalePin = new List<DeviceSession>();
                lock (_lock)
                    foreach (DeviceSession d in _devices.Values)
                        if (d.Role == "viewer" && Protocol.NormalizeCode(d.Code) == Protocol.NormalizeCode(s.Code) && d.Pin != s.Pin)
                            stalePin.Add(d);
                for (int i = 0; i < stalePin.Count; i++)
                {
                    try { SendJson(stalePin[i], "{\"t\":\"watch\",\"state\":\"pin\",\"name\":" + Json.Stringify(s.Name) + "}"); }
                    catch { }
                    // 큐에 쌓인 전송을 먼저 비운 뒤 닫는다.
                    try { if (stalePin[i].Conn != null) stalePin[i].Conn.Flush(400); }
                    catch { }
                    // The close comes after the flush so the "pin" notice just queued can reach
                    // the viewer first.
                    try { if (stalePin[i].Conn != null) stalePin[i].Conn.Close(); }
                    catch { }
                }
            }
            conn.TextReceived += OnText;
            conn.BinaryReceived += OnBinary;
            conn.Closed += OnClosed;

            int w, h;
            // Screen size comes from the query only when it parses as a positive integer.
            // Otherwise the session keeps its default until a "hello" arrives.
            if (int.TryParse(req.QueryValue("w"), NumberStyles.Integer, CultureInfo.InvariantCulture, out w) && w > 0) s.ScreenW = w;
            if (int.TryParse(req.QueryValue("h"), NumberStyles.Integer, CultureInfo.InvariantCulture, out h) && h > 0) s.ScreenH = h;
            s.Model = req.QueryValue("model");
            // The welcome goes out before DeviceConnected and the viewer broadcast, so the device
            // has its settings before others learn of it.
            SendWelcome(s);
            ServerLog(s.DisplayName + " 연결됨 (" + s.Remote + ")");
            if (DeviceConnected != null) DeviceConnected(s);
            BroadcastDevices();
        }

        void SendWelcome(DeviceSession s)
        {
            // Viewers get only the device list. Hosts get a welcome and then a cfg message, which
            // also stamps the session's quality and fps.
            if (s.Role == "viewer") { SendJson(s, DevicesPayload()); return; }
            Dictionary<string, object> o = Json.NewObj();
            o["t"] = "welcome";
            o["role"] = "host";
            o["ver"] = "1.1.9";
            o["pc"] = PcName;
            o["quality"] = s.Quality;
            o["fps"] = s.Fps;
            o["maxDim"] = Config.MaxDim;
            // Preset and fpsChoice are included only when ExactPreset confirms they still describe
            // the raw values being sent.
            if (ExactPreset()) { o["preset"] = Config.Preset; o["fpsChoice"] = Config.FpsChoice; }
            SendJson(s, Json.Stringify(o));
            SendConfig(s);
        }

        /// <summary>
        /// Builds the host list under _lock so it reflects one consistent moment of the table.
        /// Viewers never appear in it.
        /// </summary>
        string DevicesPayload()
        {
            Dictionary<string, object> o = Json.NewObj();
            o["t"] = "devices";
            o["ver"] = "1.1.9";
            o["pc"] = PcName;
            o["quality"] = Config.Quality;
            o["fps"] = Config.Fps;
            o["maxDim"] = Config.MaxDim;
            if (ExactPreset()) { o["preset"] = Config.Preset; o["fpsChoice"] = Config.FpsChoice; }
            List<object> list = new List<object>();
            lock (_lock)
                foreach (DeviceSession d in _devices.Values)
                    if (d.Role == "host")
                    {
                        Dictionary<string, object> item = Json.NewObj();
                        item["id"] = d.Id;
                        item["name"] = d.Name;
                        item["model"] = d.Model;
                        item["sharing"] = d.Sharing;
                        item["w"] = d.ScreenW;
                        item["h"] = d.ScreenH;
                        list.Add(item);
                    }
            o["list"] = list;
            return Json.Stringify(o);
        }

        void BroadcastDevices()
        {
            // The payload is serialized once and the same string goes to every viewer.
            string payload = DevicesPayload();
            List<DeviceSession> list = Snapshot();
            for (int i = 0; i < list.Count; i++)
                if (list[i].Role == "viewer") SendJson(list[i], payload);
        }

        void OnClosed(WsConnection conn)
        {
            DeviceSession s = conn.Tag as DeviceSession;
            if (s == null) return;
            bool removed = false;
            lock (_lock)
            {
                DeviceSession cur;
                // The entry is removed only when it is this very session object. A late close from
                // a session already replaced by a reconnect therefore leaves the newer session in
                // place.
                if (_devices.TryGetValue(s.Id, out cur) && cur == s) { _devices.Remove(s.Id); removed = true; }
            }
            if (removed)
            {
                // Partial uploads are discarded, then viewers get the updated list, and those
                // watching this host also get an "offline" notice by name.
                AbortAllIncoming(s);
                ServerLog(s.DisplayName + " 연결 끊김");
                RaiseDisconnected(s);
                BroadcastDevices();
                List<DeviceSession> list = Snapshot();
                for (int i = 0; i < list.Count; i++)
                    if (list[i].Role == "viewer" && list[i].WatchTarget == s.Id)
                        SendJson(list[i], "{\"t\":\"watch\",\"state\":\"offline\",\"name\":" + Json.Stringify(s.Name) + "}");
            }
        }

        void RaiseDisconnected(DeviceSession s)
        {
            if (DeviceDisconnected != null) DeviceDisconnected(s);
        }

        // ---------- 텍스트(제어) 메시지 ----------
        void OnText(WsConnection conn, string text)
        {
            DeviceSession s = conn.Tag as DeviceSession;
            if (s == null) return;
            Dictionary<string, object> m;
            // Text that does not parse as a JSON object is ignored without reply. Errors inside
            // handlers are caught below and logged against the session.
            try { m = Json.ParseObject(text); }
            catch { return; }
            if (m == null) return;
            // A missing "t" becomes empty, which matches no case and is ignored, as are unknown
            // types.
            string t = Json.Str(m, "t", "");
            try
            {
                switch (t)
                {
                    case "hello":
                        // The current session values are passed as fallbacks. After the update,
                        // viewers get a fresh list so size and sharing state stay current.
                        s.Model = Json.Str(m, "model", s.Model);
                        s.ScreenW = Json.Int(m, "w", s.ScreenW);
                        s.ScreenH = Json.Int(m, "h", s.ScreenH);
                        s.Battery = Json.Int(m, "battery", s.Battery);
                        s.Sharing = Json.Bool(m, "sharing", s.Sharing);
                        s.Accessibility = Json.Bool(m, "accessibility", s.Accessibility);
                        BroadcastDevices();
                        break;
                    case "state":
                        s.Sharing = Json.Bool(m, "sharing", s.Sharing);
                        s.Accessibility = Json.Bool(m, "accessibility", s.Accessibility);
                        s.Quality = Json.Int(m, "quality", s.Quality);
                        s.Fps = Json.Int(m, "fps", s.Fps);
                        BroadcastDevices();
                        break;
                    case "clip":
                        HandleClip(s, m);
                        break;
                    case "log":
                        RaiseLog(s, Json.Str(m, "msg", ""));
                        break;
                    case "ack":
                        // Acks are relayed only when a viewer sends them. Heartbeats are relayed
                        // only from hosts, and then to their watchers.
                        if (s.Role != "viewer") break;
                        RelaySimple(s, m, "to", "ack");
                        break;
                    case "hb":
                        if (s.Role != "host") break;
                        RelayToWatchers(s, m);
                        break;
                    case "ping":
                        SendJson(s, "{\"t\":\"pong\",\"ts\":" + Protocol.NowUnix().ToString(CultureInfo.InvariantCulture) + "}");
                        break;
                    case "watch":
                        HandleWatch(s, m);
                        break;
                    case "frame":
                        RelaySimple(s, m, "to", "frame");
                        break;
                    case "touch":
                        RelayTouch(s, m);
                        break;
                    case "text":
                        RelaySimple(s, m, "to", "text");
                        break;
                    case "cursor":
                        RelaySimple(s, m, "to", "cursor");
                        break;
                    case "cfg":
                        // Any device's cfg updates the global Config. A host's session then takes
                        // Config's quality and fps even when AdoptCfg reports no change, and the
                        // message goes to its watchers. A viewer's cfg is forwarded to "to" or to
                        // its watched host.
                        AdoptCfg(m);
                        if (s.Role == "host")
                        {
                            // 폰이 보낸 새 화질을 감시 중인 뷰어에도 즉시 알린다
                            s.Quality = Config.Quality;
                            s.Fps = Config.Fps;
                            RelayToWatchers(s, m);
                        }
                        else RelaySimple(s, m, "to", "cfg");
                        break;
                    case "filehit":
                        RaiseLog(s, "파일 저장됨: " + Json.Str(m, "path", ""));
                        if (s.Role == "host") RelayToWatchers(s, m);
                        break;
                    case "file_offer":
                    case "file_accept":
                    case "file_reject":
                    case "file_ack":
                        // A host's file control message goes to its watchers and also to any
                        // explicit "to". A viewer's goes to "to" or to its watched host.
                        if (s.Role == "host") RelayToWatchers(s, m);
                        RelaySimple(s, m, "to", t);
                        break;
                }
            }
            catch (Exception e) { RaiseLog(s, "메시지 처리 오류: " + e.Message); }
        }

        void HandleClip(DeviceSession s, Dictionary<string, object> m)
        {
            string text = Json.Str(m, "text", "");
            string to = Json.Str(m, "to", "");
            // A message with "to" is forwarded to that device if CanReach allows it, and is never
            // written to the PC clipboard.
            if (to.Length > 0) // 스마트폰에서 온 클립보드 → 지정 기기로
            {
                DeviceSession d = Find(to);
                if (d != null && CanReach(s, d))
                {
                    Dictionary<string, object> o = Json.NewObj();
                    o["t"] = "clip";
                    o["text"] = text;
                    o["from"] = s.Name;
                    SendJson(d, Json.Stringify(o));
                }
                return;
            }
            if (s.Role == "viewer") return; // 뷰어 → PC 클립보드 쓰기는 PC에서만
            // Empty text is dropped, so an empty clipboard never overwrites the PC's.
            if (text.Length == 0) return;
            if (_platform != null)
            {
                _platform.SetClipboardText(text);
                _platform.NotifyClipboard(s, text);
            }
            if (ClipboardFromDevice != null) ClipboardFromDevice(s, text);
        }

        void HandleWatch(DeviceSession s, Dictionary<string, object> m)
        {
            // Only viewers may watch. The target may be given as an id or a name, but the viewer
            // stores the host's id, which is what later relays and OnClosed compare against.
            if (s.Role != "viewer") return;
            string target = Json.Str(m, "target", "");
            DeviceSession h = Find(target);
            if (h == null || h.Role != "host")
            {
                SendJson(s, "{\"t\":\"watch\",\"state\":\"offline\",\"name\":" + Json.Stringify(target) + "}");
                return;
            }
            // A host with no PIN is open to any viewer. Otherwise the viewer's PIN must match
            // exactly.
            if (h.Pin.Length > 0 && h.Pin != s.Pin)
            {
                SendJson(s, "{\"t\":\"watch\",\"state\":\"pin\",\"name\":" + Json.Stringify(h.Name) + "}");
                return;
            }
            s.WatchTarget = h.Id;
            Dictionary<string, object> o = Json.NewObj();
            o["t"] = "watch";
            o["state"] = "ok";
            o["target"] = h.Id;
            o["name"] = h.Name;
            o["w"] = h.ScreenW;
            o["h"] = h.ScreenH;
            o["sharing"] = h.Sharing;
            SendJson(s, Json.Stringify(o));
            // 마지막 프레임 즉시 전달(기기가 프레임을 보내지 않아도 보이도록)
            if (h.LastFrame != null)
                SendFrameTo(s, Protocol.BuildBinary(1, "{\"w\":" + h.LastFrameW.ToString(CultureInfo.InvariantCulture) + ",\"h\":" + h.LastFrameH.ToString(CultureInfo.InvariantCulture) + ",\"fmt\":\"jpeg\",\"relay\":1}", h.LastFrame, 0, h.LastFrame.Length));
        }

        // 뷰어는 보안 번호가 맞는 호스트에만 입력을 보낼 수 있다(감시와 같은 규칙).
        bool CanReach(DeviceSession from, DeviceSession to)
        {
            // Only viewer-to-host traffic is limited. Host to viewer, host to host and viewer to
            // viewer always pass. For example, a host with PIN "1234" accepts a viewer with "1234"
            // and blocks one with "0000".
            if (from.Role != "viewer" || to.Role != "host") return true;
            return to.Pin.Length == 0 || to.Pin == from.Pin;
        }

        void RelayTouch(DeviceSession s, Dictionary<string, object> m)
        {
            string to = Json.Str(m, "to", "");
            // The destination is the explicit "to", or else a viewer's watched host. A host that
            // names no "to" has no destination, so its message is dropped.
            DeviceSession d = to.Length > 0 ? Find(to) : (s.Role == "viewer" ? Find(s.WatchTarget) : null);
            if (d == null || !CanReach(s, d)) return;
            // Removes the routing key from the caller's dictionary itself before re-serializing,
            // so the receiver never sees "to".
            m.Remove("to");
            SendJson(d, Json.Stringify(m));
        }

        void RelaySimple(DeviceSession s, Dictionary<string, object> m, string toKey, string keep)
        {
            string to = Json.Str(m, toKey, "");
            DeviceSession d = to.Length > 0 ? Find(to) : (s.Role == "viewer" ? Find(s.WatchTarget) : null);
            if (d == null || !CanReach(s, d)) return;
            m.Remove(toKey);
            SendJson(d, Json.Stringify(m));
        }

        void RelayToWatchers(DeviceSession host, Dictionary<string, object> m)
        {
            // The message is serialized once and sent only to viewers whose WatchTarget equals
            // this host's id.
            List<DeviceSession> list = Snapshot();
            string json = Json.Stringify(m);
            for (int i = 0; i < list.Count; i++)
            {
                DeviceSession d = list[i];
                if (d.Role == "viewer" && d.WatchTarget == host.Id)
                    SendJson(d, json);
            }
        }

        // ---------- 바이너리 메시지 ----------
        void OnBinary(WsConnection conn, byte[] data)
        {
            DeviceSession s = conn.Tag as DeviceSession;
            if (s == null) return;
            // Data that ParseBinary rejects is ignored. Op 1 carries screen frames and op 2
            // carries file chunks.
            BinFrame f = Protocol.ParseBinary(data, data.Length);
            if (f == null) return;
            if (f.Op == 1)
            {
                s.FramesIn++;
                s.BytesIn += data.Length;
                int w = Json.Int(f.Meta, "w", 0), h = Json.Int(f.Meta, "h", 0);
                // Keeps the latest frame and its size on the session for HandleWatch to replay to
                // new watchers.
                s.LastFrame = f.Payload;
                s.LastFrameW = w;
                s.LastFrameH = h;
                if (FrameReceived != null) FrameReceived(s, f.Payload);
                // 감시 중인 뷰어에 그대로 중계
                List<DeviceSession> list = Snapshot();
                for (int i = 0; i < list.Count; i++)
                {
                    DeviceSession v = list[i];
                    if (v.Role == "viewer" && v.WatchTarget == s.Id)
                        SendFrameTo(v, Protocol.BuildBinary(1, f.MetaJson, f.Payload, 0, f.Payload.Length));
                }
            }
            else if (f.Op == 2)
            {
                string to = Json.Str(f.Meta, "to", "");
                // A chunk with "to" passes through to that device, stripped of "to". Its bytes
                // count toward BytesIn only when it was forwarded.
                if (to.Length > 0)
                {
                    DeviceSession d = Find(to);
                    if (d != null && CanReach(s, d)) { f.Meta.Remove("to"); SendBinaryTo(d, Protocol.BuildBinary(2, Json.Stringify(f.Meta), f.Payload, 0, f.Payload.Length)); s.BytesIn += data.Length; }
                    return;
                }
                // Locked on the Incoming dictionary so the timer sweep and AbortAllIncoming cannot
                // close or remove a transfer mid-write.
                lock (s.Incoming) ReceiveFileChunk(s, f);
            }
        }

        // 기기 → PC 파일 수신(.part 저장 후 무결성 확인)
        void ReceiveFileChunk(DeviceSession s, BinFrame f)
        {
            string id = Json.Str(f.Meta, "id", "");
            // A chunk without an id is dropped, since the id is what ties chunks to one open file.
            if (id.Length == 0) return;
            string name = Protocol.SafeFileName(Json.Str(f.Meta, "name", "file"));
            // A size of 0 means unknown. The size check and percentages are then skipped.
            long size = Json.Long(f.Meta, "size", 0);
            bool last = Json.Bool(f.Meta, "last", false);
            string hash = Json.Str(f.Meta, "sha256", "");
            string dir = _platform != null ? _platform.IncomingDir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "brideRio");

            IncomingFile inc;
            // Only the first chunk for an id opens a file. Name and size are fixed from that
            // chunk, and later chunks only add bytes.
            if (!s.Incoming.TryGetValue(id, out inc))
            {
                try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); }
                catch (Exception e) { RaiseLog(s, "저장 폴더를 만들 수 없습니다: " + e.Message); return; }
                inc = new IncomingFile();
                inc.Id = id;
                inc.Name = name;
                inc.Size = size;
                // The temp name is a dot, eight random hex characters and ".part". It is renamed
                // to the real file name only after checks pass.
                inc.TempPath = Path.Combine(dir, "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".part");
                try { inc.Stream = new FileStream(inc.TempPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16); }
                catch (Exception e) { RaiseLog(s, "파일을 만들 수 없습니다: " + e.Message); return; }
                s.Incoming[id] = inc;
                // Tells the sender the file is open. Later chunks get no per-chunk reply.
                SendJson(s, "{\"t\":\"filestart\",\"id\":" + Json.Stringify(id) + ",\"ok\":true}");
            }
            // Payloads are appended in arrival order. The "off" field a sender may include is not
            // read.
            try { inc.Stream.Write(f.Payload, 0, f.Payload.Length); inc.Received += f.Payload.Length; inc.LastProgress = DateTime.Now; }
            catch (Exception e) { RaiseLog(s, "파일 쓰기 오류: " + e.Message); AbortIncoming(s, id); return; }
            if (!last)
            {
                if ((DateTime.Now - inc.LastProgress).TotalMilliseconds >= 0 && inc.Size > 0)
                {
                    int pct = (int)(inc.Received * 100 / inc.Size);
                    if (TransferProgress != null) TransferProgress(s, inc.Name, pct);
                }
                return;
            }
            // 마지막 조각 — 스트림을 정상 종료
            long received = inc.Received;
            try { inc.Stream.Flush(); inc.Stream.Close(); }
            catch { }
            s.Incoming.Remove(id);
            bool ok = true;
            string why = "";
            // For example, an announced size of 1000 with 900 bytes written fails as a size
            // mismatch and the temp file is deleted.
            if (inc.Size > 0 && received != inc.Size) { ok = false; why = "크기 불일치"; }
            // The hash is checked only when the last chunk carried one, and it is compared
            // case-insensitively against the file's hex digest.
            if (ok && hash.Length > 0 && !string.Equals(FileSha256(inc.TempPath), hash, StringComparison.OrdinalIgnoreCase)) { ok = false; why = "해시 불일치"; }
            if (!ok)
            {
                try { System.IO.File.Delete(inc.TempPath); }
                catch { }
                RaiseLog(s, "파일 수신 실패(" + why + "): " + inc.Name);
                SendJson(s, "{\"t\":\"filehit\",\"id\":" + Json.Stringify(id) + ",\"ok\":false}");
                return;
            }
            string finalPath;
            // UniquePath picks a free name in the same folder. If the move fails, the temp file is
            // deleted and the device gets no filehit reply.
            try { finalPath = Protocol.UniquePath(dir, inc.Name); System.IO.File.Move(inc.TempPath, finalPath); }
            catch (Exception e) { RaiseLog(s, "파일 저장 오류: " + e.Message); try { System.IO.File.Delete(inc.TempPath); } catch { } return; }
            RaiseLog(s, "파일 받음: " + finalPath);
            SendJson(s, "{\"t\":\"filehit\",\"id\":" + Json.Stringify(id) + ",\"ok\":true,\"path\":" + Json.Stringify(Path.GetFileName(finalPath)) + "}");
            if (FileReceived != null) FileReceived(s, finalPath);
            if (_platform != null) _platform.NotifyFile(s, finalPath);
        }

        /// <summary>
        /// Callers are expected to hold the lock on s.Incoming, and the TimerLoop sweep,
        /// AbortAllIncoming and ReceiveFileChunk each do. Closing the stream before deleting
        /// releases the file for deletion.
        /// </summary>
        void AbortIncoming(DeviceSession s, string id)
        {
            IncomingFile inc;
            if (!s.Incoming.TryGetValue(id, out inc)) return;
            s.Incoming.Remove(id);
            try { if (inc.Stream != null) inc.Stream.Close(); }
            catch { }
            try { if (File.Exists(inc.TempPath)) File.Delete(inc.TempPath); }
            catch { }
        }

        void AbortAllIncoming(DeviceSession s)
        {
            lock (s.Incoming)
            {
                // Keys are copied because AbortIncoming removes entries while this loop walks
                // them.
                List<string> ids = new List<string>(s.Incoming.Keys);
                for (int i = 0; i < ids.Count; i++) AbortIncoming(s, ids[i]);
            }
        }

        /// <summary>
        /// Reads the file in 64 KiB blocks, so memory use stays flat for large files, and returns
        /// the digest as hex via Protocol.Hex.
        /// </summary>
        public static string FileSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            {
                byte[] buf = new byte[1 << 16];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) sha.TransformBlock(buf, 0, n, null, 0);
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Protocol.Hex(sha.Hash);
            }
        }

        // PC → 기기 파일 전송(백그라운드 스레드)
        public TransferJob SendFile(DeviceSession target, string path)
        {
            // Returns null when the target is gone or closed, or the path is invalid or missing.
            // The caller gets no job in those cases.
            if (target == null || target.Conn == null || !target.Conn.IsOpen) return null;
            FileInfo fi;
            try { fi = new FileInfo(path); } catch { return null; }
            if (!fi.Exists) return null;
            TransferJob job = new TransferJob();
            // Ten hex characters from a new GUID, used as the chunk id the device groups chunks
            // by.
            job.Id = Guid.NewGuid().ToString("N").Substring(0, 10);
            job.FileName = fi.Name;
            job.Size = fi.Length;
            job.TargetId = target.Id;
            // 큐에 밀린 작업도 목록(취소 UI)에 보이도록 스레드 시작 전에 등록한다.
            lock (target.Sending) target.Sending[job.Id] = job;
            // The length is captured now, so the worker's size and percentages are based on the
            // file as it was when queued.
            Thread th = new Thread(() => SendFileWorker(target, path, job, fi.Length));
            th.IsBackground = true;
            th.Name = "brideRio-send";
            th.Start();
            return job;
        }

        /// <summary>
        /// Hashes the whole file, then streams it as op 2 chunks of up to 64 KiB. Only the chunk
        /// that reaches the size is flagged last and carries the hash. For example, 150000 bytes go
        /// as 65536, 65536 and 18928, and the third has sent plus n equal to 150000.
        /// </summary>
        void SendFileWorker(DeviceSession target, string path, TransferJob job, long size)
        {
            const int chunk = 1 << 16;
            try
            {
                string sha = FileSha256(path);
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
                {
                    byte[] buf = new byte[chunk];
                    long sent = 0;
                    int n;
                    // 빈 파일도 마지막 조각 하나는 보낸다.
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0 || (sent == 0 && size == 0))
                    {
                        // Cancellation, a closed connection or a failed send stops the loop early.
                        // Sent then stays below size unless cancelled, which selects the failure
                        // log.
                        if (job.Cancel || target.Conn == null || !target.Conn.IsOpen) break;
                        bool last = sent + n >= size;
                        Dictionary<string, object> o = Json.NewObj();
                        o["id"] = job.Id;
                        o["name"] = job.FileName;
                        o["size"] = size;
                        o["off"] = sent;
                        o["len"] = n;
                        o["last"] = last;
                        if (last) o["sha256"] = sha;
                        byte[] msg = Protocol.BuildBinary(2, Json.Stringify(o), buf, 0, n);
                        if (!SendBinaryTo(target, msg)) break;
                        sent += n;
                        job.Sent = sent; // UI 폴링용 진행
                        if (TransferProgress != null && size > 0) TransferProgress(target, job.FileName, (int)(sent * 100 / size));
                        // A short read ends the loop at once. A file that is an exact multiple of
                        // 64 KiB instead reads 0 next and exits through the loop condition.
                        if (n < buf.Length) break;
                    }
                }
                // Cancel takes priority. Otherwise fewer bytes sent than the size counts as
                // failure, and anything else as complete.
                RaiseLog(target, job.Cancel ? "파일 전송 취소: " + job.FileName : job.Sent < size ? "파일 전송 실패: " + job.FileName : "파일 전송 완료: " + job.FileName);
            }
            catch (Exception e) { RaiseLog(target, "파일 전송 실패: " + e.Message); }
            finally { lock (target.Sending) target.Sending.Remove(job.Id); }
        }

        // ---------- 설정 전파 ----------
        public void SendConfig(DeviceSession s)
        {
            // Besides sending, this copies the global quality and fps onto the session so its
            // recorded values match what it was told.
            Dictionary<string, object> o = Json.NewObj();
            o["t"] = "cfg";
            o["quality"] = Config.Quality;
            o["fps"] = Config.Fps;
            o["maxDim"] = Config.MaxDim;
            if (ExactPreset()) { o["preset"] = Config.Preset; o["fpsChoice"] = Config.FpsChoice; }
            s.Quality = Config.Quality;
            s.Fps = Config.Fps;
            SendJson(s, Json.Stringify(o));
        }

        bool ExactPreset()
        {
            // Preset labels are published only when Matches reports the current quality, fps and
            // maxDim consistent with the preset and fps choice. Otherwise receivers get raw values
            // only.
            return StreamPreset.Matches(Config.Preset, Config.FpsChoice, Config.Quality, Config.Fps, Config.MaxDim);
        }
        public void ApplyPreset(int preset, int fpsChoice)
        {
            // Both inputs are clamped before quality, fps and maxDim are derived, so a value out
            // of range cannot reach Config.
            int pr = StreamPreset.Clamp(preset);
            int fc = StreamPreset.ClampFpsChoice(fpsChoice);
            Config.Preset = pr;
            Config.FpsChoice = fc;
            Config.Quality = StreamPreset.Quality(pr);
            Config.Fps = StreamPreset.EffectiveFps(pr, fc);
            Config.MaxDim = StreamPreset.MaxDim(pr);
        }
        public bool AdoptCfg(Dictionary<string, object> m)
        {
            if (m == null) return false;
            // Current Config values serve as fallbacks, and the presence flags tell ReadCfg
            // whether preset fields were actually sent. Index 0 of the result is the preset and
            // index 1 the fps choice.
            bool hasPreset = m.ContainsKey("preset"), hasFc = m.ContainsKey("fpsChoice");
            int[] v = StreamPreset.ReadCfg(
                Json.Int(m, "quality", Config.Quality), Json.Int(m, "fps", Config.Fps),
                Json.Int(m, "preset", StreamPreset.Default), Json.Int(m, "fpsChoice", StreamPreset.FpsAuto),
                hasPreset, hasFc, Json.Bool(m, "hq", false));
            // When the result matches the current preset and fps choice, nothing is applied and
            // ConfigChanged is not raised. The method then returns false.
            if (StreamPreset.SameSetting(v[0], v[1], Config.Preset, Config.FpsChoice)) return false;
            ApplyPreset(v[0], v[1]);
            if (ConfigChanged != null) ConfigChanged();
            return true;
        }

        public void BroadcastConfig()
        {
            // Only hosts get the new settings. Viewers learn them through the next device list.
            List<DeviceSession> list = Snapshot();
            for (int i = 0; i < list.Count; i++)
                if (list[i].Role == "host") SendConfig(list[i]);
        }

        public bool SendClipboard(DeviceSession s, string text)
        {
            if (s == null) return false;
            Dictionary<string, object> o = Json.NewObj();
            o["t"] = "clip";
            // Null text becomes empty. "paste" marks this as a clipboard push from the PC, unlike
            // relayed clips.
            o["text"] = text ?? "";
            o["paste"] = true;
            return SendJson(s, Json.Stringify(o));
        }

        public bool SendTouch(DeviceSession s, Dictionary<string, object> args)
        {
            if (s == null) return false;
            // Sets "t" on the caller's dictionary itself, overwriting any existing type.
            args["t"] = "touch";
            return SendJson(s, Json.Stringify(args));
        }

        public bool SendKey(DeviceSession s, string action)
        {
            Dictionary<string, object> o = Json.NewObj();
            // A key action travels as a touch message whose only extra field is "a".
            o["a"] = action;
            return SendTouch(s, o);
        }

        public bool SendTypedText(DeviceSession s, string text)
        {
            Dictionary<string, object> o = Json.NewObj();
            o["t"] = "text";
            o["text"] = text ?? "";
            return SendJson(s, Json.Stringify(o));
        }

        public bool SendJson(DeviceSession s, string json)
        {
            if (s == null || s.Conn == null) return false;
            bool ok = s.Conn.SendText(json);
            // BytesOut grows by the JSON string's character count, and only when the send reports
            // success.
            if (ok) s.BytesOut += json.Length;
            return ok;
        }

        public bool SendBinaryTo(DeviceSession s, byte[] data)
        {
            if (s == null || s.Conn == null) return false;
            bool ok = s.Conn.SendBinary(data);
            if (ok) s.BytesOut += data.Length;
            return ok;
        }
        /// <summary>
        /// Both live relays and cached replays of op 1 frames use this path rather than
        /// SendBinaryTo.
        /// </summary>
        public bool SendFrameTo(DeviceSession s, byte[] data)
        {
            if (s == null || s.Conn == null) return false;
            bool ok = s.Conn.SendFrameData(data);
            if (ok) s.BytesOut += data.Length;
            return ok;
        }

        void RaiseLog(DeviceSession s, string msg)
        {
            // Device logs go to LogLine when it has handlers. ServerLog is used only when LogLine
            // has none.
            if (LogLine != null) LogLine(s, msg);
            else if (ServerLog != null) ServerLog(msg);
        }
    }
}
