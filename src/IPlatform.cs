/*
 * Abstracts Windows-specific actions: setting clipboard text, handling files or clipboard text
 * from a controlling device, and the receive folder.
 */
using System.Windows.Forms;

namespace brideRio {
    // 플랫폼(윈도우) 전용 기능에 대한 추상.
    interface IPlatform {
        void SetClipboardText(string text);
        // 제어기기로부터 파일/클립보드가 도착했을 때의 알림·저장을 담당한다.
        void NotifyFile(DeviceSession from, string path);
        void NotifyClipboard(DeviceSession from, string text);
        // 받은 파일을 보관할 폴더.
        string IncomingDir { get; }
    }
}
