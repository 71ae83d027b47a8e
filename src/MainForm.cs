/*
 * The main window of the mirroring companion. It loads Settings, copies them into a MirrorConfig
 * for MirrorServer, builds the UI and tray icon, wires server, tunnel, alias and beacon events,
 * then starts everything through StartAll. Server events usually arrive off the UI thread, so most
 * handlers go through the Ui helper, which posts work to the form's thread. Input from
 * ViewerControl becomes small JSON-like dictionaries sent to the selected host session. File and
 * clipboard actions go to the list built by Targets(). Quality and FPS picks go to the server, are
 * saved to Settings and are broadcast to the phones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace brideRio
{
    /// <summary>
    /// Implements IPlatform so MirrorServer, which receives this instance in the constructor, can
    /// call back for clipboard writes and the incoming-files directory.
    /// </summary>
    internal sealed class MainForm : Form, IPlatform
    {
        /// <summary>
        /// Created in the constructor with this form as its IPlatform. Its Config object is shared
        /// with CodeForm and OptionsForm, which edit it in place.
        /// </summary>
        private readonly MirrorServer _server;
        /// <summary>
        /// Persisted preferences. Quality, code and tunnel changes are copied back into it before
        /// each Save.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// Supplies the public URL asynchronously through UrlChanged; it is empty until the tunnel
        /// reports one.
        /// </summary>
        private readonly TunnelManager _tunnel = new TunnelManager();
        /// <summary>
        /// Republished whenever the public URL, the one-time code or the People list changes.
        /// </summary>
        private readonly AliasDirectory _alias = new AliasDirectory();
        private readonly System.Windows.Forms.NotifyIcon _tray;
        /// <summary>
        /// Drives UpdateStatusBar every 1500 ms, so the one-time code's remaining minutes keep
        /// counting down without any other event.
        /// </summary>
        private readonly System.Windows.Forms.Timer _uiTimer;

        /// <summary>
        /// Holds only sessions whose Role is "host"; viewer sessions are never listed.
        /// </summary>
        private ListBox _deviceList;
        /// <summary>
        /// When checked, Targets() sends to every host session instead of only the selected one.
        /// </summary>
        private CheckBox _allDevices;
        private ViewerControl _viewer;
        private TextBox _logBox;
        private ToolStripStatusLabel _lblStatus;
        private ToolStripStatusLabel _lblTunnel;
        private ToolStripStatusLabel _lblLan;
        private ToolStripStatusLabel _lblCode;

        private ToolStripButton _btnConnect;
        /// <summary>
        /// Indexed by preset number 0..2, so RefreshQualityButtons can compare the index directly
        /// with the clamped preset.
        /// </summary>
        private ToolStripButton[] _qualityBtns;
        /// <summary>
        /// Parallel to StreamPreset.FpsChoices: button i stands for FpsChoices[i].
        /// </summary>
        private ToolStripButton[] _fpsBtns;
        private Panel _logPanel;

        private readonly LanBeacon _beacon = new LanBeacon();
        /// <summary>
        /// Set only in SelectDevice; empty means no device is selected, and OnFrame then drops
        /// every frame.
        /// </summary>
        private string _currentDeviceId = "";

        /// <summary>
        /// Order matters: BuildUi must run before RefreshQualityButtons, which returns early while
        /// the button arrays are null, and all event handlers are attached before StartAll so
        /// nothing the server raises during start-up is lost.
        /// </summary>
        public MainForm(int portOverride)
        {
            _settings = Settings.Load();
            // Only a positive override replaces the saved port; zero or a negative value keeps the
            // stored one.
            if (portOverride > 0) _settings.Port = portOverride;

            Text = "brideRio v1.1.9 — 화면 미러링 · 파일 · 클립보드";
            ClientSize = new Size(1180, 760);
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            // If the icon cannot be extracted, the form keeps the default icon; the tray copies
            // whatever Icon ends up being.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Lets the form see key events before the focused child control.
            KeyPreview = true;

            var cfg = new MirrorConfig();
            cfg.Port = _settings.Port;
            cfg.People = _settings.People;
            cfg.Quality = _settings.Quality;
            cfg.Fps = _settings.Fps;
            cfg.MaxDim = _settings.MaxDim;
            // Saved preset and FPS choice pass through the StreamPreset clamps, so an out-of-range
            // value from an old settings file maps to a valid button.
            cfg.Preset = StreamPreset.Clamp(_settings.Preset);
            cfg.FpsChoice = StreamPreset.ClampFpsChoice(_settings.FpsChoice);
            cfg.PublicTunnel = _settings.PublicTunnel;

            _server = new MirrorServer(this);
            _server.Config = cfg;
            _server.PcName = Environment.MachineName + " PC";

            BuildUi();
            RefreshQualityButtons();

            _tray = new System.Windows.Forms.NotifyIcon();
            try { _tray.Icon = Icon; } catch { }
            _tray.Text = "brideRio";
            _tray.Visible = true;
            // Double-click and the first menu item both restore the window hidden by OnResize; the
            // second menu item goes through the normal close confirmation.
            _tray.DoubleClick += delegate { ShowMe(); };
            _tray.BalloonTipClicked += delegate { OpenFolder(IncomingDir); };
            var trayMenu = new ContextMenu(new MenuItem[] {
                new MenuItem("열기", delegate { ShowMe(); }),
                new MenuItem("종료", delegate { Close(); })
            });
            _tray.ContextMenu = trayMenu;

            // 서버 이벤트 연결
            _server.DeviceConnected += new Action<DeviceSession>(OnDeviceConnected);
            // These handlers may run on server threads; each one that touches controls marshals
            // through Ui.
            _server.DeviceDisconnected += new Action<DeviceSession>(OnDeviceDisconnected);
            _server.FrameReceived += new Action<DeviceSession, byte[]>(OnFrame);
            _server.LogLine += new Action<DeviceSession, string>(OnServerLog);
            _server.FileReceived += new Action<DeviceSession, string>(OnFileReceived);
            _server.ClipboardFromDevice += new Action<DeviceSession, string>(OnClipboardFromDevice);
            _server.TransferProgress += new Action<DeviceSession, string, int>(OnTransferProgress);
            _server.ServerLog += new Action<string>(OnServerLogText);
            // When the server reports a config change itself, the buttons are re-checked and the
            // new values are written to disk on the UI thread.
            _server.ConfigChanged += new Action(delegate {
                this.Ui(new MethodInvoker(delegate { RefreshQualityButtons(); SaveQuality(); }));
            });

            // Tunnel, alias and beacon logs all share the plain-text log path.
            _tunnel.Log += new Action<string>(OnServerLogText);
            _tunnel.UrlChanged += new Action<string>(OnTunnelUrl);
            _tunnel.DownloadProgress += new Action<int>(OnTunnelDownload);
            _alias.Log += new Action<string>(OnServerLogText);
            _beacon.Log += new Action<string>(OnServerLogText);

            // A WinForms timer ticks on the UI thread, so UpdateStatusBar can set label text
            // directly.
            _uiTimer = new System.Windows.Forms.Timer();
            _uiTimer.Interval = 1500;
            _uiTimer.Tick += delegate { UpdateStatusBar(); };
            _uiTimer.Start();

            // Starting last means every UI element the start-up logging and status updates touch
            // already exists. The window handle is made first, so log lines that the tunnel and
            // beacon threads raise during start-up are posted to this thread through Ui.
            CreateHandle();
            StartAll();
        }

        // ---------------------------------------------------------- UI

        private void BuildUi()
        {
            // 메뉴
            var menu = new MenuStrip();
            // Both the file menu and the viewer's quality bar open ShowOptions, where the save
            // folder is changed.
            var mFile = new ToolStripMenuItem("파일(&F)");
            mFile.DropDownItems.Add(new ToolStripMenuItem("받은 파일 폴더 열기", null, delegate { OpenFolder(IncomingDir); }));
            mFile.DropDownItems.Add(new ToolStripMenuItem("받은 파일 저장 폴더 바꾸기...", null, delegate { ShowOptions(); }));
            mFile.DropDownItems.Add(new ToolStripMenuItem("보낼 파일 고르기...", null, delegate { PickAndSendFiles(); }));
            mFile.DropDownItems.Add(new ToolStripSeparator());
            mFile.DropDownItems.Add(new ToolStripMenuItem("종료", null, delegate { Close(); }));

            var mDev = new ToolStripMenuItem("기기(&D)");
            mDev.DropDownItems.Add(new ToolStripMenuItem("사람별 코드 관리...", null, delegate { ShowCodes(); }));
            mDev.DropDownItems.Add(new ToolStripMenuItem("일회용 코드 새로 만들기", null, delegate { MakeOneTime(); }));
            mDev.DropDownItems.Add(new ToolStripMenuItem("연결된 기기 모두 끊기", null, delegate { DisconnectAll(); }));

            var mView = new ToolStripMenuItem("보기(&V)");
            mView.DropDownItems.Add(new ToolStripMenuItem("화질 · FPS · 저장 폴더 설정...", null, delegate { ShowOptions(); }));
            mView.DropDownItems.Add(new ToolStripMenuItem("외부 접속 다시 시작", null, delegate { RestartTunnel(); }));
            // Hiding the log panel leaves the viewer's size unchanged, because the log sits in the
            // fixed Panel2 of viewHost.
            mView.DropDownItems.Add(new ToolStripMenuItem("기록 창 보이기/숨기기", null, delegate { _logPanel.Visible = !_logPanel.Visible; }));

            var mHelp = new ToolStripMenuItem("도움말(&H)");
            mHelp.DropDownItems.Add(new ToolStripMenuItem("사용법", null, delegate { ShowHelp(); }));
            mHelp.DropDownItems.Add(new ToolStripMenuItem("정보 / 업데이트 확인", null, delegate { ShowAbout(); }));

            menu.Items.AddRange(new ToolStripItem[] { mFile, mDev, mView, mHelp });
            MainMenuStrip = menu;

            // 본문: 좌 기기목록, 우 뷰어
            var split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            // Fixing Panel1 keeps the device column at its width while the window resizes; only
            // the viewer side grows.
            split.FixedPanel = FixedPanel.Panel1;
            split.SplitterDistance = 230;
            split.Panel1MinSize = 160;

            var left = new Panel();
            left.Dock = DockStyle.Fill;
            var lbl = new Label();
            lbl.Text = "연결된 기기";
            lbl.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
            lbl.Dock = DockStyle.Top;
            lbl.Height = 28;
            lbl.TextAlign = ContentAlignment.MiddleLeft;
            lbl.Padding = new Padding(6, 0, 0, 0);

            _deviceList = new ListBox();
            _deviceList.Dock = DockStyle.Fill;
            _deviceList.Font = new Font("Malgun Gothic", 10);
            _deviceList.IntegralHeight = false;
            _deviceList.SelectedIndexChanged += delegate { SelectDevice(); };
            // The list shows each session's DisplayName property instead of its ToString.
            _deviceList.DisplayMember = "DisplayName";

            // Bottom strip for the broadcast checkbox and the two code buttons.
            var leftBottom = new Panel();
            leftBottom.Dock = DockStyle.Bottom;
            leftBottom.Height = 96;
            _allDevices = new CheckBox();
            _allDevices.Text = "모든 기기에 함께 보내기";
            _allDevices.Dock = DockStyle.Top;
            _allDevices.Height = 26;
            _allDevices.Padding = new Padding(6, 0, 0, 0);
            var btnCodes = new Button();
            btnCodes.Text = "사람별 코드 관리";
            btnCodes.Dock = DockStyle.Top;
            btnCodes.Height = 32;
            btnCodes.Click += delegate { ShowCodes(); };
            var btnOne = new Button();
            btnOne.Text = "일회용 코드 만들기";
            btnOne.Dock = DockStyle.Top;
            btnOne.Height = 32;
            btnOne.Click += delegate { MakeOneTime(); };
            // Controls with the same Dock are placed starting from the last one added. With
            // btnOne, btnCodes and then the checkbox all docked Top, the checkbox ends up highest
            // and btnOne lowest.
            leftBottom.Controls.Add(btnOne);
            leftBottom.Controls.Add(btnCodes);
            leftBottom.Controls.Add(_allDevices);

            // The Fill list is added first so it is docked last and takes only the space left
            // after the Bottom panel and the Top label.
            left.Controls.Add(_deviceList);
            left.Controls.Add(leftBottom);
            left.Controls.Add(lbl);
            split.Panel1.Controls.Add(left);

            var viewHost = new SplitContainer();
            viewHost.Dock = DockStyle.Fill;
            viewHost.Orientation = Orientation.Horizontal;
            // Fixing Panel2 keeps the log area at a constant height, so resizing grows the phone
            // view.
            viewHost.FixedPanel = FixedPanel.Panel2;
            viewHost.SplitterDistance = 520;

            _viewer = new ViewerControl();
            _viewer.Dock = DockStyle.Fill;
            // Each viewer gesture maps to one handler that builds a touch message for the selected
            // device.
            _viewer.Tap += new Action<int, int>(OnViewerTap);
            _viewer.LongPress += new Action<int, int>(OnViewerLong);
            _viewer.Swipe += new Action<int, int, int, int, int>(OnViewerSwipe);
            _viewer.Scroll += new Action<int, int, int>(OnViewerScroll);
            _viewer.KeyCode += new Action<int>(OnViewerKeyCode);
            _viewer.TypedText += new Action<string>(OnViewerText);
            _viewer.DropFiles += new EventHandler(OnViewerDrop);

            var viewFrame = new Panel();
            viewFrame.Dock = DockStyle.Fill;
            viewFrame.Padding = new Padding(0);
            viewFrame.Controls.Add(_viewer);

            var bar = new ToolStrip();
            bar.GripStyle = ToolStripGripStyle.Hidden;
            bar.ImageScalingSize = new Size(20, 20);
            bar.Font = new Font("Malgun Gothic", 9.5f);
            bar.Padding = new Padding(4, 4, 4, 4);
            bar.RenderMode = ToolStripRenderMode.System;

            // The strings are action names handed to MirrorServer.SendKey.
            bar.Items.Add(MakeButton("◀ 뒤로", delegate { SendKey("back"); }));
            bar.Items.Add(MakeButton("🏠 홈", delegate { SendKey("home"); }));
            bar.Items.Add(MakeButton("▢ 최근앱", delegate { SendKey("recents"); }));
            bar.Items.Add(MakeButton("🔔 알림", delegate { SendKey("notif"); }));
            bar.Items.Add(new ToolStripSeparator());
            bar.Items.Add(MakeButton("🔊 소리 -", delegate { SendKey("voldown"); }));
            bar.Items.Add(MakeButton("🔊 소리 +", delegate { SendKey("volup"); }));
            bar.Items.Add(new ToolStripSeparator());
            bar.Items.Add(MakeButton("📸 캡처", delegate { TakeScreenshot(); }));
            bar.Items.Add(MakeButton("📋 클립보드 보내기", delegate { SendClipboard(false); }));
            bar.Items.Add(MakeButton("📋 받아오기", delegate { SendClipboard(true); }));
            bar.Items.Add(MakeButton("📁 파일 보내기", delegate { PickAndSendFiles(); }));
            bar.Items.Add(MakeButton("⌨ 키보드", delegate { ShowKeyboard(); }));
            bar.Items.Add(new ToolStripSeparator());
            _btnConnect = MakeButton("⛔ 연결 끊기", delegate { DisconnectCurrent(); });
            bar.Items.Add(_btnConnect);

            // Added in the order frame, quality bar, button bar. ToolStrips dock Top by default,
            // so the button bar goes highest, the quality bar sits under it, and the Fill frame
            // takes the rest.
            var viewWrap = new Panel();
            viewWrap.Dock = DockStyle.Fill;
            viewWrap.Controls.Add(viewFrame);
            viewWrap.Controls.Add(BuildQualityBar());
            viewWrap.Controls.Add(bar);

            _logPanel = new Panel();
            _logPanel.Dock = DockStyle.Fill;
            _logBox = new TextBox();
            _logBox.Multiline = true;
            _logBox.ReadOnly = true;
            _logBox.ScrollBars = ScrollBars.Vertical;
            _logBox.Dock = DockStyle.Fill;
            _logBox.Font = new Font("Consolas", 9);
            _logBox.BackColor = Color.FromArgb(24, 26, 32);
            _logBox.ForeColor = Color.FromArgb(200, 215, 235);
            _logPanel.Controls.Add(_logBox);

            viewHost.Panel1.Controls.Add(viewWrap);
            viewHost.Panel2.Controls.Add(_logPanel);
            split.Panel2.Controls.Add(viewHost);

            // 상태줄
            var status = new StatusStrip();
            _lblStatus = new ToolStripStatusLabel();
            _lblStatus.Text = "시작 중...";
            _lblStatus.AutoSize = false;
            _lblStatus.Width = 250;
            _lblStatus.TextAlign = ContentAlignment.MiddleLeft;

            _lblTunnel = MakeStatusLabel(320, "외부: 준비 중");
            // Clicking copies the current URL; CopyToClipboard ignores an empty one, so nothing
            // happens before the tunnel is ready.
            _lblTunnel.Click += new EventHandler(delegate { CopyToClipboard(_server.PublicUrl); });
            _lblLan = MakeStatusLabel(230, "와이파이: —");
            _lblLan.Click += new EventHandler(delegate { CopyToClipboard(_server.LanUrl); });
            _lblCode = MakeStatusLabel(170, "일회용: —");
            // Copies the code only while OneTimeValid() is true, so an expired code is never
            // copied.
            _lblCode.Click += new EventHandler(delegate {
                if (_server.Config.OneTimeValid()) CopyToClipboard(_server.Config.OneTimeCode);
            });

            // A spring label takes the leftover width, pushing the three address labels to the
            // right edge.
            var spring = new ToolStripStatusLabel();
            spring.Spring = true;

            status.Items.Add(_lblStatus);
            status.Items.Add(spring);
            status.Items.Add(_lblTunnel);
            status.Items.Add(_lblLan);
            status.Items.Add(_lblCode);

            // The Fill split is added before the status strip and menu so those two dock first and
            // the split fills what remains.
            Controls.Add(split);
            Controls.Add(status);
            Controls.Add(menu);
        }

        /// <summary>
        /// Fixed-width, non-autosizing label, so changing text does not shift its neighbours.
        /// </summary>
        private static ToolStripStatusLabel MakeStatusLabel(int width, string text)
        {
            return new ToolStripStatusLabel() { Text = text, AutoSize = false, Width = width, TextAlign = ContentAlignment.MiddleLeft, IsLink = false };
        }

        /// <summary>
        /// Text-only toolbar button with the click handler already attached.
        /// </summary>
        private ToolStripButton MakeButton(string text, EventHandler onClick)
        {
            var b = new ToolStripButton(text);
            b.DisplayStyle = ToolStripItemDisplayStyle.Text;
            b.Padding = new Padding(6, 2, 6, 2);
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Builds the strip of preset buttons, FPS buttons and the settings button, and fills
        /// _qualityBtns and _fpsBtns for RefreshQualityButtons.
        /// </summary>
        private ToolStrip BuildQualityBar()
        {
            var bar = new ToolStrip();
            bar.GripStyle = ToolStripGripStyle.Hidden;
            bar.ImageScalingSize = new Size(20, 20);
            bar.Font = new Font("Malgun Gothic", 9.5f);
            bar.Padding = new Padding(4, 2, 4, 2);
            bar.RenderMode = ToolStripRenderMode.System;

            var lblQ = new ToolStripLabel("화질");
            lblQ.ForeColor = Color.DimGray;
            bar.Items.Add(lblQ);

            _qualityBtns = new ToolStripButton[StreamPreset.Count];
            for (int i = 0; i < StreamPreset.Count; i++)
            {
                // A for-loop variable is shared across iterations. Without this copy, every
                // delegate would see i after the loop ends (3), and every button would call
                // PickPreset(3).
                int preset = i;
                var b = new ToolStripButton(StreamPreset.ShortLabel(i));
                b.DisplayStyle = ToolStripItemDisplayStyle.Text;
                // The checked state is set only by RefreshQualityButtons, so the buttons always
                // show the server's config rather than toggling on their own.
                b.CheckOnClick = false;
                b.Padding = new Padding(8, 2, 8, 2);
                b.ToolTipText = StreamPreset.Hint(i);
                b.Click += new EventHandler(delegate { PickPreset(preset); });
                _qualityBtns[i] = b;
                bar.Items.Add(b);
            }
            bar.Items.Add(new ToolStripSeparator());

            var lblF = new ToolStripLabel("FPS");
            lblF.ForeColor = Color.DimGray;
            bar.Items.Add(lblF);
            _fpsBtns = new ToolStripButton[StreamPreset.FpsChoices.Length];
            for (int i = 0; i < StreamPreset.FpsChoices.Length; i++)
            {
                // Declared inside the loop body, so each delegate captures its own FPS choice
                // value.
                int choice = StreamPreset.FpsChoices[i];
                var b = new ToolStripButton(StreamPreset.FpsChipLabel(choice));
                b.DisplayStyle = ToolStripItemDisplayStyle.Text;
                b.CheckOnClick = false;
                b.Padding = new Padding(8, 2, 8, 2);
                b.ToolTipText = "프레임 " + StreamPreset.FpsChoiceLabel(choice);
                b.Click += new EventHandler(delegate { PickFps(choice); });
                _fpsBtns[i] = b;
                bar.Items.Add(b);
            }
            bar.Items.Add(new ToolStripSeparator());

            var btnMore = new ToolStripButton("⚙ 설정...");
            btnMore.DisplayStyle = ToolStripItemDisplayStyle.Text;
            btnMore.Padding = new Padding(8, 2, 8, 2);
            btnMore.Click += new EventHandler(delegate { ShowOptions(); });
            bar.Items.Add(btnMore);

            return bar;
        }

        /// <summary>
        /// Marks exactly one preset button and one FPS button from the server config. For example,
        /// Preset 1 checks the second quality button, and an FpsChoice equal to FpsChoices[2]
        /// checks the third FPS button.
        /// </summary>
        private void RefreshQualityButtons()
        {
            // Guards against calls that happen before BuildUi or before the server exists.
            if (_qualityBtns == null || _fpsBtns == null) return;
            if (_server == null) return;
            int active = StreamPreset.Clamp(_server.Config.Preset);
            for (int i = 0; i < _qualityBtns.Length; i++)
                _qualityBtns[i].Checked = (i == active);
            int fpsChoice = StreamPreset.ClampFpsChoice(_server.Config.FpsChoice);
            for (int i = 0; i < _fpsBtns.Length; i++)
                _fpsBtns[i].Checked = (StreamPreset.FpsChoices[i] == fpsChoice);
        }

        /// <summary>
        /// Changes only the preset and keeps the current FPS choice. Order: apply, persist, tell
        /// phones, then re-check buttons from the updated config.
        /// </summary>
        private void PickPreset(int preset)
        {
            _server.ApplyPreset(preset, _server.Config.FpsChoice);
            SaveQuality();
            _server.BroadcastConfig();
            RefreshQualityButtons();
            Log("화질 " + StreamPreset.ShortLabel(preset) + " · " + StreamPreset.Describe(preset)
                + " · " + StreamPreset.FpsChoiceLabel(_server.Config.FpsChoice) + " — 폰에도 알렸습니다");
        }

        /// <summary>
        /// Changes only the FPS choice and keeps the preset. The log shows the actual rate from
        /// StreamPreset.EffectiveFps for that preset and choice combination.
        /// </summary>
        private void PickFps(int fpsChoice)
        {
            _server.ApplyPreset(_server.Config.Preset, fpsChoice);
            SaveQuality();
            _server.BroadcastConfig();
            RefreshQualityButtons();
            Log("프레임 " + StreamPreset.FpsChoiceLabel(_server.Config.FpsChoice)
                + " · " + StreamPreset.EffectiveFps(_server.Config.Preset, _server.Config.FpsChoice) + "fps"
                + " · " + StreamPreset.ShortLabel(_server.Config.Preset) + " — 폰에도 알렸습니다");
        }

        /// <summary>
        /// Copies the server's current quality values into Settings. A failed save is ignored, so
        /// the in-memory settings remain authoritative until the next save.
        /// </summary>
        private void SaveQuality()
        {
            _settings.Preset = _server.Config.Preset;
            _settings.FpsChoice = _server.Config.FpsChoice;
            _settings.Quality = _server.Config.Quality;
            _settings.Fps = _server.Config.Fps;
            _settings.MaxDim = _server.Config.MaxDim;
            try { _settings.Save(); } catch { }
        }

        /// <summary>
        /// Starts the server, records the port it reports, finds an APK to offer, builds the LAN
        /// URL, starts the LAN beacon and optionally the tunnel. Any exception stops the sequence
        /// and shows one error box; nothing is retried.
        /// </summary>
        private void StartAll()
        {
            try
            {
                _server.Start();
                // Stores the port the server actually reports, so the LAN URL, the beacon, the
                // tunnel and the next saved settings all use that value.
                _settings.Port = _server.Port;
                _server.Ws.ApkPath = Path.Combine(TunnelManager.AppDir, "brideRio.apk");
                if (!File.Exists(_server.Ws.ApkPath))
                {
                    // Tried only when the default APK file is missing; the first existing name
                    // wins. If none exists, ApkPath stays pointing at the missing default.
                    foreach (string alt in new string[] { "brideRio_v1.1.9.apk" })
                    {
                        string c = Path.Combine(TunnelManager.AppDir, alt);
                        if (File.Exists(c)) { _server.Ws.ApkPath = c; break; }
                    }
                }
                // Invariant culture keeps the port digits plain regardless of the system locale.
                _server.LanUrl = "http://" + LocalIp() + ":" + _server.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
                _beacon.Start(_server.Port, _server.PcName);
                Log("서버 시작 · 와이파이 주소 " + _server.LanUrl);
                Log("APK 배포: " + _server.LanUrl + "/app.apk");

                if (_settings.PublicTunnel) _tunnel.Start(_server.Port);
                else Log("외부 접속 꺼짐 (보기 › 화질·FPS 설정에서 켤 수 있습니다)");

                // At this point PublicUrl is usually still empty, so publishing normally happens
                // later in OnTunnelUrl.
                PublishAlias();
                UpdateStatusBar();
            }
            catch (Exception ex)
            {
                MessageBox.Show("서버를 시작하지 못했습니다.\n\n" + ex.Message + "\n\n포트 " + _settings.Port + " 이(가) 이미 사용 중일 수 있습니다.",
                    "brideRio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Publishes only once a public URL exists. The one-time code is sent only while valid;
        /// otherwise an empty string is passed.
        /// </summary>
        private void PublishAlias()
        {
            if (_server.PublicUrl.Length == 0) return;
            _alias.Start(_server.PublicUrl, _server.Config.OneTimeValid() ? _server.Config.OneTimeCode : "", _server.Config.People);
        }

        /// <summary>
        /// Returns the first IPv4, non-loopback address in the host's DNS entry, in the order DNS
        /// lists them. On any failure, or when none is found, it falls back to 127.0.0.1.
        /// </summary>
        private string LocalIp()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress a in host.AddressList)
                {
                    if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                        return a.ToString();
                }
            }
            catch { }
            return "127.0.0.1";
        }

        /// <summary>
        /// Sets PublicUrl on the calling thread before marshalling, so any status update or alias
        /// call made afterward already sees the new value. An empty url means the tunnel dropped.
        /// </summary>
        private void OnTunnelUrl(string url)
        {
            _server.PublicUrl = url;
            this.Ui(new MethodInvoker(delegate
            {
                if (url.Length > 0)
                {
                    Log("외부 주소 준비: " + url);
                    Log("가족 폰에서 이 주소로 APK 설치: " + url + "/app.apk");
                    // Refreshes the alias data with the new URL and then publishes all entries, so
                    // codes lead to the current address.
                    _alias.Update(url, _server.Config.OneTimeValid() ? _server.Config.OneTimeCode : "", _server.Config.People);
                    _alias.PublishAll();
                    // Starts the republish loop (about every 20 minutes) on the first address.
                    PublishAlias();
                }
                else Log("외부 주소가 끊겼습니다.");
                UpdateStatusBar();
            }));
        }

        /// <summary>
        /// Shows the tunnel helper's download percentage in the main status label until the next
        /// status update overwrites it.
        /// </summary>
        private void OnTunnelDownload(int pct)
        {
            this.Ui(new MethodInvoker(delegate
            {
                _lblStatus.Text = "cloudflared 내려받는 중 " + pct + "%";
            }));
        }

        /// <summary>
        /// Clears the old URL immediately so the status bar reads as pending. It also turns the
        /// tunnel setting on and saves it; the new URL arrives later through UrlChanged.
        /// </summary>
        private void RestartTunnel()
        {
            _tunnel.Stop();
            _server.PublicUrl = "";
            UpdateStatusBar();
            _settings.PublicTunnel = true;
            _settings.Save();
            _tunnel.Start(_server.Port);
            Log("외부 접속을 다시 시작합니다.");
        }

        /// <summary>
        /// Counts sessions by role; any role other than "viewer" counts as a device. Remaining
        /// minutes are truncated and never negative: 14 min 50 s shows 14, and an expired code
        /// shows 0 until OneTimeValid turns false.
        /// </summary>
        private void UpdateStatusBar()
        {
            var list = _server.Snapshot();
            int hosts = 0, viewers = 0;
            foreach (DeviceSession d in list)
            {
                if (d.Role == "viewer") viewers++; else hosts++;
            }
            string ext = _server.PublicUrl.Length > 0 ? "외부: " + _server.PublicUrl : (_settings.PublicTunnel ? "외부: 준비 중..." : "외부: 꺼짐");
            _lblStatus.Text = "기기 " + hosts.ToString(System.Globalization.CultureInfo.InvariantCulture) + "대"
                + (viewers > 0 ? " · 조종 " + viewers.ToString(System.Globalization.CultureInfo.InvariantCulture) + "대" : "");
            _lblTunnel.Text = ext;
            _lblLan.Text = "와이파이: " + _server.LanUrl;
            _lblCode.Text = _server.Config.OneTimeValid()
                ? "일회용: " + _server.Config.OneTimeCode + " (" + Math.Max(0, (int)(_server.Config.OneTimeExpires - DateTime.Now).TotalMinutes) + "분)"
                : "일회용: 없음";
        }

        // ----------------------------------------------------- 선택된 기기

        private DeviceSession CurrentDevice
        {
            // Null when nothing is selected; every input and send method checks for this.
            get
            {
                return _deviceList.SelectedItem as DeviceSession;
            }
        }

        /// <summary>
        /// With the checkbox on, returns every host session from a fresh snapshot; otherwise
        /// returns the selected device only if it is a host. An empty list means there is nowhere
        /// to send.
        /// </summary>
        private List<DeviceSession> Targets()
        {
            var list = new List<DeviceSession>();
            if (_allDevices.Checked)
            {
                foreach (DeviceSession d in _server.Snapshot())
                {
                    if (d.Role == "host") list.Add(d);
                }
                return list;
            }
            DeviceSession cur = CurrentDevice;
            if (cur != null && cur.Role == "host") list.Add(cur);
            return list;
        }

        // ------------------------------------------------------ 서버 이벤트

        private void OnDeviceConnected(DeviceSession d)
        {
            // Rebuilds the list first, so a newly connected host is already selectable when the
            // balloon appears.
            this.Ui(new MethodInvoker(delegate
            {
                RefreshDeviceList();
                if (d.Role == "host")
                {
                    _viewer.StatusText = d.Name + " 의 화면을 기다리는 중...";
                    Log(d.DisplayName + " 연결됨 · " + d.Model);
                    _tray.ShowBalloonTip(2500, "brideRio", d.Name + " 기기가 연결되었습니다.", ToolTipIcon.Info);
                }
                else Log(d.Name + " 조종 모드로 연결됨");
            }));
        }

        private void OnDeviceDisconnected(DeviceSession d)
        {
            this.Ui(new MethodInvoker(delegate
            {
                RefreshDeviceList();
                Log(d.DisplayName + " 연결 끊김");
            }));
        }

        /// <summary>
        /// Rebuilds the host list from a new snapshot and keeps the selection by matching Id rather
        /// than object identity. If the old device is gone, it selects the first item. Changing the
        /// selection raises SelectedIndexChanged, which runs SelectDevice.
        /// </summary>
        private void RefreshDeviceList()
        {
            object old = _deviceList.SelectedItem;
            var list = _server.Snapshot();
            _deviceList.BeginUpdate();
            _deviceList.Items.Clear();
            DeviceSession sel = null;
            foreach (DeviceSession d in list)
            {
                if (d.Role != "host") continue;
                _deviceList.Items.Add(d);
                if (old != null && d.Id == ((DeviceSession)old).Id) sel = d;
            }
            if (sel != null) _deviceList.SelectedItem = sel;
            else if (_deviceList.Items.Count > 0) _deviceList.SelectedIndex = 0;
            _deviceList.EndUpdate();

            // The frame is cleared only when the snapshot has no sessions at all, including
            // viewers.
            if (list.Count == 0) _viewer.ClearFrame();
        }

        /// <summary>
        /// Syncs the viewer to the selected session's size, name and last cached frame. With no
        /// selection it resets _currentDeviceId so OnFrame ignores everything.
        /// </summary>
        private void SelectDevice()
        {
            var d = CurrentDevice;
            if (d == null)
            {
                _currentDeviceId = "";
                _viewer.DeviceName = "";
                _viewer.StatusText = _server.Snapshot().Count > 0 ? "화면을 보낼 기기를 기다리는 중..." : "기기가 연결되면 여기에 화면이 나옵니다";
                _viewer.ClearFrame();
                return;
            }
            _currentDeviceId = d.Id;
            _viewer.SetDeviceSize(d.ScreenW, d.ScreenH);
            _viewer.DeviceName = d.Name + " · " + d.ScreenW + "×" + d.ScreenH;
            // Sharing false means the phone is connected but has not started screen capture, so
            // the status asks the user to start it on the phone.
            _viewer.StatusText = d.Sharing ? "화면을 기다리는 중..." : d.Name + " 에서 [화면 연결하기]를 눌러 주세요";
            if (d.LastFrame != null) _viewer.SetFrame(d.LastFrame, d.LastFrameW, d.LastFrameH);
            else _viewer.ClearFrame();
        }

        /// <summary>
        /// Only frames from the selected device reach the viewer; frames from every other session
        /// are dropped here.
        /// </summary>
        private void OnFrame(DeviceSession d, byte[] jpeg)
        {
            if (_currentDeviceId.Length == 0 || _currentDeviceId != d.Id) return;
            _viewer.SetFrame(jpeg, d.LastFrameW, d.LastFrameH);
        }

        // --------------------------------------------- 뷰어 입력 → 기기

        private void OnViewerTap(int x, int y)
        {
            DeviceSession d = CurrentDevice;
            if (d == null) return;
            Dictionary<string, object> m = Json.NewObj();
            // Touch messages use the short keys the server forwards unchanged: "a" for the action
            // and "x"/"y" in device coordinates supplied by the viewer.
            m["a"] = "tap"; m["x"] = x; m["y"] = y;
            _server.SendTouch(d, m);
        }

        private void OnViewerLong(int x, int y)
        {
            DeviceSession d = CurrentDevice;
            if (d == null) return;
            Dictionary<string, object> m = Json.NewObj();
            // Long press always uses a fixed 700 ms hold, regardless of how long the mouse was
            // held.
            m["a"] = "long"; m["x"] = x; m["y"] = y; m["ms"] = 700;
            _server.SendTouch(d, m);
        }

        private void OnViewerSwipe(int x1, int y1, int x2, int y2, int ms)
        {
            DeviceSession d = CurrentDevice;
            if (d == null) return;
            Dictionary<string, object> m = Json.NewObj();
            // The swipe duration comes from the viewer's drag timing.
            m["a"] = "swipe"; m["x"] = x1; m["y"] = y1; m["x2"] = x2; m["y2"] = y2; m["ms"] = ms;
            _server.SendTouch(d, m);
        }

        private void OnViewerScroll(int x, int y, int dy)
        {
            DeviceSession d = CurrentDevice;
            if (d == null) return;
            Dictionary<string, object> m = Json.NewObj();
            // dy carries the wheel amount reported by the viewer.
            m["a"] = "scroll"; m["x"] = x; m["y"] = y; m["dy"] = dy;
            _server.SendTouch(d, m);
        }

        private void OnViewerKeyCode(int code)
        {
            DeviceSession d = CurrentDevice;
            if (d == null) return;
            Dictionary<string, object> m = Json.NewObj();
            m["a"] = "key"; m["code"] = code;
            _server.SendTouch(d, m);
        }

        private void OnViewerText(string text)
        {
            DeviceSession d = CurrentDevice;
            if (d == null) return;
            _server.SendTypedText(d, text);
        }

        /// <summary>
        /// Named key actions go through a separate server method, and the user is told to pick a
        /// device when none is selected.
        /// </summary>
        private void SendKey(string action)
        {
            DeviceSession d = CurrentDevice;
            if (d == null) { Log("먼저 왼쪽에서 기기를 선택하세요."); return; }
            _server.SendKey(d, action);
        }

        // ----------------------------------------------- 파일 · 클립보드

        private void OnViewerDrop(object sender, EventArgs e)
        {
            // Only FileDropEventArgs carries paths; any other argument type is ignored.
            var fe = e as FileDropEventArgs;
            if (fe == null) return;
            SendFiles(fe.Paths);
        }

        private void PickAndSendFiles()
        {
            // Checks for targets before opening the dialog, so the user is not asked to pick files
            // with nowhere to send them.
            if (Targets().Count == 0) { Log("먼저 왼쪽에서 기기를 선택하세요."); return; }
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "폰으로 보낼 파일 고르기";
                dlg.Multiselect = true;
                if (dlg.ShowDialog(this) == DialogResult.OK) SendFiles(dlg.FileNames);
            }
        }

        /// <summary>
        /// DropPlan.Build expands the given paths into a flat list of files. Each file is sent to
        /// each target, target by target: 2 phones and 3 files make 6 SendFile calls.
        /// </summary>
        private void SendFiles(string[] paths)
        {
            List<DeviceSession> targets = Targets();
            if (targets.Count == 0) { Log("보낼 기기가 없습니다. 폰에서 먼저 연결해 주세요."); return; }

            var skipped = new List<string>();
            List<string> expanded = DropPlan.Build(paths, skipped);
            if (expanded.Count == 0)
            {
                Log("보낼 수 있는 파일이 없습니다.");
                return;
            }
            for (int i = 0; i < targets.Count; i++)
            {
                for (int j = 0; j < expanded.Count; j++) _server.SendFile(targets[i], expanded[j]);
            }
            Log("파일 " + expanded.Count + "개를 " + targets.Count + "대에 보냅니다 · 저장 위치: Download/brideRio");
        }

        /// <summary>
        /// Shows the latest percentage for whichever transfer reported last.
        /// </summary>
        private void OnTransferProgress(DeviceSession d, string fileName, int pct)
        {
            this.Ui(new MethodInvoker(delegate
            {
                _lblStatus.Text = "보내는 중 " + pct + "% · " + fileName;
            }));
        }

        private void OnFileReceived(DeviceSession d, string path)
        {
            this.Ui(new MethodInvoker(delegate
            {
                Log(d.Name + " 에서 파일 받음: " + Path.GetFileName(path));
                _tray.ShowBalloonTip(3000, "파일을 받았습니다", Path.GetFileName(path) + "\n눌러서 폴더를 엽니다.", ToolTipIcon.Info);
            }));
        }

        /// <summary>
        /// Creates the folder if needed, then opens it in Explorer. The path is quoted so folders
        /// with spaces open correctly.
        /// </summary>
        private void OpenFolder(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch (Exception ex) { Log("폴더를 열 수 없습니다: " + ex.Message); }
        }

        /// <summary>
        /// With fetch true, sends a {"t":"clipget"} request to each target; the reply comes back
        /// through OnClipboardFromDevice. Otherwise it pushes the PC's text clipboard. A clipboard
        /// access error leaves the text empty, which is reported as nothing to send.
        /// </summary>
        private void SendClipboard(bool fetch)
        {
            List<DeviceSession> targets = Targets();
            if (targets.Count == 0) { Log("먼저 왼쪽에서 기기를 선택하세요."); return; }

            if (fetch)
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    Dictionary<string, object> m = Json.NewObj();
                    m["t"] = "clipget";
                    _server.SendJson(targets[i], Json.Stringify(m));
                }
                Log("폰 클립보드를 요청했습니다.");
                return;
            }

            string text = "";
            try
            {
                if (Clipboard.ContainsText()) text = Clipboard.GetText();
            }
            catch { }
            if (text.Length == 0) { Log("PC 클립보드에 글자가 없습니다."); return; }
            for (int i = 0; i < targets.Count; i++) _server.SendClipboard(targets[i], text);
            Log("클립보드를 " + targets.Count + "대에 보냈습니다 (" + text.Length + "자)");
        }

        private void OnClipboardFromDevice(DeviceSession d, string text)
        {
            this.Ui(new MethodInvoker(delegate
            {
                // Log preview only: a 100-character text shows its first 60 characters plus "...",
                // with newlines flattened to spaces.
                string shown = text.Length > 60 ? text.Substring(0, 60) + "..." : text;
                Log(d.Name + " 클립보드 → PC: " + shown.Replace("\n", " "));
            }));
        }

        // ----------------------------------------------- IPlatform

        public void SetClipboardText(string text)
        {
            // Called by the server from other threads. The Windows clipboard needs the UI's STA
            // thread, so off-thread calls re-post themselves with BeginInvoke and return at once.
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(new MethodInvoker(delegate { SetClipboardText(text); })); }
                catch { }
                return;
            }
            try
            {
                // Null or empty text leaves the PC clipboard unchanged.
                if (text == null || text.Length == 0) return;
                Clipboard.SetText(text);
            }
            catch (Exception ex) { Log("클립보드에 넣지 못했습니다: " + ex.Message); }
        }

        public void NotifyFile(DeviceSession from, string path) { }
        public void NotifyClipboard(DeviceSession from, string text) { }

        public string IncomingDir
        {
            get
            {
                // Creates the directory on demand. If creation fails, the path is still returned
                // and the caller's write will raise the error.
                string dir = _settings.EffectiveSaveDir();
                if (!Directory.Exists(dir))
                {
                    try { Directory.CreateDirectory(dir); } catch { }
                }
                return dir;
            }
        }

        // ----------------------------------------------------- 캡처 · 키보드

        private void TakeScreenshot()
        {
            // Saves the viewer's last received JPEG bytes as-is, with no re-encoding.
            byte[] jpeg = _viewer.LastJpeg;
            if (jpeg == null) { Log("아직 받은 화면이 없습니다."); return; }
            try
            {
                DeviceSession d = CurrentDevice;
                // The name follows the pattern 캡처_<safe device name>_yyyyMMdd_HHmmss.jpg. It uses
                // "phone" when no device is selected, and Protocol.UniquePath picks the final path
                // inside IncomingDir.
                string name = "캡처_" + (d == null ? "phone" : Protocol.SafeFileName(d.Name)) + "_"
                              + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".jpg";
                string path = Protocol.UniquePath(IncomingDir, name);
                File.WriteAllBytes(path, jpeg);
                Log("화면을 저장했습니다: " + path);
                _tray.ShowBalloonTip(2500, "캡처 저장", Path.GetFileName(path), ToolTipIcon.Info);
            }
            catch (Exception ex) { Log("캡처 저장 실패: " + ex.Message); }
        }

        private void ShowKeyboard()
        {
            if (CurrentDevice == null) { Log("먼저 왼쪽에서 기기를 선택하세요."); return; }
            using (var f = new KeyboardForm())
            {
                // EnteredText holds the typed text; it is sent only when the dialog returns OK and
                // the text is not empty, and logged only when it went to a device still selected.
                if (f.ShowDialog(this) == DialogResult.OK && f.EnteredText.Length > 0 && _server.SendTypedText(CurrentDevice, f.EnteredText))
                {
                    Log("입력한 글을 폰에 보냈습니다 (" + f.EnteredText.Length + "자)");
                }
            }
        }

        private void ShowCodes()
        {
            // CodeForm edits _server.Config directly. After it closes, whatever the result, People
            // and the tunnel flag are copied into Settings and saved, and the alias data is
            // refreshed.
            using (var f = new CodeForm(_server.Config, _server.PublicUrl, _server.LanUrl, _server.Port, this))
            {
                f.ShowDialog(this);
                _settings.People = _server.Config.People;
                _settings.PublicTunnel = _server.Config.PublicTunnel;
                _settings.Save();
                _alias.Update(_server.PublicUrl, _server.Config.OneTimeValid() ? _server.Config.OneTimeCode : "", _server.Config.People);
                if (_server.PublicUrl.Length > 0) _alias.PublishAll();
                UpdateStatusBar();
            }
        }

        private void MakeOneTime()
        {
            // The server generates the code. Alias data is updated at once and published only when
            // a public URL exists.
            string code = _server.GenerateOneTimeCode();
            _alias.Update(_server.PublicUrl, code, _server.Config.People);
            if (_server.PublicUrl.Length > 0) _alias.PublishAll();
            UpdateStatusBar();
            Log("일회용 코드: " + code + " (15분간 유효, 폰에서 [직접 연결]에 입력)");
            // A clipboard failure is ignored, because the code is also shown in the message box
            // and the log.
            try { Clipboard.SetText(code); } catch { }
            MessageBox.Show("일회용 코드: " + code + "\n\n15분 동안 쓸 수 있습니다(끊겨도 그 안에는 다시 붙습니다).\n클립보드에 복사했습니다.\n\n폰 앱 → [직접 연결] → 코드 입력",
                "brideRio", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ShowOptions()
        {
            // OptionsForm receives both Settings and the live config. Only an OK result saves,
            // broadcasts the new config to phones and re-checks the buttons.
            using (var f = new OptionsForm(_settings, _server.Config))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    _settings.Save();
                    _server.BroadcastConfig();
                    RefreshQualityButtons();
                    UpdateStatusBar();
                    Log("화질 " + StreamPreset.ShortLabel(_server.Config.Preset) + " · " + _settings.Quality + " · FPS " + _settings.Fps + " · 최대 " + _settings.MaxDim + "px"
                        + " · 받은 파일 " + _settings.EffectiveSaveDir());
                    // Turning the tunnel on in options starts it only when there is no public URL
                    // yet, so an already-running tunnel is left alone.
                    if (_settings.PublicTunnel && _server.PublicUrl.Length == 0) RestartTunnel();
                }
            }
        }

        private void ShowAbout()
        {
            using (var f = new AboutForm(_settings, _server))
            {
                f.ShowDialog(this);
            }
        }

        private void ShowHelp()
        {
            MessageBox.Show(
                "brideRio 사용법\n\n" +
                "1) 어머님(또는 상대) 폰에 앱 설치\n" +
                "   PC 아래 상태줄의 '외부:' 주소를 폰 브라우저에 열고 [brideRio.apk 설치]\n" +
                "   (같은 와이파이면 '와이파이:' 주소로도 됩니다)\n\n" +
                "2) 폰 앱에서 '연결 코드'를 한 번만 입력\n" +
                "   PC 왼쪽 [사람별 코드 관리]에서 사람마다 코드를 정해 두세요.\n" +
                "   다음부터는 폰에서 [화면 연결하기] 한 번이면 붙습니다.\n\n" +
                "3) 폰에서 권한 2개 허용\n" +
                "   · 화면 공유(MediaProjection)  · 원격 터치(접근성)\n\n" +
                "4) PC 화면에서 마우스로 폰을 조작\n" +
                "   클릭=터치, 끌기=스와이프, 휠=스크롤, 길게 누르기=길게 누르기\n" +
                "   아래 버튼: 뒤로·홈·최근앱·소리·캡처·클립보드·파일·키보드\n\n" +
                "5) 파일 주고받기\n" +
                "   PC → 폰: 파일을 화면에 끌어다 놓기 (폰 Download/brideRio)\n" +
                "   폰 → PC: 폰 앱 [PC로 파일 보내기] 또는 공유 → brideRio (PC Downloads/brideRio)\n\n" +
                "6) 클립보드\n" +
                "   PC → 폰: [클립보드 보내기] 또는 화면에서 Ctrl+V\n" +
                "   폰 → PC: 폰 앱 [PC로 클립보드 보내기] (PC 클립보드에 바로 들어갑니다)\n\n" +
                "7) 외부(5G)에서 쓰기\n" +
                "   cloudflared 임시 주소를 자동으로 만들고, 코드로 찾을 수 있게 게시합니다.\n" +
                "   주소는 PC가 켜져 있는 동안만 유효합니다. 서버에는 개인정보를 저장하지 않습니다.",
                "brideRio 사용법", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Only closes the connection. The list updates later, when the server raises
        /// DeviceDisconnected and OnDeviceDisconnected rebuilds it.
        /// </summary>
        private void DisconnectCurrent()
        {
            DeviceSession d = CurrentDevice;
            if (d == null) return;
            try { if (d.Conn != null) d.Conn.Close(); } catch { }
            Log(d.Name + " 연결을 끊었습니다.");
        }

        /// <summary>
        /// Closes every session in the snapshot, including viewers. Each close is guarded
        /// separately so one failure does not skip the rest.
        /// </summary>
        private void DisconnectAll()
        {
            foreach (DeviceSession d in _server.Snapshot())
            {
                try { if (d.Conn != null) d.Conn.Close(); } catch { }
            }
            Log("모든 연결을 끊었습니다.");
        }

        // -------------------------------------------------------- 로그

        private void OnServerLog(DeviceSession d, string msg)
        {
            // Prefixes the device name in brackets when a session is given; a null session logs
            // the bare message.
            this.Ui(new MethodInvoker(delegate { AppendLog((d == null ? "" : "[" + d.Name + "] ") + msg); }));
        }

        private void OnServerLogText(string msg)
        {
            this.Ui(new MethodInvoker(delegate { AppendLog(msg); }));
        }

        /// <summary>
        /// Safe to call from any thread, because the append is marshalled through Ui.
        /// </summary>
        private void Log(string msg)
        {
            this.Ui(new MethodInvoker(delegate { AppendLog(msg); }));
        }

        /// <summary>
        /// Trims the log in blocks: once it has more than 400 lines, the oldest 200 are dropped
        /// before appending (401 lines become 201, then the new line is added). Each line is
        /// stamped with HH:mm:ss.
        /// </summary>
        private void AppendLog(string msg)
        {
            try
            {
                if (_logBox.Lines.Length > 400)
                {
                    var lines = new List<string>(_logBox.Lines);
                    lines.RemoveRange(0, 200);
                    _logBox.Lines = lines.ToArray();
                }
                _logBox.AppendText(DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "  " + msg + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Runs the action directly on the UI thread. From other threads it posts with BeginInvoke
        /// and does not wait, so callers must not rely on the action having run. It does nothing
        /// once the form is disposed.
        /// </summary>
        private void Ui(MethodInvoker action)
        {
            if (this.IsDisposed) return;
            if (this.InvokeRequired)
            {
                try { this.BeginInvoke(action); } catch { }
                return;
            }
            action();
        }

        private void CopyToClipboard(string text)
        {
            // Null or empty text is ignored, so clicking an unready status label does nothing.
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                Clipboard.SetText(text);
                Log("복사했습니다: " + text);
            }
            catch { }
        }

        private void ShowMe()
        {
            // Show then Normal then Activate brings a form hidden by OnResize back to the front.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimizing hides the window to the tray instead of the taskbar; the _tray null check
            // covers resizes during construction, before the tray exists.
            if (WindowState == FormWindowState.Minimized && _tray != null)
            {
                Hide();
                _tray.ShowBalloonTip(2000, "brideRio", "작업 표시줄 트레이에서 다시 열 수 있습니다.", ToolTipIcon.Info);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks for confirmation only when the user closes the window; other close reasons shut
            // down without a prompt.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                DialogResult r = MessageBox.Show("brideRio 를 종료할까요?\n연결된 폰의 화면 공유도 함께 끊깁니다.",
                    "brideRio", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) { e.Cancel = true; return; }
            }
            // The timer stops first so UpdateStatusBar cannot run against a stopping server. Each
            // later step has its own try so one failure does not skip the rest, and hiding the
            // tray icon keeps it from lingering after exit.
            _uiTimer.Stop();
            try { _settings.Save(); } catch { }
            try { _tunnel.Stop(); } catch { }
            try { _alias.Stop(); } catch { }
            try { _beacon.Stop(); } catch { }
            try { _server.Stop(); } catch { }
            try { _tray.Visible = false; } catch { }
            base.OnFormClosing(e);
        }
    }
}
