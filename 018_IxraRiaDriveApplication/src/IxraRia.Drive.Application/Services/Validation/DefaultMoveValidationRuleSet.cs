/*
 * Validates a directory or document move by rejecting null arguments and then handing the pair to
 * the rule set for that node type, returning its result unchanged. Each rule set is created once
 * per instance and reused on every call.
 */
using System;

namespace IxraRia.Drive.Application.Services.Validation
{
    /// <summary>
    /// The built-in move-validation rule set: dispatches by node type — directory vs document —
    /// to <see cref="MoveDirectoryRuleSet"/> and <see cref="MoveDocumentRuleSet"/>.
    /// </summary>
    public sealed class DefaultMoveValidationRuleSet : IMoveValidationRuleSet
    {
        private readonly MoveDocumentRuleSet _moveDocumentRuleSet = new MoveDocumentRuleSet();
        private readonly MoveDirectoryRuleSet _moveDirectoryRuleSet = new MoveDirectoryRuleSet();

        /// <inheritdoc />
        public ValidateResult ValidateMoveDirectory(MetaDirectory directory, MetaDirectory targetDirectory)
        {
            // A null argument throws ArgumentNullException here, so the rule set only ever sees
            // non-null nodes.
            ArgumentNullException.ThrowIfNull(directory);
            ArgumentNullException.ThrowIfNull(targetDirectory);

            return _moveDirectoryRuleSet.Validate(directory, targetDirectory);
        }

        /// <inheritdoc />
        public ValidateResult ValidateMoveDocument(MetaDocument document, MetaDirectory targetDirectory)
        {
            // Same guard as for directories, checked before any document rule runs.
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(targetDirectory);

            return _moveDocumentRuleSet.Validate(document, targetDirectory);
        }
    }
}
