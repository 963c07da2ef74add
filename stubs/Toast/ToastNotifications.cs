// Stand-in for the Windows toast notification host (Notifications.ToastNotifications), which shows
// toasts on the Windows 8+ start screen. This machine has no Windows shell: no start screen or Metro
// app is ever visible, and a sent toast is appended to <system temp folder>/Torritix-toasts.log.
using System;
using System.IO;

namespace Notifications
{
    public class ToastNotifications
    {
        private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "Torritix-toasts.log");

        // No Windows start screen exists on this machine, so neither it nor a Metro app can be visible.
        public bool IsMetroUIVisible() { return false; }

        public bool IsMetroAppVisible() { return false; }

        public void SendToast(string[] lines, string startMenuLinkName)
        {
            File.AppendAllText(LogPath, "toast from " + startMenuLinkName + Environment.NewLine
                + string.Join(Environment.NewLine, lines) + Environment.NewLine);
        }
    }
}
