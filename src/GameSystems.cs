/*
 * Central scene component that builds the game's modules, owns the state machine and forwards
 * Unity's update loops to it. Awake creates the modules in a fixed order and only then publishes
 * the singleton. That is why modules that need the singleton defer their setup until it and the
 * state machine exist.
 */
using UnityEngine;

public sealed class GameSystems : MonoBehaviour, IStateMachine
{
    private static GameSystems _singleton;
    public static GameSystems Singleton
    {
        get
        {
            return _singleton;
        }
        private set
        {
            if (_singleton != null)
            {
                Debug.LogWarning("Tried creating another Singleton for: " + nameof(GameSystems));
            }

            _singleton = value;
        }
    }

    public StateMachineHandler StateMachineHandler { get; private set; }
    public DelayedCallbacksHandler DelayedCallbacksHandler { get; private set; }
    [field: SerializeField] public DamageTypesHandler DamageTypesHandler { get; private set; }
    [field: SerializeField] public UIHandler UIHandler { get; private set; }
    [field: SerializeField] public NPCPoolHandler NPCPoolHandler { get; private set; }
    [field: SerializeField] public EnemySpawningHandler EnemySpawningHandler { get; private set; }
    [field: SerializeField] public FontsHandler FontsHandler { get; private set; }
    [SerializeField] private LocationData _locationData;
    public LocationData LocationData { get; private set; }

    private void Awake()
    {
        InstantiateModules();

        Singleton = this;

        // Must come after the singleton and DelayedCallbacksHandler are set, because the callback
        // registers itself through them. It forces one garbage collection five seconds of fixed
        // time after Awake.
        var delayedCollectCallback = new DelayedCallback(Time.fixedTime + 5f, true);
        delayedCollectCallback.OnTriggered += () => { System.GC.Collect(); };
    }

    private void Update()
    {
        UtilityMethods.UpdateStateMachine(this);
    }

    private void FixedUpdate()
    {
        UtilityMethods.FixUpdateStateMachine(this);
    }

    private void LateUpdate()
    {
        UtilityMethods.LateUpdateStateMachine(this);
    }

    private void InstantiateModules()
    {
        // Modules read LocationData, the object returned by CreateInstance, rather than the
        // serialized field.
        LocationData = _locationData.CreateInstance();

        UIHandler.Initialize();
        NPCPoolHandler.Initialize();
        EnemySpawningHandler.Initialize();

        new BindingsData();
        new InputHandler();
        new CombatHandler();

        DelayedCallbacksHandler = new DelayedCallbacksHandler();

        // The combat and spawning fixed-step work is attached to the GameCycle state entered here.
        StateMachineHandler = new StateMachineHandler(new string[]
        {
            "GameCycle",
            "Paused",
        });

        StateMachineHandler.SetState("GameCycle");

        FontsHandler.SetUpFonts();
    }
}
