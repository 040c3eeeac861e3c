namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// The tree's shared back-off after the server answers a request with
/// 429 (Too Many Requests).
/// A 429 names all-caller pressure: every enumeration and content
/// request pauses until the retry instant, and missed-magnet re-enumeration suspends with
/// the pause, resuming afterwards. The
/// observer's write presence is banked as credit across the backed-off
/// stretch and revoked at the retry instant: the first request after it
/// is a probe whose fate either clears the stand or extends it.
/// A 5xx pressure response feeds the SAME hold, through
/// <see cref="IDirectorySyncBackoff"/> — shared pressure gets one
/// back-off, whatever status it arrives with.
/// </summary>
public interface IRateLimitBackoff
{
    /// <summary>
    /// How long the stand still lasts — zero when nothing holds
    /// requests back. Fed into credit reconciliation as a credit
    /// movement floor: the reconciliation instants are
    /// the only ones that read the clock, so the floor is what keeps
    /// the pause reconcilable while a threshold owes no instant at all,
    /// and a 0% threshold back there would idle unobserved
    /// forever after a 429 — the exact case the 429 path exists to
    /// handle.
    /// </summary>
    TimeSpan RemainingPause { get; }

    /// <summary>
    /// Records a 429 refusal. Returns the hold's new retry
    /// hint — the pause the caller waits before its retry — or null
    /// when an existing hold disallows retries.
    /// </summary>
    TimeSpan? Observe(TimeSpan? retryAfter);

    /// <summary>
    /// Clears all hold state for account replacement or test reset. The
    /// caller owns quiescing the observer before calling this.
    /// </summary>
    void Reset();
}
