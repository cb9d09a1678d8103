/*
 * Backs the options dialog. The constructor copies the stored update level, customer number, user
 * name and launcher update group into bindable properties, and Save writes the edited values back
 * in a single configuration write. Save reads a fresh configuration instead of reusing the one
 * loaded at construction, so it changes only the fields it sets. A user reset follows the write
 * only when the user name changed.
 */
using System;
using System.Collections.Generic;
using Valdenex.ServeriSky.Client.Commands;
using Valdenex.ServeriSky.Client.Configuration;
using Valdenex.ServeriSky.Client.Services;

namespace Valdenex.ServeriSky.Client.ViewModel
{
    public class OptionsViewModel : ViewModelBase
    {
        public RelayCommand SaveCommand
        {
            get;
            private set;
        }

        public RelayCommand ResetUserCommand
        {
            get;
            private set;
        }

        public OptionsViewModel()
        {
            Items = new List<string> { "RTM", "Pilot" };

            CreateCommands();

            var userConfig = UserConfigService.ReadConfiguration();
            // "Privat Pilot" is offered only when the stored level already is PrivatePilot, so it
            // can't be chosen from another level.
            if (userConfig.UpdateLevel == (int)Configuration.UpdateLevel.PrivatePilot)
            {
                Items.Add("Privat Pilot");
            }
            UpdateLevel = userConfig.UpdateLevel;
            // UseSisGen2 is always true here, which keeps ResetUserCommand executable.
            UseSisGen2 = true;
            CustomerNumber = userConfig.CustomerNumber?.ToString() ?? string.Empty;
            UserName = userConfig.UserName;

            // When the update group configuration or its list is missing, LauncherUpdateGroups and
            // LauncherUpdateGroup stay null.
            if (UpdateGroupService.Config?.UpdateGroups != null)
            {
                LauncherUpdateGroups = new System.Collections.ObjectModel.ReadOnlyCollection<UpdateGroupItem>(UpdateGroupService.Config.UpdateGroups);
                LauncherUpdateGroup = UpdateGroupService.Config.GetItem(userConfig.LauncherUpdateGrp);
            }
            // Group selection is enabled only for users in either of two named Windows domains,
            // compared ignoring case.
            LauncherUpdateGroupEnabled = string.Equals(Environment.UserDomainName, "ID", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Environment.UserDomainName, "EGDK", StringComparison.OrdinalIgnoreCase);
        }

        private void CreateCommands()
        {
            SaveCommand = new RelayCommand(param => Save(), param => true);
            ResetUserCommand = new RelayCommand(param => WvdConnectionService.ResetUser(), param => UseSisGen2);
        }

        public int UpdateLevel { get; set; }

        public List<string> Items { get; set; }

        public string CustomerNumber { get; set; }

        public string UserName { get; set; }

        public UpdateGroupItem LauncherUpdateGroup { get; set; }

        public bool UseSisGen2 { get; set; }

        public bool LauncherUpdateGroupEnabled { get; set; }

        public System.Collections.ObjectModel.ReadOnlyCollection<UpdateGroupItem> LauncherUpdateGroups { get; set; }

        private void Save()
        {
            var config = UserConfigService.ReadConfiguration();

            var shouldUpdateUser = false;

            // A changed level is saved only when it is below PrivatePilot. Choosing PrivatePilot,
            // or keeping the same level, leaves both the stored level and the private-pilot state
            // untouched.
            if (config.UpdateLevel != UpdateLevel && UpdateLevel < (int)Configuration.UpdateLevel.PrivatePilot)
            {
                config.UpdateLevel = UpdateLevel;
                UserConfigService.DeactivatePrivatePilot();
                TelemetryService.Client.TrackEvent("update-level-changed",
                    new Dictionary<string, string> { { "UpdateLevel", UpdateLevel.ToString() } });
            }

            // SisVersion is set to 2 on every save, whatever the other fields hold.
            config.SisVersion = 2;

            // save launcher update group
            if (LauncherUpdateGroup?.Name != null)
            {
                config.LauncherUpdateGrp = LauncherUpdateGroup.Name;
            }

            // There is no range check here. Text that doesn't parse keeps the stored number.
            if (int.TryParse(CustomerNumber, out int customerNumber))
            {
                config.CustomerNumber = customerNumber;
            }

            // Normalizes the name: for "a b@c", keeping the part before '@' gives "a b", and
            // removing spaces then gives "ab". A null name stays null, and if the stored name
            // differs, null is saved.
            if (!string.IsNullOrWhiteSpace(UserName) && UserName.Contains("@"))
                UserName = UserName.Split('@')[0];

            UserName = UserName?.Replace(" ", null);

            if (config.UserName != UserName)
            {
                config.UserName = UserName;
                TelemetryService.SetUserName(UserName);
                shouldUpdateUser = true;
            }

            UserConfigService.WriteConfiguration(config);

            // Runs only after the configuration is written, so the user check reads the saved value.
            if (shouldUpdateUser)
                WvdConnectionService.ResetUser();
        }
    }
}
