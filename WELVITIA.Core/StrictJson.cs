using System.IO;
using System.Text.Json;
namespace WELVITIA.Core;
/// <summary>
/// Parses what the lenient serializer would let through: a property that stands twice in one
/// object, a root that is not an object, or nesting deeper than 16 is refused.
/// </summary>
public static class StrictJson{
 private static readonly JsonDocumentOptions Options=new(){AllowDuplicateProperties=false,MaxDepth=16};
 public static JsonDocument Parse(string json){var document=JsonDocument.Parse(json,Options);if(document.RootElement.ValueKind==JsonValueKind.Object)return document;document.Dispose();throw new InvalidDataException("JSON root is not an object");}
}
