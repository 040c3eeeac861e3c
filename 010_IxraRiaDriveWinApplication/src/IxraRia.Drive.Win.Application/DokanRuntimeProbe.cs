/*
 * Checks whether the Dokan driver library can be loaded by the process. It loads the library by
 * file name and frees it immediately, keeping no handle. Any load failure is logged as a warning
 * and reported as false instead of being thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using IxraRia.Common.Logging;

namespace IxraRia.Drive.Win.Application
{
    internal sealed class DokanRuntimeProbe : IDokanRuntimeProbe
    {
        private const string DriverLibraryFileName = "dokan2.dll";

        private readonly ILogger _logger = LogManager.GetLogger(callerFilePath: "IxraRia/IxraRia.Drive.Win.Application/DokanRuntimeProbe.cs");

        public bool IsDriverLibraryAvailable()
        {
            try
            {
                // Only success matters here. The handle is freed at once, so the check does not
                // keep the library loaded.
                var handle = NativeLibrary.Load(DriverLibraryFileName);
                NativeLibrary.Free(handle);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn($"Dokan driver library '{DriverLibraryFileName}' could not be loaded.", ex.Message);
                return false;
            }
        }
    }
}
