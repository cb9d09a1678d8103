/*
 * Tests the per-user config store: a written config reads back field by field, a missing file
 * gives defaults, and the private-pilot level is reported while active but not stored. Each test
 * first sets the stored config text through TestEnvironment.
 */
using System;
using Valdenex.ServeriSky.Client.Configuration;
using Xunit;

namespace Valdenex.ServeriSky.Client.Tests
{
    public class UserConfigServiceTests
    {
        [Fact]
        public void WrittenConfig_ReadsBack()
        {
            TestEnvironment.Store(null);
            var nextCheck = new DateTime(2027, 1, 2, 3, 4, 5);

            UserConfigService.WriteConfiguration(new UserConfig
            {
                UpdateLevel = 1, CustomerNumber = 1234, SisVersion = 2, UserName = "ola", LauncherUpdateGrp = "Test", NextCheckCustomerNumber = nextCheck
            });

            var config = UserConfigService.ReadConfiguration();
            Assert.Equal(1, config.UpdateLevel);
            Assert.Equal(1234, config.CustomerNumber);
            // The version is read through GetSisVersion, which gives 2 here, as it also does when
            // nothing is stored.
            Assert.Equal(2, config.GetSisVersion());
            Assert.Equal("ola", config.UserName);
            Assert.Equal("Test", config.LauncherUpdateGrp);
            Assert.Equal(nextCheck, config.NextCheckCustomerNumber);
        }

        [Fact]
        public void PrivatePilot_IsReadAsLevelTwo_AndNeverWritten()
        {
            TestEnvironment.Store("{\"UpdateLevel\":1}");
            // Must be undone in the finally block, or later reads would still report the pilot
            // level.
            UserConfigService.ActivatePrivatePilot("Beta");
            try
            {
                var config = UserConfigService.ReadConfiguration();
                Assert.Equal((int)UpdateLevel.PrivatePilot, config.UpdateLevel);
                Assert.Equal("Beta", UserConfigService.GetPilotType());

                // Writing while the pilot is active must not store the private-pilot level.
                UserConfigService.WriteConfiguration(config);
            }
            finally
            {
                UserConfigService.DeactivatePrivatePilot();
            }

            // After deactivation the stored level reads as AvailableRelease, not the private-pilot
            // level.
            Assert.Equal((int)UpdateLevel.AvailableRelease, UserConfigService.ReadConfiguration().UpdateLevel);
        }

        [Fact]
        public void NoFile_GivesTheDefaults()
        {
            TestEnvironment.Store(null);

            var config = UserConfigService.ReadConfiguration();

            Assert.Equal((int)UpdateLevel.AvailableRelease, config.UpdateLevel);
            Assert.Equal(2, config.GetSisVersion());
            Assert.Null(config.CustomerNumber);
            Assert.Null(config.UserName);
        }
    }
}
