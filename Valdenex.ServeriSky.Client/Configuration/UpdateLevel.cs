namespace Valdenex.ServeriSky.Client.Configuration
{
    /// <summary>
    /// The values are the indexes of the options screen's level list, which UserConfig.UpdateLevel stores.
    /// </summary>
    public enum UpdateLevel
    {
        AvailableRelease = 0,
        Pilot = 1,
        PrivatePilot = 2
    }
}
