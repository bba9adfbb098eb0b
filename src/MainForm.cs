using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;

namespace OBSARIX.VPN
{
    public class MainForm : Form
    {
        private readonly NotifyIcon _trayIcon;
        private readonly ContextMenuStrip _trayMenu;
        private readonly WebView2 _webView;
        private readonly SingBoxManager _singBoxManager;
        /// <summary>
        /// Assigned in the constructor; its text and icon are replaced by UpdateTrayState whenever
        /// the connection state is refreshed.
        /// </summary>
        private ToolStripMenuItem _vpnToggleItem = null!;
        /// <summary>
        /// Stays null until InitializeWebViewAsync has found the dist folder. If initialization
        /// fails or no bundle is found, it is never created.
        /// </summary>
        private WindowsVlessBridge? _bridge;
        /// <summary>
        /// Set only by ExitApp. OnFormClosing reads it to tell a real exit from a close that should
        /// just hide to the tray.
        /// </summary>
        private bool _isExiting = false;
        /// <summary>
        /// Deep link waiting for the page. It comes from the constructor argument, or from
        /// HandleIncomingUrl when CoreWebView2 is not ready yet, and the first NavigationCompleted
        /// that finds it non-empty clears and delivers it.
        /// </summary>
        private string? _pendingUrl;
        /// <summary>
        /// Read when the support menu item is clicked, so a value set at any time before the click
        /// is the one used in the link.
        /// </summary>
        public static string SupportBotUsername { get; set; } = "example_support_bot";

        /// <summary>
        /// With PreserveSig the call returns its HRESULT instead of throwing, and
        /// ApplyImmersiveDarkMode ignores that result.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Combined for the submenu move: keep the current size and z-order, and do not take focus
        /// from the tray menu.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// Attribute ids and value passed to DwmSetWindowAttribute: a dark title bar, and the
        /// corner preference set to rounded.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;
        /// <summary>
        /// Checked in WndProc so the tray menu can be closed when this window loses activation.
        /// </summary>
        private const int WM_ACTIVATE = 0x0006;
        private const int WA_INACTIVE = 0;

        /// <summary>
        /// initialUrl is a deep link given at launch; it cannot be delivered yet, so it is stored
        /// and sent after the first page load.
        /// </summary>
        public MainForm(string? initialUrl = null)
        {
            Logger.App("Конструктор MainForm: начало", "INFO");
            _pendingUrl = initialUrl;

            Text = "OBSARIX";
            ClientSize = new Size(640, 860);
            MinimumSize = new Size(440, 640);
            // FixedSingle stops resizing by dragging the border, while MaximizeBox still lets the
            // window be maximized.
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(18, 18, 18);

            // A failed icon load is only logged, and the form keeps its default icon.
            try
            {
                var appIcon = LoadAppIcon();
                if (appIcon != null)
                {
                    Icon = appIcon;
                }
            }
            catch (Exception ex)
            {
                Logger.App("Не удалось установить иконку формы: " + ex.Message, "WARN");
            }

            // Created before the menu because the Opening and StatusChanged handlers below both
            // read it.
            _singBoxManager = new SingBoxManager();

            _trayMenu = new ContextMenuStrip
            {
                Renderer = new FluentContextMenuRenderer(),
                BackColor = Color.FromArgb(32, 32, 34),
                ForeColor = Color.FromArgb(240, 240, 240),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Regular),
                ShowImageMargin = false,
                ShowCheckMargin = false,
                Padding = new Padding(2, 4, 2, 4),
                DropShadowEnabled = true,
                AutoSize = true,
                AutoClose = true
            };

            // State is recomputed each time the menu opens, counting the tunnel as connected if
            // IsRunning is true or CurrentStatus is "connected". The labels therefore match the
            // manager at that moment, independent of StatusChanged, and any error is swallowed so
            // the menu still opens.
            _trayMenu.Opening += (_, _) =>
            {
                try
                {
                    var connected = _singBoxManager.IsRunning || string.Equals(_singBoxManager.CurrentStatus, "connected", StringComparison.OrdinalIgnoreCase);
                    UpdateTrayState(connected);
                }
                catch { }
            };

            var openItem = CreateMenuItem("Открыть приложение", FluentIconHelper.CreateAppWindowIcon(), () => { ShowAndActivate(); });
            _vpnToggleItem = CreateMenuItem("Подключить VPN", FluentIconHelper.CreateVpnIcon(false), () => { ToggleVpn(); });

            // The click action is empty because this item only carries the submenu.
            var supportItem = CreateMenuItem("Поддержка", FluentIconHelper.CreateSupportIcon(), () => { });
            var supportBotSubItem = CreateMenuItem("Написать в Telegram", FluentIconHelper.CreateSupportIcon(), () =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"https://t.me/{SupportBotUsername}") { UseShellExecute = true }); }
                catch { }
            });
            var emailSubItem = CreateMenuItem("Написать на Email", FluentIconHelper.CreateEmailIcon(), () =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:support@mail.example") { UseShellExecute = true }); }
                catch { }
            });

            supportBotSubItem.Padding = new Padding(12, 6, 12, 6);
            emailSubItem.Padding = new Padding(12, 6, 12, 6);

            // The submenu gets the parent menu's renderer, colours, font and padding so both menus
            // look the same.
            supportItem.DropDownItems.Add(supportBotSubItem);
            supportItem.DropDownItems.Add(emailSubItem);
            supportItem.DropDown.Renderer = _trayMenu.Renderer;
            supportItem.DropDown.BackColor = Color.FromArgb(32, 32, 34);
            supportItem.DropDown.ForeColor = Color.FromArgb(240, 240, 240);
            supportItem.DropDown.Font = _trayMenu.Font;
            supportItem.DropDown.Padding = new Padding(2, 4, 2, 4);

            supportItem.DropDown.AutoClose = true;

            // The margin properties exist only on ToolStripDropDownMenu, so they are set only when
            // the drop-down is of that type.
            if (supportItem.DropDown is ToolStripDropDownMenu sm)
            {
                sm.ShowImageMargin = false;
                sm.ShowCheckMargin = false;
            }

            supportItem.DropDownOpened += (_, __) =>
            {
                // Places the submenu beside the tray menu, flips it to the left if it would leave
                // the screen, and clamps it vertically to the working area.
                void PositionSupportSubmenu()
                {
                    try
                    {
                        // SetWindowPos needs a live window handle, and there is nothing to move
                        // when the drop-down is hidden.
                        if (!supportItem.DropDown.IsHandleCreated || !supportItem.DropDown.Visible) return;
                        
                        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
                        var menuScreenPos = _trayMenu.PointToScreen(Point.Empty);
                        
                        // Example: menu at X=1000 with width 200, submenu width 180, screen right
                        // edge 1300. x = 1000+200-4 = 1196, and 1196+180 = 1376 > 1300, so x =
                        // 1000-180+4 = 824, overlapping the menu's left edge by 4.
                        int itemY = menuScreenPos.Y + supportItem.Bounds.Top;
                        int sw = supportItem.DropDown.Width;
                        int x = menuScreenPos.X + _trayMenu.Width - 4;
                        
                        if (x + sw > screen.Right) x = menuScreenPos.X - sw + 4;

                        // Starts 2 px above the item, then is clamped to the bottom and then to
                        // the top. Because the top check runs last, a submenu taller than the
                        // working area is aligned to the top.
                        int submenuY = itemY - 2; 
                        if (submenuY + supportItem.DropDown.Height > screen.Bottom)
                            submenuY = screen.Bottom - supportItem.DropDown.Height;
                        if (submenuY < screen.Top) submenuY = screen.Top;

                        SetWindowPos(
                            supportItem.DropDown.Handle,
                            IntPtr.Zero,
                            x,
                            submenuY,
                            0, 0,
                            SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE
                        );
                    }
                    catch { }
                }

                // Runs now and again through BeginInvoke, so the move is repeated after the
                // current message has been handled, in case the drop-down is placed again after
                // this event.
                PositionSupportSubmenu();
                try { BeginInvoke(new Action(PositionSupportSubmenu)); } catch { }
            };

            var exitItem = CreateMenuItem("Выход", FluentIconHelper.CreateExitIcon(), () => { ExitApp(); });

            // AutoSize is off so the separator keeps the fixed 7 px height.
            var separator = new ToolStripSeparator { AutoSize = false, Height = 7 };

            _trayMenu.Items.Add(openItem);
            _trayMenu.Items.Add(_vpnToggleItem);
            _trayMenu.Items.Add(supportItem);
            _trayMenu.Items.Add(separator);
            _trayMenu.Items.Add(exitItem);

            // Uses the form icon if one was set, otherwise retries the file lookup, and as a last
            // resort uses the stock application icon.
            var trayIconImage = this.Icon ?? LoadAppIcon() ?? SystemIcons.Application;

            _trayIcon = new NotifyIcon
            {
                Icon = trayIconImage,
                Text = "OBSARIX VPN",
                Visible = true,
                ContextMenuStrip = _trayMenu
            };

            // Only the left button toggles the window; the right button opens the ContextMenuStrip
            // assigned above.
            _trayIcon.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (_trayMenu.Visible) _trayMenu.Close();
                    ToggleVisibility();
                }
            };
            // A double-click always shows the window rather than toggling it.
            _trayIcon.DoubleClick += (_, _) =>
            {
                if (_trayMenu.Visible) _trayMenu.Close();
                ShowAndActivate();
            };

            // Closes the tray menu whenever the form gains or loses focus, so it does not stay
            // open over the window.
            Activated += (_, _) =>
            {
                try { if (_trayMenu?.Visible == true) _trayMenu.Close(); } catch { }
            };
            Deactivate += (_, _) =>
            {
                try { if (_trayMenu?.Visible == true) _trayMenu.Close(); } catch { }
            };

            // The label argument is ignored. A handler raised off the UI thread is marshalled with
            // BeginInvoke, which fails while the form has no handle. Such errors are swallowed, so
            // that status change leaves the tray as it was until the menu is opened again.
            _singBoxManager.StatusChanged += (status, label) =>
            {
                var isConnected = string.Equals(status, "connected", StringComparison.OrdinalIgnoreCase);
                try
                {
                    if (InvokeRequired)
                    {
                        BeginInvoke(new Action(() => UpdateTrayState(isConnected)));
                    }
                    else
                    {
                        UpdateTrayState(isConnected);
                    }
                }
                catch { }
            };

            // Only the control is created here; its browser core is set up in
            // InitializeWebViewAsync after the form is shown.
            _webView = new WebView2
            {
                Dock = DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(18, 18, 18)
            };

            Controls.Add(_webView);
            Logger.App("Конструктор MainForm: завершен", "INFO");
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Runs on every handle creation, so a recreated handle gets the dark title bar and
            // rounded corners again.
            base.OnHandleCreated(e);
            ApplyImmersiveDarkMode();
        }

        /// <summary>
        /// OnShown is async void, so InitializeWebViewAsync catches its own exceptions instead of
        /// letting them escape.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await InitializeWebViewAsync();
        }

        private async Task InitializeWebViewAsync()
        {
            try
            {
                // The browser profile lives under the user's LocalApplicationData in
                // OBSARIX\WebView2Data.
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "OBSARIX",
                    "WebView2Data"
                );

                if (!Directory.Exists(userDataFolder))
                {
                    Directory.CreateDirectory(userDataFolder);
                }

                CoreWebView2Environment webView2Environment;
                // If the shared profile cannot be used, a per-process subfolder such as proc_1234
                // is tried instead. A failure there reaches the outer catch and the message box.
                try
                {
                    webView2Environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                }
                catch (Exception ex)
                {
                    Logger.App("Основной профиль WebView2 занят или заблокирован (" + ex.Message + "), используем изолированный профиль процесса", "WARN");
                    var isolatedDataFolder = Path.Combine(userDataFolder, $"proc_{Environment.ProcessId}");
                    webView2Environment = await CoreWebView2Environment.CreateAsync(null, isolatedDataFolder);
                }

                await _webView.EnsureCoreWebView2Async(webView2Environment);

                // FindDistFolder always returns a path, even one that does not exist, so existence
                // is checked again here.
                var distPath = FindDistFolder();
                if (string.IsNullOrEmpty(distPath) || !Directory.Exists(distPath))
                {
                    Logger.App("Папка dist не найдена! Проверьте сборку фронтенда (npm run build-only)", "ERROR");
                    _webView.NavigateToString("<html><body style='background:#121212;color:#fff;font-family:sans-serif;padding:20px;'><h2>Веб-бандл OBSARIX не найден</h2><p>Убедитесь, что выполнена сборка фронтенда: <code>npm run build-only</code>, а папка <code>dist/</code> находится рядом с исполняемым файлом.</p></body></html>");
                    return;
                }

                Logger.App("Подключение виртуального хоста localhost к " + distPath, "INFO");
                _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "localhost",
                    distPath,
                    CoreWebView2HostResourceAccessKind.Allow
                );

                // The bridge exists before the message handler is attached, so the handler below
                // can always reach it.
                _bridge = new WindowsVlessBridge(this, _webView, _singBoxManager);

                // Registered before Navigate, so the adapter script runs in the first document and
                // in every document created afterwards.
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    WindowsVlessBridge.GetCapacitorAdapterJs()
                );

                // Each page message is passed to the bridge as raw JSON text.
                _webView.CoreWebView2.WebMessageReceived += (_, args) =>
                {
                    _bridge.HandleWebMessage(args.WebMessageAsJson);
                };

                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = true;

                _webView.CoreWebView2.NavigationStarting += (_, navArgs) =>
                {
                    if (navArgs.Uri.StartsWith("obsarix://", StringComparison.OrdinalIgnoreCase))
                    {
                        navArgs.Cancel = true;
                        HandleIncomingUrl(navArgs.Uri);
                    }
                };

                _webView.CoreWebView2.NewWindowRequested += (_, args) =>
                {
                    var uri = args.Uri;
                    Logger.App($"NewWindowRequested: {uri}", "INFO");
                    if (uri.StartsWith("obsarix://", StringComparison.OrdinalIgnoreCase))
                    {
                        args.Handled = true;
                        HandleIncomingUrl(uri);
                    }
                    else if (uri.Contains("/auth") && uri.Contains("redirect_url="))
                    {
                        args.Handled = true;
                        OpenAuthPopup(uri);
                    }
                };

                // This handler runs after every navigation, but _pendingUrl is cleared before the
                // await, so a link is delivered at most once. If listeners are not ready when the
                // events fire, the page can still read window.__pendingDeepLink.
                _webView.NavigationCompleted += async (_, _) =>
                {
                    if (!string.IsNullOrEmpty(_pendingUrl))
                    {
                        var urlToDispatch = _pendingUrl;
                        _pendingUrl = null;
                        await Task.Delay(250);
                        try
                        {
                            var jsonUrl = JsonSerializer.Serialize(urlToDispatch);
                            var script = $@"(function() {{
                                var detail = {{ url: {jsonUrl} }};
                                window.__pendingDeepLink = {jsonUrl};
                                window.dispatchEvent(new CustomEvent('appUrlOpen', {{ detail: detail }}));
                                window.dispatchEvent(new CustomEvent('obsarixAppUrlOpen', {{ detail: detail }}));
                            }})();";
                            await _webView.CoreWebView2.ExecuteScriptAsync(script);
                        }
                        catch { }
                    }
                };

                Logger.App("Загрузка https://localhost/index.html", "INFO");
                _webView.CoreWebView2.Navigate("https://localhost/index.html");
            }
            catch (Exception ex)
            {
                Logger.App("Ошибка инициализации WebView2: " + ex.Message, "ERROR");
                MessageBox.Show(
                    "Ошибка инициализации встроенного браузера WebView2:\n" + ex.Message,
                    "OBSARIX",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Checks the candidates in order and takes the first folder that contains index.html. From
        /// C:\p\src\bin\Debug\x\, four levels up gives C:\p\dist and three give C:\p\src\dist. If
        /// nothing matches, appDir\dist is returned even though it does not exist.
        /// </summary>
        private static string FindDistFolder()
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var pathsToCheck = new[]
            {
                Path.Combine(appDir, "dist"),
                Path.Combine(appDir, "..", "..", "..", "..", "dist"),
                Path.Combine(appDir, "..", "..", "..", "dist"),
                Path.Combine(Directory.GetCurrentDirectory(), "dist")
            };

            foreach (var p in pathsToCheck)
            {
                var absPath = Path.GetFullPath(p);
                if (Directory.Exists(absPath) && File.Exists(Path.Combine(absPath, "index.html")))
                {
                    return absPath;
                }
            }

            return Path.Combine(appDir, "dist");
        }

        /// <summary>
        /// Returns the first candidate file that loads as an icon; unreadable files are skipped,
        /// and null means none loaded. Each call creates a new Icon instance.
        /// </summary>
        private static Icon? LoadAppIcon()
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var possibleIcons = new[]
            {
                Path.Combine(appDir, "app.ico"),
                Path.Combine(appDir, "..", "..", "..", "app.ico"),
                Path.Combine(appDir, "..", "..", "..", "..", "..", "windows", "app.ico")
            };

            foreach (var iconPath in possibleIcons)
            {
                if (File.Exists(iconPath))
                {
                    try
                    {
                        return new Icon(iconPath);
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }

        private void ApplyImmersiveDarkMode()
        {
            try
            {
                // The try only covers exceptions from the calls themselves, such as a missing
                // entry point; an error HRESULT is ignored.
                var useDarkMode = 1;
                DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDarkMode, sizeof(int));

                var cornerPreference = DWMWCP_ROUND;
                DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPreference, sizeof(int));
            }
            catch
            {
            }
        }

        private void ToggleVisibility()
        {
            // A hidden or minimized window is shown; a visible, non-minimized one is hidden.
            if (Visible && WindowState != FormWindowState.Minimized)
            {
                Hide();
                return;
            }

            ShowAndActivate();
        }

        public void ShowAndActivate()
        {
            // Safe to call from any thread: off the UI thread it queues itself with BeginInvoke
            // and returns at once.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ShowAndActivate));
                return;
            }

            if (_trayMenu != null && _trayMenu.Visible)
            {
                try { _trayMenu.Close(); } catch { }
            }

            Show();
            // Restores a minimized window before activating it, since Show alone leaves it
            // minimized.
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Activate();
            BringToFront();
            
            try
            {
                // SetForegroundWindow is also called because Activate alone may not raise the
                // window above other applications.
                SetForegroundWindow(Handle);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the login page in its own owned window. The popup reuses the main view's
        /// Environment, so both share one profile, and it therefore needs the main CoreWebView2 to
        /// be initialized already.
        /// </summary>
        public void OpenAuthPopup(string url)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OpenAuthPopup(url)));
                return;
            }

            try
            {
                Logger.App($"Открытие окна авторизации: {url}", "INFO");

                var popupForm = new Form
                {
                    Text = "Авторизация OBSARIX",
                    Size = new Size(540, 780),
                    StartPosition = FormStartPosition.CenterParent,
                    ShowInTaskbar = true,
                    Icon = this.Icon,
                    FormBorderStyle = FormBorderStyle.FixedSingle,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    BackColor = Color.FromArgb(18, 18, 20)
                };

                var popupWebView = new WebView2
                {
                    Dock = DockStyle.Fill
                };

                popupForm.Controls.Add(popupWebView);

                // The browser core is set up only after the popup is shown, the same way the main
                // view is set up in OnShown.
                popupForm.Shown += async (_, _) =>
                {
                    try
                    {
                        var environment = _webView.CoreWebView2.Environment;
                        await popupWebView.EnsureCoreWebView2Async(environment);

                        popupWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                        popupWebView.CoreWebView2.Settings.AreDevToolsEnabled = true;

                        // The callback is cancelled here. Closing the popup is deferred with
                        // BeginInvoke so the WebView2 event returns before its host form closes,
                        // and HandleIncomingUrl then passes the link to the main page.
                        popupWebView.CoreWebView2.NavigationStarting += (_, navArgs) =>
                        {
                            if (navArgs.Uri.StartsWith("obsarix://", StringComparison.OrdinalIgnoreCase))
                            {
                                navArgs.Cancel = true;
                                var callbackUrl = navArgs.Uri;
                                popupForm.BeginInvoke(() =>
                                {
                                    try { popupForm.Close(); } catch { }
                                    HandleIncomingUrl(callbackUrl);
                                });
                            }
                        };

                        // Handles the case where the auth page opens the callback as a new window
                        // instead of navigating to it.
                        popupWebView.CoreWebView2.NewWindowRequested += (_, subArgs) =>
                        {
                            if (subArgs.Uri.StartsWith("obsarix://", StringComparison.OrdinalIgnoreCase))
                            {
                                subArgs.Handled = true;
                                var callbackUrl = subArgs.Uri;
                                popupForm.BeginInvoke(() =>
                                {
                                    try { popupForm.Close(); } catch { }
                                    HandleIncomingUrl(callbackUrl);
                                });
                            }
                        };

                        popupWebView.CoreWebView2.Navigate(url);
                    }
                    catch (Exception ex)
                    {
                        Logger.App($"Ошибка загрузки страницы авторизации во всплывающем окне: {ex.Message}", "ERROR");
                    }
                };

                // Shown with this form as owner, so the popup stays above the main window.
                popupForm.Show(this);
            }
            catch (Exception ex)
            {
                Logger.App($"Ошибка создания окна авторизации: {ex.Message}", "ERROR");
            }
        }

        /// <summary>
        /// async void, so callers cannot await delivery. It always brings the window forward first.
        /// It sends the link to the page if the core exists, and otherwise stores it for
        /// NavigationCompleted.
        /// </summary>
        public async void HandleIncomingUrl(string url)
        {
            Logger.App($"Получен входящий диплинк: {url}", "INFO");
            ShowAndActivate();

            if (_webView?.CoreWebView2 != null)
            {
                try
                {
                    var jsonUrl = JsonSerializer.Serialize(url);
                    var script = $@"(function() {{
                        var detail = {{ url: {jsonUrl} }};
                        window.__pendingDeepLink = {jsonUrl};
                        window.dispatchEvent(new CustomEvent('appUrlOpen', {{ detail: detail }}));
                        window.dispatchEvent(new CustomEvent('obsarixAppUrlOpen', {{ detail: detail }}));
                    }})();";
                    await _webView.CoreWebView2.ExecuteScriptAsync(script);
                }
                catch (Exception ex)
                {
                    Logger.App("Ошибка отправки диплинка в WebView2: " + ex.Message, "WARN");
                }
            }
            else
            {
                // Only one link is held; a newer link arriving before the page loads replaces the
                // older one.
                _pendingUrl = url;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // When the window is deactivated, any open tray menu is closed. The message is always
            // passed on to base.WndProc.
            if (m.Msg == WM_ACTIVATE)
            {
                int wParam = m.WParam.ToInt32();
                if (wParam == WA_INACTIVE)
                {
                    if (_trayMenu != null && _trayMenu.Visible)
                    {
                        try { _trayMenu.Close(); } catch { }
                    }
                }
            }
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The user's close button only hides the window to the tray. Other close reasons, and
            // closes after ExitApp, go ahead normally.
            if (!_isExiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                _trayIcon.ShowBalloonTip(1000, "OBSARIX VPN", "Приложение свернуто в трей", ToolTipIcon.Info);
                return;
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Wraps the Action in a click handler and gives every item a 28 px left padding in place
        /// of the hidden image margin.
        /// </summary>
        private static ToolStripMenuItem CreateMenuItem(string text, Image icon, Action onClick)
        {
            var item = new ToolStripMenuItem(text, icon, (_, _) => onClick());
            item.AutoSize = true;
            item.Padding = new Padding(28, 6, 12, 6);
            return item;
        }

        private void ToggleVpn()
        {
            if (_trayMenu != null && _trayMenu.Visible)
            {
                try { _trayMenu.Close(); } catch { }
            }

            // Once the page is up, the page's own toggle function is called if it exists, without
            // awaiting the result. Before that, a running tunnel is stopped, and otherwise the
            // window is shown so the user can connect from it.
            if (_webView?.CoreWebView2 != null)
            {
                _ = _webView.CoreWebView2.ExecuteScriptAsync("window.__vlessToggleConnection ? window.__vlessToggleConnection() : null;");
            }
            else
            {
                if (_singBoxManager.IsRunning)
                {
                    _singBoxManager.StopTunnel();
                }
                else
                {
                    ShowAndActivate();
                }
            }
        }

        /// <summary>
        /// Opens the support chat link through the shell, ignoring any failure.
        /// </summary>
        private static void OpenSupport()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"https://t.me/{SupportBotUsername}") { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Sets the tray tooltip and the toggle item's label and icon from one flag; errors are
        /// swallowed, leaving the previous state.
        /// </summary>
        private void UpdateTrayState(bool isConnected)
        {
            try
            {
                _trayIcon.Text = isConnected ? "OBSARIX VPN (Подключено)" : "OBSARIX VPN";
                if (_vpnToggleItem != null)
                {
                    _vpnToggleItem.Text = isConnected ? "Отключить VPN" : "Подключить VPN";
                    // Each call makes a new bitmap that this item owns, so the one it replaces is
                    // disposed.
                    var oldImage = _vpnToggleItem.Image;
                    _vpnToggleItem.Image = FluentIconHelper.CreateVpnIcon(isConnected);
                    oldImage?.Dispose();
                }
            }
            catch { }
        }

        public void ExitApp()
        {
            // The flag is set first so that the FormClosing raised by Application.Exit is not
            // cancelled and turned into a hide.
            _isExiting = true;
            Logger.App("Завершение работы приложения OBSARIX", "INFO");
            _singBoxManager.StopTunnel();
            // The icon is hidden before disposal so it disappears from the notification area right
            // away.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            Application.Exit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The tray icon may already be disposed by ExitApp; this second cleanup is wrapped
                // in try so it cannot stop base.Dispose.
                try
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                }
                catch { }
            }
            base.Dispose(disposing);
        }
    }
}
