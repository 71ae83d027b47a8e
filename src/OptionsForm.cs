/*
 * Two fixed-size modal dialogs built entirely in code. OptionsForm loads the stream and folder
 * values from Settings into range-limited controls. Only when OK is clicked does it write them
 * back to Settings and copy the stream fields into MirrorConfig, so Cancel leaves both unchanged.
 * The chosen folder is normalised: an empty entry, or one that resolves to the default path,
 * resets the saved folder instead of being stored. AboutForm lists the changelog, the port and the
 * receive folder, and on request downloads JSON from the configured update address and compares
 * its version with the built-in one, reporting the result as text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace brideRio {
    sealed class OptionsForm : Form {
        /// <summary>
        /// Both s and cfg are captured by the OK handler and changed in place, so the caller sees
        /// the new values once ShowDialog returns OK.
        /// </summary>
        public OptionsForm(Settings s, MirrorConfig cfg) {
            Text = "설정 — 화질 · FPS · 저장 폴더";
            ClientSize = new Size(470, 430);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Malgun Gothic", 9.5f);

            Label l1 = new Label(); l1.Text = "화질 (10~95)"; l1.Left = 20; l1.Top = 22; l1.Width = 150;
            NumericUpDown qN = new NumericUpDown(); qN.Left = 200; qN.Top = 18; qN.Width = 90;
            // The stored value is clamped first because NumericUpDown.Value throws outside
            // Minimum..Maximum; a stored quality of 120, for example, shows as 95.
            qN.Minimum = 10; qN.Maximum = 95; qN.Value = Math.Max(10, Math.Min(95, s.Quality));
            Label l2 = new Label(); l2.Text = "초당 프레임 (2~30)"; l2.Left = 20; l2.Top = 62; l2.Width = 150;
            NumericUpDown fN = new NumericUpDown(); fN.Left = 200; fN.Top = 58; fN.Width = 90;
            fN.Minimum = 2; fN.Maximum = 30; fN.Value = Math.Max(2, Math.Min(30, s.Fps));
            Label l3 = new Label(); l3.Text = "최대 해상도"; l3.Left = 20; l3.Top = 102; l3.Width = 150;
            ComboBox mC = new ComboBox(); mC.Left = 200; mC.Top = 98; mC.Width = 120;
            mC.DropDownStyle = ComboBoxStyle.DropDownList;
            mC.Items.Add("720 (가볍게)"); mC.Items.Add("1080 (권장)"); mC.Items.Add("1440 (선명하게)");
            // Any stored MaxDim falls into one of three buckets: 1400 and up picks the 1440 item,
            // 1000–1399 picks 1080, and anything lower picks 720. A stored 1200 therefore shows as
            // 1080, and saving writes 1080 back.
            mC.SelectedIndex = s.MaxDim >= 1400 ? 2 : (s.MaxDim >= 1000 ? 1 : 0);
            CheckBox tun = new CheckBox(); tun.Text = "외부 인터넷 접속 사용 (cloudflared)";
            tun.Left = 20; tun.Top = 140; tun.Width = 340; tun.Checked = s.PublicTunnel;

            Label la = new Label(); la.Text = "📁 받은 파일 저장 폴더"; la.Left = 20; la.Top = 176; la.Width = 200;
            la.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
            TextBox dir = new TextBox(); dir.Left = 20; dir.Top = 200; dir.Width = 430;
            // The box is read-only, so the path changes only through the picker or the reset
            // button.
            dir.ReadOnly = true; dir.Text = s.EffectiveSaveDir();
            Button pick = new Button(); pick.Text = "폴더 선택..."; pick.Left = 20; pick.Top = 230; pick.Width = 140;
            pick.Click += delegate {
                using (FolderBrowserDialog f = new FolderBrowserDialog()) {
                    f.Description = "받은 파일을 저장할 폴더를 고르세요";
                    f.ShowNewFolderButton = true;
                    // The current folder is preselected only if it exists. Path errors from
                    // malformed text are swallowed so the dialog still opens at its default
                    // location.
                    try { string cur = dir.Text.Trim(); if (cur.Length > 0 && Directory.Exists(cur)) f.SelectedPath = cur; } catch { }
                    // Cancelling, or getting an empty selection, keeps the previous text.
                    if (f.ShowDialog(this) == DialogResult.OK && f.SelectedPath.Length > 0) dir.Text = f.SelectedPath;
                }
            };
            Button resetBtn = new Button(); resetBtn.Text = "기본 폴더로 되돌리기"; resetBtn.Left = 170; resetBtn.Top = 230; resetBtn.Width = 160;
            // This only changes the text box; Settings is not touched until OK.
            resetBtn.Click += delegate { dir.Text = Settings.DefaultSaveDir(); };
            Label ladesc = new Label(); ladesc.Text = "받은 파일은 이 폴더에 저장됩니다. 기본은 내 Downloads\\brideRio 입니다.";
            ladesc.Left = 20; ladesc.Top = 262; ladesc.Width = 430; ladesc.Height = 30; ladesc.ForeColor = Color.DimGray;

            Label note = new Label();
            note.Text = "화질이 높으면 더 선명하지만 데이터를 많이 씁니다.\n5G에서는 720~1080, FPS 10~15를 권장합니다.";
            note.Left = 20; note.Top = 298; note.Width = 430; note.Height = 44; note.ForeColor = Color.DimGray;

            Button ok = new Button(); ok.Text = "확인"; ok.DialogResult = DialogResult.OK; ok.Left = 250; ok.Top = 356; ok.Width = 90;
            Button no = new Button(); no.Text = "취소"; no.DialogResult = DialogResult.Cancel; no.Left = 346; no.Top = 356; no.Width = 90;

            Controls.Add(l1); Controls.Add(qN); Controls.Add(l2); Controls.Add(fN); Controls.Add(l3); Controls.Add(mC);
            Controls.Add(tun); Controls.Add(la); Controls.Add(dir); Controls.Add(pick); Controls.Add(resetBtn); Controls.Add(ladesc);
            Controls.Add(note); Controls.Add(ok); Controls.Add(no);
            // Enter and Esc map to these buttons, and each button's DialogResult closes the form
            // after its Click handlers have run.
            AcceptButton = ok; CancelButton = no;
            ok.Click += delegate {
                s.Quality = (int)qN.Value;
                s.Fps = (int)fN.Value;
                s.MaxDim = mC.SelectedIndex == 0 ? 720 : (mC.SelectedIndex == 1 ? 1080 : 1440);
                // Preset is derived from quality, with the flag true from 80 up, and FpsChoice is
                // then derived from that preset and the fps. Preset must therefore be assigned
                // before FpsChoice is computed.
                s.Preset = StreamPreset.PresetForQuality(s.Quality, s.Quality >= 80);
                s.FpsChoice = StreamPreset.FpsChoiceForFps(s.Preset, s.Fps);
                s.PublicTunnel = tun.Checked;
                string d = dir.Text == null ? "" : dir.Text.Trim();
                // An empty path, or one equal to the default, resets the folder instead of being
                // stored. For example, the default path with an added trailing backslash compares
                // equal, so Settings keeps following the default.
                if (d.Length == 0 || SameDir(d, Settings.DefaultSaveDir())) s.ResetSaveDir();
                else s.SaveDir = d;
                // MirrorConfig receives the stream and tunnel fields but not the save folder.
                cfg.Quality = s.Quality; cfg.Fps = s.Fps; cfg.MaxDim = s.MaxDim;
                cfg.Preset = s.Preset; cfg.FpsChoice = s.FpsChoice; cfg.PublicTunnel = s.PublicTunnel;
            };
        }
        /// <summary>
        /// Compares full paths after trimming trailing separators, ignoring case. If GetFullPath
        /// throws on invalid input, it returns false, so the OK handler stores that text as a
        /// custom folder.
        /// </summary>
        static bool SameDir(string a, string b) {
            try {
                string x = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string y = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }
    }

    sealed class AboutForm : Form {
        public AboutForm(Settings s, MirrorServer server) {
            Text = "정보 — brideRio";
            ClientSize = new Size(560, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Malgun Gothic", 10f);
            BackColor = Color.White;

            Label title = new Label();
            title.Text = "brideRio";
            title.Font = new Font("Malgun Gothic", 18f, FontStyle.Bold);
            title.Left = 24; title.Top = 18; title.Width = 300; title.Height = 38;

            Label ver = new Label();
            ver.Text = "v1.1.9";
            ver.Font = new Font("Malgun Gothic", 10f, FontStyle.Bold);
            ver.ForeColor = Color.White;
            ver.BackColor = Color.FromArgb(59, 130, 246);
            ver.TextAlign = ContentAlignment.MiddleCenter;
            ver.Left = 336; ver.Top = 26; ver.Width = 92; ver.Height = 24;

            Label dl = new Label();
            dl.Text = "제작자 norvatro";
            dl.ForeColor = Color.DimGray;
            dl.Left = 26; dl.Top = 56; dl.Width = 470;

            Label headline = new Label();
            // Changelog.Count drives both this heading and the list loop below.
            headline.Text = Changelog.HistoryTitle + " · " + Changelog.Count + "개 버전";
            headline.Font = new Font("Malgun Gothic", 10f, FontStyle.Bold);
            headline.ForeColor = Color.FromArgb(200, 70, 70);
            headline.Left = 24; headline.Top = 86; headline.Width = 470;

            ListBox notes = new ListBox();
            notes.Left = 22; notes.Top = 110; notes.Width = 508; notes.Height = 300;
            notes.BorderStyle = BorderStyle.FixedSingle;
            notes.Font = new Font("Malgun Gothic", 9.5f);
            // SelectionMode.None makes the list display-only.
            notes.SelectionMode = SelectionMode.None;
            notes.HorizontalScrollbar = false;
            for (int i = 0; i < Changelog.Count; i++) {
                string t = Changelog.Line(i);
                // The entry that Changelog.IsLatest reports gets an arrow prefix and a
                // current-version suffix.
                if (Changelog.IsLatest(i)) t = "▸ " + t + "   (" + Changelog.Current + ")";
                notes.Items.Add(t);
            }

            Label help = new Label();
            help.Text = Changelog.GuideHint;
            help.ForeColor = Color.Gray;
            help.Font = new Font("Malgun Gothic", 8.5f);
            help.Left = 24; help.Top = 416; help.Width = 508;

            Label info = new Label();
            info.Left = 24; info.Top = 440; info.Width = 512; info.Height = 34;
            info.ForeColor = Color.DimGray;
            info.AutoEllipsis = true;
            // Port and folder are read once at construction; the update check later overwrites
            // this same label.
            info.Text = "포트 " + server.Port + " · 받은 파일 " + s.EffectiveSaveDir();

            Button upd = new Button(); upd.Text = "업데이트 확인"; upd.Left = 22; upd.Top = 478; upd.Width = 140;
            Button ok = new Button(); ok.Text = "닫기"; ok.DialogResult = DialogResult.OK; ok.Left = 430; ok.Top = 478; ok.Width = 100;

            Controls.Add(title); Controls.Add(ver); Controls.Add(dl); Controls.Add(headline); Controls.Add(notes);
            Controls.Add(help);
            Controls.Add(info); Controls.Add(upd); Controls.Add(ok);
            AcceptButton = ok;
            // DoEvents lets the "checking" text repaint before the synchronous download blocks the
            // UI thread. The returned message then replaces the port/folder line.
            upd.Click += delegate { info.Text = "확인 중..."; Application.DoEvents(); info.Text = CheckUpdate(s.UpdateUrl); };
        }

        /// <summary>
        /// Always returns a message instead of throwing. A null or empty address returns without
        /// any network access.
        /// </summary>
        static string CheckUpdate(string url) {
            if (string.IsNullOrEmpty(url)) return "업데이트 주소가 설정되지 않았습니다. 새 버전은 받은 곳에서 확인해 주세요.";
            try {
                using (WebClient wc = new WebClient()) {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers["User-Agent"] = "brideRio/1.1.9";
                    string body = wc.DownloadString(url);
                    Dictionary<string, object> o = Json.ParseObject(body);
                    if (o == null) return "업데이트 정보를 읽을 수 없습니다.";
                    string remote = Json.Str(o, "version", "");
                    string notes = Json.Str(o, "notes", "");
                    // Falls back to the "note" key when "notes" is missing or empty.
                    if (notes.Length == 0) notes = Json.Str(o, "note", "");
                    if (remote.Length == 0) return "업데이트 정보에 버전이 없습니다.";
                    // This is an exact string comparison with the built-in version; any other
                    // non-empty value gets the new-version message.
                    if (remote == "1.1.9") return "최신 버전입니다. (v1.1.9)";
                    return "새 버전 v" + remote + " 이 있습니다. " + notes;
                }
            } catch (Exception ex) {
                // Download, HTTP and parse exceptions become a failure message that carries the
                // exception text.
                return "업데이트 확인 실패: " + ex.Message;
            }
        }
    }
}
