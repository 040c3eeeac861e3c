using System;

namespace IxraRia.XpsToPdf.External.Win.Logging
{
    /// <summary>
    /// Logger of one category (the caller's file name); hands every line to <see cref="LogManager"/>.
    /// </summary>
    internal sealed class Logger : ILogger
    {
        private readonly string _category;

        public Logger(string category)
        {
            _category = category;
        }

        public void Trace(string message) => LogManager.Write("TRC", _category, message, null);

        public void Debug(string message) => LogManager.Write("DBG", _category, message, null);

        public void Info(string message) => LogManager.Write("INF", _category, message, null);

        public void Warn(string message) => LogManager.Write("WRN", _category, message, null);

        public void Warn(Exception exception, string message) => LogManager.Write("WRN", _category, message, exception);

        public void Error(string message) => LogManager.Write("ERR", _category, message, null);

        public void Error(Exception exception, string message) => LogManager.Write("ERR", _category, message, exception);
    }
}
