using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static BeldeNix.Tests.Helpers;

namespace BeldeNix.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartListsTheToolNextToTheLauncher()
        {
            string dir = NewFolder();
            string built = Path.GetDirectoryName(typeof(TrayContext).Assembly.Location);
            foreach (var name in new[] { "BeldeNix.exe", "BeldeNix.exe.config" })
                File.Copy(Path.Combine(built, name), Path.Combine(dir, name));
            Script(dir, "alpha.exe", "printf 'Alpha\\nFirst tool\\n'");
            var psi = new ProcessStartInfo("mono", "BeldeNix.exe") { WorkingDirectory = dir, UseShellExecute = false };
            psi.EnvironmentVariables["TMPDIR"] = dir;
            string log = Path.Combine(dir, "BeldeNix.log");
            using (var p = Process.Start(psi))
            {
                PumpUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("discovered 1 tool(s): Alpha"));
                p.Kill();
            }
            Assert.DoesNotContain("tray icon failed", File.ReadAllText(log));
        }

        [Fact]
        public void DiscoverKeepsOnlyTheProgramsThatDescribeThemselves()
        {
            string dir = NewFolder();
            string beta = Script(dir, "b.exe", "printf 'Beta\\nSecond tool\\niVBORw0K\\n'");
            string alpha = Script(dir, "a.exe", "printf 'Alpha\\r\\nFirst tool\\r\\n'");
            Script(dir, "c.exe", "echo Broken; exit 2");
            Script(dir, "d.exe", "echo");
            Script(dir, "e.exe", "sleep 20; echo Late");
            string self = Script(dir, "self.exe", "echo Launcher");

            var tools = Discovery.Discover(dir, self);

            Assert.Equal(new[] { "Alpha|First tool||" + alpha, "Beta|Second tool|iVBORw0K|" + beta },
                tools.Select(t => t.Name + "|" + t.Description + "|" + t.Icon + "|" + t.Exe));
        }

        [Fact]
        public void TrayIconFollowsTheTaskbarTheme()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
            {
                key.SetValue("SystemUsesLightTheme", 1);
                var tray = new TrayContext(new AutoResetEvent(false));
                Assert.True(IconBrightness(tray) < 0.5f); // the dark icon on a light taskbar
                key.SetValue("SystemUsesLightTheme", 0);
                Call(tray, "OnPreferenceChanged", null, new UserPreferenceChangedEventArgs(UserPreferenceCategory.General));
                PumpUntil(() => IconBrightness(tray) > 0.5f);
                key.DeleteValue("SystemUsesLightTheme");
                Click(tray, "Exit");
            }
        }

        static float IconBrightness(TrayContext tray)
        {
            using (var bmp = Field<NotifyIcon>(tray, "_notify").Icon.ToBitmap())
                return bmp.GetPixel(bmp.Width / 2, bmp.Height / 2).GetBrightness();
        }

        [Fact]
        public void LaunchStartsTheToolInItsFolderOrShowsWhyNot()
        {
            string dir = NewFolder();
            var tray = StartedTray(new AutoResetEvent(false));
            var tools = new System.Collections.Generic.List<Tool>
            {
                new Tool { Name = "Tool", Description = "Writes its folder", Exe = Script(dir, "tool.exe", "pwd > ran.txt") },
                new Tool { Name = "Ghost", Description = "Gone", Exe = Path.Combine(dir, "ghost.exe") },
            };
            Call(tray, "RebuildMenu", tools, false);

            Click(tray, "Tool  -  Writes its folder");
            PumpUntil(() => File.Exists(Path.Combine(dir, "ran.txt")));
            Assert.Equal(dir, File.ReadAllText(Path.Combine(dir, "ran.txt")).Trim());
            Click(tray, "Ghost  -  Gone");
            Assert.StartsWith("Could not start Ghost: ", ToastText(tray).Split('|').Last());
            Click(tray, "Exit");
        }

        [Fact]
        public void RefreshDiscoversOnceAndRebuildsTheMenu()
        {
            var tray = new TrayContext(new AutoResetEvent(false));
            Assert.Contains("Started - discovering tools...", ToastText(tray));
            PumpUntil(() => ToastText(tray).Contains("No tools found next to the launcher"));
            int before = File.ReadAllLines(LogPath).Count(l => l.Contains("discovered 0 tool(s)"));

            Click(tray, "Refresh tools");
            Assert.Contains("Refreshing tools...", ToastText(tray));
            Click(tray, "Refresh tools"); // ignored: the first one still runs
            PumpUntil(() => ToastText(tray).Contains("No tools found next to the launcher"));
            Thread.Sleep(2000);

            Assert.Equal(before + 1, File.ReadAllLines(LogPath).Count(l => l.Contains("discovered 0 tool(s)")));
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            Assert.Contains("No tools found in " + dir, MenuItems(tray).Select(i => i.Text));
            Click(tray, "Exit");
        }

        [Fact]
        public void AboutKeepsOneBoxAndExitClosesEverything()
        {
            var tray = StartedTray(new AutoResetEvent(false));
            bool ended = false;
            tray.ThreadExit += (s, e) => ended = true;
            Click(tray, "About");
            var first = Application.OpenForms.OfType<AboutForm>().Single();
            Click(tray, "About");
            Assert.Same(first, Application.OpenForms.OfType<AboutForm>().Single());
            Assert.Same(Field<Icon>(tray, "_trayIcon"), first.Icon);
            Assert.Contains(first.Controls.Cast<Control>(), c => c.Text.StartsWith("BeldeNix (c) 2025-"));
            first.Close();
            Click(tray, "About");
            Assert.NotSame(first, Application.OpenForms.OfType<AboutForm>().Single());

            Click(tray, "Exit");
            Assert.True(ended);
            Assert.False(Field<NotifyIcon>(tray, "_notify").Visible);
            Assert.Empty(Application.OpenForms.Cast<Form>());
            Assert.EndsWith("exit requested", File.ReadAllLines(LogPath).Last());
        }

        [Fact]
        public void SecondStartSignalsTheRunningLauncher()
        {
            bool created;
            using (var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "BeldeNix.Show", out created))
            {
                var tray = StartedTray(showEvent);
                var main = typeof(TrayContext).Assembly.GetType("BeldeNix.Program")
                    .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
                var second = new Thread(() => main.Invoke(null, null)) { IsBackground = true };
                second.Start();
                Assert.True(second.Join(5000)); // the second start ends

                PumpUntil(() => ToastText(tray).Contains("Already running - use the icon in the tray."));
                PumpUntil(() => !Field<ToastWindow>(tray, "_toast").Visible);
                Click(tray, "Exit");
            }
        }
    }
}
