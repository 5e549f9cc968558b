/*
 * Location asset holding a title and enemy spawn entries. It chooses which enemy to spawn from a
 * random roll and the current alive counts.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "_ Data", menuName = "Locations/Location Data")]
public sealed class LocationData : ScriptableObject
{
    [field: SerializeField] public string Title { get; private set; }

    [SerializeField] private EnemySpawnData[] _enemiesSpawnData;

    /// <summary>
    /// Returns a runtime copy, so changes to it do not alter the asset.
    /// </summary>
    public LocationData CreateInstance() => Instantiate(this);

    /// <summary>
    /// Rolls a value in 0..1 and returns the first entry whose SpawnRateRange strictly contains it
    /// and whose alive count is below MaxAlive; with ranges (0, 0.6) and (0.6, 1), a roll of 0.7
    /// picks the second. Otherwise the first entry is returned. aliveCount needs a key for every
    /// entry whose range contains the roll, because the indexer throws on a missing key.
    /// </summary>
    public NPCData GetEnemyToSpawn(Dictionary<NPCData, int> aliveCount)
    {
        float randomVal = Random.Range(0f, 1f);

        foreach (var data in _enemiesSpawnData)
        {
            if (randomVal.InRange(data.SpawnRateRange.x, data.SpawnRateRange.y) && aliveCount[data.NPCData] < data.MaxAlive)
            {
                return data.NPCData;
            }
        }

        return _enemiesSpawnData[0].NPCData;
    }

    public NPCData[] GetAllNPCs()
    {
        var buffer = new List<NPCData>();

        foreach (var data in _enemiesSpawnData)
        {
            buffer.Add(data.NPCData);
        }

        return buffer.ToArray();
    }

    [System.Serializable]
    public class EnemySpawnData
    {
        [field: SerializeField] public NPCData NPCData { get; private set; }

        [field: SerializeField] public int SpawnsAfterMinute { get; private set; }

        [field: SerializeField] public Vector2 SpawnRateRange { get; private set; }
        
        [field: SerializeField] public EnemySpawnConditions enemySpawnConditions { get; private set; }

        [field: SerializeField] public int MaxAlive { get; private set; }
    }

    [System.Serializable]
    public enum EnemySpawnConditions
    {
        AnyTime,
        DayTime,
        NightTime
    }
}
