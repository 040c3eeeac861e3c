/*
 * Runs the four directory move rules in a fixed order and returns the first denial, or Allow when
 * every rule passes. Order matters because only the first denying rule's message reaches the
 * caller, so permission failures are reported before kind or state failures.
 */
using IxraRia.Drive.Application.Services.Validation.MoveRules;

namespace IxraRia.Drive.Application.Services.Validation;

public sealed class MoveDirectoryRuleSet
{
    public MoveDirectoryRuleSet()
    {
        _rules.Add(new ValidatePermissionsMoveDirectoryRule());
        _rules.Add(new RestrictedSourceDirectoriesMoveDirectoryRule());
        _rules.Add(new RestrictedTargetDirectoriesMoveDirectoryRule());
        _rules.Add(new RestrictedDirectoryStatesMoveDirectoryRule());
    }

    public ValidateResult Validate(MetaDirectory directory, MetaDirectory targetDirectory)
    {
        foreach (var rule in _rules)
        {
            var result = rule.Validate(directory, targetDirectory);
            
            if (result.IsDenied)
            {
                return result;
            }
        }
        
        return ValidateResult.Allow();
    }
    
    private readonly List<IMoveDirectoryRule> _rules = [];
}
