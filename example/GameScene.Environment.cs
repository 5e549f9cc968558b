// The scene's environment: a flat terrain whose grass is projected in chunks, trees on a jittered grid with
// their leaves VFX, a grove whose leaves are projected in chunks from a baked set that ships in Baked/, and
// pooled bushes placed near the player; and what the screen shows of it. Write mode writes its chunks JSON,
// texture fields JSON and raw texture data to Application.dataPath, pointed here at a folder in the build's
// output, which git does not track.
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.VFX;
using static Example.Art;

namespace Example
{
    public sealed partial class GameScene
    {
        public static readonly string[] TextureNames = { "Positions Texture", "Normals Texture" };
        public const float TreeRenderDistance = 10f;
        public const float BushRenderDistance = 5f;
        public static readonly Vector3 LeavesOffset = new Vector3(0f, 2f, 0f);

        public Terrain Terrain { get; private set; }
        public ChunkedVFXProjectionHandler GrassProjection { get; private set; }
        public ChunkedVFXProjectionHandler LeavesProjection { get; private set; }
        public Transform Trees { get; private set; }
        public VisualEffect TreeLeavesGraph { get; private set; }
        public Transform[] Grove { get; private set; }
        public GameObject[] Bushes { get; private set; }

        /// <summary>The leaves projection's baked set (its chunks JSON, texture fields JSON and raw texture data), copied to the output.</summary>
        public static string BakedFolder => Path.Combine(AppContext.BaseDirectory, "Baked");

        private bool _bakeLeaves;

        /// <summary>The scene with the leaves projection in write mode: it samples the grove's leaves and writes their chunks, as the baked set was made.</summary>
        public static GameScene LoadBakingLeaves()
        {
            var scene = new GameScene { _bakeLeaves = true };
            EngineHost.LoadScene(scene.Build, typeof(GameSystems));
            return scene;
        }

        partial void BuildEnvironment()
        {
            // Write mode writes here: a folder in the build's output, emptied at each load.
            Application.dataPath = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Written")).FullName;
            foreach (string file in Directory.GetFiles(Application.dataPath))
            {
                File.Delete(file);
            }

            // Grass (layer 1) dominates all but a dirt path across x 2.5..7.5.
            Terrain = BuildTerrain("Terrain", new Vector3(40f, 0f, 40f), Alphamap(8, 8, (x, y) => x == 5 ? new[] { 0.7f, 0.3f } : new[] { 0.2f, 0.8f }));
            GrassProjection = ProjectionHandler("GrassProjection", 1);
            GrassChunks(GrassProjection, Terrain, 1, new Vector2(-10f, -10f), new Vector2(10f, 10f), new Vector2(10f, 10f), new Vector2(1f, 1f), new Vector2(0.3f, 0.3f));

            var tree = Component<SpriteRenderer>("Tree", _prefabs);
            tree.sprite = Sprite("tree_trunk");
            var leaves = Component<MeshFilter>("Leaves", tree.transform);
            leaves.tag = "LeavesMesh";
            leaves.transform.localPosition = LeavesOffset;
            leaves.sharedMesh = LeavesMesh();
            leaves.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Material("Leaves");

            // TreesPositionsGenerator wakes first and places the trees that TreeLeavesSpawner then reads.
            var trees = Component<TreesPositionsGenerator>("Trees");
            Set(trees, "_treesAreaStartPoint", new Vector2(-15f, -15f));
            Set(trees, "_treesAreaEndPoint", new Vector2(15f, 15f));
            Set(trees, "_step", new Vector2(5f, 5f));
            Set(trees, "_randomStepOffset", new Vector2(1f, 1f));
            Set(trees, "_minOffsetMagnitude", 0.25f);
            Set(trees, "_debugInstance", tree.gameObject);
            Trees = trees.transform;
            TreeLeavesGraph = Component<VisualEffect>("TreeLeavesGraph");
            var spawner = trees.gameObject.AddComponent<TreeLeavesSpawner>();
            Set(spawner, "_scale", Vector3.one);
            Set(spawner, "_vfxLeavesSpawner", TreeLeavesGraph);
            Set(spawner, "_minLeavesDistance", 0.1f);
            Set(spawner, "_treesGroup", Trees);
            Set(spawner, "_treeRenderDistance", TreeRenderDistance);
            Set(spawner, "_treeRenderCheckChunkSize", 6);

            var grove = Component<Transform>("Grove");
            Grove = new[] { (-9f, 6f), (-3f, -7f), (2f, 3f), (7f, -2f), (11f, 8f), (13f, -9f) }
                .Select(spot => At(UnityEngine.Object.Instantiate(tree.gameObject, grove).transform, spot.Item1, spot.Item2)).ToArray();
            LeavesProjection = ProjectionHandler("LeavesProjection", 2);
            if (!_bakeLeaves)
            {
                string Baked(string file) => Path.Combine(BakedFolder, "LeavesProjection" + file);
                ReadBaked(LeavesProjection, File.ReadAllText(Baked(".json")), File.ReadAllText(Baked(".fields.json")), TextureNames.Select(texture => File.ReadAllBytes(Baked($".{texture}.bytes"))).ToArray());
            }

            LeavesChunks(LeavesProjection, Grove, new Vector2(-10f, -10f), new Vector2(10f, 10f), new Vector2(10f, 10f));

            // Spots 8 apart: at most two lie within the render distance of any point, and the pool holds three.
            var bushes = Component<PooledObjectsHandler>("Bushes");
            Bushes = new GameObject[3];
            for (int i = 0; i < Bushes.Length; i++)
            {
                var bush = Component<SpriteRenderer>($"Bush {i}", bushes.transform);
                bush.sprite = Sprite("bush");
                Bushes[i] = bush.gameObject;
            }

            var spots = Component<Transform>("BushSpots");
            Set(bushes, "_pooledObjects", Bushes);
            Set(bushes, "_projectionPositions", new[] { -8f, 0f, 8f, 16f }.SelectMany(x => new[] { 4f, -4f }, (x, z) => At(Component<Transform>($"Spot {x} {z}", spots), x, z)).ToArray());
            Set(bushes, "_renderCheckChunkSize", 2);
            Set(bushes, "_renderDistance", BushRenderDistance);
        }

        private static Transform At(Transform transform, float x, float z)
        {
            transform.position = new Vector3(x, 0f, z);
            return transform;
        }

        /// <summary>A flat terrain with its corner at -size/2 (the generator's UV mapping) and a box collider whose top, at y 0, rays hit from above.</summary>
        public static Terrain BuildTerrain(string name, Vector3 size, float[,,] alphamap)
        {
            var terrain = Component<Terrain>(name);
            terrain.transform.position = new Vector3(-size.x / 2f, 0f, -size.z / 2f);
            terrain.terrainData = new TerrainData { name = name, size = size };
            terrain.terrainData.SetAlphamaps(0, 0, alphamap);
            var collider = terrain.gameObject.AddComponent<BoxCollider>();
            collider.center = new Vector3(size.x / 2f, -0.05f, size.z / 2f);
            collider.size = new Vector3(size.x, 0.1f, size.z);
            return terrain;
        }

        /// <summary>[y, x, layer] with the layers' weights at each texel.</summary>
        public static float[,,] Alphamap(int width, int height, Func<int, int, float[]> weights)
        {
            var map = new float[height, width, weights(0, 0).Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var texel = weights(x, y);
                    for (int layer = 0; layer < texel.Length; layer++)
                    {
                        map[y, x, layer] = texel[layer];
                    }
                }
            }

            return map;
        }

        /// <summary>A handler in write mode with two graphs, off until played, taking the first textures of TextureNames.</summary>
        public static ChunkedVFXProjectionHandler ProjectionHandler(string name, int textures)
        {
            var handler = Component<ChunkedVFXProjectionHandler>(name);
            var graphs = new VisualEffect[2];
            for (int i = 0; i < graphs.Length; i++)
            {
                graphs[i] = Component<VisualEffect>($"{name} Graph {i}", handler.transform);
                graphs[i].enabled = false;
            }

            Set(handler, "_vfxGraphs", graphs);
            Set(handler, "_chunksCheckedPerRenderCall", 3);
            Set(handler, "_texturePropertiesNames", TextureNames.Take(textures).ToArray());
            return handler;
        }

        /// <summary>Puts the handler in read mode over a baked set.</summary>
        public static void ReadBaked(ChunkedVFXProjectionHandler handler, string chunksJson, string globalTextureFieldsJson, params byte[][] textures)
        {
            Set(handler, "ReadMode", true);
            Set(handler, "_chunksJSON", new TextAsset(chunksJson));
            Set(handler, "_globalTextureFieldsJSON", new TextAsset(globalTextureFieldsJson));
            Set(handler, "_textureAssets", textures.Select(bytes => new TextAsset(bytes)).ToArray());
        }

        public static GrassVFXChunksGenerator GrassChunks(ChunkedVFXProjectionHandler handler, Terrain terrain, int grassLayer, Vector2 start, Vector2 end, Vector2 chunk, Vector2 bladesStep, Vector2 bladesRandomOffset)
        {
            var grass = handler.gameObject.AddComponent<GrassVFXChunksGenerator>();
            Set(grass, "_terrain", terrain);
            Set(grass, "_terrainGrassLayer", grassLayer);
            SetChunks(grass, start, end, chunk);
            Set(grass, "_grassBladesStep", bladesStep);
            Set(grass, "_grassBladesRandomOffset", bladesRandomOffset);
            Set(grass, "_projectionHandler", handler);
            return grass;
        }

        /// <summary>The leaves of the given trees (copies of the tree prefab) in chunks.</summary>
        public static LeavesVFXChunksGenerator LeavesChunks(ChunkedVFXProjectionHandler handler, Transform[] trees, Vector2 start, Vector2 end, Vector2 chunk)
        {
            var leaves = handler.gameObject.AddComponent<LeavesVFXChunksGenerator>();
            Set(leaves, "_positionOffset", LeavesOffset);
            Set(leaves, "_scale", Vector3.one);
            Set(leaves, "_minLeavesDistance", 0.1f);
            SetChunks(leaves, start, end, chunk);
            Set(leaves, "_treesPositions", trees);
            Set(leaves, "_treeGameObject", trees[0].gameObject);
            Set(leaves, "_projectionHandler", handler);
            return leaves;
        }

        /// <summary>Chunks from start to end, one a step, each as large as the step.</summary>
        private static void SetChunks(MonoBehaviour generator, Vector2 start, Vector2 end, Vector2 chunk)
        {
            Set(generator, "_chunksAreaStartPoint", start);
            Set(generator, "_chunksAreaEndPoint", end);
            Set(generator, "_chunkStep", chunk);
            Set(generator, "_chunkSize", chunk);
        }

        /// <summary>A small pyramid: four leaf triangles around its apex, normals pointing out.</summary>
        private static Mesh LeavesMesh()
        {
            var vertices = new[] { new Vector3(0f, 0.5f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(0f, 0f, 0.5f), new Vector3(-0.5f, 0f, 0f), new Vector3(0f, 0f, -0.5f) };
            return new Mesh { name = "leaves", vertices = vertices, normals = vertices.Select(vertex => vertex.normalized).ToArray(), triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1 } };
        }

        partial void DescribeEnvironment(StringBuilder screen)
        {
            foreach (var graph in GrassProjection.GetComponentsInChildren<VisualEffect>().Concat(LeavesProjection.GetComponentsInChildren<VisualEffect>()).Append(TreeLeavesGraph))
            {
                screen.AppendLine($"vfx graph {graph.name}: Start Index {graph.GetInt("Start Index")}, Count {graph.GetInt("Count")}{(graph.enabled ? "" : " (off)")}");
            }

            int shown = Enumerable.Range(0, Trees.childCount).Count(i => Trees.GetChild(i).gameObject.activeSelf);
            screen.AppendLine($"trees shown {shown} of {Trees.childCount}");
            screen.AppendLine("bushes: " + string.Join(", ", Bushes.Select(bush => bush.activeSelf ? $"{bush.name} at {bush.transform.position}" : $"{bush.name} pooled")));
        }
    }
}
