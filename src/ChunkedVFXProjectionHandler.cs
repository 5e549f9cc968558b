/*
 * Projects precomputed instance positions through a set of VFX graphs, one spatial chunk at a
 * time. In bake mode, SampleChunk is called once per chunk to append its lists to shared global
 * lists and queue a chunk record with a start index and count. StartProjection then writes the
 * chunk list and raw texture bytes under Application.dataPath and uploads the textures to every
 * graph. In read mode, ReadAndStartProjection rebuilds the same textures and chunk queue from
 * serialized text assets. Both paths wait for the game systems and the player, then hook
 * RenderChunk to the GameCycle fixed update, which finds nearer chunks a few at a time and plays
 * each on the next graph in round-robin order.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine.VFX;
using UnityEngine;

using Debug = UnityEngine.Debug;

public sealed class ChunkedVFXProjectionHandler : MonoBehaviour
{
    [SerializeField] private VisualEffect[] _vfxGraphs;
    /// <summary>
    /// Graphs are rotated through this queue so each newly chosen chunk goes to the next graph
    /// while the others are left running; with three graphs, the one reinitialized is the one that
    /// played three chunks earlier.
    /// </summary>
    private Queue<VisualEffect> _vfxGraphsRenderQueue;

    /// <summary>
    /// Upper bound on how many queued chunks GetClosestChunk inspects in one fixed update; zero
    /// means the rendered chunk never changes.
    /// </summary>
    [SerializeField] private int _chunksCheckedPerRenderCall;

    /// <summary>
    /// Raw RGBAFloat texture bytes for read mode, index-aligned with _texturePropertiesNames.
    /// </summary>
    [SerializeField] private TextAsset[] _textureAssets;

    [SerializeField] private TextAsset _chunksJSON;
    [SerializeField] private TextAsset _globalTextureFieldsJSON;

    /// <summary>
    /// One list per data channel passed to SampleChunk; entry k of every list belongs to the same
    /// instance, which is why Validate demands equal counts.
    /// </summary>
    private List<Vector3>[] _globalInstancesData;

    /// <summary>
    /// Holds every chunk record and is rotated by GetClosestChunk, so successive calls resume
    /// scanning where the previous one stopped.
    /// </summary>
    private Queue<VFXProjectionChunk> _chunksRenderQueue;
    private VFXProjectionChunk _renderedChunk;

    /// <summary>
    /// Width cap for the global textures, also pushed to every graph as Texture Size Limit.
    /// </summary>
    private const int _textureLimit = 16384;

    [SerializeField] private string[] _texturePropertiesNames;

    /// <summary>
    /// Property IDs are static and are refilled by GetVFXGraphProperties before any graph is
    /// written.
    /// </summary>
    private static int _textureLimitPropertyID;
    private static int[] _texturePropertyIDs;

    private static int _startIndexPropertyID;
    private static int _countPropertyID;

    private static int _globalCountPropertyID;
    private static int _globalDepthPropertyID;

    private Transform _playerTransform;

    [field: SerializeField] public bool ReadMode { get; private set; }

    /// <summary>
    /// Running total of sampled instances; it gives each new chunk its start index into the global
    /// lists.
    /// </summary>
    private int _overallCount;

    public void ReadAndStartProjection()
    {
        // Property IDs must be resolved first, because every SetInt and SetTexture below uses
        // them.
        InitializeVFXGraph();

        var globalTextureFields = JsonUtility.FromJson<GlobalTextureFieldsContainer>(_globalTextureFieldsJSON.text);

        int globalCount = globalTextureFields.globalCount;
        int globalDepth = globalTextureFields.globalDepth;

        foreach (var graph in _vfxGraphs)
        {
            graph.SetInt(_globalCountPropertyID, globalCount);
            graph.SetInt(_globalDepthPropertyID, globalDepth);
        }

        for (int i = 0; i < _textureAssets.Length; i++)
        {
            // Width and row count come from the bake-time fields file; the texture must have the
            // same size for LoadRawTextureData to accept the bytes, which hold 16 bytes per texel
            // in RGBAFloat.
            var tex = new Texture2D(globalCount > _textureLimit ? _textureLimit : globalCount, globalDepth, TextureFormat.RGBAFloat, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };

            tex.LoadRawTextureData(_textureAssets[i].bytes);
            tex.Apply();

            foreach (var graph in _vfxGraphs)
            {
                // Texture i binds to property i, so asset order must match property-name order.
                graph.SetTexture(_texturePropertyIDs[i], tex);
            }

            // The serialized bytes are released once the texture holds the data.
            Resources.UnloadAsset(_textureAssets[i]);
        }

        ReadChunksFromJSON();

        Resources.UnloadAsset(_globalTextureFieldsJSON);
        Resources.UnloadAsset(_chunksJSON);

        // The callback needs the player transform and the GameCycle state, so it runs only after
        // all three references are non-null.
        UtilityMethods.ExecuteUponExpressionIsTrue
        (
            (() => (GameSystems.Singleton != null) && (GameSystems.Singleton.StateMachineHandler != null) && (PlayerCharacterHandler.Singleton != null)),
            (() =>
            {
                _playerTransform = PlayerCharacterHandler.Singleton.transform;

                InitializeVFXGraphsRenderQueue();

                // The first chunk only seeds the distance comparison in GetClosestChunk; Peek
                // throws if no chunks were loaded.
                _renderedChunk = _chunksRenderQueue.Peek();

                GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnFixedUpdate += RenderChunk;
            })
        );
    }

    /// <summary>
    /// Rebuilds the chunk queue in the saved order, the order WriteChunksToJSON captured from the
    /// bake-time queue.
    /// </summary>
    private void ReadChunksFromJSON()
    {
        var container = JsonUtility.FromJson<UtilityClasses.ArrayContainer<VFXProjectionChunk>>(_chunksJSON.text);

        _chunksRenderQueue = new Queue<VFXProjectionChunk>();

        foreach (var chunk in container.array)
        {
            _chunksRenderQueue.Enqueue(chunk);
        }
    }

    /// <summary>
    /// Appends one chunk's lists to the global lists and queues its record. Example: chunks of 120
    /// and then 80 instances get start indices 0 and 120, leaving _overallCount at 200.
    /// </summary>
    public void SampleChunk(Vector3 center, params List<Vector3>[] instancesData)
    {
        // The first call fixes the number of channels from the number of lists passed; later calls
        // must pass the same number.
        if ((_globalInstancesData == null || _globalInstancesData.Length == 0))
        {
            InitializeGlobalInstancesData(instancesData);
        }

        if (!Validate(instancesData))
        {
            Debug.LogError("Couldn't validate chunked VFX instances data.");

            return;
        }

        int startIndex = _overallCount;
        // Validate has already checked that all lists share this count.
        int count = instancesData[0].Count;

        _overallCount += count;

        for (int i = 0; i < instancesData.Length; i++)
        {
            foreach (var data in instancesData[i])
            {
                _globalInstancesData[i].Add(data);
            }
        }

        var vfxProjectionChunk = new VFXProjectionChunk
        (
            center: center,
            startProjectionIndex: startIndex,
            instancesCount: count
        );

        // In bake mode the queue may not exist yet, since ReadChunksFromJSON is the only other
        // place that creates it.
        _chunksRenderQueue ??= new Queue<VFXProjectionChunk>();

        _chunksRenderQueue.Enqueue(vfxProjectionChunk);
    }

    public void StartProjection()
    {
        // Called after every SampleChunk; the queue is saved before anything else reads or rotates
        // it.
        WriteChunksToJSON();

        InitializeVFXGraph();
        CreateGlobalTextures();

        UtilityMethods.ExecuteUponExpressionIsTrue
        (
            (() => (GameSystems.Singleton != null) && (GameSystems.Singleton.StateMachineHandler != null) && (PlayerCharacterHandler.Singleton != null)),
            (() =>
            {
                _playerTransform = PlayerCharacterHandler.Singleton.transform;

                InitializeVFXGraphsRenderQueue();

                _renderedChunk = _chunksRenderQueue.Peek();

                GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnFixedUpdate += RenderChunk;
            })
        );
    }

    /// <summary>
    /// Runs every GameCycle fixed update; a graph is reinitialized only when the chosen chunk
    /// changes, compared by reference.
    /// </summary>
    private void RenderChunk()
    {
        var closestChunk = GetClosestChunk();

        if (_renderedChunk == closestChunk)
        {
            return;
        }

        _renderedChunk = closestChunk;

        PlayVFXGraph(_renderedChunk);
    }

    private void PlayVFXGraph(VFXProjectionChunk chunk)
    {
        // Dequeue followed by enqueue rotates the graphs so the least recently used one is taken.
        var graph = _vfxGraphsRenderQueue.Dequeue();

        _vfxGraphsRenderQueue.Enqueue(graph);

        // The graph receives only this chunk's slice of the shared textures.
        graph.SetInt(_startIndexPropertyID, chunk.StartProjectionIndex);
        graph.SetInt(_countPropertyID, chunk.InstancesCount);

        graph.enabled = true;

        // Reinit restarts the effect so it respawns with the new slice.
        graph.Reinit();
    }

    /// <summary>
    /// Returns the first of up to _chunksCheckedPerRenderCall queued chunks whose center is
    /// strictly nearer the player than the rendered chunk's, which is not necessarily the nearest
    /// overall. Each inspected chunk goes back to the tail, so the next call continues from there
    /// and the whole ring is covered over several updates.
    /// </summary>
    private VFXProjectionChunk GetClosestChunk()
    {
        float closestDist = UtilityMethods.FastDistance(_renderedChunk.Center, _playerTransform.position);

        for (int i = 0; i < _chunksCheckedPerRenderCall; i++)
        {
            var vfxProjectionChunk = _chunksRenderQueue.Dequeue();

            if (UtilityMethods.FastDistance(vfxProjectionChunk.Center, _playerTransform.position) < closestDist)
            {
                _chunksRenderQueue.Enqueue(vfxProjectionChunk);

                return vfxProjectionChunk;
            }

            _chunksRenderQueue.Enqueue(vfxProjectionChunk);
        }

        return _renderedChunk;
    }

    /// <summary>
    /// One texture per global list; texture i is bound to property i and written as object name,
    /// property name and .bytes under Application.dataPath for read mode.
    /// </summary>
    private void CreateGlobalTextures()
    {
        var textures = new List<Texture2D>();

        foreach (var instancesData in _globalInstancesData)
        {
            textures.Add(CreateGlobalTexture(instancesData));
        }

        for (int i = 0; i < textures.Count; i++)
        {
            foreach (var graph in _vfxGraphs)
            {
                graph.SetTexture(_texturePropertyIDs[i], textures[i]);
            }

            File.WriteAllBytes(Path.Combine(Application.dataPath, gameObject.name + "." + _texturePropertiesNames[i] + ".bytes"), textures[i].GetRawTextureData());
        }
    }

    private void WriteChunksToJSON()
    {
        var container = new UtilityClasses.ArrayContainer<VFXProjectionChunk>(_chunksRenderQueue.ToArray());

        File.WriteAllText(Path.Combine(Application.dataPath, gameObject.name + ".json"), JsonUtility.ToJson(container));
    }

    private void InitializeVFXGraph()
    {
        GetVFXGraphProperties();

        foreach (var graph in _vfxGraphs)
        {
            graph.SetInt(_textureLimitPropertyID, _textureLimit);
        }
    }

    private void GetVFXGraphProperties()
    {
        _texturePropertyIDs = new int[_texturePropertiesNames.Length];

        for (int i = 0; i < _texturePropertiesNames.Length; i++)
        {
            string name = _texturePropertiesNames[i];

            _texturePropertyIDs[i] = Shader.PropertyToID(name);
        }

        _textureLimitPropertyID = Shader.PropertyToID("Texture Size Limit");

        _startIndexPropertyID = Shader.PropertyToID("Start Index");
        _countPropertyID = Shader.PropertyToID("Count");

        _globalCountPropertyID = Shader.PropertyToID("Global Count");
        _globalDepthPropertyID = Shader.PropertyToID("Global Depth");
    }

    /// <summary>
    /// Builds a point-filtered RGBAFloat texture with up to 16384 columns. Count and row count are
    /// also pushed to every graph and written to the fields file that read mode parses.
    /// </summary>
    private Texture2D CreateGlobalTexture(List<Vector3> instancesData)
    {
        var jsonContainer = new GlobalTextureFieldsContainer();

        int globalCount = instancesData.Count;

        jsonContainer.globalCount = globalCount;

        // 20000 instances give 20000 / 16384 + 1 = 2 rows.
        int globalDepth = (int) (instancesData.Count / (float) _textureLimit) + 1;

        jsonContainer.globalDepth = globalDepth;

        File.WriteAllText(Path.Combine(Application.dataPath, gameObject.name + ".fields.json"), JsonUtility.ToJson(jsonContainer));

        foreach (var graph in _vfxGraphs)
        {
            graph.SetInt(_globalCountPropertyID, globalCount);
            graph.SetInt(_globalDepthPropertyID, globalDepth);
        }

        var tex = new Texture2D(globalCount > _textureLimit ? _textureLimit : globalCount, globalDepth, TextureFormat.RGBAFloat, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };

        for (int i = 0; i < globalCount; i++)
        {
            var instancePosition = instancesData[i];

            // RGB holds the position; alpha holds Perlin noise at the XZ position, squared and
            // doubled.
            float p = Mathf.PerlinNoise(instancePosition.x, instancePosition.z);
            float distort = Mathf.Pow(p, 2) * 2f;

            var color = new Color(instancePosition.x, instancePosition.y, instancePosition.z, distort);

            // Row-major layout: index 20000 lands at row 1, column 3616.
            int row = (int) (i / (float) _textureLimit);
            int column = i - (row * _textureLimit);

            tex.SetPixel(column, row, color);
        }

        tex.Apply();

        return tex;
    }

    /// <summary>
    /// True only when the caller passes as many lists as there are global lists and all of them
    /// have the same count, zero included.
    /// </summary>
    private bool Validate(params List<Vector3>[] instancesData)
    {
        if (instancesData.Length != _globalInstancesData.Length)
        {
            return false;
        }

        var primary = instancesData[0];

        foreach (var list in instancesData)
        {
            if (list.Count != primary.Count)
            {
                return false;
            }
        }

        return true;
    }

    private void InitializeGlobalInstancesData(params List<Vector3>[] instancesData)
    {
        _globalInstancesData = new List<Vector3>[instancesData.Length];

        for (int i = 0; i < _globalInstancesData.Length; i++)
        {
            _globalInstancesData[i] = new List<Vector3>();
        }
    }

    /// <summary>
    /// Rebuilt at startup from _vfxGraphs, so rotation starts at the first graph.
    /// </summary>
    private void InitializeVFXGraphsRenderQueue()
        => _vfxGraphsRenderQueue = new Queue<VisualEffect>(_vfxGraphs);

    /// <summary>
    /// Serialized shape of the fields file: total instance count and texture row count.
    /// </summary>
    [System.Serializable]
    private class GlobalTextureFieldsContainer
    {
        public int globalCount;
        public int globalDepth;
    }
}
