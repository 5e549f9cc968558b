/*
 * Bakes grass blade positions into projection chunks once at startup, or hands over to the
 * projection handler's read path when it is in read mode. Blade positions come from downward
 * raycasts over a staggered, jittered grid, keeping terrain hits whose dominant splat layer is the
 * grass layer. The positions are then grouped into rectangular chunks on a second grid, each chunk
 * is passed to SampleChunk, and StartProjection runs last. The component removes itself after
 * either path.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class GrassVFXChunksGenerator : MonoBehaviour
{
    [Header("Chunks Generation")]
    [SerializeField] private Terrain _terrain;
    [SerializeField] private int _terrainGrassLayer;

    [SerializeField] private Vector2 _chunksAreaStartPoint;
    [SerializeField] private Vector2 _chunksAreaEndPoint;

    [SerializeField] private Vector2 _chunkStep;
    [SerializeField] private Vector2 _chunkSize;

    [SerializeField] private LayerMask _obstacleLayer;

    [Header("Grass Generation")]
    [SerializeField] private Vector2 _grassBladesStep;
    [SerializeField] private Vector2 _grassBladesRandomOffset;

    private readonly Vector3 _rayDirection = Vector3.down;

    /// <summary>
    /// Rays start at this height and travel twice it, so surfaces between y 20 and y -20 can be
    /// hit.
    /// </summary>
    private const float _rayHeight = 20f;

    /// <summary>
    /// Holds at most eight hits per ray.
    /// </summary>
    private RaycastHit[] _raycastHitBuffer;

    [Header("Projection")]
    [SerializeField] private ChunkedVFXProjectionHandler _projectionHandler;

    private void Start()
    {
        if (_projectionHandler.ReadMode)
        {
            _projectionHandler.ReadAndStartProjection();

            DestroyImmediate(this);

            return;
        }

        var grassPositions = GenerateGrassBladesPositions();

        var tempChunksData = GenerateTempChunksData(grassPositions);

        InitializeChunksProjection(tempChunksData);

        DestroyImmediate(this);
    }

    private List<Vector3> GenerateGrassBladesPositions()
    {
        var grassBladesPositions = new List<Vector3>();

        var terrainCollider = _terrain.GetComponent<Collider>();

        float terrainSizeX = _terrain.terrainData.size.x;
        float terrainSizeZ = _terrain.terrainData.size.z;

        // Maps world XZ to 0..1 terrain coordinates for a terrain spanning half its size on each
        // side of the origin; with a width of 1000, x 250 gives 0.75.
        Vector2 GetUVPosition(Vector3 worldPosition)
        {
            var localPosition = new Vector2(worldPosition.x + (terrainSizeX / 2f), worldPosition.z + (terrainSizeZ / 2f));

            float PositionX = localPosition.x / terrainSizeX;
            float PositionZ = localPosition.y / terrainSizeZ;

            return new Vector2(PositionX, PositionZ);
        }

        int alphamapWidth = _terrain.terrainData.alphamapWidth;
        int alphamapHeight = _terrain.terrainData.alphamapHeight;

        _raycastHitBuffer = new RaycastHit[8];

        float offset = 0f;

        for (float j = _chunksAreaStartPoint.y; j <= _chunksAreaEndPoint.y; j += _grassBladesStep.y)
        {
            // Alternate rows are shifted by half a step in x: the first row shifted, the second
            // not, and so on.
            offset = offset == 0f ? _grassBladesStep.x / 2f : 0f;

            for (float i = _chunksAreaStartPoint.x; i <= _chunksAreaEndPoint.x; i += _grassBladesStep.x)
            {
                // Jitter stays within plus or minus the configured offset on each axis.
                float randomOffsetX = Random.Range(-_grassBladesRandomOffset.x, _grassBladesRandomOffset.x);
                float randomOffsetZ = Random.Range(-_grassBladesRandomOffset.y, _grassBladesRandomOffset.y);

                var rayStart = new Vector3(i + randomOffsetX + offset, _rayHeight, j + randomOffsetZ);
                var ray = new Ray(rayStart, _rayDirection);

                int raycastHitsCount = Physics.RaycastNonAlloc(ray, _raycastHitBuffer, _rayHeight * 2f);

                RaycastHit terrainHit = default;

                bool terrainMatched = false;

                for (int index = 0; index < raycastHitsCount; index++)
                {
                    var hit = _raycastHitBuffer[index];

                    if (hit.collider == terrainCollider)
                    {
                        var UV = GetUVPosition(hit.point);

                        // Rounding can reach the map size at the far edge, so the index is clamped
                        // to the last texel.
                        int terrainTextureX = Mathf.Min(Mathf.RoundToInt(UV.x * alphamapWidth), alphamapWidth - 1);
                        int terrainTextureY = Mathf.Min(Mathf.RoundToInt(UV.y * alphamapHeight), alphamapHeight - 1);

                        var alpha = _terrain.terrainData.GetAlphamaps(terrainTextureX, terrainTextureY, 1, 1);
                        // float[0, 0, i] : 0 - x dimension, 0 - y dimension, i - texture layer

                        int maxIndex = 0;

                        // Picks the layer with the largest weight, with the lower index winning
                        // ties; for a 1x1xL result, Length equals L.
                        for (int k = 1; k < alpha.Length; k++)
                        {
                            if (alpha[0, 0, k] > alpha[0, 0, maxIndex])
                            {
                                maxIndex = k;
                            }
                        }

                        // Blades are kept only where the grass layer dominates the splat map.
                        if (maxIndex != _terrainGrassLayer)
                        {
                            continue;
                        }

                        // If several terrain hits match, the last one in the buffer is used.
                        terrainMatched = true;
                        terrainHit = hit;
                    }
                }

                if (terrainMatched)
                {
                    grassBladesPositions.Add(terrainHit.point);
                }
            }
        }

        return grassBladesPositions;
    }

    /// <summary>
    /// Chunk centers walk a grid with _chunkStep, and each chunk collects the blades strictly
    /// inside a _chunkSize rectangle around its center. Blades on a boundary are left out, and when
    /// the size exceeds the step a blade can land in more than one chunk. Chunks with no blades are
    /// still produced.
    /// </summary>
    private List<TempGrassChunkData> GenerateTempChunksData(List<Vector3> grassPositions)
    {
        var data = new List<TempGrassChunkData>();

        for (float z = _chunksAreaStartPoint.y; z <= _chunksAreaEndPoint.y; z += _chunkStep.y)
        {
            for (float x = _chunksAreaStartPoint.x; x <= _chunksAreaEndPoint.x; x += _chunkStep.x)
            {
                var center = new Vector2(x, z);

                var halfChunkSize = _chunkSize / 2f;

                var startLimit = center - halfChunkSize;
                var endLimit = center + halfChunkSize;

                var chunkGrassPositions = new List<Vector3>();

                foreach (var grassPosition in grassPositions)
                {
                    if (grassPosition.x.InRange(startLimit.x, endLimit.x) && grassPosition.z.InRange(startLimit.y, endLimit.y))
                    {
                        chunkGrassPositions.Add(grassPosition);
                    }
                }

                Debug.Log($"{center} : {chunkGrassPositions.Count}");

                // Chunk centers are placed at y 0.
                var chunkData = new TempGrassChunkData(new Vector3(center.x, 0f, center.y), chunkGrassPositions);

                data.Add(chunkData);
            }
        }

        return data;
    }

    /// <summary>
    /// Each chunk supplies a single list, so the handler gets one data channel and one texture;
    /// StartProjection must come after all SampleChunk calls.
    /// </summary>
    private void InitializeChunksProjection(List<TempGrassChunkData> chunks)
    {
        foreach (var chunk in chunks)
        {
            _projectionHandler.SampleChunk
            (
                chunk.Center,
                chunk.GrassBladesPositions
            );
        }

        _projectionHandler.StartProjection();
    }

    private class TempGrassChunkData
    {
        public Vector3 Center { get; }
        public List<Vector3> GrassBladesPositions { get; }

        public TempGrassChunkData(Vector3 center, List<Vector3> grassBladesPositions)
        {
            Center = center;
            GrassBladesPositions = grassBladesPositions;
        }
    }
}
