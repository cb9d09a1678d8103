/*
 * Lets the user enter a user name and open a help PDF. The constructor loads the stored name, or
 * an empty string, into UserName. Save normalizes the name the same way as the options dialog,
 * writes it only when it differs from the stored one, and then resets the user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Valdenex.ServeriSky.Client.Commands;
using Valdenex.ServeriSky.Client.Configuration;
using Valdenex.ServeriSky.Client.Services;

namespace Valdenex.ServeriSky.Client.ViewModel
{
    public class UserNameViewModel : ViewModelBase
    {
        public RelayCommand SaveCommand
        {
            get;
            private set;
        }

        public RelayCommand OpenHelpCommand
        {
            get;
            private set;
        }

        public UserNameViewModel()
        {
            CreateCommands();

            var userConfig = UserConfigService.ReadConfiguration();
            UserName = userConfig.UserName ?? string.Empty;
        }

        private void CreateCommands()
        {
            SaveCommand = new RelayCommand(param => Save(), param => true);
            OpenHelpCommand = new RelayCommand(param => OpenHelp(), param => true);
        }

        private static void OpenHelp()
        {
            try
            {
                // Opens Help.pdf from the application's base directory through the shell, so the
                // program registered for PDF files shows it. Any failure, such as a missing file
                // or no viewer, ends in an error message box.
                var helpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help.pdf");
                var psInfo = new ProcessStartInfo(helpPath) { UseShellExecute = true };
                Process.Start(psInfo);
            }
            catch(Exception)
            {
                MessageBox.Show("Vi kan ikke åpne dokumentet. Vennligst kontroller at du har installert programvare som kan vise PDF-dokumenter.", "Feil", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public string UserName { get; set; }

        private void Save()
        {
            var config = UserConfigService.ReadConfiguration();

            // The configuration is read before this check, but nothing is written when the name is
            // null.
            if (UserName == null) return;

            // Remove the part after '@' in username if present
            if (UserName.Contains("@"))
                UserName = UserName.Split('@')[0];

            // Removes every space, so "a b" becomes "ab". The comparison below uses this
            // normalized value, so a name that differs only by spaces or an '@' suffix writes
            // nothing.
            UserName = UserName?.Replace(" ", null);
            
            var currentUserName = config.UserName;
            if (currentUserName == UserName) return;

            config.UserName = UserName;
            TelemetryService.SetUserName(UserName);
            UserConfigService.WriteConfiguration(config);

            WvdConnectionService.ResetUser();
        }
    }
}
