/*
 * Carries the outcome of error processing: the classified ErrorType and the source data are fixed
 * at creation, while Action and whichever of RepeatPolicy, ChangeToReplace or ResultToComplete
 * that action needs are set afterwards.
 */
using IxraRia.Common.Extensions;
using IxraRia.Common.RepeatPolicies;
using IxraRia.Core.Domain.Entities;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.ErrorProcessing;

public sealed class ErrorSolution
{
    public required ErrorType ErrorType { get; init; }

    public required ErrorData Data { get; init; }

    public SolveErrorAction Action { get; set; }

    /// <summary>
    /// Left null for actions that carry no policy, such as Defer.
    /// </summary>
    public IRepeatPolicy RepeatPolicy { get; set; } = null!;

    public LocalChange? ChangeToReplace { get; set; }

    public PushResult? ResultToComplete { get; set; }

    public override string ToString()
    {
        var result = 
            $"{ErrorType.ToLoggedVar(nameof(ErrorType))} " +
            $"{Action.ToLoggedVar()} " +
            $"{RepeatPolicy.ToLoggedVar()} " +
            $"{ResultToComplete.ToLoggedVar()} " +
            $"{Data.ToLoggedVar()} " +
            $"{ChangeToReplace.ToLoggedVar()}";

        return result;
    }
}
