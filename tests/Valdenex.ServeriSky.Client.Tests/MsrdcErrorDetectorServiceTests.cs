using System.Diagnostics;
using System.IO;
using System.Threading;
using Valdenex.ServeriSky.Client.Services;
using Xunit;

namespace Valdenex.ServeriSky.Client.Tests
{
    public class MsrdcErrorDetectorServiceTests
    {
        /// <summary>
        /// A shell copied under Remote Desktop's process name stands in for msrdc.
        /// </summary>
        private static Process StartMsrdc(int exitCode)
        {
            var msrdc = Path.Combine(Path.GetTempPath(), "msrdc");
            File.Copy("/bin/sh", msrdc, true);
            return Process.Start(new ProcessStartInfo(msrdc, $"-c \"sleep 4; exit {exitCode}\"") { UseShellExecute = false });
        }

        [Theory]
        [InlineData(3, 1)]
        [InlineData(0, 0)]
        public void Reconnects_OnceWhenRemoteDesktopEndsWithAnError(int exitCode, int expectedReconnects)
        {
            TestEnvironment.Store(null);
            var reconnects = 0;
            using (var msrdc = StartMsrdc(exitCode))
            using (var detector = new MsrdcErrorDetectorService(() => Interlocked.Increment(ref reconnects)))
            {
                detector.Start();
                msrdc.WaitForExit();
                // The detector finds the process at its first check and sees it ended at the next.
                Thread.Sleep(4000);
            }
            Assert.Equal(expectedReconnects, reconnects);
        }
    }
}
