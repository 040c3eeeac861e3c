using System;

namespace IxraRia.Drive.Application.Services.Drive;

/// <summary>
/// Exception thrown when connecting to MacDrive fails
/// It contains a Error property
/// </summary>
public class MacDriveConnectException : InvalidOperationException
{
	/// <summary>
	/// Constructor MacDriveConnectException
	/// </summary>
	/// <param name="message">The exception message</param>
	/// <param name="error">The error</param>
	public MacDriveConnectException(string message, MacDriveError error)
		: base(message)
	{
		// Error is fixed at construction, so handlers can branch on it instead of parsing the
		// message.
		Error = error;
	}

	/// <summary>
	/// The MacDrive error
	/// </summary>
	public MacDriveError Error { get; }
}
