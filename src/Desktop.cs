/*
 * Implements the main desktop window of a VPN client: sign-in, the connect and disconnect
 * dashboard, an account screen, a system tray icon with its menu, a diagnostics journal and a
 * preview renderer that saves screenshots. User actions pass through Guard, which runs one async
 * operation at a time and uses the busy, foreground, closing and stopRequested flags to coordinate
 * with the Connection, ManagedClient and SplitEngine objects built in the constructor. Each change
 * of state ends in RefreshView, which derives control visibility, text, colours, the power button
 * state and the tray from those flags and from the status string the connection reports. Boot must
 * finish and set ready before connecting, signing in or exiting can proceed. Closing the window
 * only hides it to the tray; a real exit goes through RequestExit and FinishExit, which disconnect
 * first when a tunnel is active.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DomainVpn
{
    // ===== Main window ======================================================

    sealed class MainWindow : Form
    {
        /// <summary>
        /// Rebuilt by ApplyTheme; every control colour is read from this palette, so it has to
        /// exist before BuildView's paint handlers run.
        /// </summary>
        Palette colors = Palette.Create(false);
        /// <summary>
        /// Ratio of the monitor's horizontal DPI to 96, measured in the Load handler; until then it
        /// stays 1 and layout runs unscaled.
        /// </summary>
        float uiScale = 1f;

        // Designed in 96 DPI units and scaled once for this monitor.
        int U(int value)
        {
            // At 144 DPI uiScale is 1.5, so U(400) gives 600 and U(26) gives 39.
            return (int)Math.Round(value * uiScale);
        }

        /// <summary>
        /// Set when the window only renders screenshots; Guard, Boot and the exit paths then do
        /// nothing, and RenderPreviews drives the states itself.
        /// </summary>
        readonly bool preview;
        /// <summary>
        /// Set when the process was launched to connect at once; Boot then starts a connection
        /// after it restores the account.
        /// </summary>
        readonly bool connectOnOpen;
        /// <summary>
        /// Stands in for a real account while previews are rendered, so SignedIn can be true
        /// without a ManagedClient.
        /// </summary>
        bool previewSignedIn;
        /// <summary>
        /// True while Guard runs an action; it keeps a second Guard from starting and defers exit
        /// and stop requests until the action returns.
        /// </summary>
        bool busy;
        /// <summary>
        /// True only while a non-quiet Guard runs, which is when the UI shows progress and locks
        /// the login fields.
        /// </summary>
        bool foreground;
        /// <summary>
        /// Set once the user has chosen to exit or Windows is closing the window; it disables most
        /// actions and stops the monitor.
        /// </summary>
        bool closing;
        /// <summary>
        /// Keeps FinishExit from entering itself again while it awaits a disconnect.
        /// </summary>
        bool exitInProgress;
        /// <summary>
        /// When true OnClosing lets the close through instead of hiding to the tray, and Guard
        /// stops its follow-up work.
        /// </summary>
        bool closeReady;
        /// <summary>
        /// Set by Boot when AwgEngine reports an existing tunnel; it counts as Active and shows a
        /// dashboard that can only disconnect, even when nobody is signed in.
        /// </summary>
        bool orphan;

        /// <summary>
        /// Selects the account card over the dashboard while signed in.
        /// </summary>
        bool accountView;
        /// <summary>
        /// Records a stop pressed while an operation was still running; Guard performs the
        /// disconnect once that operation ends.
        /// </summary>
        bool stopRequested;

        /// <summary>
        /// False until Boot has loaded the settings, the account and the orphan check; most
        /// controls stay disabled until then.
        /// </summary>
        bool ready;
        /// <summary>
        /// Last status string reported by the connection; RefreshView maps the known values to a
        /// visual state and treats any other value as offline.
        /// </summary>
        string visualStatus = "Не подключено";
        /// <summary>
        /// Message of the last failed action; when not empty it enlarges the login card and turns
        /// the hints red.
        /// </summary>
        string errorText = "";
        string nodeName = "";
        /// <summary>
        /// Title of the running Guard action, shown as the status while nothing is connected yet.
        /// </summary>
        string operation = "";

        /// <summary>
        /// UTC time the connected status began, used for the elapsed-time label; null whenever the
        /// status is anything else.
        /// </summary>
        DateTime? connectedSince;

        Connection connection;
        ManagedClient managed;
        SplitEngine routingEngine;
        /// <summary>
        /// Current routing rules; the engine reads this field through a lambda, so replacing it
        /// changes what later connections use.
        /// </summary>
        SplitSettings routing = new SplitSettings();
        /// <summary>
        /// Set when the stored rules could not be read; connecting is refused until rules are saved
        /// again.
        /// </summary>
        bool routingInvalid;

        // Setup
        SoftButton routingButton;
        /// <summary>
        /// Holds the routing dialog while it is open so ShowRouting can bring it forward rather
        /// than opening a second one.
        /// </summary>
        SplitWindow routingWindow;

        // Tray
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Supplies the application icon and one tray icon per VisualState.
        /// </summary>
        readonly TrayIcons trayIcons = new TrayIcons();
        readonly ContextMenuStrip trayMenu = new ContextMenuStrip();
        /// <summary>
        /// Disabled menu item that only displays the current status title.
        /// </summary>
        ToolStripMenuItem trayStatus;
        ToolStripMenuItem trayAction;
        ToolStripMenuItem trayExit;

        // Layout
        Panel header;
        Panel body;
        Panel footer;
        Panel dashboard;
        Panel setup;
        SoftPanel loginCard;
        SoftPanel serverCard;
        SoftPanel accountCard;

        // Login
        SoftField username;
        SoftField password;
        Label brand;
        Label loginTitle;
        Label loginMessage;

        // Dashboard
        Label status;
        Label subtitle;
        Label elapsed;
        Label serverTitle;
        Label serverName;
        Label serverMode;

        Label setupText, accountName, accountMessage, version;
        SoftButton aboutButton;
        SoftButton accountButton;
        SoftButton loginButton;
        SoftButton primary;
        SoftButton showPassword;
        SoftButton detailsButton;
        SoftButton installButton;
        SoftButton logoutButton;
        SoftButton backButton;
        PowerButton power;

        // Local client statistics
        Panel trafficPanel;
        Label downloadSpeed;
        Label uploadSpeed;
        Label receivedBytes;
        Label sentBytes;
        Label receivedPackets;
        Label sentPackets;
        Label sessionTotal;
        Label lifetimeTotal;
        /// <summary>
        /// Fixed statistics that replace the live engine counters while previews are rendered.
        /// </summary>
        TrafficSnapshot previewTraffic;
        /// <summary>
        /// Diagnostics window, created on first use and reused until it is disposed.
        /// </summary>
        Form details;
        /// <summary>
        /// Text box inside the diagnostics window; Log refreshes it whenever it is alive.
        /// </summary>
        TextBox journal;
        /// <summary>
        /// Log buffer kept for the whole session, so the diagnostics window can show entries
        /// written before it was opened.
        /// </summary>
        readonly StringBuilder entries = new StringBuilder();
        /// <summary>
        /// Every 5 seconds runs connection.Tick as a quiet Guard action.
        /// </summary>
        readonly System.Windows.Forms.Timer monitor = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// Ticks once a second to update the elapsed time and traffic; UpdateElapsed starts it only
        /// while the window is visible and a session is counting.
        /// </summary>
        readonly System.Windows.Forms.Timer seconds = new System.Windows.Forms.Timer { Interval = 1000 };

        public MainWindow(bool renderPreview, bool autoConnect)
        {
            preview = renderPreview;
            connectOnOpen = autoConnect;
            // Fixed 520 by 780 client size in design units; the AutoScale settings below scale it
            // with the system DPI.
            Text = "EvriTro";
            ClientSize = new Size(520, 780);
            MinimumSize = new Size(490, 780);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Tahoma", 10F);
            // On startup only: the layout designed for 96 DPI is then
            // scaled by the actual system DPI instead of by WinForms guess.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            DoubleBuffered = true;
            Icon = trayIcons.Application;
            BuildView();
            Load += (s, e) => {
                // Scale factor for the manual SetBounds calls; layout is rerun once it is known
                // because BuildView placed controls at scale 1.
                using (var graphics = CreateGraphics()) uiScale = graphics.DpiX / 96.0f;
                LayoutHeader();
                LayoutContent();
            };

            // Both lambdas are evaluated on demand: the rules are read from the routing field and
            // the host comes from the signed-in account's origin URL, or is null when no account
            // is loaded.
            routingEngine = new SplitEngine(() => routing,
                () => managed == null ? null : new Uri(managed.Account.Origin).Host);
            // Timestamps come from the supplied clock delegate rather than the clock directly.
            connection = new Connection(new SystemResolver(), routingEngine,
                () => DateTime.UtcNow);
            // Connection events can arrive with no Guard running, for example during a monitor
            // tick, so each one refreshes the view.
            connection.Changed += OnConnectionState;
            connection.Log += Log;

            // The text button and the power button share PrimaryAction, so both follow the same
            // busy and stop rules.
            primary.Click += async (s, e) => await PrimaryAction();
            power.Click += async (s, e) => await PrimaryAction();
            loginButton.Click += async (s, e) => await Guard(Login, "Входим в аккаунт");
            // Passing false keeps logout as a foreground action, so its failures are shown to the
            // user.
            logoutButton.Click += async (s, e) => await Guard(Logout, "Выходим из аккаунта", false);
            // Leaving the account view also clears the error, so a message from a failed logout
            // does not remain on the dashboard.
            backButton.Click += (s, e) => { accountView = false; errorText = ""; RefreshView(); };
            accountButton.Click += (s, e) => {
                accountView = !accountView; errorText = ""; RefreshView();
            };
            showPassword.Click += (s, e) => {
                // The caret and selection are saved before the mask is switched and restored
                // afterwards, so showing the password does not move the cursor.
                int position = password.Input.SelectionStart;
                int length = password.Input.SelectionLength;
                password.Input.UseSystemPasswordChar = !password.Input.UseSystemPasswordChar;
                password.Input.Select(position, length);
                showPassword.IconActive = !password.Input.UseSystemPasswordChar;
                showPassword.AccessibleName = password.Input.UseSystemPasswordChar
                    ? "Показать пароль" : "Скрыть пароль";
                showPassword.Invalidate();
            };
            aboutButton.Click += (s, e) => MessageBox.Show(this,
                "Версия " + Application.ProductVersion + "\r\n\r\nJallevik VPN — сервис защищённого подключения к Интернету с автоматическим выбором доступного сервера и настройкой маршрутизации.",
                "О EvriTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            detailsButton.Click += (s, e) => ShowDetails();
            routingButton.Click += (s, e) => ShowRouting();
            installButton.Click += (s, e) => OpenInstaller();
            // Skipped while another action runs, during exit and in preview; quiet mode logs tick
            // errors without showing them.
            monitor.Tick += async (s, e) => {
                if (!busy && !closing && !preview) await Guard(() => connection.Tick(), "", true);
            };
            seconds.Tick += (s, e) => UpdateElapsed();
            // The tray starts offline; UpdateTray replaces the icon and text on every refresh.
            tray.Icon = trayIcons[VisualState.Offline];
            tray.Text = "EvriTro · не подключено"; tray.DoubleClick += (s, e) => Restore();
            trayStatus = new ToolStripMenuItem("Не подключено") { Enabled = false };
            trayMenu.Items.Add(trayStatus);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Открыть EvriTro", null, (s, e) => Restore());
            // With no account and no running tunnel there is nothing to toggle, so this opens the
            // window at the login field instead.
            trayAction = new ToolStripMenuItem("Подключить", null, async (s, e) => {
                if (!SignedIn && !Active) {
                    Restore(); username.Input.Focus(); return;
                }
                await PrimaryAction();
            });
            trayMenu.Items.Add(trayAction);
            trayMenu.Items.Add("Диагностика", null, (s, e) => { Restore(); ShowDetails(); });
            trayMenu.Items.Add("Лицензии и исходники компонентов…", null, (s, e) => {
                // Copies the network component's license and source files into a folder the user
                // chooses; any failure is reported as a message box.
                using (FolderBrowserDialog dialog = new FolderBrowserDialog {
                    Description = "Выберите пустую папку для лицензии и исходников встроенного сетевого компонента"
                }) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) {
                        try {
                            EmbeddedEngine.ExportNotices(dialog.SelectedPath);
                            MessageBox.Show("Лицензия и исходники сохранены.", "EvriTro");
                        } catch (Exception exception) {
                            MessageBox.Show(exception.Message, "EvriTro");
                        }
                    }
                }
            });
            trayMenu.Items.Add("Раздельное туннелирование", null, (s, e) => {
                Restore(); ShowRouting();
            });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayExit = new ToolStripMenuItem("Выход", null, async (s, e) => await RequestExit());
            trayMenu.Items.Add(trayExit);
            tray.ContextMenuStrip = trayMenu;
            // Preview rendering never shows a tray icon.
            tray.Visible = !preview;

            Resize += (s, e) => {
                // Minimizing hides the window to the tray, except during preview, which needs the
                // window visible to capture it.
                if (WindowState == FormWindowState.Minimized && !preview) HideToTray();
                UpdateMotion();
                LayoutContent();
            };
            VisibleChanged += (s, e) => UpdateMotion();
            FormClosing += OnClosing;
            // Boot runs after the first paint, so the window is visible before settings and the
            // account are loaded.
            Shown += async (s, e) => await Boot();
            // The constructor's final RefreshView returns early while connection is null, which is
            // why the connection is created before this call.
            ApplyTheme();
            RefreshView();
        }


        /// <summary>
        /// Labels turn off mnemonics so an ampersand in server names or messages is drawn as
        /// written.
        /// </summary>
        Label Label(string text, float size, bool bold = false)
        {
            return new Label {
                Text = text,
                Font = new Font("Tahoma", size, bold ? FontStyle.Bold : FontStyle.Regular),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false
            };
        }

        SoftButton Button(string text, bool filled = false)
        {
            return new SoftButton {
                Text = text,
                Primary = filled,
                Font = new Font("Tahoma", 10F),
                Height = 44
            };
        }

        /// <summary>
        /// Positions are given in 96-DPI units and applied unscaled; controls that depend on the
        /// window size are placed again with U() in LayoutHeader and LayoutContent.
        /// </summary>
        void Place(Control parent, Control child, int x, int y, int width, int height)
        {
            child.SetBounds(x, y, width, height);
            parent.Controls.Add(child);
        }

        /// <summary>
        /// Builds every screen once and keeps them all as children of body; RefreshView only
        /// toggles which cards are visible.
        /// </summary>
        void BuildView()
        {
            header = new Panel { Dock = DockStyle.Top, Height = 72 };
            footer = new Panel { Dock = DockStyle.Bottom, Height = 46 };
            body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            // Added in this order so that the docked header and footer take their edges first and
            // body fills the space left between them.
            Controls.Add(body); Controls.Add(footer); Controls.Add(header);

            // The brand artwork is drawn at scaled coordinates on every paint, so it follows
            // uiScale without a separate layout step.
            header.Paint += (s, e) => IconArtwork.Brand(e.Graphics,
                new RectangleF(U(28), U(22), U(32), U(32)), true);
            brand = Label("EvriTro", 16.0f, true);
            Place(header, brand, 72, 20, 225, 35);

            aboutButton = Button("", false);
            aboutButton.Glyph = "info"; aboutButton.Ghost = true;
            aboutButton.AccessibleName = "О приложении";
            header.Controls.Add(aboutButton);
            accountButton = Button("Аккаунт", false);
            accountButton.Visible = false;
            header.Controls.Add(accountButton);

            detailsButton = Button("Диагностика", false);
            Place(footer, detailsButton, 20, 2, 125, 32);

            routingButton = Button("Маршрутизация", false);
            Place(footer, routingButton, 152, 2, 170, 32);

            version = Label("v0.9.13", 9F);
            version.TextAlign = ContentAlignment.MiddleRight;
            Place(footer, version, 380, 4, 110, 28);

            // Login
            loginCard = new SoftPanel();
            body.Controls.Add(loginCard);
            loginTitle = Label("Вход в VPN", 22.0f, true);
            Place(loginCard, loginTitle, 26, 20, 348, 40);
            Place(loginCard, Label("Логин", 10F), 26, 86, 348, 24);
            username = new SoftField("Логин", "Ваш логин");
            Place(loginCard, username, 26, 112, 348, 48);
            Place(loginCard, Label("Пароль", 10F), 26, 171, 348, 24);
            password = new SoftField("Пароль", "");
            password.Input.UseSystemPasswordChar = true;
            Place(loginCard, password, 26, 197, 348, 48);

            showPassword = Button("");
            showPassword.Glyph = "eye";
            showPassword.Ghost = true;
            showPassword.AccessibleName = "Показать пароль";
            // The eye button sits inside the password field instead of on the card.
            password.SetTrailing(showPassword);
            loginMessage = Label("", 9F);
            Place(loginCard, loginMessage, 26, 256, 348, 52);
            loginButton = Button("Войти", true);
            Place(loginCard, loginButton, 26, 438, 348, 50);

            // Main screen
            dashboard = new Panel();
            body.Controls.Add(dashboard);
            power = new PowerButton();
            Place(dashboard, power, 116, 2, 168, 168);
            status = Label("Не подключено", 23.0f, true);
            status.TextAlign = ContentAlignment.MiddleCenter;
            Place(dashboard, status, 0, 183, 400, 42);
            subtitle = Label("", 10F);
            subtitle.TextAlign = ContentAlignment.MiddleCenter;
            Place(dashboard, subtitle, 10, 230, 380, 50);
            elapsed = Label("", 10F);
            elapsed.TextAlign = ContentAlignment.MiddleCenter;
            Place(dashboard, elapsed, 0, 282, 400, 26);
            BuildTraffic();

            serverCard = new SoftPanel { Radius = 14 };
            Place(dashboard, serverCard, 0, 327, 400, 92);
            serverTitle = Label("Сервер", 9F);
            Place(serverCard, serverTitle, 20, 12, 120, 25);
            serverMode = Label("Автоматически", 9F);
            serverMode.TextAlign = ContentAlignment.MiddleRight;
            Place(serverCard, serverMode, 190, 12, 190, 25);
            serverName = Label("Выберем при подключении", 11F, true);
            Place(serverCard, serverName, 20, 43, 360, 31);

            primary = Button("Подключить", true);
            Place(dashboard, primary, 0, 439, 400, 52);

            // Account
            accountCard = new SoftPanel();
            body.Controls.Add(accountCard);
            Place(accountCard, Label("Ваш аккаунт", 21F, true), 26, 22, 348, 44);
            Place(accountCard, Label("Пользователь", 9F), 26, 84, 348, 24);
            accountName = Label("", 12F, true);
            Place(accountCard, accountName, 26, 111, 348, 32);
            accountMessage = Label("Для выхода из аккаунта сначала отключите VPN.", 9F);
            Place(accountCard, accountMessage, 26, 158, 348, 55);

            logoutButton = Button("Выйти из аккаунта", false);
            logoutButton.Ghost = true; logoutButton.Font = new Font("Tahoma", 9F);
            Place(accountCard, logoutButton, 100, 230, 200, 38);
            backButton = Button("Вернуться к подключению", true);
            Place(accountCard, backButton, 26, 292, 348, 48);


            setup = new Panel();
            body.Controls.Add(setup);
            // Shown below the main content only when the network component is unavailable; the
            // button opens the application folder.
            setupText = Label("Сетевой компонент недоступен.\nСкачайте полный EvriTro.exe.", 9F);
            Place(setup, setupText, 0, 0, 275, 54);
            installButton = Button("Папка");
            Place(setup, installButton, 282, 7, 118, 40);

            // Make Tab navigation deterministic:
            // username -> password -> Show password -> Sign in.
            username.Input.TabIndex = 0;
            password.Input.TabIndex = 0;
            username.TabIndex = 0;
            password.TabIndex = 1;
            showPassword.TabIndex = 1;
            loginButton.TabIndex = 2;

            header.Resize += (s, e) => LayoutHeader();
            body.Resize += (s, e) => LayoutContent();
            // Pins the version label to the right edge of the footer when its width changes.
            footer.Resize += (s, e) => version.SetBounds(footer.Width - U(100), U(4), U(72), U(28));
        }

        /// <summary>
        /// Every traffic label is centred and placed on trafficPanel, which has to exist first.
        /// </summary>
        Label TrafficLabel(string text, int x, int y, int width, int height, float size, bool bold = false)
        {
            Label value = Label(text, size, bold);
            value.TextAlign = ContentAlignment.MiddleCenter;
            Place(trafficPanel, value, x, y, width, height);
            return value;
        }

        void BuildTraffic()
        {
            // Hidden until a session has statistics; UpdateTraffic toggles it and re-lays the
            // dashboard when it appears or disappears.
            trafficPanel = new Panel { Visible = false };
            dashboard.Controls.Add(trafficPanel);
            TrafficLabel("↓ Приём", 0, 0, 195, 22, 9F);
            TrafficLabel("↑ Отправка", 205, 0, 195, 22, 9F);
            downloadSpeed = TrafficLabel("—", 0, 22, 195, 30, 16F, true);
            uploadSpeed = TrafficLabel("—", 205, 22, 195, 30, 16F, true);
            receivedBytes = TrafficLabel("", 0, 52, 195, 22, 10F);
            sentBytes = TrafficLabel("", 205, 52, 195, 22, 10F);
            receivedPackets = TrafficLabel("", 0, 74, 195, 22, 9F);
            sentPackets = TrafficLabel("", 205, 74, 195, 22, 9F);
            sessionTotal = TrafficLabel("", 0, 103, 400, 22, 10F);
            lifetimeTotal = TrafficLabel("", 0, 126, 400, 22, 9F);
            trafficPanel.Paint += (sender, e) => {
                // Divider drawn between the per-direction figures and the session and lifetime
                // totals.
                using (Pen line = new Pen(colors.Line))
                    e.Graphics.DrawLine(line, 0, U(100), trafficPanel.Width, U(100));
            };
        }

        void UpdateTraffic()
        {
            // Returns early while the constructor is still running, when the panel or engine does
            // not exist yet.
            if (trafficPanel == null || routingEngine == null) return;
            // Preview rendering uses the fake snapshot when one is set for the state being drawn;
            // otherwise the engine's live counters are read.
            TrafficSnapshot snapshot = preview && previewTraffic != null
                ? previewTraffic : routingEngine.Traffic.Snapshot;
            // Statistics are shown only after the snapshot reports a started session and while a
            // tunnel is active or a preview is rendered.
            bool visible = (Active || preview) && snapshot.Started;
            bool layoutChanged = trafficPanel.Visible != visible;
            trafficPanel.Visible = visible;
            if (visible) {
                // A dash replaces the speeds until the snapshot marks them available.
                downloadSpeed.Text = snapshot.Available
                    ? TrafficSnapshot.Bytes(snapshot.Download) + "/с" : "—";
                uploadSpeed.Text = snapshot.Available
                    ? TrafficSnapshot.Bytes(snapshot.Upload) + "/с" : "—";
                receivedBytes.Text = TrafficSnapshot.Bytes(snapshot.Rx);
                sentBytes.Text = TrafficSnapshot.Bytes(snapshot.Tx);
                receivedPackets.Text = "Пакеты: " + TrafficSnapshot.Packets(snapshot.RxPackets);
                sentPackets.Text = "Пакеты: " + TrafficSnapshot.Packets(snapshot.TxPackets);
                sessionTotal.Text = "За подключение: " + TrafficSnapshot.Bytes(snapshot.Total);
                lifetimeTotal.Text = "За всё время: " + TrafficSnapshot.Bytes(snapshot.Lifetime);
                receivedPackets.ForeColor = sentPackets.ForeColor
                    = lifetimeTotal.ForeColor = colors.Muted;
            }
            // The dashboard height depends on the panel's visibility, so a change triggers a new
            // layout.
            if (layoutChanged) LayoutContent();
        }

        void LayoutHeader()
        {
            // Layout can be requested by resize events before BuildView has created the buttons.
            if (accountButton == null) return;
            accountButton.SetBounds(header.Width - U(152), U(20), U(80), U(36));
            aboutButton.SetBounds(header.Width - U(64), U(20), U(36), U(36));
            // The brand label takes the header width minus the 236 design units used by the logo
            // margin and the two buttons.
            brand.Width = header.Width - U(236);
        }

        /// <summary>
        /// Centres the visible card in body and places the dashboard pieces from the top down,
        /// adding space for each optional part.
        /// </summary>
        void LayoutContent()
        {
            if (body == null || loginCard == null) return;
            int width = U(400);
            int x = Math.Max(U(16), (body.ClientSize.Width - width) / 2);
            // An error message adds 60 units to the login card, which is why the sign-in button
            // moves down from 275 to 335 below.
            int loginHeight = errorText.Length > 0 ? 410 : 350;
            int subtitleShift = subtitle.Visible ? 60 : 0;
            int trafficShift = trafficPanel.Visible ? 164 : 0;
            // Base 450 units, plus 60 when the subtitle is shown and 164 for the traffic panel;
            // with both shown the dashboard is 674 units tall, or 1011 pixels at scale 1.5.
            int dashboardHeight = 450 + subtitleShift + trafficShift;
            int contentHeight = U(accountView ? 364 : loginCard.Visible ? loginHeight : dashboardHeight);
            int setupHeight = setup.Visible ? U(76) : 0;
            // Centres vertically together with the setup strip, but never closer than 12 units to
            // the top.
            int y = Math.Max(U(12), (body.ClientSize.Height - contentHeight - setupHeight) / 2);
            loginCard.SetBounds(x, y, width, U(loginHeight));
            dashboard.SetBounds(x, y, width, U(dashboardHeight));
            accountCard.SetBounds(x, y, width, U(364));
            loginButton.SetBounds(U(26), U(errorText.Length > 0 ? 335 : 275), U(348), U(50));
            elapsed.SetBounds(0, U(230 + subtitleShift), width, U(26));
            trafficPanel.SetBounds(0, U(270 + subtitleShift), width, U(150));
            serverCard.SetBounds(0, U(275 + subtitleShift + trafficShift), width, U(92));
            primary.SetBounds(0, U(387 + subtitleShift + trafficShift), width, U(52));
            setup.SetBounds(x, y + contentHeight + U(16), width, U(58));
            // The minimum scroll size makes body scroll when the window is shorter than the
            // content.
            body.AutoScrollMinSize = new Size(width + U(32), contentHeight + setupHeight + U(24));
        }

        void ApplyTheme()
        {
            // Called with false on every theme application, so the palette always has the same
            // appearance.
            colors = Palette.Create(false);
            BackColor = colors.Canvas; ApplyColors(this, colors.Canvas);

            // Cards keep the canvas behind their rounded corners while their children get the
            // surface colour.
            foreach (SoftPanel panel in new[] { loginCard, serverCard, accountCard })
            {
                panel.Colors = colors; panel.BackColor = colors.Canvas;
                foreach (Control child in panel.Controls)
                    ApplyColors(child, colors.Surface);
                panel.Invalidate();
            }
            foreach (SoftField field in new[] { username, password }) field.Apply(colors);
            foreach (Label label in new[] { elapsed, serverTitle, serverMode, setupText, version })
                label.ForeColor = colors.Muted;
            power.Colors = colors; power.BackColor = colors.Canvas;
            // The diagnostics window is restyled only while it still exists.
            if (journal != null && !journal.IsDisposed)
            {
                journal.BackColor = colors.Surface; journal.ForeColor = colors.Ink;
                details.BackColor = colors.Surface;
            }
            RefreshView();
            Invalidate(true);
        }

        /// <summary>
        /// Recurses through all descendants, and SoftButtons also receive the palette because they
        /// draw themselves.
        /// </summary>
        void ApplyColors(Control control, Color background)
        {
            control.BackColor = background; control.ForeColor = colors.Ink;
            if (control is SoftButton soft) { soft.Colors = colors; soft.Invalidate(); }
            foreach (Control child in control.Controls) ApplyColors(child, background);
        }



        // ===== Signed-in state ==================================================

        bool SignedIn { get { return managed != null || previewSignedIn; } }
        /// <summary>
        /// A tunnel counts as active while one is wanted, while cleanup is pending, or when one was
        /// found already running at startup.
        /// </summary>
        bool Active { get { return connection != null && (connection.Desired || connection.CleanupRequired || orphan); } }

        /// <summary>
        /// Switches the window to a signed-in account: a new ManagedClient becomes the profile
        /// source for connections and its node assignments update the server name.
        /// </summary>
        void SetAccount(Account account)
        {
            managed = new ManagedClient(account, new ControlTransport());
            connection.ProfileSource = managed.Fetch;
            managed.Assigned += (node) => { nodeName = node; RefreshView(); };
            // The password is cleared and masked again so it does not remain in the field after
            // sign-in.
            username.Input.Text = account.Username; password.Input.Clear();
            password.Input.UseSystemPasswordChar = true;
            showPassword.IconActive = false;
            showPassword.AccessibleName = "Показать пароль";
            showPassword.Invalidate();
            accountName.Text = account.Username;
            accountView = false;
        }

        void OnConnectionState(string value)
        {
            // The timer starts only when the status changes to connected; a repeated connected
            // report keeps the original start time, and any other status clears it.
            if (visualStatus != value)
                connectedSince = value == "Подключено" ? (DateTime?)DateTime.UtcNow : null;
            visualStatus = value;
            // A new status from the connection replaces any earlier error message.
            errorText = "";
            RefreshView();
        }

        /// <summary>
        /// Derives the whole visible state from the fields; called after almost every change, so it
        /// must stay free of side effects beyond the UI.
        /// </summary>
        void RefreshView()
        {
            // Also called while the form is being disposed, when its controls may no longer be
            // usable.
            if (connection == null || loginCard == null || IsDisposed || Disposing) return;
            // A found tunnel shows the dashboard even when nobody is signed in, so it can be
            // stopped.
            loginCard.Visible = !SignedIn && !orphan;
            accountCard.Visible = SignedIn && accountView;
            dashboard.Visible = (SignedIn || orphan) && !accountView;
            accountButton.Visible = SignedIn;
            accountButton.Text = accountView ? "Назад" : "Аккаунт";
            setup.Visible = !preview && !SplitEngine.Available;
            // Login fields are editable only once Boot has finished, no foreground action runs, no
            // tunnel is active and the app is not exiting.
            bool editable = !foreground && ready && !Active && !closing;
            username.Input.Enabled = password.Input.Enabled = editable;
            loginButton.Enabled = editable; showPassword.Enabled = editable;
            loginButton.Text = foreground && loginCard.Visible ? "Входим…" : "Войти";
            loginMessage.Text = errorText; loginMessage.Visible = errorText.Length > 0;
            loginMessage.ForeColor = errorText.Length > 0 ? colors.Danger : colors.Muted;
            accountMessage.Text = errorText.Length > 0 ? errorText
                : (Active ? "Сначала отключите VPN, чтобы выйти из аккаунта." : "Выход удалит сохранённый вход и отзовёт доступ этого устройства.");
            accountMessage.ForeColor = errorText.Length > 0 ? colors.Danger : colors.Muted;
            logoutButton.Enabled = !busy && !Active && !closing; backButton.Enabled = !foreground;
            routingButton.Enabled = ready && !busy && !closing;

            VisualState state = VisualState.Offline;
            string statusText = "Не подключено", hint = "Нажмите кнопку, чтобы включить VPN";
            // Maps the connection's status strings to a visual state, a title and a hint;
            // unmatched strings keep the offline defaults.
            switch (visualStatus)
            {
                case "Подключено":
                    state = VisualState.Connected;
                    statusText = "Подключено"; hint = "VPN-соединение установлено";
                    break;
                case "Проверка DNS":
                    state = VisualState.Connecting;
                    statusText = "Подключаемся"; hint = "Получаем настройки и находим сервер…";
                    break;
                case "Ожидание ответа сервера":
                    state = VisualState.Connecting;
                    statusText = "Подключаемся"; hint = "Сервер выбран. Ожидаем подтверждения связи…";
                    break;
                case "Восстановление подключения":
                case "Ожидание повторной попытки":
                    state = VisualState.Recovering;
                    statusText = "Восстанавливаем связь";
                    hint = "Повторим подключение автоматически";
                    break;
                case "Отключение":
                    state = VisualState.Connecting;
                    statusText = "Отключаемся"; hint = "Завершаем VPN-соединение…";
                    break;
                case "Доступ отозван":
                    state = VisualState.Error;
                    statusText = "Доступ приостановлен"; hint = "Обратитесь к администратору вашего VPN";
                    break;
                case "Не удалось остановить туннель":
                    state = VisualState.Error;
                    statusText = "Не удалось отключиться"; hint = "Повторите отключение. Туннель может ещё работать.";
                    break;
            }
            // The overrides below run in order and the later ones win: a found tunnel, then a
            // running action before a connection exists, then an error, then a pending stop.
            if (orphan) { state = VisualState.Error; statusText = "Туннель уже запущен"; hint = "Отключите его, чтобы начать новое подключение"; }
            if (foreground && visualStatus == "Не подключено" && SignedIn)
            {
                state = VisualState.Connecting;
                statusText = operation.Length > 0 ? operation : "Подождите";
                hint = "Это займёт несколько секунд…";
            }
            if (errorText.Length > 0 && dashboard.Visible)
            {
                hint = errorText;
                if (state == VisualState.Offline)
                    state = VisualState.Error;
            }

            if (stopRequested) {
                state = VisualState.Connecting;
                statusText = "Останавливаем…";
                hint = "Дождёмся завершения текущего запроса…";
            }

            status.Text = statusText; status.AccessibleName = "Состояние VPN: " + statusText;
            status.ForeColor = state == VisualState.Error ? colors.Danger
                : state == VisualState.Connected ? colors.Accent
                : state == VisualState.Recovering ? colors.Warning : colors.Ink;
            // The hint line is shown only for error states or when an error message exists, and
            // that visibility changes the dashboard layout.
            subtitle.Text = hint; subtitle.Visible = state == VisualState.Error || errorText.Length > 0;
            subtitle.ForeColor = state == VisualState.Error ? colors.Danger : colors.Muted;
            power.SetState(state);
            // During preview the toggle label follows the simulated state, since Active is always
            // false there.
            bool allowToggle = Active || (preview && (state == VisualState.Connected
                || state == VisualState.Connecting || state == VisualState.Recovering));
            primary.Text = stopRequested ? "Останавливаем…"
                : (orphan ? "Отключить туннель"
                : (allowToggle ? (state == VisualState.Connected ? "Отключить" : "Отменить подключение")
                : "Подключить"));
            // While an action is running the toggle stays enabled only if a tunnel is active, so
            // the user can still request a stop.
            bool canToggle = ready && (SignedIn || orphan)
                && !closing && !stopRequested && (!busy || Active);
            primary.Enabled = power.Enabled = canToggle;
            power.AccessibleName = primary.Text + " VPN";
            // Enter triggers the button for the visible screen, and Escape triggers disconnect
            // only while a tunnel is active.
            AcceptButton = loginCard.Visible ? loginButton : (accountView ? backButton : primary);
            CancelButton = Active ? primary : null;
            serverName.Text = string.IsNullOrEmpty(nodeName) ? "Выберем при подключении" : "Узел " + nodeName;

            UpdateTray(state, statusText); UpdateElapsed(); LayoutHeader(); LayoutContent(); UpdateMotion();
        }

        /// <summary>
        /// Mirrors the window state into the tray with its own overrides; exiting wins over an
        /// error, and an error wins over a running action.
        /// </summary>
        void UpdateTray(VisualState state, string title)
        {
            if (trayStatus == null) return;
            if (foreground && state == VisualState.Offline) { state = VisualState.Connecting; title = operation; }
            if (errorText.Length > 0) { state = VisualState.Error; title = "Ошибка · откройте диагностику"; }
            if (closing) { state = VisualState.Connecting; title = "Завершаем работу…"; }
            tray.Icon = trayIcons[state];
            string tip = "EvriTro · " + title;
            // Cuts the tooltip to 63 characters, so a 70-character title becomes its first 63.
            tray.Text = tip.Length <= 63 ? tip : tip.Substring(0, 63);
            trayStatus.Text = title;
            trayAction.Text = stopRequested ? "Останавливаем…"
                : (Active ? (visualStatus == "Подключено" ? "Отключить" : "Отменить подключение")
                : SignedIn ? "Подключить" : "Войти для подключения");
            if (orphan) trayAction.Text = "Отключить туннель";
            // Uses the same enable rule as the main toggle, so a stop can be requested from the
            // tray during a running action.
            trayAction.Enabled = ready && !closing && !stopRequested && (!busy || Active);
            trayExit.Enabled = !closing;
        }

        void UpdateElapsed()
        {
            // Hours are taken from TotalHours, so they keep counting past a day: 25 hours 3
            // minutes 7 seconds is shown as 25:03:07.
            TimeSpan total = connectedSince.HasValue ? DateTime.UtcNow - connectedSince.Value : TimeSpan.Zero;
            elapsed.Text = connectedSince.HasValue
                ? "Время подключения  " + string.Format("{0:00}:{1:00}:{2:00}", (int)total.TotalHours, total.Minutes, total.Seconds) : "";
            UpdateTraffic();
            // The one-second timer runs only while there is something to count and the window can
            // be seen, so it stops while minimized or in the tray.
            bool live = (connectedSince.HasValue || Active) && Visible && WindowState != FormWindowState.Minimized;
            if (live && !seconds.Enabled) seconds.Start(); if (!live && seconds.Enabled) seconds.Stop();
        }

        void UpdateMotion()
        {
            // The power button's animation is paused whenever it cannot be seen and always during
            // preview.
            if (power != null)
                power.PauseMotion(preview || !Visible || WindowState == FormWindowState.Minimized || !dashboard.Visible);
        }

        void Log(string message)
        {
            // When the buffer passes 24000 characters it is emptied at once, so older entries are
            // lost together rather than trimmed one by one.
            if (entries.Length > 24000) entries.Clear();
            entries.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + message);
            if (journal != null && !journal.IsDisposed)
            {
                journal.Text = entries.ToString();
                // Moves the caret to the end so the newest entry is scrolled into view.
                journal.SelectionStart = journal.TextLength;
                journal.ScrollToCaret();
            }
        }

        // ===== Actions ==========================================================

        async Task Boot()
        {
            // Preview rendering sets ready itself and loads nothing.
            if (preview) return;
            Log("Окно открыто за " + Program.Startup.ElapsedMilliseconds
                + " мс. Сетевые запросы при запуске не выполняются.");
            // Yields so the Shown handler returns and the window paints before the loads below
            // run.
            await Task.Yield();
            try {
                // Loaded on a worker thread; a failure keeps the default rules and blocks
                // connecting until the user saves rules again.
                routing = await Task.Run(() => SplitStore.Load());
            }
            catch {
                routingInvalid = true; errorText = "Не удалось прочитать правила трафика. Откройте «Маршрутизация» и сохраните настройки заново.";
                Log(errorText);
            }

            try {
                // A stored account is used only when it has a token; a load failure asks the user
                // to sign in again.
                Account account = await Task.Run(() => AccountStore.Load());
                if (account != null && !string.IsNullOrEmpty(account.Token))
                    SetAccount(account);
            } catch { errorText = "Не удалось восстановить вход. Введите данные ещё раз."; Log(errorText); }
            // If the check fails, orphan stays false and startup continues.
            try { orphan = await Task.Run(() => AwgEngine.Exists()); }
            catch { Log("Не удалось проверить прежнюю службу VPN."); }
            // From here actions are allowed; an exit requested during Boot was deferred by
            // FinishExit and is finished now.
            ready = true; RefreshView();
            if (closing) { await FinishExit(); return; }
            monitor.Start(); if (!SignedIn && !orphan) username.Input.Focus();

            // Auto-connect is skipped when a tunnel is already running, because it has to be
            // stopped first.
            if (connectOnOpen && managed != null && !orphan) await Guard(Toggle, "Подключаемся");
        }

        /// <summary>
        /// Runs one user or timer action at a time, shows its progress, and turns its exceptions
        /// into the error message; quiet actions only log their failures.
        /// </summary>
        async Task Guard(Func<Task> action, string title, bool quiet = false)
        {
            // A call that arrives while another action runs is dropped rather than queued.
            if (busy || preview || closing || IsDisposed) return;
            busy = true; foreground = !quiet; operation = title;
            // Clearing the error before a foreground action keeps an old message from being shown
            // as the new operation's result.
            if (!quiet) errorText = ""; RefreshView();
            try { await action(); }
            catch (Exception exception) { Log(exception.Message); if (!quiet) errorText = exception.Message; }
            finally { busy = false; foreground = false; RefreshView(); }
            // After a relaunch or a completed exit the window is going away, so nothing else is
            // done.
            if (IsDisposed || closeReady) return;
            // An exit requested during the action is carried out now that busy has been cleared.
            if (closing) { await FinishExit(); return; }
            // After a failed sign-in, focus moves to the first field marked invalid.
            if (!quiet && errorText.Length > 0 && !IsDisposed)
                foreach (SoftField field in new[] { username, password })
                    if (field.Invalid) { field.Input.Focus(); break; }
            // A stop pressed during the action is handled here, which is the first point a
            // disconnect can run without overlapping it.
            if (stopRequested) {
                stopRequested = false;
                await Guard(Disconnect, "Отключаемся");
            }
        }

        /// <summary>
        /// Connect or disconnect for both toggle buttons and the tray; while busy it can only
        /// record a stop, and only when a tunnel is active.
        /// </summary>
        async Task PrimaryAction()
        {
            if (preview || closing) return;
            if (busy) {
                if (Active) {
                    stopRequested = true;
                    RefreshView();
                }
                return;
            }
            await Guard(Toggle, Active ? "Отключаемся" : "Подключаемся");
        }
        async Task Login()
        {
            string origin = "https://dns.example";
            // Validation failures are thrown so that Guard shows them as the error message.
            if (string.IsNullOrWhiteSpace(username.Input.Text)) { username.Invalid = true; username.Input.Focus(); throw new Exception("Введите ваш логин."); }
            if (password.Input.Text.Length == 0) { password.Invalid = true; password.Input.Focus(); throw new Exception("Введите пароль."); }
            if (!SplitEngine.Available)
                throw new Exception("Сетевой компонент недоступен. Скачайте полный EvriTro.exe.");

            // Fills 32 bytes from the system cryptographic generator and stores them
            // base64-encoded in the account.
            byte[] privateKey = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(privateKey);
            Account account = new Account {
                Protocol = "dvpn1",
                Origin = origin,
                Username = username.Input.Text.Trim(),
                DeviceId = Guid.NewGuid().ToString("N"),
                PublicKey = Convert.ToBase64String(privateKey)
            };
            // Uses a separate client so that a failed sign-in leaves the current state unchanged;
            // the account is saved and made current only after the server accepts it.
            ManagedClient candidate = new ManagedClient(account, new ControlTransport());
            await candidate.Login(password.Input.Text);
            AccountStore.Save(account); SetAccount(account);
            Log("Вход сохранён. Транспорт DVPN/1; данные входа защищены Windows DPAPI.");
        }

        async Task Logout()
        {
            // Does nothing with an active tunnel, matching the disabled logout button.
            if (managed == null || Active) return;
            try { await managed.Logout(); }
            catch (AccessRevokedException) { }
            AccountStore.Clear(); managed = null; connection.ProfileSource = null;
            password.Input.Clear(); nodeName = ""; accountView = false;
            // Resets the shown status directly, since no connection event is raised for a logout.
            visualStatus = "Не подключено"; connectedSince = null;
            Log("Сохранённый вход удалён. Устройство отозвано.");
        }

        async Task Disconnect()
        {
            // A found tunnel is cleared only after the disconnect returns without an exception.
            await connection.Disconnect();
            orphan = false;
            nodeName = "";
        }

        /// <summary>
        /// Connects or disconnects depending on Active; without administrator rights it restarts
        /// the program elevated instead.
        /// </summary>
        async Task Toggle()
        {
            // Rules that could not be read block only new connections; disconnecting stays
            // possible.
            if (routingInvalid && !Active) throw new Exception("Сначала сохраните правила в разделе «Маршрутизация».");
            if (!Active && !SplitEngine.Available)
                throw new Exception("Сетевой компонент недоступен. Скачайте полный EvriTro.exe.");
            if (!AwgEngine.IsAdmin) {
                // The single-instance mutex is released before the elevated copy starts so that
                // copy can claim it.
                Program.Instance.ReleaseMutex(); Program.Instance.Dispose(); Program.Instance = null;
                try {
                    // The new copy gets the connect argument only when this copy was going to
                    // connect; for a disconnect it starts without arguments and the user presses
                    // the button again.
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath, Active ? "" : "--connect")
                    { UseShellExecute = true, Verb = "runas" });
                    // closeReady lets OnClosing close the window instead of hiding it to the tray.
                    closeReady = true; Close();
                }
                catch {
                    // Starting the process throws when the elevation prompt is declined, so the
                    // mutex is taken again and this copy keeps running.
                    Program.Instance = new Mutex(true, @"Local\DomainVPN.Desktop", out bool owns);
                    throw new Exception("Запуск с правами администратора отменён. Попробуйте ещё раз, когда будете готовы.");
                }
                return;
            }
            if (Active) { await Disconnect(); return; }
            if (managed == null) throw new Exception("Сначала войдите в свой аккаунт.");
            // Session traffic counters restart for each new connection, while the lifetime total
            // remains.
            routingEngine.Traffic.ResetSession();
            managed.BeginConnection();
            await connection.Connect(null);
        }

        /// <summary>
        /// Opens the application's folder in the shell, for the setup strip shown when the network
        /// component is missing.
        /// </summary>
        void OpenInstaller()
        {
            if (preview) return;
            try { Process.Start(new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory) { UseShellExecute = true }); }
            catch { errorText = "Не удалось открыть папку приложения."; RefreshView(); }
        }

        void ShowDetails()
        {
            // A window that already exists is shown again and brought forward instead of being
            // rebuilt.
            if (details != null && !details.IsDisposed) { details.Show(this); details.Activate(); return; }
            details = new Form {
                Text = "Диагностика · EvriTro", ClientSize = new Size(620, 420), MinimumSize = new Size(460, 300),
                StartPosition = FormStartPosition.CenterParent, BackColor = colors.Surface, Font = Font, Icon = Icon
            };
            // The journal starts with a fixed warning line followed by everything logged so far,
            // and Log keeps it current while the window is open.
            journal = new TextBox {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None, BackColor = colors.Surface, ForeColor = colors.Ink,
                Text = "При переподключении возможен трафик без VPN.\r\n\r\n" + entries.ToString(), Font = new Font("Tahoma", 10F)
            };
            details.Padding = new Padding(20); details.Controls.Add(journal);
            details.Show(this);
        }
        /// <summary>
        /// Edits routing rules in a modal dialog; saved changes apply to the next connection.
        /// </summary>
        void ShowRouting()
        {
            // Blocked while an action is running, before Boot has finished and while exiting.
            if (closing || busy || !ready) return;
            if (routingWindow != null && !routingWindow.IsDisposed) { routingWindow.Activate(); return; }
            using (routingWindow = new SplitWindow(routing, colors, Active))
            {
                // Rules are saved only when no tunnel is active; the dialog receives Active so it
                // can show that.
                if (routingWindow.ShowDialog(this) == DialogResult.OK && !preview && !Active && !closing)
                {
                    try
                    {
                        // The rules are saved first and replace the in-memory copy only if saving
                        // succeeded, so a failed save keeps the previous rules in effect.
                        SplitStore.Save(routingWindow.Result);
                        routing = routingWindow.Result; routingInvalid = false; errorText = "";
                        Log("Маршрутизация: " + routing.Summary + ". Применится при следующем подключении.");
                        RefreshView();
                    }
                    catch (Exception exception) { errorText = "Не удалось сохранить правила: " + exception.Message; Log(errorText); RefreshView(); }
                }
            }
            // Cleared after the using block has disposed the dialog, so the next call opens a
            // fresh one.
            routingWindow = null;
        }

        void HideToTray()
        {
            // The diagnostics window is hidden together with the main window.
            if (details != null && !details.IsDisposed) details.Hide();
            Hide();
            UpdateMotion();
            // Stops the animation and the one-second timer while nothing is visible.
            UpdateElapsed();
        }

        void Restore()
        {
            if (IsDisposed) return;
            // Restores the normal size after a minimize and brings the window to the front.
            Show(); WindowState = FormWindowState.Normal; Activate();
            UpdateMotion(); UpdateElapsed();
        }
        /// <summary>
        /// Closing only hides to the tray unless the window was marked ready to close, preview is
        /// running, or Windows or the Task Manager is ending the process.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (closeReady || preview || e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing) {
                // Timers stop and the tray icon is removed so nothing fires or remains after the
                // form is gone.
                closing = true; monitor.Stop(); seconds.Stop(); tray.Visible = false; return;
            }
            e.Cancel = true; HideToTray();
        }
        /// <summary>
        /// Begins an exit from the tray menu; a stop that was still pending is dropped because the
        /// exit disconnects anyway.
        /// </summary>
        async Task RequestExit()
        {
            if (preview || closing) return;
            closing = true; stopRequested = false; monitor.Stop(); RefreshView();
            await FinishExit();
        }

        /// <summary>
        /// Completes an exit when nothing else is running; while busy or before ready it returns at
        /// once and Guard or Boot calls it again later.
        /// </summary>
        async Task FinishExit()
        {
            if (busy || !ready || exitInProgress || IsDisposed || closeReady) return;
            exitInProgress = true;
            try {
                if (Active) {
                    // An active tunnel has to be stopped before exiting, and that needs
                    // administrator rights.
                    if (!AwgEngine.IsAdmin) throw new Exception("Для отключения прежнего туннеля нужны права администратора. Нажмите «Отключить».");
                    await Disconnect();
                }
                closeReady = true; Close();
            }
            catch (Exception exception) {
                // A failed exit is undone: the monitor starts again and the window returns with
                // the error shown.
                closing = false; monitor.Start(); errorText = exception.Message; Log(exception.Message);
                Restore(); RefreshView();
            }
            finally { exitInProgress = false; }
        }

        // ===== Rendering and lifecycle ==========================================

        internal void RenderPreviews(string directory)
        {
            // Shows the window and processes pending messages so it is laid out before the first
            // capture.
            ready = true; Show(); System.Windows.Forms.Application.DoEvents();
            File.AppendAllText(Path.Combine(directory, "render.log"), "Window shown\n");
            // Each state name is drawn once: the fields are set to imitate it, the view is
            // refreshed and the window is saved as a PNG named after the state.
            foreach (string state in new[] { "login", "offline", "connecting", "connected", "recovering", "error", "account" })
            {
                previewSignedIn = state != "login"; accountView = state == "account";
                accountName.Text = "demo";
                nodeName = (previewSignedIn && state != "offline") ? "nl1" : "";
                visualStatus = state == "connected" ? "Подключено" : state == "connecting"
                    ? "Ожидание ответа сервера" : state == "recovering" ? "Восстановление подключения"
                    : state == "error" ? "Доступ отозван" : "Не подключено";
                // Only the connected and recovering states get traffic figures, and only the
                // connected state has non-zero speeds.
                previewTraffic = (state == "connected" || state == "recovering")
                    ? new TrafficSnapshot(284500000, 18700000, 234551, 38541,
                        1840000000, 328000000,
                        state == "connected" ? 2450000 : 0,
                        state == "connected" ? 180000 : 0, true, state == "connected")
                    : null;
                // Starts the connected clock 12 minutes in the past so the timer label has a
                // value.
                connectedSince = visualStatus == "Подключено" ? (DateTime?)DateTime.UtcNow.AddMinutes(-12) : null;
                ApplyTheme(); RefreshView(); PerformLayout(); Refresh(); System.Windows.Forms.Application.DoEvents();
                File.AppendAllText(Path.Combine(directory, "render.log"), "Rendering " + state + "\n");
                using (Bitmap bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height)); bitmap.Save(Path.Combine(directory, state + ".png"), System.Drawing.Imaging.ImageFormat.Png); }
            }
            // Ends the run with a real close instead of hiding to the tray.
            closeReady = true;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the timers, tray objects, routing engine and any child windows that were
            // created.
            if (disposing) { monitor.Dispose(); seconds.Dispose(); tray.Dispose(); trayMenu.Dispose(); trayIcons.Dispose(); if (routingEngine != null) routingEngine.Dispose(); if (routingWindow != null) routingWindow.Dispose(); if (details != null) details.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
