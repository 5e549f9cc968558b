/*
 * Player unit. On awake it swaps its serialized CharacterData for a fresh instance created from
 * it, starts in the main combat stance, builds its ability and movement modules, and registers as
 * Singleton. Movement direction comes from InputHandler's normalized input. Idle and run
 * animations follow the active combat stance. Starting and finishing an ability cast switches the
 * unit's state machine between AbilityCast and Controlled.
 */
using UnityEngine;
public sealed class PlayerCharacterHandler : Unit, IMoving, ISpriteGraphics, ICharacter
{
	private static PlayerCharacterHandler _singleton;

	public static PlayerCharacterHandler Singleton
	{
		get
		{
			return _singleton;
		}
		private set
		{
			if (_singleton != null)
			{
				Debug.LogWarning("Tried creating another Singleton for: PlayerCharacterHandler");
			}
			_singleton = value;
		}
	}

	[field: SerializeField]
	public CharacterData CharacterData { get; private set; }

	public override UnitData UnitData => CharacterData;

	public UnitMovementHandler MovementHandler { get; private set; }

	/// <summary>
	/// Returns zero when no InputHandler exists. Normalizing keeps diagonal input from being
	/// faster: (1,1) becomes about (0.707, 0.707).
	/// </summary>
	public Vector2 MoveDirection
	{
		get
		{
			InputHandler inputHandler = InputHandler.Singleton;
			if (inputHandler == null)
			{
				return Vector2.zero;
			}
			return inputHandler.InputDirection.normalized;
		}
	}

	public float Velocity => UnitData.MoveSpeed;

	public float xVelocity => MovementHandler.Rigidbody.velocity.x;

	public CombatStanceData ActiveCombatStance { get; private set; }

	public override SpriteAnimationData IdleAnimation => ActiveCombatStance.IdleAnimationData;

	public override SpriteAnimationData RunAnimation => ActiveCombatStance.RunAnimationData;

	public PlayerActiveAbilityHandler PlayerActiveAbilityHandler { get; private set; }

	protected override void OnAwake()
	{
		InitializeUnitData();
		// Runs after InitializeUnitData so the stance is read from the new CharacterData instance.
		ActiveCombatStance = CharacterData.MainCombatStance;
		InstantiateModules();
		// Singleton is set last, so code waiting for it to be non-null finds the modules already
		// built.
		Singleton = this;
	}

	protected override void InitializeUnitData()
	{
		// The copy is made before the base call, so UnitData, which returns CharacterData, already
		// points to the copy while the base method runs.
		CharacterData = CharacterData.CreateInstance() as CharacterData;
		base.InitializeUnitData();
	}

	private void InstantiateModules()
	{
		PlayerActiveAbilityHandler = new PlayerActiveAbilityHandler(this);
		PlayerActiveAbilityHandler.OnAbilityCastStarted += delegate
		{
			StateMachineHandler.SetState("AbilityCast");
		};
		PlayerActiveAbilityHandler.OnAbilityCastFinished += delegate
		{
			StateMachineHandler.SetState("Controlled");
		};
		// Movement is tied to the Controlled state, which the cast-finished handler returns to.
		MovementHandler = new UnitMovementHandler(GetComponent<Rigidbody>(), StateMachineHandler.TryGetState("Controlled"), StateMachineHandler, this);
		GraphicsHandler.Initialize(this);
	}
}
