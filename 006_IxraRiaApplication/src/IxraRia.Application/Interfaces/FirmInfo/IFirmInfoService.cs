/*
 * Keeps the firms a user may choose from, plus per-firm login dates and per-firm mail information
 * keyed by firm id.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.Application.Interfaces;

public interface IFirmInfoService
{
    List<FirmInfo> PossibleFirms { get; set; }
    DateTime? GetFirmLoginDate(long firmId);
    void SaveNewFirmLoginInfo(long firmId, DateTime loginDate);
    FirmMailInfo? GetFirmMailInfo(long firmId);
    void AddFirmMailInfo(FirmMailInfo firmMailInfo);
}
