namespace IxraRia.Presentation.Controls.MultiFileUpload;

/// <summary>
/// The result of assessing a filename against the current account: the match type plus the match counts.
/// </summary>
/// <param name="Type">Whether no token matched, a partial match, or a full match.</param>
/// <param name="FullMatchCount">The number of filename words that match the account name exactly (ignoring case).</param>
/// <param name="PartialMatchCount">The number of filename words that match part of the account name (ignoring case).</param>
internal readonly record struct AccountMatchResult(AccountMatchType Type, int FullMatchCount, int PartialMatchCount);
