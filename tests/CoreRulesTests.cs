using System;
using Torritix.Core;
using Xunit;

namespace Torritix.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void EnumHelperFallsBackForUnknownValuesAndNames()
        {
            Assert.Equal(UserDownloadChoice.DontAskAgain, EnumHelper.FromValue<UserDownloadChoice, int>(-1, UserDownloadChoice.Ask));
            Assert.Equal(UserDownloadChoice.Postpone, EnumHelper.FromValue<UserDownloadChoice, int>(7, UserDownloadChoice.Ask));
            Assert.Equal(UserDownloadChoice.Later, EnumHelper.FromName("maybe", UserDownloadChoice.Later));
            Assert.Throws<ArgumentException>(() => EnumHelper.FromValue<UserDownloadChoice, long>(1L, UserDownloadChoice.Ask));
        }

        [Fact]
        public void TypedSettingsRoundTripAndFallBack()
        {
            TestRegistry.Clear();
            RegistryHelper.SaveSetting("IntValue", 42);
            Assert.Equal(42, RegistryHelper.GetSetting("IntValue", 0));
            Assert.Equal("42", RegistryHelper.GetSetting("IntValue", "0"));

            var when = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);
            RegistryHelper.SaveSetting("DateValue", when);
            Assert.Equal(when, RegistryHelper.GetSetting("DateValue", DateTime.MinValue));

            RegistryHelper.SaveSetting("Bad", "x");
            Assert.Equal(-3, RegistryHelper.GetSetting("Bad", -3));
            Assert.Equal(DateTime.MaxValue, RegistryHelper.GetSetting("Bad", DateTime.MaxValue));
            Assert.Equal(5, RegistryHelper.GetSetting("Missing", 5));
        }
    }
}
