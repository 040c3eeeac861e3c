using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sentry;
using IxraRia.Common.Crypto;
using IxraRia.Common.IO;
using Encoding = System.Text.Encoding;
using File = System.IO.File;
using IOException = System.IO.IOException;
using JsonException = Newtonsoft.Json.JsonException;
using JsonConvert = Newtonsoft.Json.JsonConvert;

namespace IxraRia.Common.Logging;

/// <summary>
///     Limits how many error events are sent to Sentry by counting the events of each kind of error and skipping the
///     ones that repeat too often, both within the last hour and within the current day. The total number of events
///     sent per day is limited as well.
///     <para>
///         The same error is recognised by the key computed for the event, not by the text of the event, which changes
///         with every run. Only the part that reaches Sentry is limited.
///     </para>
/// </summary>
/// <remarks>
///     The skipped events are summarised as tags on the events that are sent.
///     <para>
///         <b>When a day ends</b>, errors that haven't been seen on the new day and have nothing sent within the
///         window are forgotten, and their skipped counts are added to one counter for the whole program, which is sent
///         as a tag with the next event that is let through.
///     </para>
///     <para>
///         <b>Because the program restarts sometimes</b>, the counts are saved locally, so a restart doesn't change the
///         numbers. The file is local to the computer, nothing is sent over the network. It is read on first use.
///     </para>
/// </remarks>
internal sealed class SentryEventThrottle : ISentryThrottleSnapshotSource, IDisposable
{
    /// <summary>
    ///     Sent with every event that is let through, once errors of the same kind have been suppressed.
    /// </summary>
    public const string SuppressedEventsTag = "suppressed_events";

    /// <summary>
    ///     Sent with every event that is let through, once other known errors have been suppressed for not repeating.
    /// </summary>
    public const string SuppressedOtherEventsTag = "suppressed_other_events";

    private readonly string _statePath;
    private readonly SentryThrottleOptions _options;
    private readonly ISentryLimitsSource _limits;
    private readonly TimeProvider _timeProvider;
    private readonly SentryThrottleStateSaver _saver;
    private readonly object _lock = new();
    private State? _state;

    /// <param name="statePath">The file the counts are saved to, next to the other logs.</param>
    /// <param name="limits">How many errors are sent. New values are picked up as they change.</param>
    public SentryEventThrottle( string statePath, SentryThrottleOptions options, ISentryLimitsSource limits,
        TimeProvider timeProvider )
    {
        _statePath = statePath;
        _options = options;
        _limits = limits;
        _timeProvider = timeProvider;
        _saver = new SentryThrottleStateSaver( statePath, this, options, timeProvider );
    }

    /// <summary>
    ///     Returns the event when it is worth sending, <see langword="null"/> when the same error (by type and place in
    ///     code) has been sent too many times already.
    /// </summary>
    public SentryEvent? AdmitOrNull( SentryEvent sentryEvent )
    {
        // The key depends only on the event, so it is computed before any lock is taken.
        var errorKey = SentryEventKey.Compute( sentryEvent );

        SentryEvent? admittedEvent = CountAndAdmitOrNull( sentryEvent, errorKey );
        // Marked even when the event is dropped, because the suppressed counts change too.
        _saver.MarkChanged();
        // Flush writes on the calling thread, so a crashing process waits for the file.
        if ( sentryEvent.Level is SentryLevel.Fatal )
            _saver.Flush(); // Fatal errors are important, making sure a crash writes the state.

        return admittedEvent;
    }

    public byte[] TakeSnapshot()
    {
        // A snapshot taken before any event still starts from the saved file, not from an empty
        // state.
        var state = _state ?? Load();
        string snapshot;
        // Serialised under the counting lock so no half-updated error is written; encryption runs
        // after the lock is released.
        lock ( _lock )
            snapshot = JsonConvert.SerializeObject( state );

        return LocalStateCipher.Instance.Encrypt( snapshot );
    }

    public void Dispose()
    {
        _saver.Dispose();
    }

    private static bool IsOverLimit( State state, TrackedError error, SentryLimits limits )
    {
        // Every check uses >=. With SameErrorPerHour of 5, five sends within the window get
        // through and the sixth is dropped. A limit of 0 drops everything.
        return error.SentAt.Count >= limits.SameErrorPerHour || error.SentToday >= limits.SameErrorPerDay ||
               state.SentToday >= limits.TotalPerDay;
    }

    /// <summary>
    ///     Also resets the counters of the errors, they show up once per event that is sent.
    /// </summary>
    private static void TagSuppressedCounts( SentryEvent sentryEvent, State state, TrackedError error )
    {
        // The counters are cleared after tagging, so each skipped event is reported once.
        if ( error.Suppressed > 0 )
        {
            sentryEvent.SetTag( SuppressedEventsTag, error.Suppressed.ToString() );
            error.Suppressed = 0;
        }

        if ( state.SuppressedOther > 0 )
        {
            sentryEvent.SetTag( SuppressedOtherEventsTag, state.SuppressedOther.ToString() );
            state.SuppressedOther = 0;
        }
    }

    /// <summary>
    ///     Whether the loaded state has all its collections; a damaged file is not used.
    /// </summary>
    private static bool IsWhole( State state )
    {
        // An explicit null in the file replaces the initialised collection, and later code would
        // dereference it.
        return state.Errors != null && state.Errors.Values.All( error => error != null && error.SentAt != null );
    }

    /// <summary>
    ///     Moves the day and forgets errors that have not been seen today and are not repeating. The daily counts, and so
    ///     the totals for "today", are in UTC.
    /// </summary>
    private void RollDay( State state, string currentKey, DateTimeOffset now )
    {
        // Midnight UTC of now. For example, 23:30 at UTC+2 on the 5th is 21:30 UTC, which is still
        // the 5th.
        var today = new DateTimeOffset( now.UtcDateTime.Date, TimeSpan.Zero );
        if ( state.Day == today )
        {
            return;
        }

        if ( today < state.Day )
        {
            state.Day = today; // The clock moved back, nothing can be forgotten.
            return;
        }

        state.Day = today;
        // The daily counts are reset before anything is forgotten, so errors kept for their window
        // start the new day at zero.
        state.SentToday = 0;
        foreach ( var (key, error) in state.Errors.ToList() )
        {
            error.SentToday = 0;

            // The error being counted right now is kept, so it isn't removed and recreated with an
            // empty window.
            if ( key == currentKey || error.LastSeen >= today || HasSendsWithinWindow( error, now ) )
            {
                continue; // Still repeating (or being repeated right now), nothing can be lost.
            }

            // The skipped counts move to the program-wide counter, so they still reach Sentry with
            // the next event let through.
            state.SuppressedOther += error.Suppressed;
            state.Errors.Remove( key );
        }
    }

    /// <summary>
    ///     Whether the error was still being sent recently enough to decide on the next one, it might not have been seen
    ///     today but its count shouldn't start over. The right edge matches <see cref="TrackErrorOrNull" />, which treats an
    ///     attempt dated exactly one window ago as expired.
    /// </summary>
    private bool HasSendsWithinWindow( TrackedError error, DateTimeOffset now )
    {
        // The sentAt <= now check ignores entries dated in the future after the clock moved back.
        return error.SentAt.Any( sentAt => now - sentAt < _options.PerErrorWindow && sentAt <= now );
    }

    private TrackedError? TrackErrorOrNull( State state, string key, SentryLimits limits, DateTimeOffset now )
    {
        if ( !state.Errors.TryGetValue( key, out var error ) )
        {
            // Checked before adding, so new keys after the daily total is reached don't grow the
            // dictionary. The caller counts them in SuppressedOther.
            if ( state.SentToday >= limits.TotalPerDay )
            {
                return null; // A new error, the total for the day has been reached, it can't be sent at all.
            }

            error = new TrackedError();
            state.Errors[key] = error;
        }

        // After pruning, SentAt.Count is the number of sends within the window. With a one-hour
        // window and sends at 10:00 and 10:30, at 11:00 only the 10:30 send counts.
        error.SentAt.RemoveAll( sentAt => now - sentAt >= _options.PerErrorWindow || sentAt > now );
        // Updated for suppressed events as well, so RollDay keeps errors that are still repeating.
        error.LastSeen = now;

        return error;
    }

    /// <summary>
    ///     Drops errors that are no longer known about: not suppressed, nothing sent today and nothing sent in the last
    ///     window. Runs on every event that is let through, O(number of known errors).
    /// </summary>
    private void Forget( State state, DateTimeOffset now )
    {
        // Errors with skipped counts are kept until their next send reports them. The list is
        // built first because the dictionary can't change while it is enumerated.
        List<string> forgotten = state.Errors.Where( pair =>
            pair.Value.Suppressed == 0 && pair.Value.SentToday == 0 && !HasSendsWithinWindow( pair.Value, now ) ).Select( pair => pair.Key ).ToList();
        foreach ( var key in forgotten )
        {
            state.Errors.Remove( key );
        }
    }

    private SentryEvent? CountAndAdmitOrNull( SentryEvent sentryEvent, string key )
    {
        SentryLimits limits = _limits.Current;
        // Load runs outside the lock, so the file read doesn't hold up other callers.
        State state = _state ?? Load();

        lock ( _lock )
        {
            DateTimeOffset now = _timeProvider.GetUtcNow();
            RollDay( state, key, now );

            TrackedError? error = TrackErrorOrNull( state, key, limits, now );
            if ( error == null )
            {
                // An unknown error that can't be tracked today is counted program-wide only.
                state.SuppressedOther++;

                return null;
            }

            if ( IsOverLimit( state, error, limits ) )
            {
                // Reported and reset on the next send of this error.
                error.Suppressed++;

                return null;
            }

            // The send is recorded before Forget runs, so Forget never drops the current error
            // (its SentToday is at least 1).
            error.SentAt.Add( now );
            error.SentToday++;
            state.SentToday++;

            TagSuppressedCounts( sentryEvent, state, error );
            Forget( state, now );

            return sentryEvent;
        }
    }

    private State Load()
    {
        State? loaded = null;
        bool damaged = false;
        Exception? failure = null;

        try
        {
            // A missing file means a fresh start, with no warning.
            if ( File.Exists( _statePath ) )
            {
                loaded = JsonConvert.DeserializeObject<State>( LocalStateCipher.Instance.Decrypt(
                    AtomicFile.ReadAllBytesSharingReplace( _statePath ) ) );
                if ( loaded == null || !IsWhole( loaded ) )
                {
                    damaged = true;
                    loaded = null;
                }
            }
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException )
        {
            // Only read and parse failures are caught. The state starts over instead of the
            // exception reaching the logging path.
            failure = ex;
        }

        State state;
        lock ( _lock )
            state = _state ??= loaded ?? new State();

        if ( failure != null )
            Log.Warn( failure, "Could not read the Sentry throttle state; starting over", _statePath );
        else if ( damaged )
            Log.Warn( "The Sentry throttle state has gaps; starting over", _statePath );

        return state;
    }

    private sealed class State
    {
        /// <summary>
        /// UTC
        /// </summary>
        public DateTimeOffset Day { get; set; }
        /// <summary>
        /// Keyed by SentryEventKey.Compute.
        /// </summary>
        public Dictionary<string, TrackedError> Errors { get; set; } = new();

        public int SentToday { get; set; }

        public int SuppressedOther { get; set; }
    }

    private sealed class TrackedError
    {
        /// <summary>
        /// UTC
        /// </summary>
        public List<DateTimeOffset> SentAt { get; set; } = new();

        public int SentToday { get; set; }
        public int Suppressed { get; set; }

        /// <summary>
        /// UTC
        /// </summary>
        public DateTimeOffset LastSeen { get; set; }
    }
}
