/*
 * Builds leaf effect data for a wooded area and hands it to a chunked projection handler. In read
 * mode the handler loads and starts a stored projection and this component removes itself.
 * Otherwise it takes the leaves mesh from a tree prefab and puts one leaf at each triangle centre
 * for every tree position. It drops leaves that are too close to one already kept for the same
 * tree. It then groups the leaves into a grid of rectangular chunks on the x-z plane, samples each
 * chunk into the handler and starts the projection.
 */
using System.Collections.Generic;
using UnityEngine;
public sealed class LeavesVFXChunksGenerator : MonoBehaviour
{
	[SerializeField, Header("Generation")]
	private Vector3 _positionOffset;

	[SerializeField]
	private Vector3 _scale;

	[SerializeField]
	private float _minLeavesDistance;

	[SerializeField]
	private Vector2 _chunksAreaStartPoint;

	[SerializeField]
	private Vector2 _chunksAreaEndPoint;

	[SerializeField]
	private Vector2 _chunkStep;

	[SerializeField]
	private Vector2 _chunkSize;

	[SerializeField]
	private Transform[] _treesPositions;

	[SerializeField]
	private GameObject _treeGameObject;

	[SerializeField, Header("Projection")]
	private ChunkedVFXProjectionHandler _projectionHandler;

	private void Start()
	{
		if (_projectionHandler.ReadMode)
		{
			_projectionHandler.ReadAndStartProjection();
			// Removes only this component, not its GameObject.
			DestroyImmediate(this);
		}
		else
		{
			GenerateLeavesPositionsAndNormals(out List<Vector3> positions, out List<Vector3> normals);
			List<TempLeavesChunkData> chunks = GenerateTempChunksData(in positions, in normals);
			InitializeChunksProjection(chunks);
		}
	}

	private void GenerateLeavesPositionsAndNormals(out List<Vector3> positions, out List<Vector3> normals)
	{
		positions = new List<Vector3>();
		normals = new List<Vector3>();
		// One mesh is shared by every tree and moved to each tree's position.
		Mesh leavesMesh = GetLeavesMesh(_treeGameObject);
		foreach (Transform treePosition in _treesPositions)
		{
			Vector3 treeTopWorldPosition = treePosition.position + _positionOffset;
			CalculateLeavesPositionsAndNormals(in positions, in normals, leavesMesh, treeTopWorldPosition);
		}
	}

	private Mesh GetLeavesMesh(GameObject tree)
	{
		foreach (MeshFilter meshFilter in tree.GetComponentsInChildren<MeshFilter>())
		{
			if (meshFilter.gameObject.CompareTag("LeavesMesh"))
			{
				return meshFilter.sharedMesh;
			}
		}
		Debug.LogError("Naked trees are not yet supported!");
		return null;
	}

	private void CalculateLeavesPositionsAndNormals(in List<Vector3> positions, in List<Vector3> normals, Mesh leavesMesh, Vector3 worldPosition)
	{
		List<Vector3> localLeavesPositions = new List<Vector3>();
		int[] triangles = leavesMesh.triangles;
		for (int v = 0; v < triangles.Length; v += 3)
		{
			// For example, vertices (0,0,0), (3,0,0) and (0,3,0) put the leaf at (1,1,0) before
			// scaling. Only _scale.x is used, as a uniform scale.
			Vector3 p0 = leavesMesh.vertices[triangles[v]];
			Vector3 p1 = leavesMesh.vertices[triangles[v + 1]];
			Vector3 p2 = leavesMesh.vertices[triangles[v + 2]];
			Vector3 leafPosition = (p0 + p1 + p2) / 3f * _scale.x + worldPosition;
			leafPosition.SnapToPixelGrid();
			bool isSpaced = true;
			// Spacing is compared only with leaves of the current tree, so leaves from
			// neighbouring trees may end up closer than _minLeavesDistance.
			foreach (Vector3 pos in localLeavesPositions)
			{
				if (UtilityMethods.FastDistance(pos, leafPosition) <= _minLeavesDistance)
				{
					isSpaced = false;
					break;
				}
			}
			if (isSpaced)
			{
				localLeavesPositions.Add(leafPosition);
				positions.Add(leafPosition);
				// The normal is the average of the three vertex normals. It is added at the same
				// index as its position, so the two lists stay parallel.
				Vector3 n0 = leavesMesh.normals[triangles[v]];
				Vector3 n1 = leavesMesh.normals[triangles[v + 1]];
				Vector3 n2 = leavesMesh.normals[triangles[v + 2]];
				Vector3 normalsCenter = (n0 + n1 + n2) / 3f;
				normals.Add(normalsCenter);
			}
		}
	}

	private List<TempLeavesChunkData> GenerateTempChunksData(in List<Vector3> positions, in List<Vector3> normals)
	{
		List<TempLeavesChunkData> chunks = new List<TempLeavesChunkData>();
		// Chunk centres run from the start point to the end point inclusive. For example, start 0,
		// end 10 and step 5 give centres 0, 5 and 10. When the chunk size is larger than the step,
		// chunks overlap and a leaf can appear in several of them.
		for (float y = _chunksAreaStartPoint.y; y <= _chunksAreaEndPoint.y; y += _chunkStep.y)
		{
			for (float x = _chunksAreaStartPoint.x; x <= _chunksAreaEndPoint.x; x += _chunkStep.x)
			{
				Vector2 chunkCenter = new Vector2(x, y);
				Vector2 halfSize = _chunkSize / 2f;
				Vector2 chunkBorderStart = chunkCenter - halfSize;
				Vector2 chunkBorderEnd = chunkCenter + halfSize;
				List<Vector3> leavesPositions = new List<Vector3>();
				List<Vector3> leavesNormals = new List<Vector3>();
				for (int i = 0; i < positions.Count; i++)
				{
					Vector3 pos = positions[i];
					// The chunk's second coordinate is compared with the leaf's world z, not y.
					if (UtilityMethods.InRange(pos.x, chunkBorderStart.x, chunkBorderEnd.x) && UtilityMethods.InRange(pos.z, chunkBorderStart.y, chunkBorderEnd.y))
					{
						leavesPositions.Add(positions[i]);
						leavesNormals.Add(normals[i]);
					}
				}
				TempLeavesChunkData chunkData = new TempLeavesChunkData(new Vector3(chunkCenter.x, 0f, chunkCenter.y), leavesPositions, leavesNormals);
				chunks.Add(chunkData);
			}
		}
		return chunks;
	}

	private void InitializeChunksProjection(List<TempLeavesChunkData> chunks)
	{
		foreach (TempLeavesChunkData chunk in chunks)
		{
			// Positions and normals are passed as a two-element array, positions first.
			_projectionHandler.SampleChunk(chunk.Center, new List<Vector3>[] { chunk.LeavesPositions, chunk.LeavesNormals });
		}
		_projectionHandler.StartProjection();
	}

	private class TempLeavesChunkData
	{
		public Vector3 Center { get; }

		public List<Vector3> LeavesPositions { get; }

		public List<Vector3> LeavesNormals { get; }

		public TempLeavesChunkData(Vector3 center, List<Vector3> leavesPositions, List<Vector3> leavesNormals)
		{
			Center = center;
			LeavesPositions = leavesPositions;
			LeavesNormals = leavesNormals;
		}
	}
}
