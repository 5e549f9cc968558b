/*
 * Base for units: it builds a three-state machine in Awake and forwards Update, FixedUpdate and
 * LateUpdate to UtilityMethods. It holds health, rolls damage from the unit's data and tracks the
 * trigger colliders the unit is inside. Subclasses supply UnitData and animations, and override
 * damage, death and reset.
 */
using System.Collections.Generic;
using UnityEngine;
using static DamageTypesHandler;
using UtilityClasses;

public abstract class Unit : MonoBehaviour, IStateMachine
{
    [Header("Combat Handling")]
    protected UnitGroups _currentUnitGroup;
    const float _maxRandomDamageOffset = .2f;

    [field: Header("Unit Data")]
    public StateMachineHandler StateMachineHandler { get; protected set; }

    public virtual UnitData UnitData => null;

    [field: Header("Graphics Handling")]
    [field: SerializeField] public SpriteGraphicsHandler GraphicsHandler { get; protected set; }

    public virtual SpriteAnimationData IdleAnimation => null;
    public virtual SpriteAnimationData RunAnimation => null;


    public int Health { get; protected set; }
    public bool Alive => Health > 0;
    public event System.Action OnDied;

    public int Damage
    {
        get
        {
            // Each read rolls again, with the ratio spanning 0.8 to 1.2. For example, base 10 with
            // offset -0.15 gives 11.5, which rounds to 12.
            float randomDamageOffset = Random.Range(-_maxRandomDamageOffset, _maxRandomDamageOffset);
            float randomDamageRatio = 1 - randomDamageOffset;
            return Mathf.RoundToInt(UnitData.BaseDamage * randomDamageRatio);
        }
    }

    public float Cleave => UnitData.BaseCleave;

    #region Framework
    private void Awake()
    {
        InitializeStateMachine();
        OnAwake();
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
    #endregion


    protected virtual void OnAwake()
    {

    }

    protected virtual void InitializeUnitData()
    {
        _currentUnitGroup = UnitData.DefaultGroup;
    }

    private void InitializeStateMachine()
    {
        StateMachineHandler = new StateMachineHandler(new[] { "Controlled", "AbilityCast", "Overriden" });
        // Units start in Controlled; MeleeNPC, for one, switches to Overriden for its death
        // animation.
        StateMachineHandler.SetState("Controlled");
    }

    public virtual bool TryApplyDamage(int damageAmount, DamageType damageType, bool skipEffect = false)
    { 
        return false;
    }

    public virtual void KillSelf()
    {
        // Clearing after invoking makes each handler run once per death, and subscribers added for
        // one life don't carry into the next.
        OnDied?.Invoke();
        OnDied = null;
    }

    public virtual void Reset()
    {

    }

    #region Collider Triggers
    public List<Collider> ActiveTriggers { get; } = new List<Collider>();
    private void OnTriggerEnter(Collider enteredTrigger)
    {
        ActiveTriggers.Add(enteredTrigger);
    }

    private void OnTriggerExit(Collider exitTrigger)
    {
        // Remove takes out a single matching entry, so a collider entered twice needs two exits to
        // leave the list.
        ActiveTriggers.Remove(exitTrigger);
    }
    #endregion
}
