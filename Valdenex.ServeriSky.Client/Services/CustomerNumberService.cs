/*
 * Looks up a customer number from two optional sources: a per-user registry value or a text file
 * on a mapped drive. 0 means "none found" on every failure path.
 */
namespace Valdenex.ServeriSky.Client.Services
{
    public static class CustomerNumberService
    {
        public static int GetFromLegacySettings()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valdenex", false))
                {
                    if (key == null)
                    {
                        return 0;
                    }
                    var value = (string) key.GetValue("IDDatabase", null);
                    if (value == null)
                    {
                        return 0;
                    }
                    // TrimStart removes every leading K or k, so "K1234" and "kK1234" both give
                    // 1234. A non-numeric rest, or a registry value that is not a string, throws
                    // and ends as 0 in the catch.
                    return int.Parse(value.TrimStart('K', 'k'));
                }
            }
            catch
            {
                return 0;
            }
        }

        public static int GetFromNetworkDrive()
        {
            try
            {
                // int.Parse with its default style accepts surrounding whitespace, so a trailing
                // newline in the file still parses.
                return int.Parse(System.IO.File.ReadAllText(@"S:/launcher/knr_sis_launcher.txt"));
            }
            catch
            {
                return 0;
            }
        }
    }
}
