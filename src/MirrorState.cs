/*
 * Data holders for connected devices and file transfers. DeviceSession keeps one phone's identity,
 * role, screen size, counters, its connection and last frame, plus its incoming and outgoing
 * transfers keyed by id. IncomingFile tracks a received file written to a temp path, and
 * TransferJob tracks a file being sent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace brideRio
{
    internal sealed class IncomingFile
    {
        public string Id = "";
        public string Name = "";
        public long Size;
        public string TempPath = "";
        /// <summary>
        /// Stays open while chunks arrive; Received counts the bytes written so far against Size.
        /// </summary>
        public FileStream Stream;
        public long Received;
        public DateTime LastProgress = DateTime.MinValue;
    }

    internal sealed class DeviceSession
    {
        public string Id = "";
        public string Name = "";      // 폰 표시 이름
        public string Code = "";      // 사용자 코드(이름)
        public string Pin = "";
        public string Role = "host";  // host | viewer
        /// <summary>
        /// A viewer gets a suffix added to its name, and any other role shows the plain Name.
        /// </summary>
        public string DisplayName { get { return Role == "viewer" ? Name + " (조종)" : Name; } }
        public string Model = "";
        public string Remote = "";
        public int ScreenW = 1080, ScreenH = 2400;
        /// <summary>
        /// Stays -1 until a battery level is set.
        /// </summary>
        public int Battery = -1;
        public bool Sharing;
        public bool Accessibility;
        public int Quality = 70, Fps = 15;
        public DateTime ConnectedAt = DateTime.Now;
        public WsConnection Conn;
        public long FramesIn, BytesIn, BytesOut;
        public byte[] LastFrame;
        public int LastFrameW, LastFrameH;
        public string WatchTarget = ""; // 이 기기가 열람 중인 폰 id
        /// <summary>
        /// Ordinal comparers match transfer ids exactly and case-sensitively.
        /// </summary>
        public Dictionary<string, IncomingFile> Incoming = new Dictionary<string, IncomingFile>(StringComparer.Ordinal);
        public Dictionary<string, TransferJob> Sending = new Dictionary<string, TransferJob>(StringComparer.Ordinal);
    }

    internal sealed class TransferJob
    {
        public string Id = "";
        public string FileName = "";
        public string TargetId = "";
        public long Size;
        public long Sent;
        /// <summary>
        /// Volatile so a cancel set on one thread is seen by the thread doing the send.
        /// </summary>
        public volatile bool Cancel;
    }
}
