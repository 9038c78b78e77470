using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BeldeNix
{
    /// <summary>
    /// Keeps the application alive as a tray icon whose context menu lists discovered tools;
    /// discovery runs on the thread pool and its results, the show signal and theme changes are all
    /// funnelled back through _sync onto the thread that created it.
    /// </summary>
    internal sealed class TrayContext : ApplicationContext
    {
        const string AppName = "BeldeNix";
        const string Caption = "BeldeNix - system tray launcher";

        /// <summary>
        /// Shows the loading, result and error messages; Notify wraps its ShowToast call so a toast
        /// failure is only logged.
        /// </summary>
        readonly ToastWindow _toast = new ToastWindow();
        readonly NotifyIcon _notify;
        readonly ContextMenuStrip _menu;
        /// <summary>
        /// A hidden control used purely as a BeginInvoke target, so the signal thread, the refresh
        /// task and SystemEvents callbacks can run code on the UI thread.
        /// </summary>
        readonly Control _sync;
        readonly string _dir;
        readonly string _self;
        readonly EventWaitHandle _showEvent;
        Icon _trayIcon;
        AboutForm _about;
        int _refreshing;       // 0/1, guarded via Interlocked
        bool _exiting;         // set once Exit has begun
        /// <summary>
        /// Bitmaps handed to menu items, kept here so they can be disposed each time the menu is
        /// rebuilt and again at exit.
        /// </summary>
        readonly System.Collections.Generic.List<Image> _menuImages =
            new System.Collections.Generic.List<Image>();

        /// <summary>
        /// Frees the unmanaged icon handle that Bitmap.GetHicon creates, once a managed copy has
        /// been cloned from it.
        /// </summary>
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr handle);

        public TrayContext(EventWaitHandle showEvent)
        {
            _showEvent = showEvent;
            _self = System.Windows.Forms.Application.ExecutablePath;
            // GetDirectoryName returns null for a root path, in which case the current directory
            // is used instead.
            _dir = System.IO.Path.GetDirectoryName(_self) ?? System.Environment.CurrentDirectory;
            _sync = new Control();
            var _ = _sync.Handle; // force handle creation so BeginInvoke works from threads

            _menu = new ContextMenuStrip();
            // Builds the placeholder menu first so the icon is usable while discovery is still
            // running.
            RebuildMenu(null, discovering: true);

            // VersionLine is cut to its first 63 characters before it becomes the tooltip text.
            _notify = new NotifyIcon
            {
                Text = Truncate(VersionLine(), 63),
                ContextMenuStrip = _menu,
            };
            // The icon is set before Visible is turned on so the tray entry appears with its
            // image.
            ApplyTrayIcon();
            _notify.MouseUp += OnMouseUp;
            _notify.Visible = true;
            // A theme switch can change the taskbar colour, so the icon variant is chosen again on
            // each preference change.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnPreferenceChanged;

            // Background thread, so it cannot keep the process alive after the message loop ends.
            var signal = new Thread(WaitForShowSignal) { IsBackground = true, Name = "show-signal" };
            signal.Start();

            StartRefresh("Started - discovering tools...");
        }

        static string VersionLine()
        {
            // Built on every call, so the year part always follows the current clock.
            return $"{AppName} (c) 2025-{System.DateTime.Now.Year} by Dorlatec";
        }

        static string Truncate(string s, int max)
        {
            // For example, with max 63 a 70-character string comes back as its first 63
            // characters; shorter strings are returned unchanged.
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>
        /// Reads the per-user theme setting; a value of 1 means light, while a missing key, a
        /// non-integer value or any exception yields false and so the dark-taskbar icon.
        /// </summary>
        static bool TaskbarIsLight()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    if (rk != null &&
                        rk.GetValue("SystemUsesLightTheme") is int v)
                        return v == 1;
                }
            }
            catch { }
            return false;
        }

        void ApplyTrayIcon()
        {
            string resourceName = TaskbarIsLight()
                ? "trayicon-light.png"
                : "trayicon.png";
            Icon icon = null;
            try
            {
                using (System.IO.Stream s = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(resourceName))
                {
                    // A missing resource leaves the current icon untouched.
                    if (s == null) return;
                    using (var bmp = new Bitmap(s))
                    {
                        // The PNG is scaled to the system small-icon size, typically 16x16 at 100%
                        // scaling.
                        var size = SystemInformation.SmallIconSize;
                        using (var resized = new Bitmap(bmp, size))
                        {
                            // Icon.FromHandle does not own the handle, so a clone is taken to get
                            // an icon that survives DestroyIcon freeing the original.
                            IntPtr h = resized.GetHicon();
                            try { icon = (Icon)Icon.FromHandle(h).Clone(); }
                            finally { DestroyIcon(h); }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("tray icon failed: " + ex.Message);
                return;
            }
            // The new icon is assigned before the old one is disposed, so the NotifyIcon never
            // points at a disposed icon.
            var old = _trayIcon;
            _trayIcon = icon;
            _notify.Icon = icon;
            old?.Dispose();
        }

        void OnPreferenceChanged(object sender,
            Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            if (_exiting) return;
            // The handler may run off the UI thread, so the work is queued through _sync; _exiting
            // is checked again inside because exit can start in between, and the catch covers a
            // disposed _sync.
            try { _sync.BeginInvoke((Action)delegate { if (!_exiting) ApplyTrayIcon(); }); }
            catch { }
        }

        void OnMouseUp(object sender, MouseEventArgs e)
        {
            // Right-click already opens the ContextMenuStrip; only left-click needs the extra
            // step.
            if (e.Button != MouseButtons.Left) return;
            try
            {
                // Calls NotifyIcon's non-public ShowContextMenu so left-click opens the same menu;
                // if the method is not found, mi is null and nothing happens.
                var mi = typeof(NotifyIcon).GetMethod("ShowContextMenu",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                mi?.Invoke(_notify, null);
            }
            catch (Exception ex) { Log.Write("ShowContextMenu failed: " + ex.Message); }
        }

        /// <summary>
        /// An autoCloseMs of 0 is used for the loading toast, which StartRefresh later finishes
        /// through Complete.
        /// </summary>
        void Notify(ToastKind kind, string text, int autoCloseMs)
        {
            try { _toast.ShowToast(kind, Caption, AppName, text, autoCloseMs); }
            catch (Exception ex) { Log.Write("toast failed: " + ex.Message); }
        }

        void WaitForShowSignal()
        {
            while (!_exiting)
            {
                try
                {
                    // The 500 ms timeout lets the loop re-check _exiting at least twice a second;
                    // ExitApp also sets the event to wake it at once.
                    if (_showEvent.WaitOne(500))
                    {
                        if (_exiting) break;
                        _sync.BeginInvoke((Action)delegate
                        {
                            Notify(ToastKind.Info, "Already running - use the icon in the tray.", 4000);
                        });
                    }
                }
                catch { break; }
            }
        }

        /// <summary>
        /// Order is fixed: dispose old images, version header, then the state row or one row per
        /// tool, then Refresh, About and Exit; tools is ignored while discovering.
        /// </summary>
        void RebuildMenu(System.Collections.Generic.List<Tool> tools, bool discovering)
        {
            _menu.Items.Clear();
            foreach (var img in _menuImages) img.Dispose();
            _menuImages.Clear();

            _menu.Items.Add(new ToolStripMenuItem(VersionLine()) { Enabled = false });

            if (discovering)
            {
                _menu.Items.Add(new ToolStripMenuItem("Preparing... discovering tools") { Enabled = false });
            }
            else if (tools == null || tools.Count == 0)
            {
                _menu.Items.Add(new ToolStripMenuItem("No tools found in " + _dir) { Enabled = false });
            }
            else
            {
                foreach (var t in tools)
                {
                    var item = new ToolStripMenuItem(t.Name + "  -  " + t.Description);
                    var img = DecodeIcon(t.Icon);
                    if (img != null)
                    {
                        _menuImages.Add(img);
                        item.Image = img;
                    }
                    // The foreach variable is fresh per iteration, so each click launches its own
                    // tool.
                    item.Click += (s, e) => Launch(t);
                    _menu.Items.Add(item);
                }
            }

            _menu.Items.Add(new ToolStripSeparator());
            var refresh = new ToolStripMenuItem("Refresh tools");
            refresh.Click += (s, e) => StartRefresh("Refreshing tools...");
            _menu.Items.Add(refresh);

            var about = new ToolStripMenuItem("About");
            about.Click += (s, e) => ShowAbout();
            _menu.Items.Add(about);

            _menu.Items.Add(new ToolStripSeparator());
            var exit = new ToolStripMenuItem("Exit");
            exit.Click += (s, e) => ExitApp();
            _menu.Items.Add(exit);
        }

        /// <summary>
        /// Null, empty, invalid base64 or unreadable image data all yield null, leaving the item
        /// without an image; copying into a new Bitmap lets the stream be disposed, which
        /// Image.FromStream alone does not allow.
        /// </summary>
        static Image DecodeIcon(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return null;
            try
            {
                byte[] bytes = Convert.FromBase64String(base64);
                using (var ms = new System.IO.MemoryStream(bytes))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch { return null; }
        }

        void StartRefresh(string loadingText)
        {
            // Sets the flag from 0 to 1 atomically; a refresh requested while one runs returns
            // here without a toast.
            if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0) return;
            Notify(ToastKind.Loading, loadingText, 0);
            Task.Run(() =>
            {
                System.Collections.Generic.List<Tool> tools;
                try
                {
                    // A thrown exception becomes an empty list, so the menu then shows the "No
                    // tools found" row.
                    tools = Discovery.Discover(_dir, _self);
                    Log.Write("discovered " + tools.Count + " tool(s): " +
                              string.Join(", ", System.Linq.Enumerable.Select(tools, t => t.Name)));
                }
                catch (Exception ex)
                {
                    Log.Write("discovery failed: " + ex);
                    tools = new System.Collections.Generic.List<Tool>();
                }
                try
                {
                    // The flag is cleared in the queued delegate's finally, or in the catch if
                    // BeginInvoke fails because _sync is already disposed.
                    _sync.BeginInvoke((Action)delegate
                    {
                        try
                        {
                            if (_exiting) return;
                            RebuildMenu(tools, discovering: false);
                            // For example, 1 tool gives "Ready - 1 tool found" and 3 give "Ready -
                            // 3 tools found".
                            if (tools.Count > 0)
                                _toast.Complete(ToastKind.Success, Caption, AppName,
                                    "Ready - " + tools.Count + (tools.Count == 1 ? " tool" : " tools") + " found", 3500);
                            else
                                _toast.Complete(ToastKind.Info, Caption, AppName, "No tools found next to the launcher", 5000);
                        }
                        finally
                        {
                            Interlocked.Exchange(ref _refreshing, 0);
                        }
                    });
                }
                catch { Interlocked.Exchange(ref _refreshing, 0); }
            });
        }

        void Launch(Tool tool)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = tool.Exe,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // Tools start in their own folder; a null directory falls back to an empty string.
                psi.WorkingDirectory = System.IO.Path.GetDirectoryName(tool.Exe) ?? "";
                Process.Start(psi)?.Dispose(); // detached: tray never waits on children
                Log.Write("launched " + tool.Name);
            }
            catch (Exception ex)
            {
                Log.Write("launch of " + tool.Name + " failed: " + ex.Message);
                Notify(ToastKind.Error, "Could not start " + tool.Name + ": " + ex.Message, 6000);
            }
        }

        void ShowAbout()
        {
            // Only one About window at a time; a second request just brings the open one forward.
            if (_about != null && !_about.IsDisposed) { _about.Activate(); return; }
            var f = new AboutForm(VersionLine(), _trayIcon);
            // Closing clears the field and disposes the form, so the next request creates a new
            // one.
            f.FormClosed += (s, e) =>
            {
                _about = null;
                f.Dispose();
            };
            _about = f;
            f.Show();
            f.Activate();
        }

        void ExitApp()
        {
            // Menu clicks can arrive more than once; only the first runs the teardown.
            if (_exiting) return;
            _exiting = true;
            Log.Write("exit requested");
            // SystemEvents is static and keeps a reference to the handler, so it is detached
            // before the other objects are disposed.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
            try { _about?.Close(); } catch { }
            _notify.Visible = false;
            _notify.Dispose();
            _menu.Dispose();
            _trayIcon?.Dispose();
            foreach (var img in _menuImages) img.Dispose();
            _menuImages.Clear();
            try { _toast.Close(); _toast.Dispose(); } catch { }
            _showEvent.Set(); // wake the signal thread so it can exit
            _sync.Dispose();
            // Ends the message loop that runs on this context.
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            // Covers disposal that bypasses ExitApp: the tray icon is hidden, and setting _exiting
            // lets the signal loop stop on its next timeout.
            if (disposing && !_exiting)
            {
                _exiting = true;
                try { _notify.Visible = false; _notify.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Picks the toast style; Loading is shown with no auto-close and is finished later through
    /// Complete with one of the other kinds.
    /// </summary>
    internal enum ToastKind
    {
        Loading = 0,
        Success = 1,
        Info = 2,
        Error = 3,
    }

}
