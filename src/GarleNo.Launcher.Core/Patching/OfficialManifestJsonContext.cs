using System.Text.Json.Serialization;

namespace GarleNo.Launcher.Core.Patching;

[JsonSerializable(typeof(OfficialManifest))]
public partial class OfficialManifestJsonContext : JsonSerializerContext
{
}
