// Stand-in for UnityEngine.JsonUtility: Unity's serialization rules (public fields and [SerializeField] fields,
// nested [Serializable] types, arrays and List<T>; no properties, no dictionaries) carried out by Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            DateParseHandling = DateParseHandling.None,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            FloatFormatHandling = FloatFormatHandling.DefaultValue,
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type type = obj.GetType();
            if (type.IsPrimitive || obj is string || type.IsEnum || obj is IEnumerable) return "{}";
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, s_Settings);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object instance = Activator.CreateInstance(type, true);
            Populate(json, instance);
            return instance;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            if (objectToOverwrite.GetType().IsValueType)
                throw new ArgumentException("FromJsonOverwrite needs a reference type; use FromJson for structs.");
            Populate(json, objectToOverwrite);
        }

        static void Populate(string json, object target)
        {
            try
            {
                string trimmed = json.TrimStart();
                if (!trimmed.StartsWith("{")) throw new ArgumentException("JSON parse error: The document root must be an object.");
                if (target.GetType().IsValueType)
                {
                    // Boxed struct: populate the box through a serializer wrapper.
                    JsonSerializer serializer = JsonSerializer.Create(s_Settings);
                    using System.IO.StringReader sr = new System.IO.StringReader(json);
                    using JsonTextReader reader = new JsonTextReader(sr);
                    serializer.Populate(reader, target);
                }
                else
                {
                    JsonConvert.PopulateObject(json, target, s_Settings);
                }
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            catch (FormatException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            catch (InvalidCastException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }

    // Fields only, with Unity's rules for which ones and which field types take part.
    internal sealed class UnityContractResolver : DefaultContractResolver
    {
        protected override JsonContract CreateContract(Type objectType)
        {
            // Unity-serializable classes and structs are objects of fields even when they implement IEnumerable.
            if (!objectType.IsPrimitive && objectType != typeof(string) && !objectType.IsArray && !IsList(objectType)
                && !objectType.IsEnum && objectType.IsDefined(typeof(SerializableAttribute), false)
                && typeof(IEnumerable).IsAssignableFrom(objectType) && !typeof(IDictionary).IsAssignableFrom(objectType))
            {
                return CreateObjectContract(objectType);
            }
            return base.CreateContract(objectType);
        }

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            JsonObjectContract contract = base.CreateObjectContract(objectType);
            if (objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null || objectType.IsValueType)
            {
                contract.DefaultCreator = () => Activator.CreateInstance(objectType, true);
                contract.DefaultCreatorNonPublic = false;
            }
            contract.OverrideCreator = null;
            contract.CreatorParameters.Clear();
            return contract;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            List<JsonProperty> result = new List<JsonProperty>();
            HashSet<string> names = new HashSet<string>();
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Add(t);
            chain.Reverse();
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerializedField(f)) continue;
                    if (!names.Add(f.Name)) continue;
                    JsonProperty p = CreateProperty(f, memberSerialization);
                    p.PropertyName = f.Name;
                    p.Readable = true;
                    p.Writable = true;
                    p.Ignored = false;
                    // Newtonsoft picks the writing contract from the value's runtime type unless
                    // the field type is sealed. So a derived instance in a base-typed field writes
                    // its derived fields too, unlike Unity, which writes only the fields of the
                    // declared type.
                    p.ValueProvider = new UnityValueProvider(f);
                    p.NullValueHandling = NullValueHandling.Include;
                    result.Add(p);
                }
            }
            return result;
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral) return false;
            if (f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            // Public fields and [SerializeField] ones (also [field: SerializeField] property backing fields).
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializableType(f.FieldType, true);
        }

        internal static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (typeof(Object).IsAssignableFrom(t)) return false;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (IsList(t)) return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) return false;
            if (typeof(IDictionary).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            if (t.IsGenericTypeDefinition) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace != "System" && !(t.Namespace ?? "").StartsWith("System.");
        }

        // Unity writes "" for a null string and [] for a null array/list.
        sealed class UnityValueProvider : IValueProvider
        {
            readonly FieldInfo m_Field;

            public UnityValueProvider(FieldInfo field) => m_Field = field;

            public object GetValue(object target)
            {
                object v = m_Field.GetValue(target);
                if (v != null) return v;
                Type t = m_Field.FieldType;
                if (t == typeof(string)) return "";
                if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
                if (IsList(t)) return Activator.CreateInstance(t);
                // A null field of a nested [Serializable] class type is written as null. Unity's
                // serializer keeps no null for such fields, so it writes an object holding default
                // values instead.
                return null;
            }

            public void SetValue(object target, object value)
            {
                if (value == null && m_Field.FieldType.IsValueType) return;
                m_Field.SetValue(target, value);
            }
        }
    }
}
