/*
 * Raises StateChanged with the subject; covariance lets narrower subjects fit wider types.
 */
using System;

namespace IxraRia.Common.Observable;

public interface IStateObservable<out TSubject>
{
    event Action<TSubject> StateChanged;
}
