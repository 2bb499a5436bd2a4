namespace PdfSift.Core.Licensing
{
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(global::PdfSift.Core.Licensing.LicensePayload))]
    internal sealed partial class LicenseJsonContext : JsonSerializerContext
    {
    }
}
