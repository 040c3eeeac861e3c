/*
 * Exposes the signed-in user's firm, login and domain along with two ids, both of them nullable.
 */
namespace IxraRia.DataAccess.Interfaces;

public interface IUserInfo
{
    string Firm { get; }
    long? FirmId { get; }
    string Login { get; }
    string Domain { get; }
    long? UserId { get; }
    bool IsLoggedIn { get; }
}
