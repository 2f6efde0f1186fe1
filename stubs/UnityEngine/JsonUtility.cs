// Stand-in for the Unity engine (UnityEngine): JsonUtility through Newtonsoft.Json, mapping fields by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldResolver(), DateParseHandling = DateParseHandling.None };

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);

        // Public fields only; properties are ignored.
        sealed class FieldResolver : DefaultContractResolver
        {
            /// <summary>
            /// Private fields marked SerializeField are skipped here, though Unity's JsonUtility
            /// maps them too.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Instance | BindingFlags.Public).Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }
    }
}
