/*
 * Declares an internal request type that has no members.
 */
namespace IxraRia.DataAccess.Api.Accounts;

internal class AccountsGetRequest
{
}
