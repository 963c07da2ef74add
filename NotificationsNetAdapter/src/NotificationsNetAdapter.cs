using System;
using System.Runtime.InteropServices;
using Notifications;

namespace NotificationsNetAdapter
{
    // This is the COM-Interface that we need should have other
    // Apps that are able to access this .Net-Framework stuff here.
    [ComVisible(true), Guid("E16BBF07-591E-4959-97AE-D439CBA392FB")]
    public interface INotificationsNetAdapterClass
    {
        /// <summary>
        /// Callers reach these through COM using the fixed interface GUID, so adding, removing or
        /// reordering members changes what existing clients bind to.
        /// </summary>
        void sendToast(string[] message, string startMenuLinkName);
        Boolean IsMetroUIVisible();
        Boolean IsMetroAppVisible();
    }

    // Implementation of the Interface:
    [ComVisible(true), Guid("D8167566-6375-4C5D-9391-A3BA251A56DF")]
    public class NotificationsNetAdapterClass : INotificationsNetAdapterClass
    {
        // this is the class that actually is needed to send any Toast Notification:
        private ToastNotifications myToast = new ToastNotifications();

        /// <summary>
        /// Each instance owns its own ToastNotifications, created when the COM object is.
        /// </summary>
        public Boolean IsMetroAppVisible()
        {
            return myToast.IsMetroAppVisible();
        }

        public Boolean IsMetroUIVisible()
        {
            return myToast.IsMetroUIVisible();
        }

        /// <summary>
        /// The message array and link name go to SendToast as received; this adapter does no
        /// checking of null or empty input.
        /// </summary>
        public void sendToast(string[] message, string startMenuLinkName)
        {
            myToast.SendToast(message, startMenuLinkName);
        }
    }

}
