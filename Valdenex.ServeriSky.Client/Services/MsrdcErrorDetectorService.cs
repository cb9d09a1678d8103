using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Valdenex.ServeriSky.Client.Services
{
    /// <summary>
    /// Watches this session's Remote Desktop process and calls the error action once when it ends
    /// with a non-zero exit code.
    /// </summary>
    public class MsrdcErrorDetectorService : IDisposable
    {
        private const string MSRDC_PROCESS_NAME = "msrdc";
        private static readonly TimeSpan CHECK_INTERVAL = TimeSpan.FromSeconds(3);
        private readonly Action m_OnError;
        private Timer m_Timer;
        private Process m_Process;

        public MsrdcErrorDetectorService(Action onError)
        {
            m_OnError = onError;
        }

        public void Start()
        {
            m_Timer = new Timer(Check, null, CHECK_INTERVAL, CHECK_INTERVAL);
        }

        private void Check(object state)
        {
            try
            {
                if (m_Process == null)
                {
                    var sessionId = Process.GetCurrentProcess().SessionId;
                    m_Process = Process.GetProcessesByName(MSRDC_PROCESS_NAME).FirstOrDefault(x => x.SessionId == sessionId);
                    // Holding the handle from now on keeps the exit code readable after the process is gone.
                    var handle = m_Process?.Handle;
                    return;
                }
                if (!m_Process.HasExited)
                {
                    return;
                }
                var failed = m_Process.ExitCode != 0;
                Dispose();
                if (failed)
                {
                    m_OnError();
                }
            }
            catch (Exception ex)
            {
                TelemetryService.Client.TrackException(ex);
            }
        }

        public void Dispose()
        {
            m_Timer?.Dispose();
            m_Timer = null;
            m_Process?.Dispose();
        }
    }
}
