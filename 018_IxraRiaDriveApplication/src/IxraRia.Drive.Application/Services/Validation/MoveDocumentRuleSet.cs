/*
 * Runs the three document move rules in a fixed order and returns the first denial, or Allow when
 * every rule passes. Later rules are skipped once one denies, so permission failures win over
 * target-kind and document-state failures.
 */
using IxraRia.Drive.Application.Services.Validation.MoveRules;

namespace IxraRia.Drive.Application.Services.Validation;

public sealed class MoveDocumentRuleSet
{
    public MoveDocumentRuleSet()
    {
        _rules.Add(new ValidatePermissionsMoveDocumentRule());
        _rules.Add(new RestrictedTargetDirectoriesMoveDocumentRule());
        _rules.Add(new RestrictedDocumentStatesMoveDocumentRule());
    }

    public ValidateResult Validate(MetaDocument document, MetaDirectory targetDirectory)
    {
        foreach (var rule in _rules)
        {
            var result = rule.Validate(document, targetDirectory);
            
            if (result.IsDenied)
            {
                return result;
            }
        }
        
        return ValidateResult.Allow();
    }
    
    private readonly List<IMoveDocumentRule> _rules = [];
}
