#pragma warning disable
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BravelyAccount.Diagnostics;

/// <summary>
/// Source-generated JSON serializer context for the firehose client.
/// Provides compile-time type metadata for ErrorBatch and the types it
/// contains, so the wire format does not depend on reflection-based
/// JSON serialization.
/// </summary>
[JsonSerializable(typeof(ErrorBatch))]
internal sealed partial class FirehoseJsonContext : JsonSerializerContext
{
}
