#nullable enable

namespace EVVETEC.Installation.StoreLocators
{
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(EpicManifest))]
    internal sealed partial class EpicManifestContext : JsonSerializerContext
    {
    }
}
