/*
 * Draws the phone's latest JPEG frame scaled to fit and centered, and turns left-button gestures,
 * wheel turns, keys, pasted text and dropped files over that picture into events in phone pixels.
 * SetFrame decodes each frame into a bitmap the control owns and queues a repaint. ImageRect gives
 * the on-screen picture rectangle; OnPaint draws into it and ToDevice maps from it, so sent
 * coordinates match what is drawn. A gesture starts only on a left press over a frame, and the
 * release chooses tap, long press or swipe from distance moved and time held. KeyboardForm is a
 * separate modal box whose text is read back from EnteredText after it closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace brideRio
{
    /// <summary>폰으로 보낼 글자를 받는 작은 입력창.</summary>
    internal sealed class KeyboardForm : Form
    {
        private TextBox _box;
        /// <summary>
        /// Filled only by the OK button's Click handler, so it stays empty when the box is closed
        /// or cancelled.
        /// </summary>
        public string EnteredText = "";
        public KeyboardForm()
        {
            this.Text = "폰에 글자 보내기";
            ClientSize = new Size(520, 260);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;

            var lab = new System.Windows.Forms.Label();
            lab.Text = "보낼 글자를 입력하세요. 폰에서 입력칸을 먼저 눌러 두면 그 자리에 들어갑니다.";
            lab.Dock = DockStyle.Top; lab.Height = 40; lab.Padding = new Padding(8, 8, 8, 0);

            _box = new TextBox();
            _box.Multiline = true; _box.Dock = DockStyle.Fill;
            _box.Font = new Font("Malgun Gothic", 11f);
            _box.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;

            var panel = new Panel();
            panel.Dock = DockStyle.Bottom; panel.Height = 48;
            // Setting DialogResult closes the modal dialog, but the Click handler still runs
            // first, so EnteredText is copied before the form goes away.
            var btnOk = new Button(); btnOk.Text = "보내기"; btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            btnOk.Dock = DockStyle.Right; btnOk.Width = 110;
            btnOk.Click += delegate
            {
                EnteredText = _box.Text;
            };
            var btnCancel = new Button(); btnCancel.Text = "닫기"; btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancel.Dock = DockStyle.Right; btnCancel.Width = 90;
            panel.Controls.Add(btnOk);
            panel.Controls.Add(btnCancel);
            // Controls added later are docked first, so the label and button panel take the top
            // and bottom edges and the fill box gets what remains; adding the box last would let
            // it cover the others.
            Controls.Add(_box);
            Controls.Add(panel);
            Controls.Add(lab);
            // AcceptsReturn is left off on the multiline box, so Enter inside it presses OK rather
            // than starting a new line.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
    }

    /// <summary>폰 화면을 그리고, 드래그/키보드/마우스휠을 폰 좌표로 바꾼다.</summary>
    internal sealed class ViewerControl : Control
    {
        private Image _image;                       // 현재 폰 화면(표시용)
        private byte[] _jpeg;                        // 현재 프레임 원본 JPEG (저장용)
        /// <summary>
        /// True only between a left press that began while a frame was shown and the matching
        /// release; gating OnMouseMove and OnMouseUp on it keeps stray releases from sending input.
        /// </summary>
        private bool _dragging;
        private Point _downPoint;
        private DateTime _downTime;
        private Point _lastPoint;
        /// <summary>
        /// Set only after a frame decodes successfully and cleared by ClearFrame.
        /// </summary>
        private bool _hasFrame;

        public event Action<int, int> Tap;               // 폰 좌표
        public event Action<int, int> LongPress;
        public event Action<int, int, int, int, int> Swipe; // x1,y1,x2,y2,ms
        public event Action<int, int, int> Scroll;       // 폰 좌표, 방향(+위/-아래)
        public event Action<int> KeyCode;
        public event Action<string> TypedText;

        /// <summary>
        /// Phone resolution used as the output range of ToDevice; these defaults apply until
        /// SetDeviceSize or SetFrame supplies positive values.
        /// </summary>
        private int _devW = 1080;
        private int _devH = 2400;

        public string DeviceName = "";
        public string StatusText = "기기를 선택하세요";
        public bool HardwareDecode = true;

        public ViewerControl()
        {
            // Double buffering with painting confined to WM_PAINT avoids flicker on every frame;
            // Selectable with TabStop lets the control take focus so key events reach it.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(10, 12, 18);
            TabStop = true;
            // Without AllowDrop the drag-enter and drop overrides are never called.
            AllowDrop = true;
        }

        public bool HasFrame { get { return _hasFrame; } }
        public byte[] LastJpeg { get { return _jpeg; } }
        public int DeviceW { get { return _devW; } }
        public int DeviceH { get { return _devH; } }

        public void SetDeviceSize(int w, int h)
        {
            // Zero or negative sizes are ignored and the previous size is kept.
            if (w > 0) _devW = w;
            if (h > 0) _devH = h;
            Invalidate();
        }

        public void SetFrame(byte[] jpeg, int w, int h)
        {
            // An empty or null frame is ignored, leaving the current picture on screen.
            if (jpeg == null || jpeg.Length == 0) return;
            if (w > 0) _devW = w;
            if (h > 0) _devH = h;
            // Stored before decoding, so LastJpeg holds the newest bytes even when the decode
            // below fails.
            _jpeg = jpeg;
            try
            {
                using (var ms = new MemoryStream(jpeg, false))
                {
                    using (Image loaded = Image.FromStream(ms, true, true))
                    {
                        // ★ 꺼낸 Bitmap 에 의존하지 않도록, 메모리에 새로 그려서 보관한다.
                        Bitmap copy = new Bitmap(loaded.Width, loaded.Height, PixelFormat.Format32bppPArgb);
                        using (Graphics g = Graphics.FromImage(copy))
                        {
                            g.DrawImage(loaded, 0, 0, loaded.Width, loaded.Height);
                        }
                        // The new bitmap is published before the old one is disposed, so _image
                        // never refers to a disposed image. The old one is disposed on the UI
                        // thread, after any paint that is still drawing it.
                        Image old = _image;
                        _image = copy;
                        if (old != null) { if (IsHandleCreated) BeginInvoke(new MethodInvoker(old.Dispose)); else old.Dispose(); }
                    }
                }
                _hasFrame = true;
            }
            catch (Exception)
            {
                // 못 읽은 프레임은 버린다
            }
            // The repaint is posted with BeginInvoke so the caller need not be on the UI thread;
            // it is skipped until a window handle exists, because BeginInvoke needs one.
            if (IsHandleCreated) BeginInvoke(new MethodInvoker(Invalidate));
        }

        public void ClearFrame()
        {
            // Everything is reset before disposing, and OnPaint then falls back to drawing
            // StatusText.
            Image old = _image; _image = null; _jpeg = null; _hasFrame = false;
            if (old != null) old.Dispose();
            Invalidate();
        }

        /// <summary>폰 화면이 차지하는 영역(비율 유지, 가운데 정렬).</summary>
        public Rectangle ImageRect()
        {
            // Empty means there is no picture to draw or to map into; ToDevice then returns
            // Point.Empty.
            if (_image == null) return Rectangle.Empty;
            int cw = Width, ch = Height;
            if (cw < 10 || ch < 10) return Rectangle.Empty;
            // Uses the smaller axis ratio so the whole picture fits. Example: control 800x600,
            // image 1080x2400: scale = min(0.741, 0.25) = 0.25, giving 270x600 placed at (265, 0).
            double scale = Math.Min((double)cw / _image.Width, (double)ch / _image.Height);
            int dw = (int)(_image.Width * scale), dh = (int)(_image.Height * scale);
            return new Rectangle((cw - dw) / 2, (ch - dh) / 2, dw, dh);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            Rectangle r = ImageRect();
            if (_image != null && !r.IsEmpty)
            {
                g.DrawImage(_image, r);
                using (Pen pen = new Pen(Color.FromArgb(60, 255, 255, 255)))
                    g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
            }
            else
            {
                using (Font f = new Font("Malgun Gothic", 12f))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(150, 170, 200)))
                {
                    string s = StatusText;
                    SizeF sz = g.MeasureString(s, f);
                    g.DrawString(s, f, b, (Width - sz.Width) / 2f, (Height - sz.Height) / 2f);
                }
            }
            // The name badge is drawn last, over either the picture or the status text, in the
            // top-left corner.
            if (DeviceName.Length > 0)
            {
                using (Font f = new Font("Malgun Gothic", 9f, FontStyle.Bold))
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
                using (SolidBrush fg = new SolidBrush(Color.FromArgb(235, 240, 250)))
                {
                    SizeF sz = g.MeasureString(DeviceName, f);
                    Rectangle box = new Rectangle(10, 8, (int)sz.Width + 16, (int)sz.Height + 8);
                    g.FillRectangle(bg, box);
                    g.DrawString(DeviceName, f, fg, box.X + 8, box.Y + 4);
                }
            }
            base.OnPaint(e);
        }

        /// <summary>
        /// Scales from the drawn rectangle to _devW/_devH, rounds, then clamps into 0..size-1, so
        /// clicks in the margins land on the nearest edge. Example: rect (265,0,270,600), phone
        /// 1080x2400, click (400,300) gives (540,1200).
        /// </summary>
        private Point ToDevice(Point p)
        {
            Rectangle r = ImageRect();
            if (r.IsEmpty || r.Width <= 0 || r.Height <= 0) return Point.Empty;
            double x = (p.X - r.X) * (double)_devW / r.Width;
            double y = (p.Y - r.Y) * (double)_devH / r.Height;
            int dx = (int)Math.Round(x), dy = (int)Math.Round(y);
            dx = Math.Max(0, Math.Min(_devW - 1, dx));
            dy = Math.Max(0, Math.Min(_devH - 1, dy));
            return new Point(dx, dy);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken on any button so typing afterwards goes to the phone.
            Focus();
            if (e.Button != MouseButtons.Left) return;
            _dragging = (_image != null);
            _downPoint = e.Location;
            _lastPoint = e.Location;
            // Local clock time; only the difference at release is used, for the long-press and
            // swipe-duration rules.
            _downTime = DateTime.Now;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging) _lastPoint = e.Location;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left || !_dragging) return;
            _dragging = false;
            int ms = (int)(DateTime.Now - _downTime).TotalMilliseconds;
            int dxp = e.X - _downPoint.X, dyp = e.Y - _downPoint.Y;
            // Distance is measured in control pixels, not phone pixels, so the 10-pixel tap
            // tolerance does not change with the window size.
            int dist = (int)Math.Sqrt(dxp * dxp + dyp * dyp);
            Point a = ToDevice(_downPoint);
            if (dist <= 10)
            {
                // A hold of 600 ms or more without moving past 10 pixels is a long press; anything
                // shorter is a tap at the press point.
                if (ms >= 600)
                {
                    Action<int, int> lp = LongPress;
                    if (lp != null) lp(a.X, a.Y);
                }
                else
                {
                    Action<int, int> tp = Tap;
                    if (tp != null) tp(a.X, a.Y);
                }
                return;
            }
            Point b = ToDevice(e.Location);
            // Swipe duration is clamped to 60..2000 ms. Example: a 30 ms flick is sent as 60 ms, a
            // 3 s drag as 2000 ms.
            if (ms < 60) ms = 60; if (ms > 2000) ms = 2000;
            Action<int, int, int, int, int> sw = Swipe;
            if (sw != null) sw(a.X, a.Y, b.X, b.Y, ms);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // With no picture drawn there is no phone point to scroll at.
            if (ImageRect().IsEmpty) return;
            Point q = ToDevice(e.Location);
            // Only the sign of Delta is used; each notch sends a fixed 240, and a zero Delta
            // counts as downward.
            int dir = (e.Delta > 0) ? 240 : -240;
            Action<int, int, int> sc = Scroll;
            if (sc != null) sc(q.X, q.Y, dir);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Marking these keys as input keys keeps Backspace and (Shift+)Enter arriving at
            // OnKeyDown instead of being taken for dialog navigation.
            if (keyData == Keys.Back || keyData == Keys.Enter || keyData == (Keys.Shift | Keys.Enter))
                return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Back)
            {
                Action<int> key = KeyCode;
                if (key != null) key(KeyPlan.BackspaceCode);
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Enter)
            {
                // KeyPlan decides whether this Enter goes as text or as a key code; suppressing
                // the key press keeps the same Enter from being handled again in OnKeyPress.
                if (KeyPlan.SendsNewline(e.Shift))
                {
                    Action<string> t = TypedText;
                    if (t != null) t(KeyPlan.TextFor(true));
                }
                else
                {
                    Action<int> key = KeyCode;
                    if (key != null) key(KeyPlan.CodeFor(false));
                }
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            // Ctrl+V sends the whole clipboard text as one TypedText event; clipboard errors are
            // swallowed so a busy clipboard does nothing.
            if (e.Control && e.KeyCode == Keys.V)
            {
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        Action<string> t = TypedText;
                        if (t != null) t(Clipboard.GetText());
                    }
                }
                catch { }
                e.Handled = true;
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            // Only printable characters pass: control codes below 32 (Enter, Backspace, Ctrl+V's
            // code 22) and DEL are dropped, so keys already handled in OnKeyDown are not sent
            // twice.
            if (e.KeyChar >= 32 && e.KeyChar != 127)
            {
                Action<string> t = TypedText;
                if (t != null) t(e.KeyChar.ToString());
                e.Handled = true;
            }
        }

        protected override void OnDragEnter(DragEventArgs drgevent)
        {
            base.OnDragEnter(drgevent);
            // Only file lists are accepted; any other dragged data shows the no-drop cursor.
            if (drgevent.Data.GetDataPresent(DataFormats.FileDrop)) drgevent.Effect = DragDropEffects.Copy;
            else drgevent.Effect = DragDropEffects.None;
        }

        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            base.OnDragDrop(drgevent);
            // The as-cast yields null for data that is not a string array, which ends the drop
            // quietly.
            string[] files = drgevent.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return;
            var h = DropFiles;
            if (h != null) h(this, new FileDropEventArgs(files));
        }

        /// <summary>
        /// Raised with FileDropEventArgs as the argument, so handlers cast e to reach Paths.
        /// </summary>
        public event EventHandler DropFiles;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the decoded bitmap holds unmanaged resources; the JPEG bytes are plain
                // managed memory.
                if (_image != null) { _image.Dispose(); _image = null; }
            }
            base.Dispose(disposing);
        }
    }

    internal sealed class FileDropEventArgs : EventArgs
    {
        public readonly string[] Paths;
        public FileDropEventArgs(string[] paths) { Paths = paths; }
    }
}
