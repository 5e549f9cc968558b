/*
 * Scatters leaf particles over a group of trees and culls distant trees. At Awake it collects the
 * meshes tagged LeavesMesh under the trees group and queues the group's direct children for
 * distance checks. It then derives spaced-out spawn points and normals from the leaf triangles and
 * uploads them as one-row textures to a VisualEffect. The distance check starts only once the game
 * systems and the player exist, and then handles a fixed-size batch of trees each fixed update.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.VFX;
// ReSharper disable AccessToStaticMemberViaDerivedType

public sealed class TreeLeavesSpawner : MonoBehaviour
{
    [SerializeField] private Vector3 _scale;

    [SerializeField] private VisualEffect _vfxLeavesSpawner;
    [SerializeField] private float _minLeavesDistance;
    [SerializeField] private Transform _treesGroup;
    private MeshFilter[] _leavesMeshes;
    [SerializeField] private float _treeRenderDistance;
    [SerializeField] private int _treeRenderCheckChunkSize;
    private Queue<GameObject> _treesRenderQueue;
    
    /// <summary>
    /// This is the largest supported texture width, and so the most spawn points, since each point
    /// takes one texel.
    /// </summary>
    private const int _textureLimit = 16384;

    private Transform _playerTransform;

    private void Awake()
    {
        GetLeavesMeshes();

        GetTreesGameObjects();
        
        InitializeRenderCheck();
        
        GetSpawnPointsAndNormals(out Vector3[] spawnPoints, out Vector3[] spawnNormals);
        
        CreateAndSendTextures(spawnPoints, spawnNormals);
    }

    private void GetLeavesMeshes()
    {
        List<MeshFilter> leavesMeshes = new List<MeshFilter>();
        // This searches the whole hierarchy below the group, so leaf meshes can sit at any depth.
        MeshFilter[] allMeshes = _treesGroup.GetComponentsInChildren<MeshFilter>();
        foreach (MeshFilter meshFilter in allMeshes)
        {
            if (meshFilter.gameObject.CompareTag("LeavesMesh"))
            {
                leavesMeshes.Add(meshFilter);
            }
        }

        _leavesMeshes = leavesMeshes.ToArray();
    }

    private void GetTreesGameObjects()
    {
        _treesRenderQueue = new Queue<GameObject>();
        for (int i = 0; i < _treesGroup.childCount; i++)
        {
            GameObject treeGameObject = _treesGroup.GetChild(i).gameObject;
            _treesRenderQueue.Enqueue(treeGameObject);
        }
    }

    private void InitializeRenderCheck()
    {
        UtilityMethods.ExecuteUponExpressionIsTrue(() => GameSystems.Singleton != null && GameSystems.Singleton.StateMachineHandler != null && PlayerCharacterHandler.Singleton != null, () =>
        {
            _playerTransform = PlayerCharacterHandler.Singleton.transform;
            GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnFixedUpdate += RenderCheck;
        });
    }

    private void RenderCheck()
    {
        // Works as a round robin: each tree is dequeued, shown or hidden by distance and put back
        // at the end. With 100 trees and a chunk size of 10, every tree is rechecked every 10
        // fixed updates. A chunk larger than the tree count revisits trees within one call.
        for (int i = 0; i < _treeRenderCheckChunkSize; i++)
        {
            GameObject gameObject = _treesRenderQueue.Dequeue();
            float distance = Vector3.Distance(gameObject.transform.position, _playerTransform.position);
            gameObject.SetActive(distance <= _treeRenderDistance);
            _treesRenderQueue.Enqueue(gameObject);
        }
    }
    
    private void GetSpawnPointsAndNormals(out Vector3[] spawnPoints, out Vector3[] spawnNormals)
    {
        List<Vector3> spawnPointsList = new List<Vector3>();
        List<Vector3> spawnNormalsList = new List<Vector3>();

        foreach (var meshFilter in _leavesMeshes)
        {
            var triangles = meshFilter.sharedMesh.triangles;
            var position = meshFilter.transform.position;

            for (int i = 0; i < triangles.Length; i += 3)
            {
                var v0 = meshFilter.mesh.vertices[triangles[i]];
                var v1 = meshFilter.mesh.vertices[triangles[i + 1]];
                var v2 = meshFilter.mesh.vertices[triangles[i + 2]];
                
                // This is the triangle's centroid in mesh space, scaled by the x component of
                // _scale only and offset by the object's world position. The object's rotation and
                // own scale are not applied.
                Vector3 spawnPoint = (v0 + v1 + v2) / 3 * _scale.x + position;

                // Check if new spawn point is too close to existing ones
                bool isTooClose = false;
                // Spacing is greedy: a centroid is kept only if it lies farther than
                // _minLeavesDistance from every point already kept. The result therefore depends
                // on mesh and triangle order, and the work grows with the square of the point
                // count.
                foreach (var existingPoint in spawnPointsList)
                {
                    if (Vector3.Distance(existingPoint, spawnPoint) <= _minLeavesDistance)
                    {
                        isTooClose = true;
                        break;
                    }
                }

                // If not too close, add the new point and its normal
                if (!isTooClose)
                {
                    spawnPointsList.Add(spawnPoint);

                    // Calculate and add the normals for the spawn point
                    var n0 = meshFilter.mesh.normals[triangles[i]];
                    var n1 = meshFilter.mesh.normals[triangles[i + 1]];
                    var n2 = meshFilter.mesh.normals[triangles[i + 2]];

                    // This is the average of the three vertex normals, not renormalized, so it can
                    // be shorter than one.
                    Vector3 spawnPointNormal = (n0 + n1 + n2) / 3;
                
                    spawnNormalsList.Add(spawnPointNormal);   
                }
            }
        }

        spawnPoints = spawnPointsList.ToArray();
        spawnNormals = spawnNormalsList.ToArray();
        
        Debug.Log(spawnPoints.Length);
    }

    private void CreateAndSendTextures(Vector3[] spawnPoints, Vector3[] normals)
    {
        // On a count mismatch or a count over the limit, no textures are sent and the effect is
        // not started.
        if (spawnPoints.Length != normals.Length)
        {
            Debug.LogError("Spawn points and normals do not match!");
            return;
        }
        
        if (spawnPoints.Length > _textureLimit)
        {
            Debug.LogError("Leaves amount above texture limit is not supported!");
            return;
        }
        
        // Create 1D textures to hold positions and normals
        Texture2D positionsTexture = new Texture2D(spawnPoints.Length, 1, TextureFormat.RGBAHalf, false)
        {
            filterMode = FilterMode.Point, // Sample exact texel values
            wrapMode = TextureWrapMode.Clamp // No wrapping
        };
        
        Texture2D normalsTexture = new Texture2D(normals.Length, 1, TextureFormat.RGBAHalf, false)
        {
            filterMode = FilterMode.Point, // Sample exact texel values
            wrapMode = TextureWrapMode.Clamp // No wrapping
        };

        for (int i = 0; i < spawnPoints.Length; i++)
        {
            // Set the 1D texture position based on the current index
            float scaleDispersion = Mathf.Pow(Mathf.PerlinNoise(spawnPoints[i].x, spawnPoints[i].z), 2) * 5;
            Color positionColor = new Color(spawnPoints[i].x, spawnPoints[i].y, spawnPoints[i].z, scaleDispersion);
            positionsTexture.SetPixel(i, 1, positionColor);

            Color normalColor = new Color(normals[i].x, normals[i].y, normals[i].z, 0);
            normalsTexture.SetPixel(i, 1, normalColor);
        }

        // Apply changes to the 1D textures
        positionsTexture.Apply();
        normalsTexture.Apply();
        
        // These strings must match the exposed property names on the VisualEffect graph.
        _vfxLeavesSpawner.SetTexture("Positions Texture", positionsTexture);
        _vfxLeavesSpawner.SetTexture("Normals Texture", normalsTexture);
        _vfxLeavesSpawner.SetInt("Count", spawnPoints.Length);
        _vfxLeavesSpawner.Play();
    }
}
