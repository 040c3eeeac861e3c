using System.Threading.Tasks;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Presentation-layer check of whether the running build is stale.
/// Keeps ViewModels free of a direct dependency on the infrastructure
/// session update detector.
/// </summary>
public interface ISessionUpdateCheck
{
    /// <summary>
    /// Once it returns `true`, further calls are meaningless - store the flag in ViewModel.
    /// </summary>
    Task<bool> IsUpdateRequiredAsync();
}
