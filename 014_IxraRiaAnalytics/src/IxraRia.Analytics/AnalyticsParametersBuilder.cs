using System;
using System.Collections.Generic;

namespace IxraRia.Analytics;

/// <summary>
/// Builds the events with the parameters every event carries: the application,
/// the installation and the signed-in user.
/// </summary>
public sealed class AnalyticsParametersBuilder {
  private readonly string _appVersion;
  private readonly string _osType;
  private readonly string _vendor;
  private readonly bool _managedInstall;
  private AnalyticsUserIdentity _identity = AnalyticsUserIdentity.None;

  public AnalyticsParametersBuilder(string appVersion, string osType,
                                    string vendor, bool managedInstall) {
    _appVersion = appVersion;
    _osType = osType;
    _vendor = vendor;
    _managedInstall = managedInstall;
  }

  public AnalyticsUserIdentity Identity {
    get => _identity;
    set => _identity = value ?? AnalyticsUserIdentity.None;
  }

  public AnalyticsData Build(string eventName,
                             IReadOnlyDictionary<string, object?>? parameters = null) {
    AnalyticsUserIdentity identity = _identity;
    Dictionary<string, object?> all = new() {
      ["app_version"] = _appVersion,
      ["os_type"] = _osType,
      ["vendor"] = _vendor,
      ["managed_install"] = _managedInstall,
      ["user_id"] = identity.UserId,
      ["firm_id"] = identity.FirmId,
      ["actor_id"] = identity.ActorId
    };

    if (parameters != null) {
      foreach (KeyValuePair<string, object?> parameter in parameters)
        all[parameter.Key] = parameter.Value;
    }

    return new(eventName, all, DateTimeOffset.UtcNow);
  }
}
