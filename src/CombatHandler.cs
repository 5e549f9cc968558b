/*
 * Keeps the registry of combat units and pushes melee NPCs apart on each fixed step so that crowds
 * spread out. Units join and leave through Handle and StopHandling, which rebuild a position array
 * and a round-robin queue. The fixed-step pass refreshes every position, then processes up to
 * fifty queued units, adding up repulsion from every unit within range and handing the result to
 * the NPC. The constructor waits for the game state machine before attaching that pass to the
 * GameCycle state.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class CombatHandler
{
    #region Singleton Handling
    private static CombatHandler _singleton;
    public static CombatHandler Singleton
    {
        get
        {
            return _singleton;
        }
        private set
        {
            // A second instance only logs a warning; the newer one still replaces the stored
            // singleton.
            if (_singleton != null)
            {
                Debug.LogWarning("Tried creating another Singleton for: " + nameof(CombatHandler));
            }

            _singleton = value;
        }
    }
    #endregion

    #region Initialization Properties
    private List<Unit> _activeUnits;
    #endregion

    #region Misc Properties
    private Vector3[] _pushSources;
    private const float _pushDistance = 3.67f;
    /// <summary>
    /// Exposes the rotating push queue, so the enumeration order shifts as fixed steps move units
    /// to the back.
    /// </summary>
    public IEnumerable<Unit> ActiveUnits { get { return _pushQueue; } }

    private Queue<Unit> _pushQueue = new Queue<Unit>();
    private const int _unitsUpdateClusterSize = 50;
    #endregion

    public CombatHandler()
    {
        _activeUnits = new List<Unit>();

        // push-related
        UtilityMethods.ExecuteUponExpressionIsTrue(new UtilityClasses.BoolExpression(() =>
        {
            // Deferred because this object is built during GameSystems setup, before the singleton
            // and its state machine exist.
            return GameSystems.Singleton != null && GameSystems.Singleton.StateMachineHandler != null;
        }), () =>
        {
            GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnFixedUpdate += UpdatePushAreasAndVectors;
        });

        Singleton = this;
    }

    public void Handle(Unit unit)
    {
        _activeUnits.Add(unit);
        UpdatePushSources();
    }

    public void StopHandling(Unit unit)
    {
        _activeUnits.Remove(unit);
        UpdatePushSources();
    }

    private void UpdatePushSources()
    {
        // Both are rebuilt in list order, so _pushSources[i] and the queue start out aligned with
        // _activeUnits.
        var activeUnits = _activeUnits.ToArray();
        _pushSources = new Vector3[activeUnits.Length];
        _pushQueue = new Queue<Unit>();

        for (int i = 0; i < activeUnits.Length; i++)
        {
            var unit = activeUnits[i];
            _pushSources[i] = unit.transform.position;
            _pushQueue.Enqueue(unit);
        }
    }

    private void UpdatePushAreasAndVectors()
    {
        if (_pushSources == null)
        {
            return;
        }

        var activeUnits = _activeUnits.ToArray();
        int activeUnitsLength = activeUnits.Length;
        // Caps the work per fixed step at 50 units; with 120 units, each melee NPC is pushed about
        // every third step.
        int upperBound = activeUnitsLength < _unitsUpdateClusterSize ? activeUnitsLength : _unitsUpdateClusterSize;

        for (int i = 0; i < activeUnits.Length; i++)
        {
            var unit = activeUnits[i];
            _pushSources[i] = unit.transform.position;
        }

        for (int i = 0; i < upperBound; i++)
        {
            var unit = _pushQueue.Dequeue();

            // Non-melee units are moved back into the queue and still use up one of the step's
            // slots, but they act as push sources for others.
            if (unit is not MeleeNPC meleeNPC)
            {
                _pushQueue.Enqueue(unit);

                continue;
            }

            var transform = meleeNPC.transform;
            var pushVector = Vector3.zero;

            foreach (var pushSource in _pushSources)
            {
                float distance = UtilityMethods.FastDistance(transform.position, pushSource);

                if (distance <= _pushDistance)
                {
                    // Quadratic falloff: at half range, 1.835 units, the weight is 0.25 * 0.5 =
                    // 0.125, and at the edge of the range it is 0. A unit's own entry sits at
                    // distance 0, but its normalized zero vector adds nothing.
                    float multiplier = Mathf.Pow(1f - (distance / _pushDistance), 2f);

                    pushVector += (transform.position - pushSource).normalized * multiplier * 0.5f;
                }
            }

            // Only the ground-plane x and z parts are passed on.
            meleeNPC.ApplyPush(new Vector2(pushVector.x, pushVector.z));

            _pushQueue.Enqueue(unit);
        }
    }
}
