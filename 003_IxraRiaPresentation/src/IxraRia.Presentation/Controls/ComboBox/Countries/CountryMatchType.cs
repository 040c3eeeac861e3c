/*
 * Byte-sized flags describing how a country matched a filter; values combine bitwise.
 */
using System;

namespace IxraRia.Presentation.Controls.ComboBox.Countries;

[Flags]
internal enum CountryMatchType : byte
{
    None = 0,
    EmptyFilter = 1 << 0,
    StartWith = 1 << 2,
    CodeMatch = 1 << 3
}
