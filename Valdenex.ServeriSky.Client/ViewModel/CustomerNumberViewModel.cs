/*
 * Lets the user store a customer number or put off being asked for one. The constructor loads the
 * stored number into CustomerNumber as text, or an empty string when none is stored. Save
 * validates the number and writes it back through UserConfigService, while Postpone only moves the
 * next reminder date.
 */
using System;
using Valdenex.ServeriSky.Client.Commands;
using Valdenex.ServeriSky.Client.Configuration;
using Valdenex.ServeriSky.Client.Services;

namespace Valdenex.ServeriSky.Client.ViewModel
{
    public class CustomerNumberViewModel : ViewModelBase
    {
        public RelayCommand SaveCommand
        {
            get;
            private set;
        }

        public RelayCommand PostponeCommand
        {
            get;
            private set;
        }

        public CustomerNumberViewModel()
        {
            CreateCommands();

            var userConfig = UserConfigService.ReadConfiguration();
            CustomerNumber = userConfig.CustomerNumber?.ToString() ?? string.Empty;
        }

        private void CreateCommands()
        {
            SaveCommand = new RelayCommand(param => Save(), param => true);
            PostponeCommand = new RelayCommand(param => OnPostpone(), param => true);
        }

        private static void OnPostpone()
        {
            try
            {
                var config = UserConfigService.ReadConfiguration();
                // Picks a delay of 7 to 14 days, because the upper bound of Next is exclusive. Any
                // failure while reading, tracking or writing is swallowed, which leaves the stored
                // date as it was.
                config.NextCheckCustomerNumber = DateTime.Now.AddDays(new Random().Next(7, 15));
                TelemetryService.Client.TrackEvent("PostponedCustomerNumberRegistration");
                UserConfigService.WriteConfiguration(config);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public string CustomerNumber { get; set; }

        private void Save()
        {
            var config = UserConfigService.ReadConfiguration();

            if (!int.TryParse(CustomerNumber, out int number)) return;

            // Accepts only 1 to 19999: "0" or "20000" parse, but return here without writing
            // anything.
            if(number <= 0 || number > 19999) return;

            var currentCustomerNumber = config.CustomerNumber;
            if (currentCustomerNumber == number) return;

            // Save changes
            config.NextCheckCustomerNumber = null;
            config.CustomerNumber = number;
            TelemetryService.SetCustomerNumber(number);
            UserConfigService.WriteConfiguration(config);

            // The user is reset only after the new number is written, and only when the number
            // actually changed.
            WvdConnectionService.ResetUser();
        }
    }
}
