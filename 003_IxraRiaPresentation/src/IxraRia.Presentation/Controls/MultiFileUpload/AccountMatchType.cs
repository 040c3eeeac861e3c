/*
 * Byte-sized flags recording whether an account matched by code, by name, or both.
 */
using System;

namespace IxraRia.Presentation.Controls.MultiFileUpload;

[Flags]
internal enum AccountMatchType : byte
{
    None = 0,

    CodeMatch = 1 << 0,

    NameMatch = 1 << 1
}
