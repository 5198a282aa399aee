/*
 * Saves a DataProfile as indented JSON and loads it back. Values declared as object go through
 * ObjectToInferredTypesConverter, so they come back as .NET primitives rather than JsonElement.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DorleVik.Engine.Models;

namespace DorleVik.Engine;

public static class ProfileManager
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new ObjectToInferredTypesConverter() }
    };

    public static async Task SaveProfileAsync(DataProfile profile, string filePath)
    {
        var json = JsonSerializer.Serialize(profile, JsonOptions);
        await File.WriteAllTextAsync(filePath, json);
    }

    public static async Task<DataProfile> LoadProfileAsync(string filePath)
    {
        var json = await File.ReadAllTextAsync(filePath);
        // A file holding only JSON null deserializes to null, which is reported as this exception.
        return JsonSerializer.Deserialize<DataProfile>(json, JsonOptions)
               ?? throw new InvalidOperationException("Failed to deserialize profile.");
    }
}

public class ObjectToInferredTypesConverter : JsonConverter<object>
{
    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The checks run in order, so a number becomes int if it fits, else long, else decimal: 42
        // gives int, 5000000000 gives long and 1.5 gives decimal. A long saved with a small value
        // such as 7 reads back as int, and a string in GUID or date form reads back as Guid or
        // DateTime. Arrays and objects stay as JsonElement, and Clone keeps that element valid
        // after the parsed document is released.
        return reader.TokenType switch
        {
            JsonTokenType.True => true,
            JsonTokenType.False => false,
            JsonTokenType.Number when reader.TryGetInt32(out var i) => i,
            JsonTokenType.Number when reader.TryGetInt64(out var l) => l,
            JsonTokenType.Number => reader.GetDecimal(),
            JsonTokenType.String when reader.TryGetGuid(out var g) => g,
            JsonTokenType.String when reader.TryGetDateTime(out var dt) => dt,
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Null => null,
            _ => JsonDocument.ParseValue(ref reader).RootElement.Clone()
        };
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        // Passing the runtime type uses that type's own contract, so the value's real members are
        // written and, for types other than object, the call does not route back into this
        // converter.
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
