/*
 * Edits the per-person fixed codes and the one-time code kept in the shared MirrorConfig, and
 * writes a setup message built from them into a read-only box. Adding, editing and deleting change
 * _cfg.People in place and then reload the list, which selects the first row and rebuilds the
 * message; selecting a row copies it into the edit boxes. Codes are stored in their NormalizeCode
 * form and compared in that form, so two entries that normalize alike count as duplicates. Nothing
 * in this form writes the configuration out; the changes live in the MirrorConfig object it was
 * given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace brideRio
{
    internal sealed class CodeForm : Form
    {
        /// <summary>
        /// Shared with the caller and changed directly by this form.
        /// </summary>
        private readonly MirrorConfig _cfg;
        /// <summary>
        /// Preferred for the message and the open button when non-empty; an empty value means the
        /// external address is not ready, and _lanUrl is used instead. It must not be null, since
        /// Length is read.
        /// </summary>
        private readonly string _publicUrl;
        private readonly string _lanUrl;
        private readonly int _port;

        private readonly ListView _list;
        private readonly TextBox _name;
        private readonly TextBox _code;
        private readonly TextBox _note;
        private readonly Label _otpLabel;
        private readonly TextBox _guide;

        public CodeForm(MirrorConfig cfg, string publicUrl, string lanUrl, int port, IWin32Window owner)
        {
            _cfg = cfg;
            _publicUrl = publicUrl;
            _lanUrl = lanUrl;
            _port = port;

            Text = "사람별 코드 관리 — brideRio";
            ClientSize = new Size(760, 640);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(700, 600);
            Font = new Font("Malgun Gothic", 9.5f);

            var lead = new Label();
            lead.Text = "사람마다 고정 코드를 정해 두면, 그 폰에서는 [연결하기] 한 번으로 붙습니다."
                + "  (코드는 한글·영문·숫자 2~20자 — 예: 엄마, 1004, MOM-7F3K)";
            lead.Dock = DockStyle.Top; lead.Height = 34; lead.Padding = new Padding(10, 10, 10, 0);

            _list = new ListView();
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.GridLines = true;
            _list.Dock = DockStyle.Top;
            _list.Height = 170;
            _list.Columns.Add("이름", 150);
            _list.Columns.Add("코드", 150);
            _list.Columns.Add("메모", 380);
            // Also fires when a selection is cleared; LoadSelected returns early then, leaving the
            // boxes as they were.
            _list.SelectedIndexChanged += delegate { LoadSelected(); };

            // 입력칸
            var inputs = new Panel();
            inputs.Dock = DockStyle.Top; inputs.Height = 82;

            var lblName = new Label(); lblName.Text = "이름"; lblName.Left = 10; lblName.Top = 14; lblName.Width = 46;
            _name = new TextBox(); _name.Left = 58; _name.Top = 10; _name.Width = 130;

            var lblCode = new Label(); lblCode.Text = "코드"; lblCode.Left = 200; lblCode.Top = 14; lblCode.Width = 46;
            _code = new TextBox(); _code.Left = 248; _code.Top = 10; _code.Width = 160;
            _code.Font = new Font("Consolas", 11f, FontStyle.Bold);

            var lblNote = new Label(); lblNote.Text = "메모"; lblNote.Left = 420; lblNote.Top = 14; lblNote.Width = 46;
            _note = new TextBox(); _note.Left = 462; _note.Top = 10; _note.Width = 170;

            var btnAdd = new Button(); btnAdd.Text = "추가"; btnAdd.Left = 10; btnAdd.Top = 44; btnAdd.Width = 90;
            btnAdd.Click += delegate { AddPerson(); };

            var btnSave = new Button(); btnSave.Text = "수정"; btnSave.Left = 106; btnSave.Top = 44; btnSave.Width = 90;
            btnSave.Click += delegate { SavePerson(); };

            var btnDel = new Button(); btnDel.Text = "삭제"; btnDel.Left = 202; btnDel.Top = 44; btnDel.Width = 90;
            btnDel.Click += delegate { DeletePerson(); };

            var btnRand = new Button(); btnRand.Text = "코드 자동 만들기"; btnRand.Left = 298; btnRand.Top = 44; btnRand.Width = 140;
            // Only fills the code box; the code is stored once Add or Edit is pressed.
            btnRand.Click += delegate { _code.Text = NewFixedCode(); };

            inputs.Controls.Add(lblName); inputs.Controls.Add(_name);
            inputs.Controls.Add(lblCode); inputs.Controls.Add(_code);
            inputs.Controls.Add(lblNote); inputs.Controls.Add(_note);
            inputs.Controls.Add(btnAdd); inputs.Controls.Add(btnSave); inputs.Controls.Add(btnDel); inputs.Controls.Add(btnRand);

            // 한 번 쓰는 코드
            var otpBar = new Panel();
            otpBar.Dock = DockStyle.Top; otpBar.Height = 46; otpBar.Padding = new Padding(10, 6, 10, 0);
            _otpLabel = new Label(); _otpLabel.Left = 10; _otpLabel.Top = 12; _otpLabel.Width = 380;
            var btnOtp = new Button(); btnOtp.Text = "일회용 코드 새로 만들기 (15분)"; btnOtp.Left = 400; btnOtp.Top = 6; btnOtp.Width = 210;
            btnOtp.Click += delegate { MakeOtp(); };
            otpBar.Controls.Add(_otpLabel);
            otpBar.Controls.Add(btnOtp);

            var guideLabel = new Label();
            guideLabel.Text = "폰으로 보낼 안내문 (카카오톡에 붙여 넣으세요)";
            guideLabel.Dock = DockStyle.Top; guideLabel.Height = 26; guideLabel.Padding = new Padding(10, 6, 10, 0);

            _guide = new TextBox();
            _guide.Multiline = true; _guide.ReadOnly = true; _guide.ScrollBars = ScrollBars.Vertical;
            _guide.Dock = DockStyle.Fill;
            _guide.Font = new Font("Malgun Gothic", 9.5f);
            _guide.BackColor = Color.White;

            var bottom = new Panel();
            bottom.Dock = DockStyle.Bottom; bottom.Height = 46;
            var btnCopy = new Button(); btnCopy.Text = "안내문 복사"; btnCopy.Dock = DockStyle.Left; btnCopy.Width = 130;
            btnCopy.Click += delegate { CopyGuide(); };
            var btnOpen = new Button(); btnOpen.Text = "외부 주소 열어 보기"; btnOpen.Dock = DockStyle.Left; btnOpen.Width = 150;
            btnOpen.Click += delegate { OpenUrl(); };
            // With DialogResult set, this button closes the form when shown modally.
            var btnClose = new Button(); btnClose.Text = "닫기"; btnClose.DialogResult = DialogResult.OK;
            btnClose.Dock = DockStyle.Right; btnClose.Width = 110;
            bottom.Controls.Add(btnClose); bottom.Controls.Add(btnOpen); bottom.Controls.Add(btnCopy);

            // Docking runs from the last-added control backwards: bottom bar first, then lead,
            // list, inputs, one-time bar and guide label stacked downward, and finally the guide
            // box filling the rest.
            Controls.Add(_guide);
            Controls.Add(guideLabel);
            Controls.Add(otpBar);
            Controls.Add(inputs);
            Controls.Add(_list);
            Controls.Add(lead);
            Controls.Add(bottom);

            // Fills the list, label and message from the existing configuration when the window
            // opens.
            LoadPeople();
            RefreshOtpLabel();
            UpdateGuide();
        }

        // ---- 목록 ----

        private void LoadPeople()
        {
            // BeginUpdate/EndUpdate batch the rebuild so the list repaints once.
            _list.BeginUpdate();
            _list.Items.Clear();
            for (int i = 0; i < _cfg.People.Count; i++)
            {
                PersonCode p = _cfg.People[i];
                ListViewItem item = new ListViewItem(p.Name);
                item.SubItems.Add(Protocol.PrettyCode(p.Code));
                item.SubItems.Add(p.Note ?? "");
                // The Tag keeps a reference to the same PersonCode held in _cfg.People, so edits
                // and deletes act on the stored object itself.
                item.Tag = p;
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            // Selecting the first row raises SelectedIndexChanged, which loads that person into
            // the boxes.
            if (_list.Items.Count > 0) _list.Items[0].Selected = true;
            // Needed for an empty list, where no selection event fires to rebuild the message.
            UpdateGuide();
        }

        private PersonCode SelectedPerson()
        {
            if (_list.SelectedItems.Count == 0) return null;
            return _list.SelectedItems[0].Tag as PersonCode;
        }

        private void LoadSelected()
        {
            PersonCode p = SelectedPerson();
            if (p == null) return;
            _name.Text = p.Name;
            _code.Text = Protocol.PrettyCode(p.Code);
            _note.Text = p.Note ?? "";
            UpdateGuide();
        }

        /// <summary>
        /// Joins two 4-character groups from RandomCode with a hyphen, giving a 9-character code
        /// shaped XXXX-XXXX.
        /// </summary>
        private static string NewFixedCode()
        {
            // 암호화 난수원을 쓴다.
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                string a = Protocol.RandomCode(4, rng);
                string b = Protocol.RandomCode(4, rng);
                return a + "-" + b;
            }
        }

        /// <summary>
        /// Returns a message describing the first problem found, or null when the name is
        /// non-blank, the code passes ValidCode and its normalized form is not already held by
        /// anyone.
        /// </summary>
        private string Validate(string name, string code)
        {
            if (name.Trim().Length == 0) return "이름을 입력하세요.";
            if (!Protocol.ValidCode(code)) return "코드는 한글·영문·숫자 2~20자로 만들어 주세요. (예: 엄마, 1004, MOM-7F3K)";
            string key = Protocol.NormalizeCode(code);
            for (int i = 0; i < _cfg.People.Count; i++)
                if (Protocol.NormalizeCode(_cfg.People[i].Code) == key)
                    return "다른 사람이 이미 쓰는 코드입니다.";
            return null;
        }

        private void AddPerson()
        {
            // Names are stored trimmed, and a name of only spaces is rejected.
            string name = _name.Text.Trim();
            if (name.Length == 0) { MessageBox.Show("이름을 입력하세요.", "brideRio", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!Protocol.ValidCode(_code.Text)) { MessageBox.Show("코드는 한글·영문·숫자 2~20자로 만들어 주세요. (예: 엄마, 1004, MOM-7F3K)", "brideRio", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The normalized form is what gets stored; lists and messages show it through
            // PrettyCode.
            string code = Protocol.NormalizeCode(_code.Text);
            // Duplicates are checked against everyone, and the warning names the person who
            // already holds the code.
            for (int i = 0; i < _cfg.People.Count; i++)
                if (Protocol.NormalizeCode(_cfg.People[i].Code) == code)
                { MessageBox.Show("'" + _cfg.People[i].Name + "' 이(가) 이미 쓰는 코드입니다.", "brideRio", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            PersonCode p = new PersonCode();
            p.Name = name; p.Code = code; p.Note = _note.Text.Trim();
            _cfg.People.Add(p);
            LoadPeople();
            _name.Text = ""; _code.Text = ""; _note.Text = "";
        }

        private void SavePerson()
        {
            PersonCode p = SelectedPerson();
            if (p == null) return;
            if (_name.Text.Trim().Length == 0 || !Protocol.ValidCode(_code.Text))
            { MessageBox.Show("이름과 코드를 확인해 주세요.", "brideRio", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Code was validated above; the normalized form is what gets compared and stored.
            string code = Protocol.NormalizeCode(_code.Text);
            for (int i = 0; i < _cfg.People.Count; i++)
            {
                PersonCode other = _cfg.People[i];
                // The person being edited is skipped, so saving without changing the code does not
                // clash with itself.
                if (ReferenceEquals(other, p)) continue;
                if (Protocol.NormalizeCode(other.Code) == code)
                { MessageBox.Show("다른 사람이 이미 쓰는 코드입니다.", "brideRio", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            }
            // Changes the selected object in place; the reload that follows shows them and
            // reselects the first row.
            p.Name = _name.Text.Trim();
            p.Code = code;
            p.Note = _note.Text.Trim();
            LoadPeople();
        }

        private void DeletePerson()
        {
            PersonCode p = SelectedPerson();
            if (p == null) return;
            // Any answer but Yes leaves the list unchanged.
            if (MessageBox.Show("'" + p.Name + "' 코드를 지울까요?\n지우면 그 폰은 자동 연결이 되지 않습니다.",
                "brideRio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _cfg.People.Remove(p);
            LoadPeople();
        }

        private void MakeOtp()
        {
            // A fresh six-digit code replaces any earlier one, and the 15-minute window restarts
            // from the local clock.
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                _cfg.OneTimeCode = Protocol.RandomDigits(6, rng);
            _cfg.OneTimeExpires = DateTime.Now.AddMinutes(15.0);
            RefreshOtpLabel();
            UpdateGuide();
        }

        private void RefreshOtpLabel()
        {
            // Minutes left are truncated and never negative. Example: 14 min 59 s remaining shows
            // 14. The label is updated only when the form opens and after a new code is made.
            if (_cfg.OneTimeValid())
                _otpLabel.Text = "일회용 코드: " + _cfg.OneTimeCode + "  (" + Math.Max(0, (int)(_cfg.OneTimeExpires - DateTime.Now).TotalMinutes) + "분 남음)";
            else
                _otpLabel.Text = "일회용 코드: 없음";
        }

        // ---- 안내문 ----

        private void UpdateGuide()
        {
            PersonCode p = SelectedPerson();
            // Uses the external address when one is known, otherwise the LAN address.
            string url = (_publicUrl.Length > 0) ? _publicUrl : _lanUrl;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[brideRio 로 폰 화면을 PC에서 보기]");
            sb.AppendLine();
            if (p != null)
            {
                sb.AppendLine(p.Name + " 님 폰에서 이렇게 하시면 됩니다.");
                sb.AppendLine();
            }
            sb.AppendLine("1. 폰 인터넷(브라우저) 주소창에 아래 주소를 칩니다.");
            // The file name is appended directly, so a base URL ending in a slash would give a
            // double slash.
            sb.AppendLine("   " + url + "/app.apk");
            sb.AppendLine("2. 내려받은 brideRio.apk 를 설치합니다.");
            sb.AppendLine("3. 앱을 열고 연결 코드를 넣습니다.");
            // With no person selected the code line is replaced by a prompt to pick one.
            if (p != null)
                sb.AppendLine("   코드: " + Protocol.PrettyCode(p.Code));
            else
                sb.AppendLine("   코드: (아래에서 사람을 선택하면 나옵니다)");
            sb.AppendLine("4. [화면 연결하기]를 누르고, 화면 공유·원격 터치 권한을 허용합니다.");
            sb.AppendLine();
            sb.AppendLine("※ 다음부터는 앱에서 [화면 연결하기]만 누르면 됩니다.");
            sb.AppendLine("※ 같은 와이파이면: " + _lanUrl + " (PC 포트 " + _port.ToString(CultureInfo.InvariantCulture) + ")");
            // The one-time code is included only while OneTimeValid reports it current.
            if (_cfg.OneTimeValid())
                sb.AppendLine("※ 일회용 코드(15분): " + _cfg.OneTimeCode + " — 앱 [직접 연결]에 넣으세요.");
            // Added only while no external address exists, telling the reader to check back later.
            if (_publicUrl.Length == 0)
                sb.AppendLine("※ [외부 주소]는 아직 준비 중입니다. 잠시 뒤 다시 열어 보세요.");

            _guide.Text = sb.ToString();
        }

        private void CopyGuide()
        {
            try
            {
                // Clipboard access can throw, for example while another program holds it; the
                // error text is then shown instead of the confirmation.
                Clipboard.SetText(_guide.Text);
                MessageBox.Show("안내문을 복사했습니다. 카카오톡에 붙여 넣으세요.", "brideRio", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private void OpenUrl()
        {
            string url = (_publicUrl.Length > 0) ? _publicUrl : _lanUrl;
            // Process.Start with a URL opens it through the shell, normally in the default
            // browser; failures are shown as a message.
            try { System.Diagnostics.Process.Start(url); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }
}
