namespace IxraRia.Presentation.Converters;

/// <summary>
/// The name the uploads-history rows use for <see cref="EnumEqualsConverter"/> (the parameter is the member's name).
/// </summary>
public sealed class EnumToBoolConverter : EnumEqualsConverter
{
}
