/*
 * Creates a tax return from a document in an account and returns a long.
 */
namespace IxraRia.DataAccess.Interfaces;

public interface ITaxReturnClient
{
    Task<long> CreateTaxReturn(long accountId, long documentId);
}
