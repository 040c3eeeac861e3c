using System.Collections.Concurrent;
using IxraRia.Application.Interfaces;
using IxraRia.Core.Domain.Entities;

namespace IxraRia.Application.Services;

/// <summary>
/// What the login learns about the user's firms: the firms to choose from, when each was last signed in to
/// (kept in the settings file) and the firms' contact addresses.
/// </summary>
internal sealed class FirmInfoService : IFirmInfoService
{
    private readonly ConcurrentDictionary<long, FirmMailInfo> _firmMailInfos = new();

    public List<FirmInfo> PossibleFirms { get; set; }

    public DateTime? GetFirmLoginDate(long firmId) => ApplicationContext.GetLastFirmLoginDate(firmId);

    public void SaveNewFirmLoginInfo(long firmId, DateTime loginDate) => ApplicationContext.AddNewLoginHistoryRecord(firmId, loginDate);

    public FirmMailInfo? GetFirmMailInfo(long firmId) => _firmMailInfos.GetValueOrDefault(firmId);

    public void AddFirmMailInfo(FirmMailInfo firmMailInfo)
    {
        ArgumentNullException.ThrowIfNull(firmMailInfo);
        _firmMailInfos[firmMailInfo.Id] = firmMailInfo;
    }
}
