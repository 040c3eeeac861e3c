using System;

namespace IxraRia.XpsToPdf.External.Win.Logging
{
    /// <summary>
    /// Logger of the converter process. Lines go to the log file set up by <see cref="LogManager.Configure"/>.
    /// </summary>
    internal interface ILogger
    {
        void Trace(string message);

        void Debug(string message);

        void Info(string message);

        void Warn(string message);

        void Warn(Exception exception, string message);

        void Error(string message);

        void Error(Exception exception, string message);
    }
}
