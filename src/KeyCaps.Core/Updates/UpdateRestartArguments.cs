using System.Text.Json;

namespace KeyCaps.Core.Updates;

/// <summary>The app's restart arguments as one JSON array, the value of --app-restart-json.</summary>
public static class UpdateRestartArguments
{
    public static string Encode(string[] arguments) => JsonSerializer.Serialize(arguments);

    /// <summary>Empty or malformed text gives no arguments rather than an error.</summary>
    public static string[] Decode(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<string?[]>(json)?.OfType<string>().ToArray() ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
