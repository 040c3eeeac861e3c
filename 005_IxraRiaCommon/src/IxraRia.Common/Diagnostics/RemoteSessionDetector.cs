/*
 * Reports whether the process runs in a Windows remote session and keeps the first answer in a
 * static field. Off Windows, and on any exception, the answer is false.
 */
using System.Runtime.InteropServices;
using IxraRia.Common.Tools;

namespace IxraRia.Common.Diagnostics
{
    public static class RemoteSessionDetector
    {
        /// <summary>
        /// Null means not yet computed. There is no locking, so concurrent first reads may each
        /// compute the value.
        /// </summary>
        private static bool? _isRdpSession;

        public static bool IsRdpSession
        {
            get
            {
                if (_isRdpSession == null)
                {
                    try
                    {
                        _isRdpSession = IsRemoteSession();
                    }
                    catch
                    {
                        _isRdpSession = false;
                    }
                }

                return _isRdpSession.Value;
            }
        }

        private static bool IsRemoteSession()
        {
            if (SystemInfo.IsWindows)
            {
                return IsWindowsRemoteSession();
            }

            return false;
        }

        [DllImport("user32.dll")]
        private static extern bool GetSystemMetrics(int nIndex);

        private static bool IsWindowsRemoteSession()
        {
            try
            {
                const int SM_REMOTESESSION = 0x1000;

                // A nonzero result for SM_REMOTESESSION marks a remote session.
                return GetSystemMetrics(SM_REMOTESESSION);
            }
            catch
            {
                // Used only when the native call throws; a SESSIONNAME beginning with "RDP" counts
                // as remote.
                var sessionName = Environment.GetEnvironmentVariable("SESSIONNAME");

                return (!string.IsNullOrEmpty(sessionName) && sessionName.StartsWith("RDP"));
            }
        }
    }
}
