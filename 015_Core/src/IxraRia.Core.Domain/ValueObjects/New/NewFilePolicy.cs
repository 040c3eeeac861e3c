/*
 * Describes file actions as separate booleans, with a string dictionary of reasons. All flags
 * start false.
 */
using System.Collections.Generic;

namespace IxraRia.Core.Domain.ValueObjects.New;

public class Policy
{
    public bool CanCreate { get; set; }

    public bool CanUpdate { get; set; }

    public bool CanDestroy { get; set; }

    public bool CanMove { get; set; }

    public bool CanCreateFileRequest { get; set; }

    /// <summary>
    /// Starts as an empty dictionary rather than null, so callers can read or add entries without
    /// creating it first.
    /// </summary>
    public Dictionary<string, string> Reasons { get; set; } = [];
}
