/*
 * Exception for a paused session that keeps the raw server response and logs it ahead of the
 * standard exception text.
 */
using IxraRia.Common.Extensions;

namespace IxraRia.DataAccess.Exceptions;

[Serializable]
public class SessionPausedException : Exception
{
    public string Response { get; }
    public SessionPausedException(string response, string message = "Session paused") : base(message) => Response = response;

    public override string ToString() => $"{Response.ToLoggedVar(nameof(Response))}\n{base.ToString()}";
}
