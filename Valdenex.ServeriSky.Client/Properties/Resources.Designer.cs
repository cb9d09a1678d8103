using System.Globalization;
using System.Resources;

namespace Valdenex.ServeriSky.Client.Properties
{
    /// <summary>
    /// Strings of Resources.resx, embedded under this class's full name.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager m_ResourceManager;

        internal static ResourceManager ResourceManager =>
            m_ResourceManager ?? (m_ResourceManager = new ResourceManager("Valdenex.ServeriSky.Client.Properties.Resources", typeof(Resources).Assembly));

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// Remote Desktop file written when the release connection could not be downloaded.
        /// </summary>
        internal static string WvdArmConnectionTemplate => ResourceManager.GetString(nameof(WvdArmConnectionTemplate), Culture);

        /// <summary>
        /// Remote Desktop file written when the pilot connection could not be downloaded.
        /// </summary>
        internal static string WvdArmPilotConnectionTemplate => ResourceManager.GetString(nameof(WvdArmPilotConnectionTemplate), Culture);
    }
}
