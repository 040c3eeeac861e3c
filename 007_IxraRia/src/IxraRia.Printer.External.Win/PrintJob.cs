using Newtonsoft.Json;
using System;
using System.IO;

namespace IxraRia.Printer.External.Win
{
    /// <summary>
    /// Immutable view of one job marker file and the info read from it. All paths and the key are
    /// derived once, in the constructor.
    /// </summary>
    public sealed class PrintJob
    {
        #region Properties

        /// <summary>
        /// JobId set by the Printer-External plugin.
        /// </summary>
        public long JobId { get; }

        /// <summary>
        /// Generated print job key used for deduplication.
        /// </summary>
        public string JobKey { get; }

        /// <summary>
        /// Print job information file path.
        /// </summary>
        public string JobFilePath { get; }

        /// <summary>
        /// Xps file path.
        /// </summary>
        public string XpsFilePath { get; }

        /// <summary>
        /// Original document name.
        /// </summary>
        public string DocumentName { get; }

        /// <summary>
        /// Gets a value indicating whether the print job was not completed.
        /// </summary>
        public bool IsAborted { get; init; }

        /// <summary>
        /// Gets the job failure reason.
        /// </summary>
        public string AbortReason => _jobInfo.Reason;

        #endregion

        #region Fields

        private PrintJobInfo _jobInfo;

        #endregion

        #region Constructor

        /// <summary>
        /// jobFilePath must include a folder. The XPS file is resolved against the folder that
        /// holds the marker file.
        /// </summary>
        public PrintJob(string jobFilePath, PrintJobInfo jobInfo)
        {
            JobFilePath = jobFilePath;
            _jobInfo = jobInfo;

            // This is null only for a root or null path. A bare file name gives an empty folder,
            // so the XPS path ends up relative.
            var jobFolderPath = Path.GetDirectoryName(jobFilePath)
                ?? throw new Exception("Job file path should be absolute.");

            JobId = jobInfo.JobId;
            JobKey = GetJobKey(jobInfo);
            XpsFilePath = Path.Combine(jobFolderPath, jobInfo.XpsName);
            DocumentName = jobInfo.DocumentName;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// For example, JobId 42 and XpsName "a.xps" give "42_a.xps", so jobs that reuse an id with
        /// different XPS files get distinct keys.
        /// </summary>
        private static string GetJobKey(PrintJobInfo jobInfo)
        {
            return $"{jobInfo.JobId}_{jobInfo.XpsName}";
        }

        #endregion
    }
}
