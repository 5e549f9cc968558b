/*
 * Drives a loaded session with elapsed time and held keys and checks game-wide behaviour. That
 * covers the startup state and timer, player movement and its sprites, camera tracking in pixel
 * steps, the minimap icon, bind labels, the day cycle, cloud shadows and snapping to the pixel
 * grid. TestScene.Hold takes a duration plus any keys held during it. GameRulesTests covers
 * StateMachineHandler and DelayedCallback on their own, without a player.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class SessionTests
{
    [Fact]
    public void SessionStartBuildsTheModulesAndCountsTheTimerUp()
    {
        var scene = TestScene.Load();
        var gameSystems = GameSystems.Singleton;

        Assert.Same(scene.GameSystems, gameSystems);
        // The session's state machine must already be in GameCycle.
        Assert.Same(gameSystems.StateMachineHandler.TryGetState("GameCycle"), gameSystems.StateMachineHandler.CurrentState);
        Assert.NotNull(InputHandler.Singleton);
        Assert.NotNull(CombatHandler.Singleton);
        Assert.Equal(FilterMode.Point, scene.Font.material.mainTexture.filterMode);
        // The font must sample with point filtering, and the camera must render both depth and
        // depth-normals textures.
        Assert.Equal(DepthTextureMode.Depth | DepthTextureMode.DepthNormals, scene.Camera.depthTextureMode);

        TestScene.Hold(2.1f);
        // 2.1 seconds shows as whole, zero-padded minutes and seconds.
        Assert.Equal("00 : 02", scene.TimerLabel.text);
        Assert.Empty(TestScene.Errors);
    }

    [Fact]
    public void ArrowKeysMoveThePlayerWithRunAndIdleAnimationsAndFacing()
    {
        var scene = TestScene.Load();
        var movement = scene.Player.MovementHandler.StateMachineHandler;

        TestScene.Hold(1f, KeyCode.RightArrow);
        // One second of the right arrow moves the player between 4.5 and 5.1 units on x.
        Assert.InRange(scene.Player.transform.position.x, 4.5f, 5.1f);
        Assert.Same(movement.TryGetState("Moving"), movement.CurrentState);
        Assert.StartsWith("cain_run_", scene.PlayerSprite.sprite.name);
        Assert.False(scene.PlayerSprite.flipX);

        TestScene.Hold(0.5f, KeyCode.LeftArrow, KeyCode.UpArrow);
        // Holding left flips the sprite to face left, while up moves the player along z.
        Assert.True(scene.PlayerSprite.flipX);
        Assert.InRange(scene.Player.transform.position.z, 1.5f, 1.8f);

        TestScene.Hold(0.3f);
        Assert.Same(movement.TryGetState("Idle"), movement.CurrentState);
        // Three idle tenths of a second must be enough to return to Idle with zero velocity.
        Assert.Equal(Vector3.zero, scene.Player.MovementHandler.Rigidbody.velocity);
        Assert.StartsWith("cain_idle_", scene.PlayerSprite.sprite.name);
    }

    [Fact]
    public void CameraFollowsThePlayerInPixelStepsWithViewportCompensation()
    {
        var scene = TestScene.Load();
        var start = scene.Camera.transform.position;
        // The camera moves in steps of two pixels.
        float step = CameraHandler.Singleton.PixelSize * 2f;

        TestScene.Hold(1.5f, KeyCode.RightArrow);
        var moved = scene.Camera.transform.position - start;
        Assert.InRange(moved.x, 2f, scene.Player.transform.position.x);
        // The distance moved must be a whole number of steps to two decimals. For example, with a
        // step of 0.125, a move of 2.5 is 20 steps.
        Assert.Equal(0f, Mathf.Abs(moved.x / step - Mathf.RoundToInt(moved.x / step)), 2);
        // The viewport is offset while the camera moves in whole steps.
        Assert.NotEqual(Vector2.zero, scene.Viewport.anchoredPosition);

        TestScene.Hold(3f);
        // After three idle seconds, the camera has caught up with the player to within 0.3.
        Assert.InRange(scene.Camera.transform.position.x - start.x, scene.Player.transform.position.x - 0.3f, scene.Player.transform.position.x + 0.3f);

        var held = scene.Camera.transform.position;
        EngineHost.Invoke(() => CameraHandler.Singleton.TrackingHandler.RemoveTracking(scene.Player.transform));
        TestScene.Hold(0.5f, KeyCode.RightArrow);
        // Once the player is removed from tracking, the camera stays put while the player keeps
        // moving.
        Assert.Equal(held, scene.Camera.transform.position);
        Assert.Empty(TestScene.Errors);
    }

    [Fact]
    public void CameraStaysInsideTheDeadZoneAndFollowsOnceOutOfIt()
    {
        var scene = TestScene.Load();
        var start = scene.Camera.transform.position;

        TestScene.Hold(0.15f, KeyCode.RightArrow);
        TestScene.Hold(1f);
        // A 0.15-second move leaves the player inside the dead zone, so the camera does not move
        // at all.
        Assert.Equal(start, scene.Camera.transform.position);

        TestScene.Hold(0.1f, KeyCode.RightArrow);
        TestScene.Hold(1f);
        // Another tenth of a second carries the player past the dead zone, and the camera follows.
        Assert.True(scene.Camera.transform.position.x > start.x);
    }

    [Fact]
    public void MinimapIconFollowsThePlayer()
    {
        var scene = TestScene.Load();
        var icon = scene.MinimapIcon.rectTransform;
        Assert.Equal(new Vector2(250f, 110f), icon.anchoredPosition);

        TestScene.Hold(2f, KeyCode.UpArrow);
        Assert.Equal(250f, icon.anchoredPosition.x, 2);
        // The icon's y shifts one to one with the player's z, while x stays at 250.
        Assert.Equal(110f + scene.Player.transform.position.z, icon.anchoredPosition.y, 2);
    }

    [Fact]
    public void BindLabelsShowEachAbilityAndMenuKeyWithCustomTitles()
    {
        var scene = TestScene.Load();

        // Labels follow this order: ability keys first, then the two menu keys.
        Assert.Equal(new[] { "SPACE", "SHIFT", "W", "E", "Q", "R", "I", "K" }, scene.BindLabels.Select(label => label.text));
    }

    [Fact]
    public void SunColourFollowsTheDayAndNightCycle()
    {
        var scene = TestScene.Load();
        var dawn = scene.Sun.color;
        Assert.True(DynamicDayTimeHandler.Singleton.DayTime);

        TestScene.Hold(20f);
        Assert.NotEqual(dawn, scene.Sun.color);
        // The sun colour changes within the first 20 seconds, but it is still day.
        Assert.True(DynamicDayTimeHandler.Singleton.DayTime);

        TestScene.Hold(20f);
        // By 40 seconds the cycle has reached night.
        Assert.False(DynamicDayTimeHandler.Singleton.DayTime);
    }

    [Fact]
    public void CloudShadowsFollowTheCamera()
    {
        var scene = TestScene.Load();
        var offset = scene.CloudShadows.position - scene.Camera.transform.position;

        TestScene.Hold(2f, KeyCode.RightArrow, KeyCode.UpArrow);
        TestScene.Hold(2f);
        Assert.True(scene.Camera.transform.position.x > 5f);
        var now = scene.CloudShadows.position - scene.Camera.transform.position;
        Assert.Equal(offset.x, now.x, 3);
        Assert.Equal(offset.z, now.z, 3);
        // The shadows keep their x and z offset from the camera and stay at a fixed height of 20.
        Assert.Equal(20f, scene.CloudShadows.position.y);
    }

    [Fact]
    public void SnapAllGraphicsPutsEveryRendererOnThePixelGrid()
    {
        var scene = TestScene.Load();
        scene.PlayerSprite.transform.position = new Vector3(0.3f, 0.71f, -1.05f);

        EngineHost.Invoke(UtilityMethods.SnapAllGraphicsTransformsToPixelGrid);

        float pixel = CameraHandler.Singleton.PixelSize;
        var snapped = scene.PlayerSprite.transform.position;
        // Each coordinate is floored to a multiple of PixelSize. With a pixel of 0.0625, 0.3
        // becomes 0.25 and -1.05 becomes -1.0625.
        Assert.Equal(new Vector3(pixel * Mathf.Floor(0.3f / pixel), pixel * Mathf.Floor(0.71f / pixel), pixel * Mathf.Floor(-1.05f / pixel)), snapped);
    }
}

public class GameRulesTests
{
    [Fact]
    public void StateMachineRaisesEveryChangeAlsoToTheCurrentStateAndDisposes()
    {
        // The machine is built from the Idle and Moving states, and AnyState is added alongside
        // them.
        var machine = new StateMachineHandler("Idle", "Moving");
        var changes = 0;
        machine.OnStateChanged += _ => changes++;
        machine.AnyState.OnUpdate += () => { };

        machine.SetState("Idle");
        machine.SetState("Idle");
        machine.SetState(UtilityData.AbilityState.Ready);

        // Every call raises OnStateChanged, including a repeat of Idle and an AbilityState value.
        // After that last value, CurrentState is null.
        Assert.Equal(3, changes);
        Assert.Null(machine.CurrentState);
        Assert.Same(machine.AnyState, machine.TryGetState("AnyState"));

        machine.Dispose();
        machine.SetState("Moving");
        Assert.Equal(3, changes);
        // After Dispose, SetState raises nothing and AnyState's Update delegate is cleared.
        Assert.Null(machine.AnyState.Update);
    }

    [Fact]
    public void DelayedCallbackFiresOnceAtItsTimeAndNotAfterForceStop()
    {
        TestScene.Load();
        int fired = 0, stopped = 0;
        EngineHost.Invoke(() =>
        {
            // The callback is due half a second after now.
            new DelayedCallback(Time.time + 0.5f).OnTriggered += () => fired++;
            var stop = new DelayedCallback(Time.fixedTime + 0.5f, true);
            stop.OnTriggered += () => stopped++;
            // This callback uses fixed time and the extra flag. ForceStop must keep it from ever
            // firing.
            stop.ForceStop();
        });

        TestScene.Hold(0.3f);
        Assert.Equal(0, fired);
        TestScene.Hold(1f);
        // The first callback has not fired at 0.3 seconds, and it has fired exactly once by 1.3
        // seconds.
        Assert.Equal(1, fired);
        Assert.Equal(0, stopped);
    }
}
