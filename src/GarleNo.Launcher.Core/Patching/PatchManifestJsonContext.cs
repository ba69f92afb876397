using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarleNo.Launcher.Core.Patching;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
[JsonSerializable(typeof(PatchManifest))]
public partial class PatchManifestJsonContext : JsonSerializerContext
{
}
