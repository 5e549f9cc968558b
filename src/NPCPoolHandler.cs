/*
 * Recycles a fixed set of scene NPC objects instead of creating new ones. Initialize deactivates
 * them into a queue. UnPoolNPC rotates through the queue once and returns the first inactive or
 * reusable entry, and InitializeUnit resets, places, configures and reactivates it.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public sealed class NPCPoolHandler
{
    [SerializeField] private GameObject[] _initialNPCObjects;
    private Queue<PooledNPC> _pooledNPCs;

    public void Initialize()
    {
        _pooledNPCs = new Queue<PooledNPC>();

        foreach (var npc in _initialNPCObjects)
        {
            var pooledNPC = new PooledNPC(npc, npc.transform.GetComponentInChildren<Unit>());

            npc.SetActive(false);

            _pooledNPCs.Enqueue(pooledNPC);
        }
    }

    public PooledNPC UnPoolNPC()
    {
        for (int i = 0; i < _pooledNPCs.Count; i++)
        {
            var pooledNPC = _pooledNPCs.Dequeue();

            // The entry is put back in the queue either way, so handed-out NPCs stay in the pool;
            // a null result means every entry is active and not reusable.
            if (pooledNPC.GameObject.activeSelf == false || pooledNPC.INPC.Reusable == true)
            {
                _pooledNPCs.Enqueue(pooledNPC);

                return pooledNPC;
            }

            _pooledNPCs.Enqueue(pooledNPC);
        }

        return null;
    }

    public class PooledNPC
    {
        public GameObject GameObject { get; }
        public Unit Unit { get; }
        public INPC INPC { get; }

        public PooledNPC(GameObject gameObject, Unit unit)
        {
            GameObject = gameObject;
            Unit = unit;
            INPC = unit as INPC;
        }

        public void InitializeUnit(NPCData npcData, Vector3 position)
        {
            Unit.Reset();

            // The position is set before activation, and NPCData before InitializeNPC, so the NPC
            // starts with both in place.
            GameObject.transform.position = position;

            // Throws when the unit lacks INPC, after Reset and the move have already happened.
            if (Unit is not global::INPC)
            {
                throw new System.Exception($"{Unit} does not implement {nameof(INPC)}!");
            }

            INPC.NPCData = npcData;

            GameObject.SetActive(true);

            INPC.InitializeNPC();
        }
    }
}
