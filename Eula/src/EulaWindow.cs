using Torritix.Core;
using Torritix.Core.Localization;
using log4net;
using Notifications;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Resources;
using static Torritix.Core.k;

namespace Eula
{
    public partial class EulaWindow : Window
    {
        #region Private Members

        /// <summary>
        /// Creates a new interop helper on each read. It is used only from the checkbox handler,
        /// which can run only after the window is shown.
        /// </summary>
        public IntPtr Handle
        {
            get { return new WindowInteropHelper(this).Handle; }
        }
        
        private static readonly ILog Log = Logging.GetClientLogger();
        #endregion
        #region Constructor

        public EulaWindow()
        {
            Log.Info("EULA: EulaWindow() started.");

            this.InitializeComponent();

            // Reads the UI culture that Main may have set from the "/c" argument, so that culture
            // must be set before this window is built.
            if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
            {
                FlowDirection = System.Windows.FlowDirection.RightToLeft;
            }

            // The default result is "remind later" (3), so closing the window without pressing a
            // button counts as postponing.
            Environment.ExitCode = 3;
            Log.Info("EULA: EulaWindow() complete.");
        }
        #endregion

        #region Event Handlers

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Log.Info("EULA: Window_Loaded started.");
            LocalizeStrings();
            if (CyberelUtils.IsCyberel)
            {
                CyberelPackageImage.Visibility = Visibility.Visible;
            }
            // Try and display Windows 8 notification
            try
            {
                // Any failure while sending the toast is logged, and the EULA window still shows.
                ToastNotifications toast = new ToastNotifications();

                if (toast.IsMetroUIVisible() || toast.IsMetroAppVisible())
                {
                    Log.Info("Displaying notification toast.");
                    // display the notification
                    string[] toastLines = { Strings.ApplicationName, Strings.BannerTextEULA };
                    if (CyberelUtils.IsCyberel)
                    {
                        toast.SendToast(toastLines, "Cyberel Digital Delivery.lnk");
                    }
                    else
                    {
                        toast.SendToast(toastLines, "Torritix Digital Delivery.lnk");
                    }

                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Got following exception trying to show Win8 notification toast: {0}",
                                ex.Message);
            }


 
            Log.Info("EULA: Window_Loaded complete.");
        }

        private void LocalizeStrings()
        {
            // Matches the buttons to the checkbox state on load, as the checkbox handler does. The
            // Later button is left as it is.
            if(EulaAgreementCheckbox.IsChecked == true)
            {
                ContinueButton.IsEnabled = true;
                IDontAgreeButton.Visibility = Visibility.Hidden;
            }
            else
            {
                ContinueButton.IsEnabled = false;
                IDontAgreeButton.Visibility = Visibility.Visible;
            }

            var description = Strings.EulaAppDescription;

            // Commercial wording applies only when the setting is exactly "1". A missing setting
            // reads as "0".
            if(RegistryHelper.GetSetting(ConfigKey.IsCommercial, "0").Equals("1"))
            {
                TorritixDigitalDeliveryDescription.Text = Strings.CommercialEulaAppDescription;
                EulaAgreementCheckboxText.Text = Strings.CommercialEulaAgreementCheckboxText;
                description = Strings.CommercialEulaAppDescription;
            }

            else
            {
                TorritixDigitalDeliveryDescription.Text = Strings.EulaAgreementCheckboxText;
                EulaAgreementCheckboxText.Text = Strings.EulaAgreementCheckboxText;
            }
            const string privacyLinkPlaceholder = "[PrivacyLink]";

            // The chosen description must contain "[PrivacyLink]". Otherwise IndexOf returns -1
            // and Substring throws. For example, "See [PrivacyLink] now." becomes "See ", then the
            // consent link, then " now."
            var index = description.IndexOf(privacyLinkPlaceholder);
            var part1 = description.Substring(0, index);
            var part2 = description.Substring(index + privacyLinkPlaceholder.Length);

            var link = new Hyperlink(new Run(Strings.Consent));
            link.Click += Hyperlink_Click;

            TorritixDigitalDeliveryDescription.Text = TorritixDigitalDeliveryDescription.Text.Trim()+ " " ;
            // Clearing the inlines drops the text set above before the three parts are added.
            TorritixDigitalDeliveryDescription.Inlines.Clear();
            TorritixDigitalDeliveryDescription.Inlines.Add(part1);
            TorritixDigitalDeliveryDescription.Inlines.Add(link);
            TorritixDigitalDeliveryDescription.Inlines.Add(part2);
        }
  
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Any failure opening the consent dialog is ignored, and the EULA window stays open.
            try
            {
                // Drops topmost so the modal consent dialog is not kept beneath this window.
                Topmost = false;
                Log.Debug("Starting consent window");
                Consent c = new Consent();
                c.ShowDialog();
            }
            catch (Exception)
            {
            }
        }
 
        private void EulaAgreementCheckbox_Click(object sender, RoutedEventArgs e)
        {
            // If the user agreed, enable the 'I agree' button.
            // Otherwise, disable the 'I agree' button.
            if(EulaAgreementCheckbox.IsChecked == true)
            {
                ContinueButton.IsEnabled = true;
                IDontAgreeButton.Visibility = Visibility.Hidden;
                LaterButton.Visibility = Visibility.Hidden;
                // Once the box is ticked, the close button is disabled and only Continue remains,
                // so this path can only end with exit code 1.
                Win32Helper.DisableCloseButton(Handle);
            }
            else
            {
                ContinueButton.IsEnabled = false;
                IDontAgreeButton.Visibility = Visibility.Visible;
                LaterButton.Visibility = Visibility.Visible;
                Win32Helper.EnableCloseButton(Handle);
            }
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("EULA: User clicked 'Continue'; setting exit code to 1.");
            // Exit codes are 1 for agreed, 2 for declined and 3 for postponed. Main logs whichever
            // code is set when the app ends.
            Environment.ExitCode = 1;
            this.Close();
        }

        private void IDontAgreeButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("EULA: User clicked 'I don't agree'; setting exit code to 2.");
            Environment.ExitCode = 2;
            this.Close();
        }
        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Info("EULA: User clicked 'Remind me Later'; setting exit code to 3.");
            Environment.ExitCode = 3;
            this.Close();
        }

        #endregion
    }
}
