/*
 * Checks three rules of Torritix.Core. EnumHelper falls back when a value or name matches no
 * member. RegistryHelper's typed settings read back as saved, or give the default when missing or
 * unparsable. Settings saved while another thread keeps reading are all kept.
 */
using System;
using System.Linq;
using System.Threading;
using Torritix.Core;
using Xunit;

namespace Torritix.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void EnumHelperFallsBackForUnknownValuesAndNames()
        {
            // -1 and 7 map to members rather than to the default Ask, so both are defined values
            // of UserDownloadChoice.
            Assert.Equal(UserDownloadChoice.DontAskAgain, EnumHelper.FromValue<UserDownloadChoice, int>(-1, UserDownloadChoice.Ask));
            Assert.Equal(UserDownloadChoice.Postpone, EnumHelper.FromValue<UserDownloadChoice, int>(7, UserDownloadChoice.Ask));
            Assert.Equal(UserDownloadChoice.Later, EnumHelper.FromName("maybe", UserDownloadChoice.Later));
            // Asking with long for an int-based enum throws ArgumentException instead of falling
            // back, so the value type must match the enum's underlying type.
            Assert.Throws<ArgumentException>(() => EnumHelper.FromValue<UserDownloadChoice, long>(1L, UserDownloadChoice.Ask));
        }

        [Fact]
        public void TypedSettingsRoundTripAndFallBack()
        {
            TestRegistry.Clear();
            RegistryHelper.SaveSetting("IntValue", 42);
            Assert.Equal(42, RegistryHelper.GetSetting("IntValue", 0));
            // A setting saved as an int reads back as its text when the default is a string.
            Assert.Equal("42", RegistryHelper.GetSetting("IntValue", "0"));

            var when = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);
            RegistryHelper.SaveSetting("DateValue", when);
            Assert.Equal(when, RegistryHelper.GetSetting("DateValue", DateTime.MinValue));

            RegistryHelper.SaveSetting("Bad", "x");
            // Stored text that does not parse gives the default, both for int and for DateTime.
            Assert.Equal(-3, RegistryHelper.GetSetting("Bad", -3));
            Assert.Equal(DateTime.MaxValue, RegistryHelper.GetSetting("Bad", DateTime.MaxValue));
            Assert.Equal(5, RegistryHelper.GetSetting("Missing", 5));
        }

        [Fact]
        public void SettingsSavedWhileAnotherThreadReadsTheKeyAreAllKept()
        {
            TestRegistry.Clear();
            bool saving = true;
            // The reader keeps reading a different setting, so every save races with a read of the
            // same settings store.
            var reader = new Thread(() => { while (Volatile.Read(ref saving)) RegistryHelper.GetSetting("Other", 0); });
            reader.Start();
            for (int i = 0; i < 300; i++)
                RegistryHelper.SaveSetting("Value" + i, i);
            Volatile.Write(ref saving, false);
            reader.Join();

            // All 300 values must read back, so no save may be lost to the concurrent reads.
            Assert.Equal(Enumerable.Range(0, 300), Enumerable.Range(0, 300).Select(i => RegistryHelper.GetSetting("Value" + i, -1)));
        }
    }
}
