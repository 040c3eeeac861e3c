namespace IxraRia.Core.Domain.Exceptions;

public enum TwoFaType
{
	// ReSharper disable once InconsistentNaming
	App,
	/// <summary>
	/// App is 0, so an unset value means App, not Email.
	/// </summary>
	Email,
}
