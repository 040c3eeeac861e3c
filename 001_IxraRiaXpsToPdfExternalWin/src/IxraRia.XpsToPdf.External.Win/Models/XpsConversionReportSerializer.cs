using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxraRia.XpsToPdf.External.Win.Models
{
    /// <summary>
    /// Writes the conversion report: <c>{"Succeeded":true,"Strategy":"Direct"}</c>.
    /// The app deserializes it with Newtonsoft.Json, which reads enum names as well as numbers.
    /// </summary>
    internal static class XpsConversionReportSerializer
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            Converters = { new JsonStringEnumConverter() }
        };

        public static string Serialize(XpsConversionResult result)
        {
            return JsonSerializer.Serialize(result, Options);
        }
    }
}
