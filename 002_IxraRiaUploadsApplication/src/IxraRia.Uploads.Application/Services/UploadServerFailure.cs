namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// How the server answered an upload request: the failure shapes the step reactions describe.
/// </summary>
internal enum UploadServerFailure
{
    /// <summary>
    /// Nothing was answered: the request failed in transit, in which case a retry is sensible.
    /// </summary>
    Transient,

    /// <summary>
    /// The answer was cut off mid-way although it promised a full body - like a client timeout
    /// or a dropped connection; the continuous protocol resumes such a body.
    /// </summary>
    CutOff,

    /// <summary>
    /// The virus scanner examined the blob and refused it.
    /// </summary>
    VirusScanRejected,

    /// <summary>
    /// The body exceeded the server's size cap; it is answered while the cap is still being
    /// read, without a reason document. With a known file size, the pre-flight guard
    /// recognizes the same request before it is even sent.
    /// </summary>
    TooLarge
}
