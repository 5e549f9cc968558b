/*
 * Shared extension helpers: pixel-grid snapping against the camera's pixel size, a wait-then-run
 * helper, state machine tick forwarding, ability state checks, and float and vector math.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

public static class UtilityMethods
{
    public static void SnapToPixelGrid(this Transform transform)
    {
        transform.position = GetPixelGridSnappedPosition(transform.position);
    }

    public static void SnapToPixelGrid(this ref Vector3 vector)
    {
        vector = GetPixelGridSnappedPosition(vector);
    }

    /// <summary>
    /// Floors each axis to a multiple of the pixel size; with 0.0625, x 1.1 becomes 1.0625 and
    /// -0.01 becomes -0.0625. Needs CameraHandler.Singleton to exist.
    /// </summary>
    public static Vector3 GetPixelGridSnappedPosition(Vector3 vector)
    {
        var pixelSize = CameraHandler.Singleton.PixelSize;

        return new Vector3
        (
            x: pixelSize * Mathf.Floor(vector.x / pixelSize),
            y: pixelSize * Mathf.Floor(vector.y / pixelSize),
            z: pixelSize * Mathf.Floor(vector.z / pixelSize)
        );
    }

    /// <summary>
    /// Snaps the transform of every active mesh and sprite renderer found.
    /// </summary>
    public static void SnapAllGraphicsTransformsToPixelGrid()
    {
        var mrs = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
        var srs = UnityEngine.Object.FindObjectsOfType<SpriteRenderer>();

        foreach (var renderer in mrs)
        {
            renderer.transform.SnapToPixelGrid();
        }

        foreach (var renderer in srs)
        {
            renderer.transform.SnapToPixelGrid();
        }
    }

    /// <summary>
    /// The predicate is polled in a tight loop on a thread-pool task until it returns true, and the
    /// callback runs after the await. Because the method is async void, callers cannot await it.
    /// </summary>
    public static async void ExecuteUponExpressionIsTrue(this UtilityClasses.BoolExpression boolExpression, Action callback)
    {
        await Task.Run(() => { while (!boolExpression.Invoke()); });

        callback?.Invoke();
    }

    /// <summary>
    /// Each tick invokes the AnyState hook first, then the current state's; a null current state is
    /// skipped.
    /// </summary>
    public static void UpdateStateMachine(this IStateMachine stateMachine)
    {
        stateMachine.StateMachineHandler.AnyState.Update?.Invoke();
        stateMachine.StateMachineHandler.CurrentState?.Update?.Invoke();
    }

    public static void FixUpdateStateMachine(this IStateMachine stateMachine)
    {
        stateMachine.StateMachineHandler.AnyState.FixedUpdate?.Invoke();
        stateMachine.StateMachineHandler.CurrentState?.FixedUpdate?.Invoke();
    }

    public static void LateUpdateStateMachine(this IStateMachine stateMachine)
    {
        stateMachine.StateMachineHandler.AnyState.LateUpdate?.Invoke();
        stateMachine.StateMachineHandler.CurrentState?.LateUpdate?.Invoke();
    }

    /// <summary>
    /// Rotates about the z axis; 90 degrees turns (1, 0) into (0, 1).
    /// </summary>
    public static void RotateDegrees(this ref Vector2 vector, float degrees)
        => vector = Quaternion.Euler(0f, 0f, degrees) * vector;

    public static bool IsActive(this BaseActiveAbility ability)
        => ability.StateMachineHandler.CurrentState == ability.StateMachineHandler.TryGetState("Active");

    public static bool IsReady(this BaseActiveAbility ability)
        => ability.StateMachineHandler.CurrentState == ability.StateMachineHandler.TryGetState("Ready");

    /// <summary>
    /// Linear remap without clamping: 5 from 0..10 to 100..200 gives 150, and 15 gives 250. A
    /// zero-width source range divides by zero.
    /// </summary>
    public static float Remap(this float from, float fromMin, float fromMax, float toMin, float toMax)
    {
        var fromAbsoluteLength = from - fromMin;
        var fromMaxAbsolute = fromMax - fromMin;

        var normalizedValue = fromAbsoluteLength / fromMaxAbsolute;

        var toMaxAbsolute = toMax - toMin;

        return toMaxAbsolute * normalizedValue + toMin;
    }

    /// <summary>
    /// Keeps the fractional part with its sign: 1.3 becomes 0.3, and -1.25 becomes -0.25.
    /// </summary>
    public static void LeaveOnlyFloatingValue(this ref float original)
        => original -= (float) Math.Truncate(original);

    /// <summary>
    /// True when the layer's bit is already set in the mask.
    /// </summary>
    public static bool Contains(this LayerMask mask, int layer)
        => mask == (mask | (1 << layer));

    /// <summary>
    /// Strict and order-independent: the product is positive only strictly between a and b, so 5 is
    /// in range for (10, 0) but 0 and 10 are not.
    /// </summary>
    public static bool InRange(this float value, float a, float b)
        => (value - a) * (b - value) > 0;

    public static bool InArea(this Vector2 point, Vector2 areaStart, Vector2 areaEnd)
        => (point.x).InRange(areaStart.x, areaEnd.x) && (point.y).InRange(areaStart.y, areaEnd.y);

    /// <summary>
    /// Euclidean distance between the points; taking absolute values first does not change the
    /// squares.
    /// </summary>
    public static float FastDistance(Vector3 a, Vector3 b)
    {
        var dif = new Vector3()
        {
            x = Mathf.Abs(a.x - b.x),
            y = Mathf.Abs(a.y - b.y),
            z = Mathf.Abs(a.z - b.z)
        };

        return Mathf.Sqrt((dif.x * dif.x) + (dif.y * dif.y) + (dif.z * dif.z));
    }
}
