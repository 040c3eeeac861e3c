/*
 * Reads an enum value from a file's entire text, returning fallbackValue when the file is missing
 * or the text does not parse.
 */
namespace IxraRia.Common.Tools;

public static class EnumFileReader
{
    public static TEnum ReadFromFile<TEnum>(string filePath, TEnum fallbackValue)
        where TEnum : struct
    {
        if (!File.Exists(filePath))
        {
            return fallbackValue;
        }
        string fileContents = File.ReadAllText(filePath);
        return Enum.TryParse<TEnum>(fileContents, out TEnum value) ? value : fallbackValue;
    }
}
