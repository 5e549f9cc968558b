/*
 * Moves a melee enemy toward the player and stops it beside them. DefaultMeleeNPCBehaviour works
 * on the horizontal plane, with world z as the vector's y. MeleeNPC asks it for a direction on
 * each read of MoveDirection, passing its target, the latest push from ApplyPush and its smoothed
 * x velocity by reference. InitializeNPC sets up randomized data and health, then the movement and
 * graphics modules, then targeting and a fixed-step range check that raises the stop flag. Lethal
 * damage kills the unit, plays its death animation and destroys its data copy.
 */
using UnityEngine;
using UtilityClasses;
using static DamageTypesHandler;

public static class DefaultMeleeNPCBehaviour
{
    const float _xVelocityInterpolation = 5f;


    /// <summary>
    /// Compares horizontal distance only and ignores height. For example, self at x 0, z 0 and the
    /// player at x 6, z 8 are 10 apart, which is inside a reach of 11.
    /// </summary>
    public static bool PlayerIsOutOfReach(Transform self, float reachDistance)
    {
        return
            Vector2.Distance(
                new Vector2(self.position.x, self.position.z),
                new Vector2(PlayerCharacterHandler.Singleton.transform.position.x, PlayerCharacterHandler.Singleton.transform.position.z)
            ) > reachDistance;
    }

    public static Vector2 GetDeSpawnMoveVector(Transform self)
    {
        Vector3 vectorBetweenThemAndPlayer = PlayerCharacterHandler.Singleton.transform.position - self.position;

        return - new Vector2(vectorBetweenThemAndPlayer.x, vectorBetweenThemAndPlayer.z).normalized;
    }

    /// <summary>
    /// Steers along an arc instead of straight at the target, so the unit arrives at the target's
    /// side. xVelocity carries the previous smoothed x speed in and the new one out, and it is left
    /// unchanged when the method returns zero.
    /// </summary>
    public static Vector2 GetMoveDirection(Transform self, in Target target, Vector2 antiOverlapPushVector, ref float xVelocity)
    {
        Vector2 targetPosition = new Vector2(target.Unit.transform.position.x + target.Offset.x, target.Unit.transform.position.z + target.Offset.z);
        Vector2 currentPosition = new Vector2(self.position.x, self.position.z);

        Vector2 vectorBetweenThemAndPlayer = currentPosition - targetPosition;

        // Handling divide by 0:
        if (vectorBetweenThemAndPlayer.y == 0f)
        {
            // With equal z the arc has no defined centre, so the unit heads straight at the target
            // and its x velocity snaps to that direction's x. If both points coincide, normalized
            // gives a zero vector.
            Vector2 idleDirection = (targetPosition - currentPosition).normalized;
            xVelocity = idleDirection.x;

            return idleDirection;
        }


        Vector2 semiVector = vectorBetweenThemAndPlayer / 2;

        const float rightAngle = 90;


        // Call v the offset from target to self. If RotateDegrees turns counter-clockwise, this
        // scaled, rotated half-vector has y equal to v.x²/(2·v.y), and the middle point below is
        // the centre, on the target's vertical line, of the circle through both positions.
        // Example: target (0,0) and self (2,2) give half-vector (1,1), rotated (-1,1), scale 1 and
        // middle point (0,2), which is 2 from both.
        Vector2 perpendicularSemiVector = semiVector;
        perpendicularSemiVector.RotateDegrees(rightAngle);
        perpendicularSemiVector *= vectorBetweenThemAndPlayer.x / vectorBetweenThemAndPlayer.y;


        Vector2 middlePoint = new Vector2(targetPosition.x, targetPosition.y + perpendicularSemiVector.y + semiVector.y);
        Vector2 perpendicularDirectionToPlayer = currentPosition - middlePoint;


        // In that case, turning the radius by 270 or 90 degrees gives the tangent toward the
        // target. In the example the signs match, so (2,0) turns to (0,-1), which runs down the
        // circle to (0,0) and arrives moving along x.
        perpendicularDirectionToPlayer.RotateDegrees(Mathf.Sign(vectorBetweenThemAndPlayer.x) == Mathf.Sign(vectorBetweenThemAndPlayer.y) ? 270 : 90);
        perpendicularDirectionToPlayer.Normalize();


        // The push is capped at length 1, so it weighs at most as much as the unit-length arc
        // direction.
        if (antiOverlapPushVector.magnitude > 1f)
        {
            antiOverlapPushVector.Normalize();
        }

        Vector2 finalMoveDirection = (perpendicularDirectionToPlayer + antiOverlapPushVector).normalized;


        if (finalMoveDirection.magnitude > 1f)
        {
            finalMoveDirection.Normalize();
        }

        // Two unit vectors 1.25 apart are about 77 degrees apart. When the push bends the path
        // that far off the arc, the unit stands still for this query.
        if (Vector2.Distance(finalMoveDirection, perpendicularDirectionToPlayer) >= 1.25f)
        {
            return Vector2.zero;
        }


        // Smooths the x speed toward the new direction at rate 5 per second. With a 0.02 s step,
        // 0.2 heading toward -1 gets t 0.1 and becomes 0.08.
        float nextXVelocity = Mathf.Lerp(xVelocity, finalMoveDirection.x, _xVelocityInterpolation * Time.deltaTime);

        // If smoothing would cross zero, the value jumps to 0.5 on the new side instead of
        // lingering near zero. For example, 0.05 toward -1 gives -0.055, which is raised to -0.5.
        // Mathf.Sign treats 0 as positive.
        if (Mathf.Sign(nextXVelocity) != Mathf.Sign(xVelocity) && Mathf.Abs(nextXVelocity) < 0.5f)
        {
            nextXVelocity = Mathf.Sign(nextXVelocity) * 0.5f;
        }

        xVelocity = nextXVelocity;

        return finalMoveDirection;
    }

    /// <summary>
    /// Same arc steering as GetMoveDirection, but the push is scaled by 0.75 instead of capped, and
    /// no angle check stops the unit, so a long push vector dominates the result.
    /// </summary>
    public static Vector2 GetMoveDirectionAlternative(Transform self, in Target target, Vector2 antiOverlapPushVector, ref float xVelocity)
    {
        Vector2 targetPosition = new Vector2(target.Unit.transform.position.x + target.Offset.x, target.Unit.transform.position.z + target.Offset.z);
        Vector2 currentPosition = new Vector2(self.position.x, self.position.z);

        Vector2 vectorBetweenThemAndPlayer = currentPosition - targetPosition;

        // Handling divide by 0:
        if (vectorBetweenThemAndPlayer.y == 0f)
        {
            Vector2 idleDirection = (targetPosition - currentPosition).normalized;
            xVelocity = idleDirection.x;

            return idleDirection;
        }


        Vector2 semiVector = vectorBetweenThemAndPlayer / 2;

        const float rightAngle = 90;


        Vector2 perpendicularSemiVector = semiVector;
        perpendicularSemiVector.RotateDegrees(rightAngle);
        perpendicularSemiVector *= vectorBetweenThemAndPlayer.x / vectorBetweenThemAndPlayer.y;


        Vector2 middlePoint = new Vector2(targetPosition.x, targetPosition.y + perpendicularSemiVector.y + semiVector.y);
        Vector2 perpendicularDirectionToPlayer = currentPosition - middlePoint;


        perpendicularDirectionToPlayer.RotateDegrees(Mathf.Sign(vectorBetweenThemAndPlayer.x) == Mathf.Sign(vectorBetweenThemAndPlayer.y) ? 270 : 90);
        perpendicularDirectionToPlayer.Normalize();


        Vector2 finalMoveDirection = (perpendicularDirectionToPlayer + (antiOverlapPushVector * .75f)).normalized;
        
        if (finalMoveDirection.magnitude > 1f)
        {
            finalMoveDirection.Normalize();
        }

        
        float nextXVelocity = Mathf.Lerp(xVelocity, finalMoveDirection.x, _xVelocityInterpolation * Time.deltaTime);

        if (Mathf.Sign(nextXVelocity) != Mathf.Sign(xVelocity) && Mathf.Abs(nextXVelocity) < 0.5f)
        {
            nextXVelocity = Mathf.Sign(nextXVelocity) * 0.5f;
        }

        xVelocity = nextXVelocity;

        return finalMoveDirection;
    }
}

public class MeleeNPC : Unit, IMoving, ISpriteGraphics, INPC
{
    static Vector3 _lastOffset = Vector3.zero;

    float _xVelocity;

    protected const float _nearbyUnitsDistance = 3f;
    protected int _unitBodyLayer;
    protected const int _maxAttackersAtOnce = 8;

    private const float _reachDistance = 11f;
    private const float _disposeDistance = 13f;

    /// <summary>
    /// Keeps the latest push from ApplyPush for every later direction query until it is replaced.
    /// InitializeBehaviour resets it to zero.
    /// </summary>
    Vector2 _pushVector = Vector2.zero;

    #region Inspector Variables
    /// <summary>
    /// Acts as the stop signal: DecideTargetAction sets it while the target is in attack range, and
    /// GetMoveDirection then returns zero.
    /// </summary>
    [HideInInspector] public bool _DEBUG_STOPMOVE;
    #endregion


    [field: Header("Unit Data")]
    [field: SerializeField] public NPCData NPCData { get; set; }
    public override UnitData UnitData => NPCData;
    public bool Reusable { get; private set; }

    [field: Header("Movement Handling")]
    public UnitMovementHandler MovementHandler { get; private set; }
    public Vector2 MoveDirection => GetMoveDirection();
    public float Velocity => UnitData.MoveSpeed;
    public override SpriteAnimationData IdleAnimation => NPCData.IdleAnimation;
    public override SpriteAnimationData RunAnimation => NPCData.RunAnimation;
    public float xVelocity => _xVelocity;

    [field: Header("Combat Handling")]
    public Target Target { get; protected set; }


    public void InitializeNPC()
    {
        InitializeUnitData();
        InitializeModules();
        InitializeBehaviour();
    }

    protected override void InitializeUnitData()
    {
        Reusable = false;

        // Replaces the field with a randomized copy, so Health uses the rolled BaseHealth, and the
        // Destroy in KillSelf removes this copy rather than the asset.
        NPCData = NPCData.CreateInstance() as NPCData;
        if (NPCData != null)
        {
            Health = NPCData.BaseHealth;
        }
        else
        {
            throw new System.Exception(name + " has it's NPCData being null!");
        }

        base.InitializeUnitData();
    }

    protected void InitializeModules()
    {
        // Both modules are created only when missing, so calling this again on the same object
        // keeps the existing handlers.
        if (MovementHandler == null)
        {
            MovementHandler = new UnitMovementHandler(GetComponent<Rigidbody>(), StateMachineHandler.TryGetState("Controlled"), StateMachineHandler, this);
        }

        if (GraphicsHandler.SpriteFrameAnimator == null)
        {
            GraphicsHandler.Initialize(this);
        }
    }

    protected void InitializeBehaviour()
    {
        _unitBodyLayer = LayerMask.GetMask("Unit Body");
        _pushVector = Vector2.zero;

        TryChooseTarget();
        // DecideTargetAction runs only during the Controlled state's fixed updates, and the OnDied
        // handler removes it. Because KillSelf clears OnDied after firing it, a later
        // initialization adds fresh subscriptions.
        StateMachineHandler.TryGetState("Controlled").OnFixedUpdate += DecideTargetAction;

        OnDied += () => StateMachineHandler.TryGetState("Controlled").OnFixedUpdate -= DecideTargetAction;

        UtilityMethods.ExecuteUponExpressionIsTrue(
            () => CombatHandler.Singleton != null,
            () => 
            {
                CombatHandler.Singleton.Handle(this);
                OnDied += () => CombatHandler.Singleton.StopHandling(this);
            }
        );
    }

    protected virtual void DecideTargetAction()
    {
        if (CanAttackTarget())
        {
            _DEBUG_STOPMOVE = true;

            return;
        }

        _DEBUG_STOPMOVE = false;
    }

    protected virtual void TryChooseTarget()
    {
        UtilityMethods.ExecuteUponExpressionIsTrue(
            () => PlayerCharacterHandler.Singleton != null,
            () =>
            {
                PlayerCharacterHandler target = PlayerCharacterHandler.Singleton;

                // The static _lastOffset is shared by every MeleeNPC, so choices alternate:
                // starting from zero, one NPC gets +0.5 on x, the next -0.5, then +0.5 again.
                Vector3 newOffset = _lastOffset == new Vector3(.5f, 0, 0) ? new Vector3(-.5f, 0, 0) : new Vector3(.5f, 0, 0);

                Target newTarget = new Target(target, newOffset);

                _lastOffset = newOffset;

                Target = newTarget;
            }
        );
    }

    public void ApplyPush(Vector2 pushVector)
    {
        _pushVector = pushVector;
    }

    protected virtual Vector2 GetMoveDirection()
    {
        if (_DEBUG_STOPMOVE)
        {
            return Vector2.zero;
        }

        if (Target == null)
        {
            return Vector2.zero;
        }

        return DefaultMeleeNPCBehaviour.GetMoveDirection(transform, Target, _pushVector, ref _xVelocity);
    }

    protected virtual bool CanAttackTarget()
    {
        return Target != null && IsAroundPosition(Target.Unit.transform.position);
    }

    /// <summary>
    /// The unit counts as around the position when it is under 1 apart on x and under 0.25 on z.
    /// For example, 0.8 and 0.2 passes, while 0.8 and 0.3 does not.
    /// </summary>
    protected virtual bool IsAroundPosition(Vector3 position)
    {
        float xDistance = Mathf.Abs(position.x - transform.position.x);
        bool zIsAround = Mathf.Abs(position.z - transform.position.z) < .25f;

        bool result = zIsAround && xDistance < 1f;

        return result;
    }

    protected virtual bool PlayerIsOutOfReach(float reachDistance)
    {
        return DefaultMeleeNPCBehaviour.PlayerIsOutOfReach(transform, reachDistance);
    }

    public override bool TryApplyDamage(int damageAmount, DamageType damageType, bool skipEffect = false)
    {
        if (!Alive) return false;

        if (damageAmount == 0) return true;

        // Apply Damage:
        Health -= damageAmount;

        GameSystems.Singleton.UIHandler.DamageNumbersHandler.PopDamageNumber(
            this,
            damageAmount.ToString(),
            damageType
        );


        if (!skipEffect)
        {
            GraphicsHandler.FlashWhiteForDuration(0.175f);
        }

        if (Alive) return true;


        // ENEMY HAS DIED NOW
        KillSelf();

        // Unity defers Destroy until the end of the frame, so the NPCData destroyed in KillSelf
        // can still be read here. For example, 30 damage on a base of 50 gives 0.6.
        float damageToHealthRatio = (float)damageAmount / NPCData.BaseHealth;

        PlayChosenDeathAnimation(damageToHealthRatio);
        
        return true;
    }

    public override void Reset()
    {
        transform.localPosition = Vector3.zero;
        GraphicsHandler.SpriteRenderer.transform.localPosition = Vector3.zero;
        StateMachineHandler?.SetState("Controlled");
    }

    private void PlayChosenDeathAnimation(float damageToHealthRatio)
    {
        // Leaving Controlled also stops the fixed-step DecideTargetAction. The pick below is
        // DeathStabAnimation whatever the ratio.
        StateMachineHandler.SetState("Overriden");

        SpriteAnimationData animationToPlay = NPCData.DeathStabAnimation;

        GraphicsHandler.SpriteFrameAnimator.PlayAnimation(animationToPlay);
    }

    public override void KillSelf()
    {
        // Reusable turns true when a DelayedCallback set 5 seconds of fixed time ahead triggers,
        // while OnDied fires now through the base call.
        DelayedCallback reusableCallback = new DelayedCallback(Time.fixedTime + 5f);
        reusableCallback.OnTriggered += () => Reusable = true;

        Destroy(NPCData);

        base.KillSelf();
    }
}
