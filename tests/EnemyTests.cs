/*
 * Runs the enemy systems in a freshly loaded scene and checks their results through the scene's
 * NPC list. Game time is advanced frame by frame with EngineHost.RunFrame, or in spans with
 * TestScene.Hold. Calls that must run inside the engine, such as damage or pool requests, go
 * through EngineHost.Invoke. The Active helper separates NPCs in play from NPCs still parked in
 * the pool. Spawner caps and spawn ranges are changed through reflection when a case needs them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class EnemyTests
{
    /// <summary>
    /// Only NPCs whose GameObject is active in the hierarchy count, so pooled entries are left out.
    /// Dead units that stay active are still counted unless a test also filters on Alive.
    /// </summary>
    private static IEnumerable<MeleeNPC> Active(Example.GameScene scene) => scene.NPCs.Where(npc => npc.gameObject.activeInHierarchy);

    [Fact]
    public void EnemiesSpawnOnTheEdgeOfTheAreaAroundThePlayerWithRandomizedStats()
    {
        var scene = TestScene.Load();
        // HashSet.Add returns false for an NPC it already holds, so the Where below yields each
        // NPC only on the first frame it appears. Its spawn position is checked exactly once.
        var seen = new HashSet<MeleeNPC>();

        // Frames run one at a time, so each position is read on the frame the NPC appears, before
        // it can walk away from its spawn point.
        while (Time.time < 4.5f)
        {
            EngineHost.RunFrame();
            foreach (var npc in Active(scene).Where(seen.Add))
            {
                var p = npc.transform.position;
                // The spawn border is a rectangle of half-width 10 on x and half-depth 8 on z,
                // with 0.2 of slack. For example, (-9.9, 0, 3) passes as a side point, while (9,
                // 0, 3) fails both checks.
                bool onSide = Mathf.Abs(Mathf.Abs(p.x) - 10f) < 0.2f && Mathf.Abs(p.z) <= 8.2f;
                bool onEnd = Mathf.Abs(Mathf.Abs(p.z) - 8f) < 0.2f && Mathf.Abs(p.x) <= 10.2f;
                Assert.True(onSide || onEnd, $"spawned at {p}");
            }
        }

        Assert.InRange(seen.Count, 3, 4);
        TestScene.Hold(0.2f);
        foreach (var npc in seen)
        {
            var type = scene.EnemyTypes.Single(t => t.Name == npc.NPCData.Name);
            // Each NPC must carry its own data object rather than the shared type, matched only by
            // Name, so its randomised stats stay separate from the type's.
            Assert.NotSame(type, npc.NPCData);
            // Health must stay within 10% of the base value after rounding. A BaseHealth of 50
            // allows 45 to 55.
            Assert.InRange(npc.Health, Mathf.RoundToInt(type.BaseHealth * 0.9f), Mathf.RoundToInt(type.BaseHealth * 1.1f));
            Assert.Contains(npc, CombatHandler.Singleton.ActiveUnits);
        }
    }

    [Fact]
    public void SpawningStopsAtTheMaxEnemiesCapAndResumesWhenOneDies()
    {
        var scene = TestScene.Load();

        TestScene.Hold(12f);
        // After 12 seconds the cap holds the number of active enemies at seven.
        Assert.Equal(7, Active(scene).Count());

        var victim = Active(scene).First();
        EngineHost.Invoke(() => victim.TryApplyDamage(1000, DamageTypesHandler.DamageType.Physical));
        TestScene.Hold(1.1f);
        // The dead unit stays active while a replacement spawns within 1.1 seconds. That gives
        // eight active, of which seven are alive.
        Assert.Equal(8, Active(scene).Count());
        Assert.Equal(7, Active(scene).Count(npc => npc.Alive));
        TestScene.Hold(3f);
        Assert.Equal(7, Active(scene).Count(npc => npc.Alive));
    }

    [Fact]
    public void EnemiesChaseThePlayerAndCrowdsArePushedApart()
    {
        var scene = TestScene.Load();
        TestScene.Hold(3f);
        // After three seconds, enemies target the player with both x offsets, -0.5 and 0.5, in
        // use.
        Assert.Equal(new[] { -0.5f, 0.5f }, Active(scene).Select(npc => npc.Target.Offset.x).Distinct().OrderBy(x => x));
        var distances = Active(scene).ToDictionary(npc => npc, npc => Vector3.Distance(npc.transform.position, scene.Player.transform.position));

        TestScene.Hold(2f);
        foreach (var (npc, before) in distances)
        {
            // Every enemy must close at least one unit of distance to the player in two seconds.
            Assert.True(Vector3.Distance(npc.transform.position, scene.Player.transform.position) < before - 1f);
        }

        var pair = Active(scene).Take(2).ToArray();
        // Two enemies placed only 0.05 apart must be pushed more than 0.5 apart within half a
        // second.
        pair[0].transform.position = new Vector3(6f, 0f, 6f);
        pair[1].transform.position = new Vector3(6.05f, 0f, 6f);
        TestScene.Hold(0.5f);
        Assert.True(Vector3.Distance(pair[0].transform.position, pair[1].transform.position) > 0.5f);
    }

    [Fact]
    public void PoolHandsOutInactiveThenReusableNPCsAndNullWhenAllAreBusy()
    {
        var scene = TestScene.Load();
        // A zero max-enemies cap keeps the spawner from using the pool, so only this test draws
        // from it.
        EngineHost.SetField(scene.GameSystems.EnemySpawningHandler, "_maxEnemiesMap", Vector2.zero);
        var pool = scene.GameSystems.NPCPoolHandler;
        var handedOut = new List<NPCPoolHandler.PooledNPC>();

        EngineHost.Invoke(() =>
        {
            for (int i = 0; i < Example.GameScene.NPCPoolSize; i++)
            {
                var npc = pool.UnPoolNPC();
                Assert.False(npc.GameObject.activeSelf);
                // Each entry is placed at z 20, spaced 3 apart on x: 0, 3, 6 and so on.
                npc.InitializeUnit(scene.EnemyTypes[0], new Vector3(i * 3f, 0f, 20f));
                handedOut.Add(npc);
            }

            // Once NPCPoolSize entries are out and alive, the pool has nothing left to hand out
            // and returns null.
            Assert.Null(pool.UnPoolNPC());
            handedOut[4].Unit.TryApplyDamage(1000, DamageTypesHandler.DamageType.Physical);
        });

        TestScene.Hold(4.5f);
        // The killed fifth entry is not reusable after 4.5 seconds. One second later the pool
        // returns that same instance.
        Assert.Null(pool.UnPoolNPC());
        TestScene.Hold(1f);
        Assert.Same(handedOut[4], pool.UnPoolNPC());
    }

    [Fact]
    public void LocationPicksTheTypeWhoseRangeHoldsTheRandomValueElseTheFirst()
    {
        var scene = TestScene.Load();
        var location = GameSystems.Singleton.LocationData;
        var spawnData = (LocationData.EnemySpawnData[])typeof(LocationData)
            .GetField("_enemiesSpawnData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(location);
        var counts = scene.EnemyTypes.ToDictionary(type => type, type => 0);

        EngineHost.SetField(spawnData[0], "SpawnRateRange", new Vector2(2f, 3f));
        EngineHost.SetField(spawnData[1], "SpawnRateRange", new Vector2(-1f, 2f));
        // The first range, 2 to 3, must miss the random value and the second, -1 to 2, must hold
        // it, so the second type is chosen.
        Assert.Same(scene.EnemyTypes[1], location.GetEnemyToSpawn(counts));

        EngineHost.SetField(spawnData[1], "SpawnRateRange", new Vector2(-2f, -1f));
        // With neither range holding the value, the choice falls back to the first type.
        Assert.Same(scene.EnemyTypes[0], location.GetEnemyToSpawn(counts));
    }
}
