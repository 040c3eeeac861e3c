namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// The open/close state machine for admitting new changes. The gate starts open. Once
/// <c>_failedChangesBeforeHold</c> changes have failed in a row, the gate closes.
/// <see cref="Release"/> reopens it.
/// <para>
/// While closed, <see cref="AdmitsNewChange"/> stays <c>true</c> for exactly one change — the
/// probe. Every other newly requested change is held until the probe is returned or completed.
/// </para>
/// </summary>
internal sealed class NewChangeGate
{
    private readonly int _failedChangesBeforeHold;
    private int? _admissions;   // null while open
    private ChangeCoordinator.CoordinatedChange? _probe;
    private int _failedChangesInRow;

    public NewChangeGate(int failedChangesBeforeHold)
    {
        _failedChangesBeforeHold = failedChangesBeforeHold;
    }

    /// <summary>True while the gate is open or the probe slot is free.</summary>
    public bool AdmitsNewChange => _admissions is null or > 0;

    /// <summary>A change was handed out: consume the probe slot being offered.</summary>
    public void OnHandedOut(ChangeCoordinator.CoordinatedChange entry, bool isNew)
    {
        if (!isNew || _admissions is not > 0) return;  // open, exhausted, or a non-new retry

        _admissions = _admissions - 1;
        _probe ??= entry;
    }

    /// <summary>The change was put back un-succeeded: the probe slot reopens for another change.</summary>
    public bool OnReturned(ChangeCoordinator.CoordinatedChange entry)
    {
        return ReferenceEquals(entry, _probe) && Admit();
    }

    /// <summary>The change was completed: the probe is cleared and the slot reopens.</summary>
    public bool OnCompleted(ChangeCoordinator.CoordinatedChange entry)
    {
        if (!ReferenceEquals(entry, _probe))
            return false;

        _probe = null;
        return Admit();
    }

    /// <summary>
    /// Counts one failed change; once <c>_failedChangesBeforeHold</c> have failed in a row, the
    /// gate closes if it is open.
    /// </summary>
    public void CountFailedChange()
    {
        if (++_failedChangesInRow >= _failedChangesBeforeHold)
        {
            _admissions ??= 1;
        }
    }

    /// <summary>
    /// Resets the failure count and opens the gate fully.
    /// </summary>
    /// <returns><c>true</c> if the gate was closed; <c>false</c> if it was already open.</returns>
    public bool Release()
    {
        _failedChangesInRow = 0;
        if (_admissions is null) return false;
        _admissions = null;
        _probe = null;
        return true;
    }

    private bool Admit()
    {
        if (_admissions != 0)
            return false;

        _admissions = 1;
        return true;
    }
}
