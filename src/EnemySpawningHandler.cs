/*
 * Spawns ordinary enemies around the player on a timer; curves over the match's elapsed-time ratio
 * set both the interval and the population cap. Once the required systems exist, Initialize builds
 * per-type counts and hooks TrySpawnEnemy to the GameCycle fixed update. Each due spawn takes an
 * NPC from the pool, lets the location data pick its type from the current counts, and places it
 * on the edge of a rectangle around the player. The enemy is counted until it dies.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public sealed class EnemySpawningHandler
{
    [SerializeField] private AnimationCurve _enemySpawnIntervalCurve;
    /// <summary>
    /// The x and y components are the intervals at curve values 0 and 1.
    /// </summary>
    [SerializeField] private Vector2 _enemySpawnIntervalMap;
    [SerializeField] private AnimationCurve _maxEnemiesCurve;
    [SerializeField] private Vector2 _maxEnemiesMap;
    [SerializeField] private Vector2 _enemySpawnArea;
    private float _elapsedTimeFromLastSpawn;
    /// <summary>
    /// Static, so every spawner instance shares this count.
    /// </summary>
    private static int _ordinaryEnemiesAlive;
    private Dictionary<NPCData, int> _NPCsCount;

    public void Initialize()
    {
        _elapsedTimeFromLastSpawn = 0f;

        UtilityMethods.ExecuteUponExpressionIsTrue(new UtilityClasses.BoolExpression(() =>
        {
            return GameSystems.Singleton != null && GameSystems.Singleton.StateMachineHandler != null &&
                GameSystems.Singleton.UIHandler != null && GameSystems.Singleton.UIHandler.TimerHandler != null;
        }), () =>
        {
            InitializeNPCCountDictionary();
            GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnFixedUpdate += TrySpawnEnemy;
        });
    }

    private void InitializeNPCCountDictionary()
    {
        _NPCsCount = new Dictionary<NPCData, int>();
        var allNPCs = GameSystems.Singleton.LocationData.GetAllNPCs();

        foreach (var npc in allNPCs)
        {
            _NPCsCount.Add(npc, 0);
        }
    }

    private void TrySpawnEnemy()
    {
        _elapsedTimeFromLastSpawn += Time.fixedDeltaTime;

        // The curve maps the timer's elapsed ratio to a blend between the two interval ends; for
        // example, map (3, 0.5) with a curve value of 0.4 gives 2 seconds.
        var evaluatedSpeedValue = _enemySpawnIntervalCurve.Evaluate(GameSystems.Singleton.UIHandler.TimerHandler.ElapsedTimeRatio);
        var lerpedSpawnSpeed = Mathf.Lerp(_enemySpawnIntervalMap.x, _enemySpawnIntervalMap.y, evaluatedSpeedValue);

        if (_elapsedTimeFromLastSpawn <= lerpedSpawnSpeed)
        {
            return;
        }

        // The timer resets even when the cap blocks the spawn, so a refused spawn waits a full
        // interval before the next try.
        _elapsedTimeFromLastSpawn = 0f;
        
        if (OrdinaryEnemySpawnAllowed() == false)
        {
            return;
        }

        InstantiateEnemy();
    }

    private bool OrdinaryEnemySpawnAllowed()
    {
        var evaluatedMaxEnemiesRatio = _maxEnemiesCurve.Evaluate(GameSystems.Singleton.UIHandler.TimerHandler.ElapsedTimeRatio);
        var lerpedMaxEnemiesRatio = Mathf.Lerp(_maxEnemiesMap.x, _maxEnemiesMap.y, evaluatedMaxEnemiesRatio);
        // Rounded up, so 12.2 allowed enemies becomes 13.
        var maxEnemies = Mathf.CeilToInt(lerpedMaxEnemiesRatio);

        return _ordinaryEnemiesAlive < maxEnemies; 
    }

    private void InstantiateEnemy()
    {
        NPCPoolHandler.PooledNPC npc = GameSystems.Singleton.NPCPoolHandler.UnPoolNPC();

        if (npc == null)
        {
            Debug.LogError("Couldn't un-pool NPC. Expand NPC pool!");

            return;
        }

        var npcDataToSpawn = GameSystems.Singleton.LocationData.GetEnemyToSpawn(_NPCsCount);

        npc.InitializeUnit(npcDataToSpawn, GetNPCSpawnPosition());

        _ordinaryEnemiesAlive++;
        // Counted only after a successful un-pool; the per-type counts are what GetEnemyToSpawn
        // receives to make its choice.
        _NPCsCount[npcDataToSpawn]++;

        // The closure captures the type chosen for this spawn, and the death decrements that
        // type's count.
        npc.Unit.OnDied += () =>
        {
            _ordinaryEnemiesAlive--;
            _NPCsCount[npcDataToSpawn]--;
        };
    }

    private Vector3 GetNPCSpawnPosition()
    {
        float spawnX;
        float spawnZ;

        // Picks a side with even odds, then a random point along it. With area (12, 8), a spawn on
        // an x side sits at x = ±12 with z anywhere from -8 to 8.
        if (Random.Range(-1f, 1f) > 0f)
        {
            spawnX = Mathf.Sign(Random.Range(-1f, 1f)) * _enemySpawnArea.x;
            spawnZ = Random.Range(-_enemySpawnArea.y, _enemySpawnArea.y);
        }
        else
        {
            spawnZ = Mathf.Sign(Random.Range(-1f, 1f)) * _enemySpawnArea.y;
            spawnX = Random.Range(-_enemySpawnArea.x, _enemySpawnArea.x);
        }

        var offsetFromPlayer = new Vector3(spawnX, 0f, spawnZ);

        return PlayerCharacterHandler.Singleton.transform.position + offsetFromPlayer;
    }
}
