#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
namespace CALRERA.WindowFramework.Theming.Json{public sealed class JsonArray:JsonNode{readonly List<JsonNode>_items=new List<JsonNode>();public override JsonKind Type=>JsonKind.Array;public void Add(JsonNode value)=>_items.Add(value??JsonValue.CreateNull());public IEnumerable<JsonNode>Children()=>_items.AsReadOnly();public override JsonNode DeepClone(){var a=new JsonArray();foreach(var c in _items)a.Add(c.DeepClone());return a;}internal override void Write(StringBuilder t,bool pretty,int depth){if(depth>32)throw new InvalidOperationException("JSON output exceeds depth limit.");t.Append('[');for(int i=0;i<_items.Count;i++){if(i>0)t.Append(',');if(pretty){t.Append('\n');Indent(t,depth+1);}_items[i].Write(t,pretty,depth+1);}if(pretty&&_items.Count>0){t.Append('\n');Indent(t,depth);}t.Append(']');}}}
