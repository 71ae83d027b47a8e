using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace brideRio
{
    /// <summary>
    /// 같은 와이파이 자동 찾기. 같은 네트워크에 있으면 주소를 외우지 않아도 연결된다.
    /// </summary>
    sealed class LanBeacon
    {
        public const int BeaconPort = 49321;
        public event Action<string> Log;
        UdpClient _udp;
        Thread _thread;
        volatile bool _running;
        int _httpPort;
        string _name = "";

        public void Start(int httpPort, string pcName)
        {
            _httpPort = httpPort;
            _name = pcName ?? "";
            if (_running) return;
            _running = true;
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Name = "brideRio-lan";
            _thread.Start();
        }
        public void Stop()
        {
            _running = false;
            try { if (_udp != null) _udp.Close(); } catch { }
            _udp = null;
        }

        void Loop()
        {
            try
            {
                _udp = new UdpClient();
                _udp.EnableBroadcast = true;
                _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udp.Client.Bind(new IPEndPoint(IPAddress.Any, BeaconPort));
                _udp.Client.ReceiveTimeout = 500;
            }
            catch (Exception ex)
            {
                Raise("와이파이 자동 찾기 준비 실패: " + ex.Message);
                return;
            }
            byte[] reply = null;
            DateTime lastAlive = DateTime.MinValue;
            int errs = 0;
            while (_running && _thread == Thread.CurrentThread)   // 다시 Start 했으면 새 스레드에 넘긴다
            {
                try
                {
                    // 주기적으로 자기 존재를 알림
                    if ((DateTime.Now - lastAlive).TotalSeconds >= 3)
                    {
                        lastAlive = DateTime.Now;
                        byte[] hello = Encoding.UTF8.GetBytes(BuildInfo());
                        try { _udp.Send(hello, hello.Length, new IPEndPoint(IPAddress.Broadcast, BeaconPort)); } catch { }
                    }
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] dg = _udp.Receive(ref from);   // 타임아웃은 SocketException
                    string s = Encoding.UTF8.GetString(dg).Trim();
                    if (s.StartsWith("DWMD?", StringComparison.Ordinal) || s.StartsWith("DWM?", StringComparison.Ordinal))
                    {
                        reply = Encoding.UTF8.GetBytes(BuildInfo());
                        _udp.Send(reply, reply.Length, from);
                    }
                }
                catch (SocketException) { }   // 타임아웃 등 — 무시하고 계속
                catch (ObjectDisposedException) { break; }
                catch (Exception)
                {
                    errs++;
                    if (errs > 20) break;
                }
            }
        }

        public string BuildInfo()
        {
            return "{\"app\":\"brideRio\",\"v\":1,\"port\":"
                + _httpPort.ToString(CultureInfo.InvariantCulture) + ",\"name\":" + Json.Stringify(_name) + "}";
        }

        void Raise(string msg)
        {
            Action<string> f = Log;
            if (f != null) f(msg);
        }
    }
}
