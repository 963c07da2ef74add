/*
 * Runs WinSvcAdmin's Main through TestRegistry.RunMain and checks what it leaves under the
 * settings key. With /eulaaccepted it stores consent and the launch-delay skip. Without that flag,
 * a stored EULA refusal and a never-start choice are removed, and other values stay.
 */
using Torritix.Core;
using Xunit;

namespace Torritix.Tests
{
    public class WinSvcAdminTests
    {
        [Fact]
        public void EulaFlagStoresConsentAndSkipsTheLaunchDelay()
        {
            TestRegistry.Clear();
            TestRegistry.RunMain("WinSvcAdmin", "/eulaaccepted");
            Assert.Equal("1", TestRegistry.Read(k.ConfigKey.UserAgreedToEula));
            Assert.Equal("1", TestRegistry.Read(k.ConfigKey.SkipOneTimeServiceLaunchDelay));
        }

        [Fact]
        public void WithoutTheFlagOnlyADeclinedEulaIsCleared()
        {
            TestRegistry.Clear();
            RegistryHelper.SaveSetting(k.ConfigKey.UserAgreedToEula, "0");
            TestRegistry.RunMain("WinSvcAdmin");
            Assert.Null(TestRegistry.Read(k.ConfigKey.UserAgreedToEula));

            RegistryHelper.SaveSetting(k.ConfigKey.UserAgreedToEula, "1");
            TestRegistry.RunMain("WinSvcAdmin", "other");
            Assert.Equal("1", TestRegistry.Read(k.ConfigKey.UserAgreedToEula));
        }

        /// <summary>
        /// Only "-1" is deleted, leaving the value null, while "0", "1" and even "abc" are kept as
        /// stored.
        /// </summary>
        [Theory]
        [InlineData("-1", null)]
        [InlineData("0", "0")]
        [InlineData("1", "1")]
        [InlineData("abc", "abc")]
        public void OnlyTheNeverStartChoiceIsRemoved(string stored, string expected)
        {
            TestRegistry.Clear();
            RegistryHelper.SaveSetting(k.ConfigKey.UserAgreedToStartDownloading, stored);
            TestRegistry.RunMain("WinSvcAdmin");
            Assert.Equal(expected, TestRegistry.Read(k.ConfigKey.UserAgreedToStartDownloading));
        }
    }
}
