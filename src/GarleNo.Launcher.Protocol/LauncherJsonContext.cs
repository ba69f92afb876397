namespace GarleNo.Launcher.Protocol
{
    /// <summary>
    /// <see cref="LauncherJsonContext.ServerEnvelopeReadyPayload"/>,
    /// <see cref="LauncherJsonContext.ServerEnvelopeSavedAccountPayload"/>, … are used through
    /// <see cref="System.Text.Json.JsonSerializer.Serialize{T}(T, System.Text.Json.Serialization.Metadata.JsonTypeInfo{T})"/> with that context instance.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.LoginRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.QuickLoginRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.VerifyRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.SettingsPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.ServerEnvelope<global::GarleNo.Launcher.Protocol.ReadyPayload>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.ServerEnvelope<global::GarleNo.Launcher.Protocol.AuthResultPayload>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.ServerEnvelope<global::GarleNo.Launcher.Protocol.PatchProgressPayload>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.ServerEnvelope<global::GarleNo.Launcher.Protocol.NewsItemDto[]>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.ServerEnvelope<global::GarleNo.Launcher.Protocol.GameStatusPayload>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.ServerEnvelope<global::GarleNo.Launcher.Protocol.GameErrorPayload>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.ServerEnvelope<global::GarleNo.Launcher.Protocol.SettingsPayload>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.ServerEnvelope<global::GarleNo.Launcher.Protocol.SiteInfoPayload>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.ServerEnvelope<global::GarleNo.Launcher.Protocol.SavedAccountPayload>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::GarleNo.Launcher.Protocol.ServerEnvelope<global::GarleNo.Launcher.Protocol.HardwareStatusPayload>))]
    public partial class LauncherJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
