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
			State.StateUpdateEvent obj = RenderChunk;
			State state = GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle");
			state.OnFixedUpdate += obj;
		});
	}

	private void InitializePool()
	{
		_projectorsMap = new Dictionary<GameObject, Transform>();
		GameObject[] pooledObjects = _pooledObjects;
		for (int i = 0; i < pooledObjects.Length; i++)
		{
			GameObject go = pooledObjects[i];
			_projectorsMap.Add(go, null);
			go.SetActive(value: false);
		}
	}

	private void InitializeRenderCheckQueue()
	{
		_positionRenderCheckQueue = new Queue<Transform>();
		Transform[] projectionPositions = _projectionPositions;
		foreach (Transform t in projectionPositions)
		{
			_positionRenderCheckQueue.Enqueue(t);
		}
	}

	private void RenderChunk()
	{
		GameObject[] pooledObjects = _pooledObjects;
		foreach (GameObject go in pooledObjects)
		{
			if (go.activeSelf && Vector3.Distance(go.transform.position, _playerTransform.position) > _renderDistance)
			{
				go.SetActive(value: false);
				_projectorsMap[go] = null;
			}
		}
		for (int i = 0; i < _renderCheckChunkSize; i++)
		{
			Transform t2 = _positionRenderCheckQueue.Dequeue();
			if (_projectorsMap.ContainsValue(t2))
			{
				_positionRenderCheckQueue.Enqueue(t2);
				continue;
			}
			if (Vector3.Distance(t2.position, _playerTransform.position) <= _renderDistance)
			{
				GameObject go2 = UnPoolObject();
				if (go2 == null)
				{
					Debug.LogError("Couldn't un-pool " + _pooledObjects[0] + ". Expand pool!");
					_positionRenderCheckQueue.Enqueue(t2);
					continue;
				}
				go2.transform.position = t2.position;
				_projectorsMap[go2] = t2;
			}
			_positionRenderCheckQueue.Enqueue(t2);
		}
	}

	private GameObject UnPoolObject()
	{
		GameObject[] pooledObjects = _pooledObjects;
		foreach (GameObject gameObject in pooledObjects)
		{
			if (!gameObject.activeSelf)
			{
				gameObject.SetActive(value: true);
				return gameObject;
			}
		}
		return null;
	}
}
