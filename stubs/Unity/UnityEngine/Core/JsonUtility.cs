// Stand-in for UnityEngine.JsonUtility: the fields Unity serializes (public or [SerializeField]), as JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        // Unity stops at this nesting depth.
        const int MaxDepth = 10;

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            // Any class or struct at the top; a bare value or collection has no fields.
            Type type = obj.GetType();
            if (type.IsPrimitive || type.IsEnum || obj is string || obj is IEnumerable) return "{}";
            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options)) WriteObject(writer, obj, 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        // A new T (its constructor and field initialisers run) with the fields the JSON names filled in.
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                // Any T is built and filled here, including types derived from UnityEngine.Object;
                // Unity's FromJson refuses those with an ArgumentException and leaves them to
                // FromJsonOverwrite.
                object result = Create(typeof(T));
                ReadObject(doc.RootElement, result, 0);
                return (T)result;
            }
        }

        // A [Serializable] class or struct of the game's, or one of Unity's own structs (Vector3, Color, ...).
        static bool IsRecord(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t.IsArray || t == typeof(string) || t.IsAbstract || t.IsInterface) return false;
            if (typeof(Object).IsAssignableFrom(t)) return false;
            if (t.IsValueType && t.Assembly == typeof(Object).Assembly) return true;
            if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        static bool IsSupported(Type t)
        {
            if (t == typeof(string) || t.IsEnum) return true;
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr) && t != typeof(char);
            if ((t.IsArray && t.GetArrayRank() == 1) || IsList(t))
            {
                Type e = ElementType(t);
                return !e.IsArray && !IsList(e) && IsSupported(e);
            }
            return IsRecord(t);
        }

        // Base class fields first; public or [SerializeField]; not static, const, readonly or [NonSerialized].
        static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(MonoBehaviour); t = t.BaseType)
                    chain.Insert(0, t);
                var fields = new List<FieldInfo>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                        // A field that refers to a UnityEngine.Object is left out of the JSON
                        // entirely here, because such types are neither records nor otherwise
                        // supported; Unity writes such a field as an object holding the referenced
                        // instance id.
                        if (IsSupported(f.FieldType)) fields.Add(f);
                    }
                }
                cached = fields.ToArray();
                fieldCache[type] = cached;
                return cached;
            }
        }

        static object Create(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);

        static void WriteObject(Utf8JsonWriter writer, object obj, int depth)
        {
            writer.WriteStartObject();
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                if (depth >= MaxDepth && IsRecord(f.FieldType)) continue;
                writer.WritePropertyName(f.Name);
                WriteValue(writer, f.FieldType, f.GetValue(obj), depth);
            }
            writer.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter writer, Type t, object value, int depth)
        {
            if (t == typeof(string)) writer.WriteStringValue((string)value ?? "");
            else if (t == typeof(bool)) writer.WriteBooleanValue((bool)value);
            else if (t.IsEnum) writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            else if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsFinite(d))
                {
                    if (t == typeof(float)) writer.WriteNumberValue((float)value);
                    else writer.WriteNumberValue(d);
                }
                else writer.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
            }
            else if (t == typeof(ulong)) writer.WriteNumberValue((ulong)value);
            else if (t.IsPrimitive) writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            else if (t.IsArray || IsList(t))
            {
                writer.WriteStartArray();
                if (value != null)
                {
                    foreach (object item in (IEnumerable)value) WriteValue(writer, ElementType(t), item, depth);
                }
                writer.WriteEndArray();
            }
            // A missing class is written as a fresh one, as Unity has no null for them.
            else WriteObject(writer, value ?? Create(t), depth + 1);
        }

        static void ReadObject(JsonElement json, object target, int depth)
        {
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (json.TryGetProperty(f.Name, out JsonElement element))
                    f.SetValue(target, ReadValue(element, f.FieldType, f.GetValue(target), depth));
            }
        }

        // A value of the wrong JSON kind leaves the field as it was.
        static object ReadValue(JsonElement json, Type t, object current, int depth)
        {
            JsonValueKind kind = json.ValueKind;
            if (t == typeof(string)) return kind == JsonValueKind.String ? json.GetString() : current;
            if (t == typeof(bool)) return kind == JsonValueKind.True || kind == JsonValueKind.False ? json.GetBoolean() : current;
            if (t == typeof(float) || t == typeof(double))
            {
                double d;
                if (kind == JsonValueKind.Number) d = json.GetDouble();
                else if (kind != JsonValueKind.String || !double.TryParse(json.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return current;
                return t == typeof(float) ? (object)(float)d : d;
            }
            if (t.IsEnum || t.IsPrimitive)
            {
                if (kind != JsonValueKind.Number) return current;
                if (t == typeof(ulong)) return json.TryGetUInt64(out ulong u) ? u : current;
                long n = json.TryGetInt64(out long l) ? l : (long)json.GetDouble();
                return t.IsEnum ? Enum.ToObject(t, n) : Convert.ChangeType(n, t, CultureInfo.InvariantCulture);
            }
            if (t.IsArray || IsList(t))
            {
                if (kind != JsonValueKind.Array) return current;
                Type e = ElementType(t);
                var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(e));
                foreach (JsonElement item in json.EnumerateArray()) items.Add(ReadValue(item, e, Default(e), depth));
                if (!t.IsArray) return items;
                Array array = Array.CreateInstance(e, items.Count);
                items.CopyTo(array, 0);
                return array;
            }
            if (kind != JsonValueKind.Object || depth >= MaxDepth) return current;
            object record = current ?? Create(t);
            ReadObject(json, record, depth + 1);
            return record;
        }

        static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;
    }
}
