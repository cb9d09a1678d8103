/*
 * Tests the customer-number, options and user-name view models by running their commands against a
 * stored config and checking the file or the config read back. A rejected save is detected by
 * comparing the file text with STORED_CONFIG, which only stays equal if nothing was written.
 */
using System;
using System.IO;
using Valdenex.ServeriSky.Client.Configuration;
using Valdenex.ServeriSky.Client.ViewModel;
using Xunit;

namespace Valdenex.ServeriSky.Client.Tests
{
    /// <summary>
    /// Stored configs are written indented, so a config that the program wrote again reads differently.
    /// </summary>
    public class ViewModelTests
    {
        private const string STORED_CONFIG = "{\n  \"UpdateLevel\": 0,\n  \"CustomerNumber\": 1234,\n  \"UserName\": \"ola\"\n}";

        /// <summary>
        /// Text, zero and 20000 are all refused, while 1234 and 4321 elsewhere are accepted.
        /// </summary>
        [Theory]
        [InlineData("abc")]
        [InlineData("0")]
        [InlineData("20000")]
        public void CustomerNumber_SaveIgnoresNumbersOutsideTheRange(string customerNumber)
        {
            TestEnvironment.Store(STORED_CONFIG);
            var viewModel = new CustomerNumberViewModel { CustomerNumber = customerNumber };

            viewModel.SaveCommand.Execute(null);

            Assert.Equal(STORED_CONFIG, File.ReadAllText(TestEnvironment.ConfigFile));
        }

        [Fact]
        public void CustomerNumber_PostponePutsTheNextCheckOneToTwoWeeksAhead()
        {
            TestEnvironment.Store(STORED_CONFIG);

            new CustomerNumberViewModel().PostponeCommand.Execute(null);

            var nextCheck = UserConfigService.ReadConfiguration().NextCheckCustomerNumber.Value;
            // One minute of slack on each side covers the time between the command and this check.
            Assert.InRange(nextCheck, DateTime.Now.AddDays(7).AddMinutes(-1), DateTime.Now.AddDays(14).AddMinutes(1));
        }

        [Fact]
        public void Options_SaveStoresTheChoices_ButNotThePrivatePilotLevel()
        {
            TestEnvironment.Store(STORED_CONFIG);
            var viewModel = new OptionsViewModel { UpdateLevel = (int)UpdateLevel.Pilot, CustomerNumber = "4321", UserName = "ola@plenario.example" };
            // Index 1 of the offered groups is the one stored as Test.
            viewModel.LauncherUpdateGroup = viewModel.LauncherUpdateGroups[1];

            viewModel.SaveCommand.Execute(null);

            var config = UserConfigService.ReadConfiguration();
            Assert.Equal((int)UpdateLevel.Pilot, config.UpdateLevel);
            Assert.Equal(4321, config.CustomerNumber);
            Assert.Equal("Test", config.LauncherUpdateGrp);
            // SisVersion was never set on the view model, yet it is stored as 2.
            Assert.Equal(2, config.SisVersion);

            // A fresh view model saving PrivatePilot leaves the stored Pilot level in place.
            new OptionsViewModel { UpdateLevel = (int)UpdateLevel.PrivatePilot }.SaveCommand.Execute(null);

            Assert.Equal((int)UpdateLevel.Pilot, UserConfigService.ReadConfiguration().UpdateLevel);
        }

        [Fact]
        public void UserName_UnchangedOnceStripped_WritesNothing()
        {
            TestEnvironment.Store(STORED_CONFIG);

            // The entered name differs from the stored one only in what the view model strips, so
            // nothing is written.
            new UserNameViewModel { UserName = "o la@plenario.example" }.SaveCommand.Execute(null);

            Assert.Equal(STORED_CONFIG, File.ReadAllText(TestEnvironment.ConfigFile));
        }
    }
}
