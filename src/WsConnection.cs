/*
 * The pieces WsServer reads and talks through. HttpRequest is one parsed request head.
 * BufferedConn reads the head line by line and then hands the rest of its buffer on as bytes.
 * WsConnection is the server side of one WebSocket (RFC 6455): a reader thread turns the phone's
 * masked frames into TextReceived and BinaryReceived, and a writer thread drains a queue of
 * outgoing frames. A screen frame still waiting in the queue is replaced by a newer one, so a
 * slow phone gets the latest picture instead of a growing backlog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace brideRio
{
    /// <summary>
    /// Holds one parsed request head. Query keys compare ordinally, so they are case-sensitive.
    /// Headers compare ignoring case, so a lookup for "upgrade" also finds a header sent as
    /// "Upgrade".
    /// </summary>
    internal sealed class HttpRequest
    {
        public string Method = "";
        public string RawPath = "";
        public string Path = "";
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>없으면 "".</summary>
        public string QueryValue(string key)
        {
            string v;
            // A key that is stored with a null value is treated like a missing key, so callers
            // always get a non-null string.
            return Query.TryGetValue(key, out v) && v != null ? v : "";
        }
    }

    /// <summary>
    /// Reads through one 8 KiB buffer that ReadLine and Read share. Bytes fetched while looking for
    /// the end of the request head are not lost: whatever follows the blank line stays in _buf
    /// between _pos and _len, and Read hands it out before touching the stream again.
    /// </summary>
    internal sealed class BufferedConn
    {
        readonly Stream _stream;
        readonly byte[] _buf = new byte[8192];
        /// <summary>
        /// _pos is the next unread byte and _len is the count of valid bytes in _buf. When _pos
        /// &gt;= _len the buffer is used up.
        /// </summary>
        int _pos, _len;

        public BufferedConn(Stream stream) { _stream = stream; }

        /// <summary>
        /// Refills from the start of the buffer with one Read call, which may return fewer than
        /// 8192 bytes. At end of stream Read gives 0, so _len becomes 0 and this returns false.
        /// </summary>
        bool Fill()
        {
            _pos = 0;
            _len = _stream.Read(_buf, 0, _buf.Length);
            return _len > 0;
        }

        /// <summary>CRLF 또는 LF 까지 한 줄. 스트림이 끝났으면 null, max 자를 넘으면 예외.</summary>
        public string ReadLine(int max)
        {
            MemoryStream line = new MemoryStream();
            while (true)
            {
                // At end of stream, a last line with no newline is still returned. Only an empty
                // remainder gives null, so a blank CRLF line returns "" and not null.
                if (_pos >= _len && !Fill())
                    return line.Length == 0 ? null : Encoding.UTF8.GetString(line.ToArray());
                byte b = _buf[_pos++];
                if (b == '\n') break;
                // The check runs before each byte is stored, so the \r also counts toward max.
                // With max 4, "abcd\r\n" throws when the \r arrives, because the line already
                // holds 4 bytes.
                if (line.Length >= max) throw new IOException("요청 줄이 너무 깁니다.");
                line.WriteByte(b);
            }
            byte[] a = line.ToArray();
            // Only one trailing \r is dropped, so lines ending in CRLF and in a bare LF give the
            // same text. A \r anywhere else in the line is kept.
            int n = a.Length > 0 && a[a.Length - 1] == '\r' ? a.Length - 1 : a.Length;
            return Encoding.UTF8.GetString(a, 0, n);
        }

        /// <summary>남은 버퍼를 먼저, 그다음 스트림에서. 끝이면 0.</summary>
        public int Read(byte[] dest, int off, int count)
        {
            // Never reads the stream while buffered bytes remain, so a call can return fewer than
            // count bytes. ReadFull loops over this.
            if (_pos >= _len && !Fill()) return 0;
            int n = Math.Min(count, _len - _pos);
            Buffer.BlockCopy(_buf, _pos, dest, off, n);
            _pos += n;
            return n;
        }

        /// <summary>count 바이트를 다 채우면 true, 도중에 끝나면 false.</summary>
        public bool ReadFull(byte[] dest, int off, int count)
        {
            // A count of zero returns true at once, without reading.
            while (count > 0)
            {
                int n = Read(dest, off, count);
                if (n <= 0) return false;
                off += n;
                count -= n;
            }
            return true;
        }
    }

    /// <summary>
    /// Runs two background threads per connection. ReadLoop parses incoming frames and raises the
    /// events on its own thread, and WriteLoop sends queued frames one at a time. _queue is both
    /// the outgoing queue and the monitor that guards _waitingFrame, _writing and _open. Every
    /// change to that state is signalled with PulseAll, which wakes the writer, Flush and anyone
    /// waiting on a close.
    /// </summary>
    internal sealed class WsConnection
    {
        /// <summary>한 메시지의 최대 크기. 그보다 크면 연결을 닫는다.</summary>
        const long MaxMessage = 64L << 20;

        /// <summary>보낼 프레임 하나. 화면 프레임은 큐에서 기다리는 동안 새것으로 바뀔 수 있다.</summary>
        sealed class Outgoing { public byte[] Data; }

        readonly TcpClient _client;
        readonly NetworkStream _stream;
        readonly BufferedConn _in;
        readonly Queue<Outgoing> _queue = new Queue<Outgoing>();
        readonly object _writeLock = new object();
        /// <summary>
        /// Points at the one screen frame still sitting in the queue. It becomes null once
        /// WriteLoop dequeues that frame.
        /// </summary>
        Outgoing _waitingFrame;
        /// <summary>
        /// True while WriteLoop holds a dequeued item outside the lock. Flush waits on this flag,
        /// so an item that is still being written counts as not yet sent.
        /// </summary>
        bool _writing;
        /// <summary>
        /// Volatile because IsOpen and the ReadLoop condition read it without taking the _queue
        /// lock.
        /// </summary>
        volatile bool _open = true;
        /// <summary>
        /// Starts at 0. The first Close swaps it to 1 with Interlocked.Exchange, so the body of
        /// Close runs once even if the reader, the writer and a caller all close together.
        /// </summary>
        int _closed;

        /// <summary>
        /// TextReceived and BinaryReceived fire on the reader thread, once per complete message. No
        /// further frames are read until the handler returns.
        /// </summary>
        public event Action<WsConnection, string> TextReceived;
        public event Action<WsConnection, byte[]> BinaryReceived;
        /// <summary>
        /// Fires once, on whichever thread called Close first.
        /// </summary>
        public event Action<WsConnection> Closed;

        public object Tag;
        public string RemoteAddress { get; private set; }
        public bool IsOpen { get { return _open; } }

        public WsConnection(TcpClient client, NetworkStream stream, BufferedConn input)
        {
            _client = client;
            _stream = stream;
            _in = input;
            // Reading RemoteEndPoint can throw when the socket is already gone. In that case the
            // address is left empty and the constructor still succeeds.
            try { RemoteAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(); }
            catch { RemoteAddress = ""; }
        }

        /// <summary>
        /// Frames queued by the Send methods go out only once this thread runs. As a background
        /// thread it does not keep the process alive.
        /// </summary>
        public void StartWriter()
        {
            Thread t = new Thread(WriteLoop);
            t.IsBackground = true;
            t.Name = "brideRio-ws-write";
            t.Start();
        }

        /// <summary>
        /// Events can fire as soon as this thread starts, so handlers attached afterwards may miss
        /// the first messages.
        /// </summary>
        public void StartReading()
        {
            Thread t = new Thread(ReadLoop);
            t.IsBackground = true;
            t.Name = "brideRio-ws-read";
            t.Start();
        }

        /// <summary>
        /// Opcode 1 is a text frame. A null string is sent as an empty text message.
        /// </summary>
        public bool SendText(string text) { return Enqueue(Encode(1, Encoding.UTF8.GetBytes(text ?? ""))); }

        /// <summary>
        /// Opcode 2 is a binary frame, which goes out in order after earlier sends.
        /// </summary>
        public bool SendBinary(byte[] data) { return Enqueue(Encode(2, data)); }

        /// <summary>화면 프레임: 아직 못 보낸 프레임이 큐에 있으면 그 자리를 새 프레임으로 바꾼다.</summary>
        public bool SendFrameData(byte[] data)
        {
            // The frame is encoded before taking the lock, so encoding a large picture does not
            // hold up the writer or other senders.
            byte[] frame = Encode(2, data);
            lock (_queue)
            {
                if (!_open) return false;
                // Replacing Data keeps the frame's place in the queue. If frames A and then B
                // arrive while the writer is busy, only B is sent, at A's position, and other
                // messages queued around it keep their order.
                if (_waitingFrame != null) { _waitingFrame.Data = frame; return true; }
                _waitingFrame = new Outgoing { Data = frame };
                _queue.Enqueue(_waitingFrame);
                // PulseAll wakes WriteLoop, and also any Flush waiting on the same monitor; Flush
                // simply rechecks its condition.
                Monitor.PulseAll(_queue);
                return true;
            }
        }

        /// <summary>
        /// Returns false once Close has cleared _open, so sends made after closing are dropped
        /// instead of queued.
        /// </summary>
        bool Enqueue(byte[] frame)
        {
            lock (_queue)
            {
                if (!_open) return false;
                _queue.Enqueue(new Outgoing { Data = frame });
                Monitor.PulseAll(_queue);
                return true;
            }
        }

        /// <summary>큐가 다 나갈 때까지 최대 ms 기다린다.</summary>
        public void Flush(int ms)
        {
            // The deadline is wall-clock time. Each wait is capped at the time left, so the method
            // returns after about ms milliseconds even if nothing pulses the monitor.
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            lock (_queue)
            {
                // Returns as soon as the queue is empty and the writer is idle, or as soon as the
                // connection closes.
                while (_open && (_queue.Count > 0 || _writing))
                {
                    int left = (int)(until - DateTime.Now).TotalMilliseconds;
                    if (left <= 0) return;
                    Monitor.Wait(_queue, left);
                }
            }
        }

        /// <summary>
        /// The loop ends quietly when _open turns false. A write failure goes to the catch, which
        /// closes the connection.
        /// </summary>
        void WriteLoop()
        {
            try
            {
                while (true)
                {
                    Outgoing item;
                    lock (_queue)
                    {
                        // Clearing _writing and pulsing at the top of each turn tells Flush that
                        // the previous item has been fully written.
                        _writing = false;
                        Monitor.PulseAll(_queue);
                        while (_open && _queue.Count == 0) Monitor.Wait(_queue);
                        // On close, any frames still in the queue are dropped unsent.
                        if (!_open) return;
                        item = _queue.Dequeue();
                        // Once the pending screen frame leaves the queue, the next SendFrameData
                        // queues a new entry. This stops it from changing bytes that are already
                        // being written.
                        if (item == _waitingFrame) _waitingFrame = null;
                        _writing = true;
                    }
                    // The write happens outside the _queue lock, so senders never wait on the
                    // network. _writeLock keeps the close frame from WriteNow from landing in the
                    // middle of a half-written frame.
                    lock (_writeLock) _stream.Write(item.Data, 0, item.Data.Length);
                }
            }
            catch (Exception) { Close(); }
        }

        /// <summary>
        /// Reads one frame per turn: two head bytes, an optional 16- or 64-bit length, an optional
        /// 4-byte mask key, then the payload. Ping, pong and close are handled at once, even
        /// between the fragments of a message. Data fragments collect in message until a frame with
        /// FIN set arrives. Any break or exception ends the loop and closes the connection.
        /// </summary>
        void ReadLoop()
        {
            MemoryStream message = null;
            int messageOp = 0;
            byte[] head = new byte[8];
            try
            {
                while (_open)
                {
                    // A clean end of stream between frames ends the loop normally.
                    if (!_in.ReadFull(head, 0, 2)) break;
                    bool fin = (head[0] & 0x80) != 0;
                    int op = head[0] & 0x0F;
                    bool masked = (head[1] & 0x80) != 0;
                    long len = head[1] & 0x7F;
                    if (len == 126)
                    {
                        if (!_in.ReadFull(head, 0, 2)) break;
                        // The 16-bit length is big-endian, so the bytes 0x01 0x2C give 300.
                        len = (head[0] << 8) | head[1];
                    }
                    else if (len == 127)
                    {
                        if (!_in.ReadFull(head, 0, 8)) break;
                        len = 0;
                        // The 64-bit length is big-endian. If the top bit is set, len turns
                        // negative, and the next check rejects it.
                        for (int i = 0; i < 8; i++) len = (len << 8) | head[i];
                    }
                    // A frame longer than 64 MiB ends the connection before any payload buffer is
                    // allocated.
                    if (len < 0 || len > MaxMessage) break;
                    byte[] mask = new byte[4];
                    // An unmasked frame skips reading a key, and its payload is used as received.
                    if (masked && !_in.ReadFull(mask, 0, 4)) break;
                    byte[] payload = new byte[len];
                    if (!_in.ReadFull(payload, 0, payload.Length)) break;
                    // XORs each byte with mask[i & 3], which is i mod 4 for non-negative i, so the
                    // four key bytes repeat across the payload.
                    if (masked) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i & 3];

                    if (op == 8) break;   // 닫기: Close 가 닫기 프레임으로 답한다
                    // A ping is answered with a pong (opcode 10) that carries the same payload.
                    // The pong is queued behind frames that are already waiting.
                    if (op == 9) { Enqueue(Encode(10, payload)); continue; }
                    if (op == 10) continue;
                    // A new text or binary frame starts a fresh message, and any unfinished
                    // fragments are discarded.
                    if (op == 1 || op == 2)
                    {
                        message = new MemoryStream();
                        messageOp = op;
                    }
                    else if (op != 0 || message == null) break;
                    message.Write(payload, 0, payload.Length);
                    // The running total is checked as well, because many frames that each pass the
                    // per-frame limit could still add up to more than 64 MiB.
                    if (message.Length > MaxMessage) break;
                    if (!fin) continue;
                    // message is cleared before the handler runs. A continuation frame that
                    // arrives without a new start frame then ends the connection.
                    byte[] whole = message.ToArray();
                    message = null;
                    if (messageOp == 1)
                    {
                        Action<WsConnection, string> h = TextReceived;
                        // Encoding.UTF8 replaces invalid byte sequences with replacement
                        // characters instead of throwing.
                        if (h != null) h(this, Encoding.UTF8.GetString(whole));
                    }
                    else
                    {
                        Action<WsConnection, byte[]> h = BinaryReceived;
                        if (h != null) h(this, whole);
                    }
                }
            }
            catch (Exception) { }
            // Reached on end of stream, on a protocol break or on a handler exception. Close then
            // sends the close frame and raises Closed.
            Close();
        }

        /// <summary>큐를 거치지 않고 바로 쓴다(닫기 프레임). 쓰는 중이면 잠깐만 기다린다.</summary>
        void WriteNow(byte[] frame)
        {
            // Waits at most 500 ms for a write in progress. If the writer is stuck on a slow peer,
            // the close frame is skipped and the socket is closed anyway.
            if (!Monitor.TryEnter(_writeLock, 500)) return;
            try { _stream.Write(frame, 0, frame.Length); }
            catch { }
            finally { Monitor.Exit(_writeLock); }
        }

        /// <summary>두 번 불러도 된다. Closed 는 한 번만 알린다.</summary>
        public void Close()
        {
            // Only the first caller gets past this line; later calls return at once.
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            lock (_queue)
            {
                // _open is cleared under the lock, so the writer and Flush both see it, and no
                // frame can enter the queue after this point.
                _open = false;
                Monitor.PulseAll(_queue);
            }
            WriteNow(Encode(8, new byte[] { 0x03, 0xE8 }));   // 1000 정상 종료
            // Closing the client breaks any blocking Read or Write. That ends the other loop,
            // whose own call to Close returns at once.
            try { _client.Close(); }
            catch { }
            Action<WsConnection> h = Closed;
            if (h != null) h(this);
        }

        /// <summary>
        /// Builds an unmasked server frame with FIN set. A payload under 126 bytes gets a 2-byte
        /// head: 100 bytes gives 0x81 or 0x82, then 0x64. Up to 65535 bytes uses the marker 126
        /// plus a 16-bit length: 300 bytes gives 0x7E 0x01 0x2C. Anything larger uses 127 plus a
        /// 64-bit big-endian length.
        /// </summary>
        static byte[] Encode(int op, byte[] payload)
        {
            int len = payload.Length;
            int headLen = len < 126 ? 2 : (len <= 0xFFFF ? 4 : 10);
            byte[] f = new byte[headLen + len];
            f[0] = (byte)(0x80 | op);
            if (len < 126) f[1] = (byte)len;
            else if (len <= 0xFFFF)
            {
                f[1] = 126;
                f[2] = (byte)(len >> 8);
                f[3] = (byte)len;
            }
            else
            {
                f[1] = 127;
                // Shifting as a long makes the shifts by 56, 48, 40 and 32 give zero bytes for an
                // int length. For example, 70000 is written as 00 00 00 00 00 01 11 70.
                for (int i = 0; i < 8; i++) f[2 + i] = (byte)((long)len >> (56 - 8 * i));
            }
            Buffer.BlockCopy(payload, 0, f, headLen, len);
            return f;
        }
    }
}
