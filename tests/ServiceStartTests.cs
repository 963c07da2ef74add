using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Torritix.ClientFulfillmentService;
using Torritix.Core.DawsClient;
using Xunit;

namespace Torritix.Tests
{
    /// <summary>
    /// The service's start as the service control manager (mono-service) drives it, against the
    /// cloud stand-in build.sh starts (its data folder is TORRITIX_CLOUD_DATA).
    /// </summary>
    public class ServiceStartTests
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so a single lookup finds any
        /// of them.
        /// </summary>
        internal const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// The field is looked up on the object's runtime type, so a null object cannot be used
        /// here.
        /// </summary>
        internal static object Field(object obj, string name)
        {
            return obj.GetType().GetField(name, Any).GetValue(obj);
        }

        /// <summary>
        /// The declaring type is passed in, so inherited protected methods such as
        /// ServiceBase.OnStart can be reached; a null object calls a static method.
        /// </summary>
        internal static object Invoke(object obj, Type type, string name, params object[] args)
        {
            return type.GetMethod(name, Any).Invoke(obj, args);
        }

        /// <summary>
        /// The condition is checked once more after the loop, so the assertion reports the final
        /// state; a condition that becomes true on its fifth check returns after about 0.4 seconds.
        /// </summary>
        internal static void Until(Func<bool> condition, string what)
        {
            for (int i = 0; i < 600 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), what);
        }

        internal static string[] Lines(string file)
        {
            // A missing log counts as empty, so counts taken before the first write start at zero.
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        /// <summary>The stand-in's DAWS events of the type whose send time (ts, UTC) is from the given moment on.</summary>
        internal static int DawsEvents(EventType type, DateTime sinceUtc)
        {
            // A line counts when its et field equals the event type's numeric value and its ts
            // field, parsed with invariant culture and adjusted to UTC, is at or after sinceUtc.
            return Lines(Path.Combine(PollDownloadInstallTests.Data, "daws.log")).Select(l => Regex.Match(l, @"\|et=(\d+)\|.*\|ts=([^|]+)\|"))
                .Count(m => m.Success && m.Groups[1].Value == ((int)type).ToString() && DateTime.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) >= sinceUtc);
        }

        /// <summary>Waits for what a start sends on its own threads: the heartbeat, and the one-time ping until it is recorded.</summary>
        internal static void UntilStartEventsSent(DateTime sinceUtc)
        {
            Until(() => DawsEvents(EventType.Ping, sinceUtc) > 0 && DawsEvents(EventType.OneTimePing, sinceUtc) > 0, "heartbeat and one-time ping logged");
            // The registry record is waited for separately, because it may appear after the ping
            // itself is logged.
            Until(() => TestRegistry.Read("LoggedOneTimePing_" + typeof(ClientFulfillmentService.ClientFulfillmentService).Assembly.GetName().Version) != null, "one-time ping recorded");
        }

        /// <summary>A finished Windows machine (out of audit mode) whose one-time OOBE wait already ran.</summary>
        internal static void SeedFinishedMachine()
        {
            // Empties the settings key, so no flags from an earlier test remain.
            TestRegistry.Clear();
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State"))
                key.SetValue("ImageState", "IMAGE_STATE_COMPLETE");
            // A recent OobeDate marks the one-time OOBE wait as already done.
            using (var key = Registry.LocalMachine.CreateSubKey(TestRegistry.SettingsKey))
                key.SetValue("OobeDate", DateTime.UtcNow.ToString());
        }

        [Fact]
        public void OnStart_initializes_the_service_through_Controller_and_its_first_poll()
        {
            // The state file outlives earlier starts: begin as a machine that never polled.
            PollDownloadInstallTests.Fresh("0");
            using (var key = Registry.LocalMachine.CreateSubKey(TestRegistry.SettingsKey))
            {
                key.SetValue("UserAgreedToEula", "1");
                key.SetValue("SkipOneTimeServiceLaunchDelay", "1");
            }
            // The sample app config offers an older version: checked, no upgrade.
            var service = new ClientFulfillmentService.ClientFulfillmentService();
            var stateType = typeof(Controller).Assembly.GetType("Torritix.ClientFulfillmentService.State");
            object state = stateType.GetProperty("Default").GetValue(null);
            // started is local time with a second of slack, for comparing with LastPollingTime,
            // while sent is UTC, for DawsEvents.
            DateTime started = DateTime.Now.AddSeconds(-1), sent = DateTime.UtcNow;
            try
            {
                Invoke(service, typeof(ServiceBase), "OnStart", new object[] { null });
                Until(() => Field(service, "_initializeTimer") == null, "initialization finished");

                // The first start consumes the skip flag.
                Assert.Null(TestRegistry.Read("SkipOneTimeServiceLaunchDelay"));
                Assert.Equal("1", TestRegistry.Read("RunCount"));
                Assert.Equal("1", TestRegistry.Read("AppConfigProcessed"));
                // 60 comes from the sample app config, written to the registry once that config is
                // processed.
                Assert.Equal("60", TestRegistry.Read("SlowPollingFrequencyMin"));
                var host = (ServiceHost)Field(Controller.Instance, "_host");
                Assert.Equal(CommunicationState.Opened, host.State);
                // Controller serves its clients over a named pipe at this address.
                Assert.Equal("net.pipe://localhost/DDDService", host.Description.Endpoints[0].Address.Uri.ToString());
                Assert.True(((Thread)Field(Controller.Instance, "_thread")).IsAlive);
                Until(() => (DateTime)stateType.GetProperty("LastPollingTime").GetValue(state) >= started, "first poll answered by the stand-in");
                UntilStartEventsSent(sent);
                Until(() => DawsEvents(EventType.DeliveryStarted, sent) > 0, "first entitlements reported");
            }
            finally
            {
                // Called in finally, so Controller's thread and host are shut down even when an
                // assertion above fails.
                Invoke(service, typeof(ClientFulfillmentService.ClientFulfillmentService), "OnStop");
            }
            Assert.Null(Field(Controller.Instance, "_thread"));
            Assert.Null(Field(Controller.Instance, "_host"));
        }

        /// <summary>
        /// Only "-1" makes PreInitCheck return false, and RunCount is written as "1" in every case.
        /// </summary>
        [Theory]
        [InlineData("-1", false)]
        [InlineData("0", true)]
        [InlineData("1", true)]
        public void PreInitCheck_stops_only_when_the_user_never_wants_downloads(string choice, bool proceeds)
        {
            SeedFinishedMachine();
            using (var key = Registry.LocalMachine.CreateSubKey(TestRegistry.SettingsKey))
                key.SetValue("UserAgreedToStartDownloading", choice);
            var service = new ClientFulfillmentService.ClientFulfillmentService();

            Assert.Equal(proceeds, (bool)Invoke(service, service.GetType(), "PreInitCheck"));
            Assert.Equal("1", TestRegistry.Read("RunCount"));
        }

        /// <summary>
        /// With IsCommercial and AppConfigProcessed set, ProcessAppConfig takes 7 and 90 from the
        /// registry into the service's polling fields.
        /// </summary>
        [Fact]
        public void A_commercial_system_whose_app_config_was_processed_polls_at_the_saved_frequencies()
        {
            SeedFinishedMachine();
            using (var key = Registry.LocalMachine.CreateSubKey(TestRegistry.SettingsKey))
            {
                key.SetValue("IsCommercial", "1");
                key.SetValue("AppConfigProcessed", "1");
                key.SetValue("FastPollingFrequencyMin", "7");
                key.SetValue("SlowPollingFrequencyMin", "90");
            }
            var service = new ClientFulfillmentService.ClientFulfillmentService();

            Invoke(service, service.GetType(), "ProcessAppConfig");

            Assert.Equal(7, Field(service, "FastPollingFrequencyMin"));
            Assert.Equal(90, Field(service, "SlowPollingFrequencyMin"));
        }

        /// <summary>
        /// A stored "0" is left in place, yet UserHasAcceptedEula still returns true, because the
        /// OS version check shows neither W7 nor W8.
        /// </summary>
        [Fact]
        public void EULA_registry_decision_is_only_consulted_on_W7_and_W8()
        {
            SeedFinishedMachine();
            using (var key = Registry.LocalMachine.CreateSubKey(TestRegistry.SettingsKey))
                key.SetValue("UserAgreedToEula", "0");

            // Under Mono the OS is not Windows 7/8, so a stored refusal does not stop the service.
            string os = Core.MiscUtils.GetTorritixOsVersionWithoutArch();
            Assert.False(os == "W7" || os == "W8");
            Assert.True(ClientFulfillmentService.ClientFulfillmentService.UserHasAcceptedEula());
        }
    }
}
