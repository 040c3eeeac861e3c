using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Uploads.Application.ProcessUnits.UploadSource;

/// <summary>
/// Writes an <see cref="IUploadSource"/> with a <c>kind</c> naming its class, and reads it back as that class.
/// </summary>
public sealed class UploadSourceConverter : JsonConverter
{
    private const string KindProperty = "kind";
    private const string LocalKind = "local";
    private const string DriveKind = "drive";
    private const string PrintedKind = "printed";

    public override bool CanConvert(Type objectType) => typeof(IUploadSource).IsAssignableFrom(objectType);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is null)
        {
            writer.WriteNull();
            return;
        }

        var kind = value switch
        {
            LocalDocument => LocalKind,
            DriveUpload => DriveKind,
            PrintedDocument => PrintedKind,
            _ => throw new JsonSerializationException($"Unknown upload source '{value.GetType().Name}'.")
        };

        var source = JObject.FromObject(value, serializer);
        source.AddFirst(new JProperty(KindProperty, kind));
        source.WriteTo(writer);
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        var source = JObject.Load(reader);
        return source.Value<string>(KindProperty) switch
        {
            LocalKind => source.ToObject<LocalDocument>(serializer),
            DriveKind => source.ToObject<DriveUpload>(serializer),
            PrintedKind => source.ToObject<PrintedDocument>(serializer),
            var kind => throw new JsonSerializationException($"Unknown upload source kind '{kind}'.")
        };
    }
}
