using System.Text.Json.Serialization;

namespace Rallaria.Foundation;

[JsonSerializable(typeof(BundleManifest))]
[JsonSerializable(typeof(BootState))]
internal sealed partial class BundleJson : JsonSerializerContext;
