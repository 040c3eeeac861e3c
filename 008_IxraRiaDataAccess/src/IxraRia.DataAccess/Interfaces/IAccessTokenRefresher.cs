/*
 * Contract for refreshing the access token, optionally told which token expired.
 */
namespace IxraRia.DataAccess.Interfaces;
using System.Threading.Tasks;

public interface IAccessTokenRefresher
{
	Task RefreshAccessTokenIfNeeded(string expiredAccessToken = null);
}
