/*
 * Plays a loaded game scene through simulated frames and held keys and checks the player's combat:
 * the halberd combo, charged and uncharged abilities, damage numbers, enemy death and reuse, VFX
 * playback, cleave falloff, ability hand-over and cooldowns. Each test starts from TestScene.Load,
 * places enemies with InFront, advances with TestScene.Hold or Record, then reads the game's state
 * directly, by reflection where fields are private. Record holds keys through the stubbed Input,
 * runs frames until the span has passed and returns one sample per frame. Space, W and E press the
 * normal attack, the crescent and the lunge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using TMPro;
using UnityEngine;
using Xunit;
using DamageType = DamageTypesHandler.DamageType;

public class CombatTests
{
    /// <summary>
    /// The stub gives one id per name, so this equals any id asked for under the same name; 1 on an
    /// enemy's material marks the white flash, 0 its absence.
    /// </summary>
    private static readonly int WhiteOverwrite = Shader.PropertyToID("_WhiteOverwrite");

    [Fact]
    public void HalberdSlashSwingsWhileHeldWithDamageShakeStepAndVFXThenReturnsToReady()
    {
        var scene = TestScene.Load();
        var enemy = InFront(scene, 0.8f)[0];
        int health = enemy.Health;
        float x = scene.Player.transform.position.x;
        var slash = scene.Player.ActiveCombatStance.NormalAttack;

        // Holds Space for 0.6 seconds and samples, after every frame, the camera's external offset
        // and whether a HalberdSlashA clone is present.
        var seen = Record(0.6f, () => (Shake: CameraHandler.Singleton.TrackingHandler.ExternalOffset.magnitude, VFX: Shown("HalberdSlashA")), KeyCode.Space);
        Assert.True(slash.IsActive());
        Assert.True(IsCasting(scene));
        // The slash must have landed for between 8 and 30 damage while shaking the camera and
        // showing its effect.
        Assert.InRange(health - enemy.Health, 8, 30);
        Assert.Contains(seen, sample => sample.Shake > 0f);
        Assert.Contains(seen, sample => sample.VFX);
        // The swing steps the player forward along positive x, towards the enemy.
        Assert.True(scene.Player.transform.position.x > x);

        // With no keys given the swing is left to finish; 0.9 more seconds must bring it back to
        // ready, end the cast state and log no errors.
        TestScene.Hold(0.9f);
        Assert.True(slash.IsReady());
        Assert.False(IsCasting(scene));
        Assert.Empty(TestScene.Errors);
    }

    [Fact]
    public void ChargedBlazingCrescentShowsItsIndicatorAndAddsFireToPhysical()
    {
        var scene = TestScene.Load();
        var enemy = InFront(scene, 0.9f)[0];
        int health = enemy.Health;

        // W is held 0.55 seconds to charge, then released for 0.6; the indicator may show in
        // either window, so both sample lists are joined. The second Record passes no keys, which
        // clears the held set.
        var shown = Record(0.55f, () => Shown("CrescentCharged"), KeyCode.W).Concat(Record(0.6f, () => Shown("CrescentCharged")));
        Assert.Contains(true, shown);
        // OrderBy sorts by the enum's values, so the expected array follows DamageType's declared
        // order: exactly one physical and one fire number.
        Assert.Equal(new[] { DamageType.Physical, DamageType.Fire }, NumberTypes(scene).OrderBy(type => type));
        // int.Parse needs each number's text to be a plain integer; their sum must equal the
        // health lost, so no hit goes unshown.
        Assert.Equal(health - enemy.Health, Numbers(scene).Sum(number => int.Parse(number.text)));
    }

    [Fact]
    public void ChargedBlazingLungeLungesFarWithPiercingAndFire()
    {
        var scene = TestScene.Load();
        var enemy = InFront(scene, 1.2f)[0];
        float x = scene.Player.transform.position.x;

        TestScene.Hold(0.55f, KeyCode.E);
        TestScene.Hold(0.6f);
        // The charged lunge must carry the player 1.5 to 2.2 units; the uncharged one in a later
        // test is held to 0.3 to 0.9.
        Assert.InRange(scene.Player.transform.position.x - x, 1.5f, 2.2f);
        Assert.Equal(new[] { DamageType.Fire, DamageType.Piercing }, NumberTypes(scene).OrderBy(type => type));
        Assert.True(enemy.Health < enemy.NPCData.BaseHealth);
    }

    [Fact]
    public void DamageNumbersPopInTheTypesColourAndIconThenRiseAndFade()
    {
        var scene = TestScene.Load();
        var enemy = InFront(scene, 0.8f)[0];
        int health = enemy.Health;

        // A 0.25-second press gives one hit and so exactly one number, showing the health lost.
        TestScene.Hold(0.25f, KeyCode.Space);
        var number = Assert.Single(Numbers(scene));
        Assert.Equal((health - enemy.Health).ToString(), number.text);
        Assert.Equal(DamageType.Physical, TypeOf(number.color));
        Assert.Equal("icon_Physical", number.GetComponentInChildren<UnityEngine.UI.Image>().sprite.name);
        // Full alpha at the pop; 0.8 seconds later the number must have risen more than 3 units
        // and faded partway.
        Assert.Equal(1f, number.color.a);
        float y = number.rectTransform.anchoredPosition.y;

        TestScene.Hold(0.8f);
        Assert.True(number.rectTransform.anchoredPosition.y > y + 3f);
        Assert.InRange(number.color.a, 0.05f, 0.95f);

        TestScene.Hold(0.6f);
        // 1.65 seconds after the press the number's object is switched off.
        Assert.False(number.gameObject.activeSelf);
    }

    [Fact]
    public void AHitEnemyFlashesWhiteDiesLeavesTheRegistryAndIsReusableFiveSecondsLater()
    {
        var scene = TestScene.Load();
        var enemy = InFront(scene, 0.8f)[0];
        var flash = new List<float>();
        // Up to 40 rounds of 0.1 seconds with Space held, stopping once the enemy dies; each round
        // puts it back 0.8 units ahead, so it stays in reach whatever moved it.
        for (int i = 0; i < 40 && enemy.Alive; i++)
        {
            // material is the renderer's own copy, made on first read and returned on every later
            // one, so these reads see values set through it.
            flash.AddRange(Record(0.1f, () => enemy.GraphicsHandler.SpriteRenderer.material.GetFloat(WhiteOverwrite), KeyCode.Space));
            enemy.transform.position = scene.Player.transform.position + new Vector3(0.8f, 0f, 0f);
        }

        Assert.False(enemy.Alive);
        Assert.Contains(1f, flash);
        Assert.DoesNotContain(enemy, CombatHandler.Singleton.ActiveUnits);
        // Reads the spawner's private count of living enemies per type by reflection.
        var counts = (Dictionary<NPCData, int>)typeof(EnemySpawningHandler).GetField("_NPCsCount", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(GameSystems.Singleton.EnemySpawningHandler);
        var type = scene.EnemyTypes.Single(data => data.Name == enemy.NPCData.Name);
        // The count must equal the active living NPCs of that type, so the dead enemy is no longer
        // counted.
        Assert.Equal(scene.NPCs.Count(npc => npc.gameObject.activeInHierarchy && npc.Alive && npc.NPCData.Name == type.Name), counts[type]);

        TestScene.Hold(0.5f);
        // Half a second on, its sprite is a death frame named after its type in lower case, and
        // the flash is cleared.
        Assert.StartsWith(type.Name.ToLowerInvariant() + "_death_", enemy.GraphicsHandler.SpriteRenderer.sprite.name);
        Assert.Equal(0f, enemy.GraphicsHandler.SpriteRenderer.material.GetFloat(WhiteOverwrite));
        // 4.5 seconds after death it is not yet reusable; by 5.3 it must be, or already alive
        // again because the spawner took it back in between.
        TestScene.Hold(4f);
        Assert.False(enemy.Reusable);
        TestScene.Hold(0.8f);
        Assert.True(enemy.Reusable || enemy.Alive);
    }

    [Fact]
    public void VFXPlayWithDelayFramesColourScaleDriftAndHide()
    {
        var scene = TestScene.Load();
        var stance = scene.Player.ActiveCombatStance;
        // Reads ability 1's private charged-mode indicator field and takes the live effect from
        // it.
        var mesh = VFXInstance(stance.ActiveAbility1, "_chargedModeIndicatorVFX");
        var material = mesh.GetComponent<MeshRenderer>().material;
        EngineHost.Invoke(mesh.Play);
        // Right after Play the object is still hidden: the effect starts after a delay.
        Assert.False(mesh.gameObject.activeSelf);

        // Per frame: whether it shows, the z of the albedo scale-offset vector (the texture's x
        // offset), its x scale, its override colour and its world x.
        var samples = Record(0.35f, () => (Shown: mesh.gameObject.activeSelf, Offset: material.GetVector(Shader.PropertyToID("_Albedo_ST")).z,
            Scale: mesh.transform.localScale.x, Color: material.GetColor(Shader.PropertyToID("_OverridingColor")), X: mesh.transform.position.x));
        var shown = samples.Where(sample => sample.Shown).ToArray();
        // Offsets 0, 0.25, 0.5 and 0.75 step across four frames of the texture; Assert.Equal
        // compares sequences in order, so first appearances must come in this order.
        Assert.Equal(new[] { 0f, 0.25f, 0.5f, 0.75f }, shown.Select(sample => sample.Offset).Distinct());
        // While shown it grows and drifts right, ending with blue under 0.2; by 0.35 seconds it is
        // hidden and its local position is back at zero.
        Assert.True(shown.First().Scale < shown.Last().Scale);
        Assert.True(shown.First().X < shown.Last().X);
        Assert.True(shown.Last().Color.b < 0.2f);
        Assert.False(samples.Last().Shown);
        Assert.Equal(Vector3.zero, mesh.transform.localPosition);

        var complex = VFXInstance(stance.NormalAttack, "_VFXes", 1);
        EngineHost.Invoke(() =>
        {
            // The stub's Vector3 to Vector4 conversion sets w to 0, hence (1, 2, 3, 0) expected on
            // every renderer's material below.
            complex.PassWorldPositionToMaterial(new Vector3(1f, 2f, 3f));
            complex.Play();
        });
        TestScene.Hold(0.1f);
        var particles = complex.GetComponentInChildren<ParticleSystem>();
        Assert.True(particles.isPlaying);
        Assert.All(complex.GetComponentsInChildren<Renderer>(), renderer => Assert.Equal(new Vector4(1f, 2f, 3f, 0f), renderer.material.GetVector(Shader.PropertyToID("_WorldPosition"))));
        Assert.Equal(3, complex.GetComponentsInChildren<BaseVFX>().Length);

        TestScene.Hold(0.3f);
        // 0.4 seconds after Play its x scale must be 1.3, to three decimal places.
        Assert.Equal(1.3f, complex.transform.localScale.x, 3);

        // Playing again and destroying the object 0.1 seconds into that play must log no errors
        // over the next second.
        EngineHost.Invoke(complex.Play);
        TestScene.Hold(0.1f);
        EngineHost.Invoke(() => UnityEngine.Object.Destroy(complex.gameObject));
        TestScene.Hold(1f);
        Assert.Empty(TestScene.Errors);
    }

    [Fact]
    public void CleaveFallsOffDownTheHitListToAMinimumOfOne()
    {
        var scene = TestScene.Load();
        var enemies = InFront(scene, 0.4f, 0.8f, 1.2f);
        EngineHost.SetField(scene.Player.CharacterData, "BaseCleave", 0.25f);
        var health = enemies.Select(enemy => enemy.Health).ToArray();

        TestScene.Hold(0.1f, KeyCode.Space);
        TestScene.Hold(0.5f);
        // Sorted by damage taken, not by distance, so each bound applies to the largest, second
        // and third hits.
        var damage = enemies.Select((enemy, i) => health[i] - enemy.Health).OrderByDescending(amount => amount).ToArray();
        // The ranges fit each later target taking about a quarter of the one before: from 10 the
        // next gets 2.5, so 2 or 3, and the third 0.6, raised to the minimum of 1.
        Assert.InRange(damage[0], 8, 12);
        Assert.InRange(damage[1], 2, 3);
        Assert.Equal(1, damage[2]);

        TestScene.Hold(0.5f);
        enemies = InFront(scene, 0.4f, 0.8f);
        health = enemies.Select(enemy => enemy.Health).ToArray();
        TestScene.Hold(0.2f, KeyCode.E);
        TestScene.Hold(0.6f);
        damage = enemies.Select((enemy, i) => health[i] - enemy.Health).OrderByDescending(amount => amount).ToArray();
        // For the lunge on E, the second target must take at least 2 and at most a third of the
        // first.
        Assert.InRange(damage[1], 2, damage[0] / 3);
    }

    [Fact]
    public void TheComboChainsOnlyWhileTheAttackIsHeld()
    {
        var scene = TestScene.Load();
        string Sprite() => scene.PlayerSprite.sprite.name;

        // A tap: Space for 0.1 seconds, then 0.9 seconds released; the swing must reach the last
        // frame of slash a, never start slash b and end ready.
        var tapped = Record(0.1f, Sprite, KeyCode.Space).Concat(Record(0.9f, Sprite));
        Assert.Contains("cain_slash_a_4", tapped);
        Assert.DoesNotContain(tapped, sprite => sprite.StartsWith("cain_slash_b"));
        Assert.True(scene.Player.ActiveCombatStance.NormalAttack.IsReady());

        // Holding Space 0.8 seconds must chain into slash b.
        var held = Record(0.8f, Sprite, KeyCode.Space);
        Assert.Contains("cain_slash_b_2", held);
    }

    [Fact]
    public void UnchargedCrescentAndLungeDealPhysicalDamageOnly()
    {
        var scene = TestScene.Load();
        var enemy = InFront(scene, 0.9f)[0];

        TestScene.Hold(0.2f, KeyCode.W);
        TestScene.Hold(0.6f);
        Assert.Equal(new[] { DamageType.Physical }, NumberTypes(scene).Distinct());

        TestScene.Hold(0.8f);
        enemy.transform.position = scene.Player.transform.position + new Vector3(0.9f, 0f, 0f);
        float x = scene.Player.transform.position.x;
        TestScene.Hold(0.2f, KeyCode.E);
        TestScene.Hold(0.6f);
        Assert.Equal(new[] { DamageType.Physical }, NumberTypes(scene).Distinct());
        Assert.InRange(scene.Player.transform.position.x - x, 0.3f, 0.9f);
    }

    [Fact]
    public void OnlyTheSwingsLastFrameGivesWayToAnotherAbility()
    {
        var scene = TestScene.Load();
        var stance = scene.Player.ActiveCombatStance;

        TestScene.Hold(0.05f, KeyCode.Space);
        // W joins 0.05 seconds into the swing; 0.1 seconds later the swing still runs and ability
        // 1 has not started.
        TestScene.Hold(0.1f, KeyCode.Space, KeyCode.W);
        Assert.True(stance.NormalAttack.IsActive());
        Assert.True(stance.ActiveAbility1.IsReady());

        // 0.3 seconds more and the swing has reached its last frame and handed over to ability 1.
        TestScene.Hold(0.3f, KeyCode.Space, KeyCode.W);
        Assert.False(stance.NormalAttack.IsActive());
        Assert.True(stance.ActiveAbility1.IsActive());

        // E during ability 1 does not cut it short; ability 2 stays ready.
        TestScene.Hold(0.2f, KeyCode.W, KeyCode.E);
        Assert.True(stance.ActiveAbility1.IsActive());
        Assert.True(stance.ActiveAbility2.IsReady());
    }

    [Fact]
    public void AnAbilityOnCooldownIgnoresItsKeyThenReturnsToReady()
    {
        var scene = TestScene.Load();
        var crescent = scene.Player.ActiveCombatStance.ActiveAbility1;

        TestScene.Hold(0.2f, KeyCode.W);
        TestScene.Hold(0.7f);
        Assert.Equal(crescent.StateMachineHandler.TryGetState("Cooldown"), crescent.StateMachineHandler.CurrentState);

        float x = scene.Player.transform.position.x;
        // Holding W on cooldown casts nothing, and the right arrow still moves the player over a
        // unit in 0.5 seconds; 1.5 seconds later the crescent is ready.
        TestScene.Hold(0.5f, KeyCode.W, KeyCode.RightArrow);
        Assert.False(IsCasting(scene));
        Assert.True(scene.Player.transform.position.x > x + 1f);
        Assert.False(crescent.IsReady());

        TestScene.Hold(1.5f);
        Assert.True(crescent.IsReady());
    }

    [Fact]
    public void AnAttackBeforeAnyEnemyExistsFinishesAndFreesThePlayer()
    {
        var scene = TestScene.Load();
        Assert.DoesNotContain(scene.NPCs, npc => npc.gameObject.activeInHierarchy);

        // The attack must end and free the player with nothing to hit, and movement must work
        // afterwards.
        TestScene.Hold(0.3f, KeyCode.Space);
        TestScene.Hold(0.4f);
        Assert.False(scene.Player.ActiveCombatStance.NormalAttack.IsActive());
        Assert.False(IsCasting(scene));

        float x = scene.Player.transform.position.x;
        TestScene.Hold(0.3f, KeyCode.RightArrow);
        Assert.True(scene.Player.transform.position.x > x + 1f);
        Assert.Empty(TestScene.Errors);
    }

    /// <summary>Waits for the game to spawn enough enemies and register them for combat, puts the first ones at these distances in front of the player and sends the rest away.</summary>
    private static MeleeNPC[] InFront(GameScene scene, params float[] distances)
    {
        // Enemies that are active, alive and registered with the combat handler.
        MeleeNPC[] alive() => scene.NPCs.Where(npc => npc.gameObject.activeInHierarchy && npc.Alive && CombatHandler.Singleton.ActiveUnits.Contains(npc)).ToArray();
        // Waits up to 100 steps of 0.1 seconds, ten seconds of game time, and may return fewer
        // than asked if that runs out.
        for (int i = 0; i < 100 && alive().Length < distances.Length; i++)
        {
            TestScene.Hold(0.1f);
        }

        var enemies = alive();
        var player = scene.Player.transform.position;
        for (int i = 0; i < enemies.Length; i++)
        {
            // Offsets run along +x from the player; extras go to (-9, 0, 9) from it, out of the
            // way.
            enemies[i].transform.position = player + (i < distances.Length ? new Vector3(distances[i], 0f, 0f) : new Vector3(-9f, 0f, 9f));
        }

        return enemies.Take(distances.Length).ToArray();
    }

    private static List<T> Record<T>(float seconds, Func<T> sample, params KeyCode[] keys)
    {
        Input.SetHeldKeys(keys);
        var samples = new List<T>();
        // Half a frame off the span so rounding cannot add a frame: with frames of 0.02 and a span
        // of 0.1, end is start + 0.09 and five frames run, stopping at start + 0.1.
        float end = Time.time + seconds - EngineHost.FrameDeltaTime * 0.5f;
        while (Time.time < end)
        {
            EngineHost.RunFrame();
            samples.Add(sample());
        }

        return samples;
    }

    private static bool IsCasting(GameScene scene)
        => scene.Player.StateMachineHandler.CurrentState == scene.Player.StateMachineHandler.TryGetState("AbilityCast");

    private static bool Shown(string vfx) => UnityEngine.Object.FindObjectsOfType<MeshVFX>().Any(shown => shown.gameObject.name.StartsWith(vfx + "(Clone)"));

    private static TextMeshProUGUI[] Numbers(GameScene scene) => scene.DamageNumbers;

    /// <summary>
    /// TypeOf compares only r, g and b, so a fading number still matches, and Single throws unless
    /// exactly one type's colour matches.
    /// </summary>
    private static DamageType[] NumberTypes(GameScene scene) => Numbers(scene).Select(number => TypeOf(number.color)).ToArray();

    /// <summary>The type whose colour the scene set on the damage types handler.</summary>
    private static DamageType TypeOf(Color color)
        => Enum.GetValues<DamageType>().Single(type => typeof(DamageTypesHandler).GetProperty(type + "DamageColor", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(GameSystems.Singleton.DamageTypesHandler) is Color set && set.r == color.r && set.g == color.g && set.b == color.b);

    private static BaseVFX VFXInstance(BaseActiveAbility ability, string field, int index = 0)
    {
        // The field may hold one VFX holder or an array of them; index picks from an array and is
        // ignored otherwise.
        object vfx = ability.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ability);
        vfx = vfx is Array array ? array.GetValue(index) : vfx;
        // The holder's public Instance property gives the live effect.
        return (BaseVFX)vfx.GetType().GetProperty("Instance").GetValue(vfx);
    }
}
