using System.Text.Json.Serialization;

namespace BravelyAccount.Diagnostics;

[JsonSerializable(typeof(ConsentRecord))]
internal sealed partial class ConsentJsonContext : JsonSerializerContext
{
}
