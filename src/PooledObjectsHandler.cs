/*
 * Moves a fixed pool of objects onto projection positions near the player. Each fixed update of
 * the GameCycle state, it first turns off pooled objects farther than the render distance from the
 * player. It then checks a batch of positions from a rotating queue and puts a free object on any
 * in-range position that is not already occupied. _projectorsMap records which position each
 * object occupies, or null when the object is free.
 */
using System.Collections.Generic;
using UnityEngine;
public sealed class PooledObjectsHandler : MonoBehaviour
{
	[SerializeField]
	private GameObject[] _pooledObjects;

	[SerializeField]
	private Transform[] _projectionPositions;

	[SerializeField]
	private int _renderCheckChunkSize;

	[SerializeField]
	private float _renderDistance;

	private Queue<Transform> _positionRenderCheckQueue;

	private Dictionary<GameObject, Transform> _projectorsMap;

	private Transform _playerTransform;

	private void Start()
	{
		InitializePool();
		InitializeRenderCheckQueue();
		UtilityMethods.ExecuteUponExpressionIsTrue(() => PlayerCharacterHandler.Singleton != null && GameSystems.Singleton != null && GameSystems.Singleton.StateMachineHandler != null, delegate
		{
			_playerTransform = PlayerCharacterHandler.Singleton.transform;
			// Updates begin only after the player and the state machine exist, so _playerTransform
			// is set before RenderChunk runs.
			GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnFixedUpdate += RenderChunk;
		});
	}

	private void InitializePool()
	{
		_projectorsMap = new Dictionary<GameObject, Transform>();
		foreach (GameObject go in _pooledObjects)
		{
			// The same GameObject listed twice in the array makes Add throw ArgumentException.
			_projectorsMap.Add(go, null);
			go.SetActive(false);
		}
	}

	private void InitializeRenderCheckQueue()
	{
		_positionRenderCheckQueue = new Queue<Transform>();
		foreach (Transform projectionPosition in _projectionPositions)
		{
			_positionRenderCheckQueue.Enqueue(projectionPosition);
		}
	}

	private void RenderChunk()
	{
		foreach (GameObject go in _pooledObjects)
		{
			if (go.activeSelf && Vector3.Distance(go.transform.position, _playerTransform.position) > _renderDistance)
			{
				go.SetActive(false);
				_projectorsMap[go] = null;
			}
		}
		// Each call checks _renderCheckChunkSize positions, cycling through the queue. For
		// example, 100 positions with a batch of 10 are all covered in 10 fixed updates. An empty
		// queue makes Dequeue throw InvalidOperationException.
		for (int i = 0; i < _renderCheckChunkSize; i++)
		{
			Transform projectionPosition = _positionRenderCheckQueue.Dequeue();
			// A position that already holds an object goes back into the queue untouched.
			if (_projectorsMap.ContainsValue(projectionPosition))
			{
				_positionRenderCheckQueue.Enqueue(projectionPosition);
				continue;
			}
			if (Vector3.Distance(projectionPosition.position, _playerTransform.position) <= _renderDistance)
			{
				GameObject pooledObject = UnPoolObject();
				if (pooledObject == null)
				{
					// When the pool runs out, the position is queued again and retried on a later
					// pass.
					Debug.LogError("Couldn't un-pool " + _pooledObjects[0] + ". Expand pool!");
					_positionRenderCheckQueue.Enqueue(projectionPosition);
					continue;
				}
				pooledObject.transform.position = projectionPosition.position;
				_projectorsMap[pooledObject] = projectionPosition;
			}
			// Every dequeued position is queued again on every path, so the queue keeps its size.
			_positionRenderCheckQueue.Enqueue(projectionPosition);
		}
	}

	/// <summary>
	/// Activates and returns the first inactive pooled object, or returns null when all of them are
	/// active.
	/// </summary>
	private GameObject UnPoolObject()
	{
		foreach (GameObject pooledObject in _pooledObjects)
		{
			if (!pooledObject.activeSelf)
			{
				pooledObject.SetActive(true);
				return pooledObject;
			}
		}
		return null;
	}
}
