// Stand-in for the game's renamed copy of Json.NET (Valve.Newtonsoft.Json): the few names the
// plugins use, handing on to the real Newtonsoft.Json package. A [JsonConverter] of this namespace
// on a property is honoured, so a StringEnumConverter still writes and reads an enum by name.
using System;
using System.Reflection;
using N = Newtonsoft.Json;

namespace Valve.Newtonsoft.Json
{
    public enum Formatting { None = 0, Indented = 1 }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class JsonConverterAttribute : Attribute
    {
        public JsonConverterAttribute(Type converterType) { ConverterType = converterType; }
        public Type ConverterType { get; }
    }

    public static class JsonConvert
    {
        private static readonly N.JsonSerializerSettings Settings = new N.JsonSerializerSettings { ContractResolver = new Resolver() };

        public static string SerializeObject(object value, Formatting formatting)
        {
            return N.JsonConvert.SerializeObject(value, (N.Formatting)formatting, Settings);
        }

        public static T DeserializeObject<T>(string value)
        {
            return N.JsonConvert.DeserializeObject<T>(value, Settings);
        }

        private sealed class Resolver : N.Serialization.DefaultContractResolver
        {
            protected override N.Serialization.JsonProperty CreateProperty(MemberInfo member, N.MemberSerialization memberSerialization)
            {
                N.Serialization.JsonProperty property = base.CreateProperty(member, memberSerialization);
                var attribute = member.GetCustomAttribute<JsonConverterAttribute>();
                if (attribute != null) property.Converter = (N.JsonConverter)Activator.CreateInstance(attribute.ConverterType);
                return property;
            }
        }
    }
}

namespace Valve.Newtonsoft.Json.Converters
{
    public class StringEnumConverter : global::Newtonsoft.Json.Converters.StringEnumConverter { }
}
