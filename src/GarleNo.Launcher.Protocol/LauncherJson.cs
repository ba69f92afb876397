using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace GarleNo.Launcher.Protocol;

/// <summary>Every frame the host sends: <c>{"type": ..., "payload": ...}</c>.</summary>
public sealed record ServerEnvelope<T>(string Type, T Payload);

public static class LauncherJson
{
    /// <summary>
    /// Serializes the frame through <see cref="LauncherJsonContext"/>'s generated metadata, so its
    /// camelCase names and null omission apply. A payload type the context does not list throws.
    /// </summary>
    public static string Serialize<T>(string type, T payload) =>
        JsonSerializer.Serialize(new ServerEnvelope<T>(type, payload),
            (JsonTypeInfo<ServerEnvelope<T>>)(LauncherJsonContext.Default.GetTypeInfo(typeof(ServerEnvelope<T>))
                ?? throw new NotSupportedException($"{typeof(T).Name} is not a launcher payload.")));
}
