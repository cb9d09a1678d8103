/*
 * Checks the files shipped with the client and the legacy customer-number lookup. The first test
 * loads the client config, the update-group config, both WVD connection templates and the help PDF
 * from the output directory. The second writes the legacy registry value under the current user
 * and restores the key afterwards.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Valdenex.ServeriSky.Client.Configuration;
using Valdenex.ServeriSky.Client.Properties;
using Valdenex.ServeriSky.Client.Services;
using Xunit;

namespace Valdenex.ServeriSky.Client.Tests
{
    public class ProgramFilesTests
    {
        [Fact]
        public void ShippedConfigs_ConnectionTemplates_AndHelp_Load()
        {
            var config = ClientConfig.GetConfiguration();
            Assert.True(Uri.IsWellFormedUriString(config.IntegrationAgentInstallerUri, UriKind.Absolute));
            Assert.True(Uri.IsWellFormedUriString(config.UpdateLocation, UriKind.Absolute));

            Assert.Equal("Test", UpdateGroupService.Config.GetItem("Test").Name);
            Assert.Null(UpdateGroupService.Config.GetItem("Unknown"));

            // Both templates must contain the RDP full address setting.
            Assert.Contains("full address:s:", Resources.WvdArmConnectionTemplate);
            Assert.Contains("full address:s:", Resources.WvdArmPilotConnectionTemplate);

            Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help.pdf")));
        }

        [Fact]
        public void CustomerNumber_IsTakenFromTheLegacyRegistryValue()
        {
            const string KEY = @"Software\Valdenex";
            // Whether the key existed decides, at the end, whether the test deletes the key it
            // created.
            var existed = Registry.CurrentUser.OpenSubKey(KEY) != null;
            using (var key = Registry.CurrentUser.CreateSubKey(KEY))
            {
                var previous = key.GetValue("IDDatabase");
                try
                {
                    key.SetValue("IDDatabase", "K1234");
                    // The value keeps a letter before the digits, and only the number comes back.
                    Assert.Equal(1234, CustomerNumberService.GetFromLegacySettings());

                    key.DeleteValue("IDDatabase");
                    // A missing value gives 0, which startup treats as not found.
                    Assert.Equal(0, CustomerNumberService.GetFromLegacySettings());
                }
                finally
                {
                    if (previous != null)
                    {
                        key.SetValue("IDDatabase", previous);
                    }
                }
            }
            if (!existed)
            {
                Registry.CurrentUser.DeleteSubKey(KEY);
            }
        }
    }
}
