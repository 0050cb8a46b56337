#nullable enable
namespace CALRERA.WindowFramework.Theming.Json{public sealed class JsonProperty{public string Name{get;}public JsonNode Value{get;}public JsonProperty(string name,JsonNode value){Name=name;Value=value;}}}
