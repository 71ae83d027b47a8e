using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace brideRio
{
    /// <summary>
    /// 관리 부담 없는 주소 전달. ntfy.sh 의 공개 주제(topic)에 주소를 게시하고,
    /// 접속하는 쪽은 자기 이름의 주제를 읽는다.
    ///
    /// 보안: 접속 URL 만 게시한다. 접속 암호는 게시하지 않는다 — 받는 사람은 주소를
    /// 열고 암호를 직접 입력한다. 따라서 ntfy 주제를 누가 알아도
    /// 화면을 볼 수는 없고, 로그인 시도만 할 수 있을 뿐이다.
    /// </summary>
    sealed class AliasDirectory
    {
        public const string BaseUrl = "https://ntfy.sh";

        public event Action<string> Log;
        Thread _thread;
        volatile bool _running;
        string _url = "";
        string _otp = "";
        List<PersonCode> _people = new List<PersonCode>();

        public void Start(string url, string otpCode, List<PersonCode> people)
        {
            _url = url ?? "";
            _otp = otpCode ?? "";
            _people = people == null ? new List<PersonCode>() : new List<PersonCode>(people);
            if (_running) return;
            _running = true;
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Name = "brideRio-alias";
            _thread.Start();
        }
        public void Stop() { _running = false; }

        /// <summary>주소나 명단이 바뀌면 다음 게시에 반영한다.</summary>
        public void Update(string url, string otpCode, List<PersonCode> people)
        {
            _url = url ?? "";
            _otp = otpCode ?? "";
            _people = people == null ? new List<PersonCode>() : new List<PersonCode>(people);
        }

        /// <summary>
        /// 게시본이 사라지지 않도록 주기적으로(약 20분마다) 다시 게시한다. 첫 게시는 곧바로 한다.
        /// </summary>
        void Loop()
        {
            int tick = 0;
            while (_running && _thread == Thread.CurrentThread)   // 다시 Start 했으면 새 스레드에 넘긴다
            {
                if (tick == 0 || tick % 240 == 0) PublishAll();
                tick++;
                for (int i = 0; i < 10 && _running; i++) Thread.Sleep(500);
            }
        }

        public void PublishAll()
        {
            string url = _url;
            if (url.Length == 0) return;
            List<PersonCode> people;
            lock (this) { people = new List<PersonCode>(_people); }
            for (int i = 0; i < people.Count; i++)
                if (people[i].Code.Length != 0)
                    Publish(Protocol.TopicFor(people[i].Code), url, people[i].Name, false, "");
            string otp = _otp;
            if (otp.Length == 6) Publish(Protocol.OtpTopicFor(otp), url, "일회용 코드", true, otp);
        }

        /// <summary>게시 본문. 읽는 쪽 앱은 이 글로 접속한다.</summary>
        public static string BuildPayload(string url, string name, bool otp)
        {
            Dictionary<string, object> o = Json.NewObj();
            o["v"] = 1;
            o["app"] = "brideRio";
            o["url"] = url;
            o["name"] = name ?? "";
            o["one"] = otp;
            o["ts"] = Protocol.NowUnix();
            return Json.Stringify(o);
        }

        public bool Publish(string topic, string url, string name, bool otp, string otpCode)
        {
            try
            {
                string payload = BuildPayload(url, name, otp);
                byte[] body = Encoding.UTF8.GetBytes(payload);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/" + topic);
                req.Method = "PUT";
                req.ContentType = "text/plain; charset=utf-8";
                req.Headers["Title"] = "brideRio";
                req.Headers["Tags"] = otp ? "key" : "computer";
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.ServicePoint.Expect100Continue = false;
                req.ContentLength = body.Length;
                using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    bool ok = (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300;
                    if (!ok) Raise("주소 게시 실패: HTTP " + ((int)resp.StatusCode).ToString());
                    return ok;
                }
            }
            catch (Exception ex) { Raise("주소 게시 실패: " + ex.Message); return false; }
        }

        /// <summary>저장된 글 중 마지막 것(없으면 null). 이 시점까지 쌓인 글을 한 번에 읽는다.</summary>
        public static string Poll(string topic, int timeoutMs)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/" + topic + "/json?poll=1&since=12h");
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.ServicePoint.Expect100Continue = false;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string line;
                    string last = null;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.Trim().Length == 0) continue;
                        Dictionary<string, object> ev = Json.ParseObject(line);
                        if (ev == null) continue;
                        if (Json.Str(ev, "event", "") != "message") continue;
                        string msg = Json.Str(ev, "message", "");
                        if (msg.Length > 0) last = msg;
                    }
                    return last;
                }
            }
            catch (Exception) { return null; }
        }

        void Raise(string msg)
        {
            Action<string> f = Log;
            if (f != null) f(msg);
        }
    }
}
