using System;
using System.Threading;
using System.Windows.Forms;

namespace BeldeNix
{
    internal static class Program
    {
        // The running launcher waits on this event; a second start sets it and ends.
        const string ShowEventName = "BeldeNix.Show";

        [STAThread]
        static void Main()
        {
            bool created;
            using (var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName, out created))
            {
                if (!created)
                {
                    showEvent.Set();
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TrayContext(showEvent));
            }
        }
    }
}
