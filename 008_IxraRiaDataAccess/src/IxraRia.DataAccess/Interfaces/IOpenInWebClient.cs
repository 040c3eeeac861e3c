/*
 * Turns an IWebAction into a Uri, returned asynchronously.
 */
using IxraRia.Domain.WebActions;

namespace IxraRia.DataAccess.Interfaces;

public interface IOpenInWebClient
{
    Task<Uri> GenerateWebActionUrl(IWebAction webAction);
}
