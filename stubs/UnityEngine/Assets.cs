// Stand-in for the Unity engine and the VFX Graph: VisualEffect (values kept by name or id, which are the
// same property), Terrain and TerrainData with alphamaps, TextAsset, Resources and JsonUtility (handed on
// to Newtonsoft.Json over the fields that Unity serializes).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine.VFX
{
    public sealed class VisualEffect : Behaviour
    {
        [NonSerialized] private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public bool isPlaying { get; private set; }

        public void SetInt(int nameID, int value) => _values[nameID] = value;
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public int GetInt(int nameID) => _values.TryGetValue(nameID, out var value) ? (int)value : 0;
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => _values.TryGetValue(nameID, out var value) ? (Texture)value : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        /// <summary>
        /// Play and Reinit only set isPlaying in this stub; Unity's Reinit also restarts the
        /// effect's simulation from scratch, which nothing here models.
        /// </summary>
        public void Play() => isPlaying = true;

        /// <summary>Restarts the effect from its current values.</summary>
        public void Reinit() => isPlaying = true;
    }
}

namespace UnityEngine
{
    public sealed class TerrainData : Object
    {
        private float[,,] _alphamaps = new float[1, 1, 1];

        public Vector3 size { get; set; }
        public int alphamapWidth => _alphamaps.GetLength(1);
        public int alphamapHeight => _alphamaps.GetLength(0);
        public int alphamapLayers => _alphamaps.GetLength(2);

        /// <summary>[y, x, layer], as Unity indexes them.</summary>
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            var result = new float[height, width, alphamapLayers];
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    for (int layer = 0; layer < alphamapLayers; layer++)
                    {
                        result[row, column, layer] = _alphamaps[y + row, x + column, layer];
                    }
                }
            }

            return result;
        }

        /// <summary>[y, x, layer] from (x, y) on; the alphamap grows to hold it.</summary>
        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            // This stub grows the alphamap to fit the written block, taking the larger size in
            // each of the three dimensions; Unity's alphamap size is fixed by the terrain's
            // alphamap resolution and layer count, so a block there must fit inside it.
            var grown = new float[Math.Max(alphamapHeight, y + map.GetLength(0)), Math.Max(alphamapWidth, x + map.GetLength(1)), Math.Max(alphamapLayers, map.GetLength(2))];
            foreach (var (source, row, column) in new[] { (_alphamaps, 0, 0), (map, y, x) })
            {
                for (int i = 0; i < source.GetLength(0); i++)
                {
                    for (int j = 0; j < source.GetLength(1); j++)
                    {
                        for (int layer = 0; layer < source.GetLength(2); layer++)
                        {
                            grown[row + i, column + j, layer] = source[i, j, layer];
                        }
                    }
                }
            }

            _alphamaps = grown;
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }

    public sealed class TextAsset : Object
    {
        private readonly byte[] _bytes;

        public TextAsset(string text)
        {
            _bytes = Encoding.UTF8.GetBytes(text);
        }

        /// <summary>Stand-in only: an asset of raw bytes.</summary>
        public TextAsset(byte[] bytes)
        {
            _bytes = bytes;
        }

        public string text => Encoding.UTF8.GetString(_bytes);
        public byte[] bytes => _bytes;
    }

    public static class Resources
    {
        /// <summary>No memory is managed here: the asset stays readable.</summary>
        public static void UnloadAsset(Object assetToUnload) { }
    }

    public static class JsonUtility
    {
        private sealed class UnityFieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
                => objectType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(field => !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                    .Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                contract.OverrideCreator = null;
                contract.CreatorParameters.Clear();
                contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                return contract;
            }
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldsResolver(),
        };

        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, Settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }
}
