// Stand-in for Unity: JsonUtility over serializable fields (System.Text.Json underneath).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    // Unity's rules: public fields and [SerializeField] private ones (not properties, statics,
    // readonly or [NonSerialized]), of primitive, string, enum (as int), [Serializable] class or
    // struct of the game's own (no Dictionary), or a List/array of those. A null string is written as "", a null list as [], a null
    // class as a fresh instance; keys missing from the text leave the field as initialised.
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4 }))
            {
                WriteObject(writer, obj);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default;
            }
            // Creates T directly even when it derives from UnityEngine.Object, while Unity's
            // FromJson throws an ArgumentException for such types.
            object obj = Activator.CreateInstance(typeof(T), true);
            Fill(obj, Parse(json));
            return (T)obj;
        }

        static JsonObject Parse(string json)
        {
            try
            {
                return JsonNode.Parse(json) as JsonObject ?? throw new ArgumentException("JSON must represent an object type.");
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
            {
                chain.Insert(0, t);
            }
            return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false)
                    && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))
                    && Serializable(f.FieldType));
        }

        static Type ElementType(Type type) =>
            type.IsArray ? type.GetElementType()
            : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0]
            : null;

        static bool Serializable(Type type)
        {
            Type element = ElementType(type);
            if (element != null)
            {
                return ElementType(element) == null && Serializable(element);
            }
            return type.IsPrimitive || type == typeof(string) || type.IsEnum
                || (type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly
                    && !typeof(Object).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type));
        }

        static void WriteObject(Utf8JsonWriter writer, object obj)
        {
            writer.WriteStartObject();
            foreach (var field in Fields(obj.GetType()))
            {
                writer.WritePropertyName(field.Name);
                WriteValue(writer, field.FieldType, field.GetValue(obj));
            }
            writer.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter writer, Type type, object value)
        {
            Type element = ElementType(type);
            if (element != null)
            {
                writer.WriteStartArray();
                foreach (object item in (IEnumerable)value ?? Array.Empty<object>())
                {
                    WriteValue(writer, element, item);
                }
                writer.WriteEndArray();
            }
            else if (type == typeof(string))
            {
                writer.WriteStringValue((string)value ?? "");
            }
            else if (type == typeof(bool))
            {
                writer.WriteBooleanValue((bool)value);
            }
            else if (type == typeof(char))
            {
                writer.WriteNumberValue((char)value);
            }
            else if (type.IsEnum)
            {
                writer.WriteNumberValue(Convert.ToInt64(value));
            }
            else if (type == typeof(float))
            {
                writer.WriteNumberValue((float)value);
            }
            else if (type == typeof(double))
            {
                writer.WriteNumberValue((double)value);
            }
            else if (type.IsPrimitive)
            {
                writer.WriteNumberValue(Convert.ToDecimal(value));
            }
            else
            {
                WriteObject(writer, value ?? Activator.CreateInstance(type, true));
            }
        }

        static void Fill(object obj, JsonObject json)
        {
            foreach (var field in Fields(obj.GetType()))
            {
                if (json.TryGetPropertyValue(field.Name, out var node))
                {
                    field.SetValue(obj, Read(node, field.FieldType, field.GetValue(obj)));
                }
            }
        }

        static object Read(JsonNode node, Type type, object existing)
        {
            Type element = ElementType(type);
            if (element != null)
            {
                var items = node is JsonArray array
                    ? array.Select(item => Read(item, element, null)).ToList()
                    : new List<object>();
                if (type.IsArray)
                {
                    var result = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        result.SetValue(items[i], i);
                    }
                    return result;
                }
                var list = (IList)Activator.CreateInstance(type);
                items.ForEach(item => list.Add(item));
                return list;
            }
            if (type == typeof(string))
            {
                return node is JsonValue ? node.ToString() : "";
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, node.GetValue<long>());
            }
            if (type.IsPrimitive)
            {
                return node.GetValueKind() == JsonValueKind.String
                    ? Convert.ChangeType(node.GetValue<string>(), type, System.Globalization.CultureInfo.InvariantCulture)
                    : type == typeof(bool) ? node.GetValue<bool>() : node.AsValue().Deserialize(type);
            }
            object obj = existing ?? Activator.CreateInstance(type, true);
            if (node is JsonObject nested)
            {
                Fill(obj, nested);
            }
            return obj;
        }
    }
}
