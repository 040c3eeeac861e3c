/*
 * Runs a caller's function against an IApi, with or without a result, and authRequired defaults to
 * true here.
 */
namespace IxraRia.DataAccess.Interfaces;

internal interface IApiCallWrapper
{
    Task<T> ExecuteApiCall<T>(Func<IApi, Task<T>> call, bool authRequired = true);
    Task ExecuteApiCall(Func<IApi, Task> call, bool authRequired = true);
}
