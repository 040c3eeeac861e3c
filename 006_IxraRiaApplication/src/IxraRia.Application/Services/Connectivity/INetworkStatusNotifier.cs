/*
 * Raises Changed with the new connectivity state as a boolean.
 */
namespace IxraRia.Application.Services;

public interface INetworkStatusNotifier
{
    event Action<bool> Changed;
}
