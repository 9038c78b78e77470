using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the user's log file, registry and display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeldeNix.Tests
{
    static class Helpers
    {
        public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "BeldeNix.log");

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "beldenix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // A tool made as a shell script named *.exe, which Process.Start runs directly under Mono.
        public static string Script(string dir, string name, string body)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        // Runs the message loop until done holds, for 15 seconds at most.
        public static void PumpUntil(Func<bool> done)
        {
            var until = DateTime.Now.AddSeconds(15);
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
        }

        public static string ToastText(TrayContext tray)
        {
            return string.Join("|", Field<ToastWindow>(tray, "_toast").Controls.Cast<Control>().Select(c => c.Text));
        }

        public static ToolStripItem[] MenuItems(TrayContext tray)
        {
            return Field<NotifyIcon>(tray, "_notify").ContextMenuStrip.Items.Cast<ToolStripItem>().ToArray();
        }

        public static void Click(TrayContext tray, string text)
        {
            MenuItems(tray).First(i => i.Text == text).PerformClick();
        }

        // A tray context whose first discovery, of the test host's folder, has ended.
        public static TrayContext StartedTray(EventWaitHandle showEvent)
        {
            var tray = new TrayContext(showEvent);
            PumpUntil(() => ToastText(tray).Contains("No tools found next to the launcher"));
            return tray;
        }
    }
}
