/*
 * Holds an ability's display data and cooldown length, and tracks its phase with a state machine
 * of Ready, Active and Cooldown. Initialize builds that machine in Ready, subscribes Update and
 * FixedUpdate to the "GameCycle" state's late and fixed update events so subclasses tick with the
 * game loop, and then calls OnInitialized. Entering Cooldown schedules a DelayedCallback that puts
 * the machine back into Ready after CooldownTime. Subclasses supply activation, interruption and
 * per-tick behaviour by overriding the virtual members, and act for the unit passed to SetOwner.
 */
using System;
using UnityEngine;

public abstract class BaseActiveAbility : ScriptableObject, IStateMachine
{
    [field: SerializeField] public string Name { get; private set; }
    [field: SerializeField, TextArea] public string Description { get; private set; }
    [field: SerializeField] public Sprite Icon { get; private set; }
    [field: SerializeField] public float CooldownTime { get; private set; }

    /// <summary>
    /// Null until SetOwner is called.
    /// </summary>
    protected Unit _owner;

    public StateMachineHandler StateMachineHandler { get; private set; }

    public virtual void Initialize()
    {
        // Built first so StateMachineHandler is already set when the GameCycle hooks and
        // OnInitialized run.
        InitializeStateMachine();

        var gameCycleState = GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle");
        gameCycleState.OnLateUpdate += Update;
        gameCycleState.OnFixedUpdate += FixedUpdate;

        OnInitialized();
    }

    public void SetOwner(Unit owner)
    {
        _owner = owner;
    }

    private void InitializeStateMachine()
    {
        StateMachineHandler = new StateMachineHandler("Ready", "Active", "Cooldown");
        StateMachineHandler.SetState("Ready");
        // Any transition into Cooldown starts the timer, whatever state it came from.
        StateMachineHandler.OnStateChanged += (state) => 
        { 
            if (state == StateMachineHandler.TryGetState("Cooldown"))
            {
                PutOnCooldown();
            }
        };
    }

    public virtual bool TryActivate() { return false; }
    public virtual bool IsInterruptible() { return false; }
    public virtual void Interrupt() { }
    protected virtual void Update() { }
    protected virtual void FixedUpdate() { }
    protected virtual void OnInitialized() { }

    private void PutOnCooldown()
    {
        // The trigger time is absolute: at Time.time 10 with CooldownTime 2.5, the ability returns
        // to Ready at 12.5.
        var cooldownFinished = new DelayedCallback(Time.time + CooldownTime, false);
        cooldownFinished.OnTriggered += () => 
        { 
            StateMachineHandler.SetState("Ready"); 
        };
    }

    [Serializable]
    protected sealed class Step
    {
        [field: SerializeField] public Vector2 Direction { get; private set; }
        [field: SerializeField] public Sprite StepFrame { get; private set; }
        [field: SerializeField] public float Velocity { get; private set; }
        [field: SerializeField] public float Duration { get; private set; }
    }

    [Serializable]
    protected sealed class VFX
    {
        [field: SerializeField] public GameObject Prefab { get; private set; }
        [field: SerializeField] public GameObject PrefabFlipped { get; private set; }
        [field: SerializeField] public Vector3 Offset { get; private set; }

        public BaseVFX Instance { get; private set; }
        public BaseVFX InstanceFlipped { get; private set; }

        /// <summary>
        /// Returns false and keeps the existing objects when Instance is already set, so repeated
        /// calls do not spawn duplicates; only Instance is checked.
        /// </summary>
        public bool TryCreateInstances()
        {
            if (Instance != null)
            {
                return false;
            }

            Instance = UnityEngine.Object.Instantiate(Prefab).GetComponent<BaseVFX>();
            InstanceFlipped = UnityEngine.Object.Instantiate(PrefabFlipped).GetComponent<BaseVFX>();

            return true;
        }
    }
}
