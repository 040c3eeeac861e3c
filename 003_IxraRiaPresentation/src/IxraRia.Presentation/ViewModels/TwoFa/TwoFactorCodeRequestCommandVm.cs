/*
 * Drives a resend-code button that is locked for a cooldown after each request: the command wraps
 * the caller's delegate and can run only while IsInCooldown is false. StartCooldown sets a
 * deadline and starts a one-second UI dispatcher timer, whose ticks refresh the remaining time
 * until the deadline passes, then stop the timer and unlock the command.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using ReactiveUI;
using IxraRia.Presentation.Assets.Lang;

namespace IxraRia.Presentation.ViewModels.TwoFa;

public class TwoFactorCodeRequestCommandVm : ViewModelBase
{
    private readonly DispatcherTimer _cooldownTimer;
    private DateTime _nextAllowedTime;
    private string _formattedRequestCooldownText;
    /// <summary>
    /// Localized format string; RequestCooldownTime's setter passes the time text to it as the
    /// single format argument.
    /// </summary>
    private string _requestCooldownStringFormat = Resources.TwoFaResendCodeCooldownButtonText;
    private string _requestCooldownTime = "0:00";
    private bool _isInCooldown;

    public TwoFactorCodeRequestCommandVm(Func<Task> requestCodeAsync)
    {
        RequestCodeCommand = ReactiveCommand.CreateFromTask(requestCodeAsync, CanRequestCode());

        _cooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _cooldownTimer.Tick += CooldownTimer_Tick;
    }

    public IReactiveCommand RequestCodeCommand { get; }

    public string RequestCooldownTime
    {
        get => _requestCooldownTime;
        private set
        {
            this.RaiseAndSetIfChanged(ref _requestCooldownTime, value);
            FormattedRequestCooldownText = string.Format(_requestCooldownStringFormat, value);
        }
    }

    public string FormattedRequestCooldownText
    {
        get => _formattedRequestCooldownText;
        private set => this.RaiseAndSetIfChanged(ref _formattedRequestCooldownText, value);
    }

    public bool IsInCooldown
    {
        get => _isInCooldown;
        set => this.RaiseAndSetIfChanged(ref _isInCooldown, value);
    }

    public void StartCooldown(int cooldown)
    {
        // The argument is in minutes, so StartCooldown(2) called at 10:00:00 allows the next
        // request from 10:02:00.
        _nextAllowedTime = DateTime.Now.AddMinutes(cooldown);

        // Fills the time text at once, because the timer's first tick only comes one second after
        // Start.
        UpdateCooldownTime();

        _cooldownTimer.Start();
        IsInCooldown = true;
    }

    private IObservable<bool> CanRequestCode()
    {
        var isCooldownExpired = this.WhenAnyValue(
            x => x.IsInCooldown,
            x => !x
        );

        return isCooldownExpired;
    }

    private void CooldownTimer_Tick(object? sender, EventArgs e)
    {
        if (DateTime.Now >= _nextAllowedTime)
        {
            _cooldownTimer.Stop();
            // Clearing the time also reformats the button text, now with an empty argument.
            RequestCooldownTime = string.Empty;
            IsInCooldown = false;
        }
        else
        {
            UpdateCooldownTime();
        }
    }

    private void UpdateCooldownTime()
    {
        var remaining = _nextAllowedTime - DateTime.Now;
        // Shows the minutes and seconds of the remaining span, so 1 minute 5 seconds becomes
        // "01:05".
        RequestCooldownTime = $"{remaining:mm\\:ss}";
    }
}
