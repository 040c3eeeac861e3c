/*
 * Evaluate turns an attempt number into a RepeatPolicyResult for the caller.
 */
namespace IxraRia.Common.RepeatPolicies;

public interface IRepeatPolicy
{
    RepeatPolicyResult Evaluate(int attempt);
}
