/*
 * Sends a toast through NotificationsNetAdapterClass and finds it in Torritix-toasts.log in the
 * temp folder; the GUID in the text tells this toast from ones left by earlier runs, and both
 * visibility checks must report false.
 */
using System;
using System.IO;
using NotificationsNetAdapter;
using Xunit;

namespace Torritix.Tests
{
    public class NotificationsAdapterTests
    {
        [Fact]
        public void SendToastWritesTheTextAndNoStartScreenIsVisibleHere()
        {
            var adapter = new NotificationsNetAdapterClass();
            var text = "Ready " + Guid.NewGuid();
            adapter.sendToast(new[] { "Torritix Digital Delivery", text }, "Torritix Digital Delivery.lnk");

            var log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "Torritix-toasts.log"));
            Assert.Contains("toast from Torritix Digital Delivery.lnk" + Environment.NewLine + "Torritix Digital Delivery" + Environment.NewLine + text, log);
            Assert.False(adapter.IsMetroUIVisible());
            Assert.False(adapter.IsMetroAppVisible());
        }
    }
}
