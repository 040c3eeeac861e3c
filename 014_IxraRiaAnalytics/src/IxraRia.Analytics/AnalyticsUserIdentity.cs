/*
 * Immutable user, firm and actor ids; None holds all zeros.
 */
namespace IxraRia.Analytics;

public sealed record AnalyticsUserIdentity(long UserId, long FirmId,
                                           long ActorId) {
  public static AnalyticsUserIdentity None { get; } = new(0L, 0L, 0L);
}
