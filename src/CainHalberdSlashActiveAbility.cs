/*
 * Runs a two-swing melee combo that alternates slash animations for as long as activation keeps
 * being requested. Each swing deals damage with cleave falloff, hit stutter and camera shake on
 * its trigger frame. TryActivate starts the chain from the Ready state. Each finished animation
 * starts the next swing unless Update has flagged a stop, in which case the state machine moves to
 * Cooldown. Inside a swing, sprite animator frame callbacks drive everything: the trigger frame
 * plays VFX and applies damage through that swing's hit box, and step frames push the owner's
 * rigidbody. Hit boxes are instantiated once in OnInitialized and follow the owner on every
 * Update.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class CainHalberdSlashActiveAbility : BaseActiveAbility
{
    #region Animation Properties
    [SerializeField] private SpriteAnimationData[] _animationSeries;
    [SerializeField] private Sprite[] _interruptibleFrames;
    [SerializeField] private Sprite[] _triggerFrames;
    /// <summary>
    /// Frames on which the owner lunges; ApplyStep turns each one into a rigidbody velocity that
    /// lasts a set time.
    /// </summary>
    [SerializeField] private Step[] _steps;
    #endregion

    #region Slash VFX Properties
    [SerializeField] private VFX[] _VFXes;
    #endregion

    #region Hit-Impact Stutter Properties
    [SerializeField] private float _hitImpactStutterDuration;
    #endregion

    #region Hit-Box Properties
    [SerializeField] private GameObject[] _hitBoxColliders;
    /// <summary>
    /// Runtime copies of _hitBoxColliders, indexed by swing ID just like _hitBoxOffsets,
    /// _damageMultipliers, _VFXes and _impactShakeMultipliers, so each of these arrays needs
    /// entries for swings 0 and 1.
    /// </summary>
    private Collider[] _hitBoxCollidersInstances;
    [SerializeField] private Vector3[] _hitBoxOffsets;
    [SerializeField] private float[] _damageMultipliers;
    #endregion

    #region Camera Shake Properties
    [SerializeField] private Vector2 _minMaxImpactShakeMagnitude;
    [SerializeField] private Vector2 _minMaxImpactShakeDuration;
    [SerializeField] private int _unitsToMaxImpactShake;
    [SerializeField] private float[] _impactShakeMultipliers;
    #endregion

    #region Slash Logic Properties
    /// <summary>
    /// Set by every TryActivate call and cleared by every Update. An Update that finds it already
    /// false sets _forceStop, so the combo keeps chaining only while activation is requested
    /// between consecutive Updates.
    /// </summary>
    private bool _continueCombo;
    private bool _forceStop;
    /// <summary>
    /// Collects the cancel handlers of running steps; Interrupt invokes them and then clears it.
    /// </summary>
    private event System.Action OnInterrupted;
    #endregion

    public override bool TryActivate()
    {
        // While a swing is running, a repeated request only keeps the combo alive for the next
        // swing and reports no new activation.
        if (StateMachineHandler.CurrentState != StateMachineHandler.TryGetState("Ready"))
        {
            _continueCombo = true;
            return false;
        }

        StateMachineHandler.SetState("Active");

        _continueCombo = true;
        // _forceStop is reset only here, so a stopped combo stays stopped until a fresh activation
        // from Ready.
        _forceStop = false;
        PlaySlashAnimation(0);
        return true;
    }

    private void PlaySlashAnimation(int attackNumberInSeries)
    {
        var spriteFrameAnimator = _owner.GetComponent<ISpriteGraphics>().GraphicsHandler.SpriteFrameAnimator;

        var playerModel = _owner.GetComponent<PlayerCharacterHandler>();
        if (playerModel != null && InputHandler.Singleton != null)
        {
            playerModel.GraphicsHandler.TryFlipGraphics(InputHandler.Singleton.LastValidInputDirection.x);
        }

        // Swings alternate between the two configured attacks: series numbers 0, 1, 2, 3 give IDs
        // 0, 1, 0, 1.
        int attackID = attackNumberInSeries % 2;

        // The same override object goes to the animator and is changed from the frame callback, so
        // setting ExtraFrameDuration lengthens whichever frame is showing.
        var animationPropertiesOverride = new UtilityClasses.FrameAnimationPropertiesOverride();
        spriteFrameAnimator.PlayAnimation(_animationSeries[attackID], animationPropertiesOverride);

        spriteFrameAnimator.OnFrameChanged += currentFrame =>
        {
            // Cleared on every frame change, so the stutter lengthens only the trigger frame that
            // landed a hit.
            animationPropertiesOverride.ExtraFrameDuration = 0f;

            if (currentFrame == _triggerFrames[attackID])
            {
                var spriteGraphics = _owner.GetComponent<ISpriteGraphics>();
                var isSpriteFlipped = spriteGraphics.GraphicsHandler.SpriteRenderer.flipX;
                PlaySlashVFX(spriteGraphics.GraphicsHandler.SpriteRenderer.transform.position, isSpriteFlipped, attackID);

                if (TryApplyAbilityDamage(attackID))
                {
                    animationPropertiesOverride.ExtraFrameDuration = _hitImpactStutterDuration;
                }
            }
            else
            {
                // Only the first step that matches this frame is applied; the return ends the
                // callback for this frame.
                foreach (var step in _steps)
                {
                    if (currentFrame == step.StepFrame)
                    {
                        ApplyStep(_owner, step);
                        return;
                    }
                }
            }
        };

        spriteFrameAnimator.OnAnimationFinished += () =>
        {
            if (_forceStop == true)
            {
                StateMachineHandler.SetState("Cooldown");
            }
            else
            {
                // The pre-increment passes the next series number, so the following swing uses the
                // other attack ID.
                PlaySlashAnimation(++attackNumberInSeries);
            }
        };
    }

    private void PlaySlashVFX(Vector3 position, bool flipped, int attackID)
    {
        var attack = _VFXes[attackID];
        var vfx = flipped ? attack.InstanceFlipped : attack.Instance;
        // When flipped, only the x offset is mirrored: for example, (0.5, 1, 0) becomes (-0.5, 1,
        // 0).
        var offset = flipped ? new Vector3(attack.Offset.x * -1, attack.Offset.y, attack.Offset.z) : attack.Offset;
        vfx.transform.position = position + offset;
        vfx.PassWorldPositionToMaterial(_owner.transform.position);
        vfx.Play();
    }

    private void ApplyStep(Component unit, Step step)
    {
        // Units without IMoving cannot be stepped, so nothing happens.
        if (unit.GetComponent<IMoving>() is not IMoving movingUnit)
        {
            return;
        }

        var rigidbody = movingUnit.MovementHandler.Rigidbody;

        int spriteDirection = 1;
        if (unit.GetComponent<ISpriteGraphics>() is ISpriteGraphics spriteGraphicsUnit && spriteGraphicsUnit.GraphicsHandler.SpriteRenderer.flipX == true)
        {
            spriteDirection = -1;
        }

        // Step.Direction is a ground-plane vector. Its x becomes world x, mirrored when the sprite
        // faces left, and its y becomes world z. For example, Direction (1, 0.2) with Velocity 5
        // on a flipped sprite gives (-5, 0, 1).
        var direction = new Vector3(step.Direction.x * spriteDirection, 0f, step.Direction.y) * step.Velocity;

        rigidbody.velocity = direction;

        // Either Interrupt or the delayed callback at Time.fixedTime + Duration stops the step;
        // the flag stops whichever comes second from zeroing the velocity again.
        bool stepCancelled = false;
        OnInterrupted += CancelForward;

        // Uses fixed time because the callback is registered as fixed-type.
        var interruptTime = Time.fixedTime + step.Duration;
        var delayedCallback = new DelayedCallback(interruptTime, true);
        delayedCallback.OnTriggered += CancelForward;

        void CancelForward()
        {
            if (stepCancelled == true)
            {
                return;
            }

            OnInterrupted -= CancelForward;

            rigidbody.velocity = Vector3.zero;
            stepCancelled = true;
        }
    }

    protected override void Update()
    {
        UpdateHitBoxPositions();

        if (_continueCombo == false)
        {
            _forceStop = true;
        }

        _continueCombo = false;
    }

    /// <summary>
    /// Reports interruptible when there is no owner or renderer, or when the shown sprite is one of
    /// _interruptibleFrames; every other frame of a swing blocks interruption.
    /// </summary>
    public override bool IsInterruptible()
    {
        if (_owner == null)
        {
            return true;
        }

        var spriteRenderer = _owner.GetComponent<ISpriteGraphics>().GraphicsHandler.SpriteRenderer;

        if (spriteRenderer == null)
        {
            return true;
        }

        foreach (var interruptibleFrame in _interruptibleFrames)
        {
            if (spriteRenderer.sprite == interruptibleFrame)
            {
                return true;
            }
        }

        return false;
    }

    public override void Interrupt()
    {
        // Only an active swing has steps or a combo to cancel.
        if (StateMachineHandler.CurrentState != StateMachineHandler.TryGetState("Active"))
        {
            return;
        }

        OnInterrupted?.Invoke();
        // Cleared after invoking, so this swing's cancel handlers cannot run again on a later
        // interrupt.
        OnInterrupted = null;
        StateMachineHandler.SetState("Cooldown");
    }

    protected override void OnInitialized()
    {
        foreach (var attack in _VFXes)
        {
            attack.TryCreateInstances();
        }

        CreateHitBoxCollidersInstances();
    }

    private void CreateHitBoxCollidersInstances()
    {
        _hitBoxCollidersInstances = new Collider[_hitBoxColliders.Length];

        for (int i = 0; i < _hitBoxCollidersInstances.Length; i++)
        {
            var hitBoxObj = Instantiate(_hitBoxColliders[i]);
            _hitBoxCollidersInstances[i] = hitBoxObj.GetComponent<Collider>();
        }
    }

    private void UpdateHitBoxPositions()
    {
        if (_owner == null)
        {
            return;
        }

        for (int i = 0; i < _hitBoxCollidersInstances.Length; i++)
        {
            var hitBox = _hitBoxCollidersInstances[i];
            var offset = _hitBoxOffsets[i];
            // Mirrors the offset's x when the sprite faces left, just as the VFX offset does.
            var newOffset = _owner.GraphicsHandler.SpriteRenderer.flipX == false ? offset : new Vector3(-offset.x, offset.y, offset.z);
            hitBox.transform.position = _owner.transform.position + newOffset;
        }
    }

    private bool TryApplyAbilityDamage(int attackID)
    {
        var hitBox = _hitBoxCollidersInstances[attackID];
        var hitUnits = GetHitUnits(hitBox);

        var cleaveRatio = _owner.Cleave;
        var hitSomeone = false;
        int unitsHit = 0;

        for (int i = 0; i < hitUnits.Length; i++)
        {
            var nearbyUnit = hitUnits[i];

            if (nearbyUnit.Alive == true)
            {
                // Falloff uses the unit's position in the hit list, and dead units still take up a
                // position. For example, Damage 10, multiplier 1.5 and cleave 0.5 give 15, then
                // ceil(7.5) = 8, then ceil(3.75) = 4.
                var cleaveRatioMultiplier = Mathf.Pow(cleaveRatio, i);

                int finalDamage = _owner.Damage;
                finalDamage = Mathf.CeilToInt(finalDamage * _damageMultipliers[attackID] * cleaveRatioMultiplier);

                // Every live hit unit takes at least 1 damage, however small the cleave factor
                // gets.
                if (finalDamage < 1)
                {
                    finalDamage = 1;
                }

                // Only hits that TryApplyDamage accepts count towards the shake and the stutter.
                if (nearbyUnit.TryApplyDamage(finalDamage, DamageTypesHandler.DamageType.Physical, false) == true)
                {
                    unitsHit++;
                    hitSomeone = true;
                }
            }
        }

        if (hitSomeone == true)
        {
            // Shake grows linearly with units hit up to _unitsToMaxImpactShake and then caps. If
            // that setting is 0, the float division gives infinity, which the clamp turns into 1.
            var unitsHitRatio = (float)unitsHit / _unitsToMaxImpactShake;

            if (unitsHitRatio > 1f)
            {
                unitsHitRatio = 1f;
            }

            unitsHitRatio *= _impactShakeMultipliers[attackID];

            var shakeMagnitudeRange = _minMaxImpactShakeMagnitude.y - _minMaxImpactShakeMagnitude.x;
            var shakeDurationRange = _minMaxImpactShakeDuration.y - _minMaxImpactShakeDuration.x;

            // For example, magnitude range (0.1, 0.5), 2 of 4 units hit and multiplier 1 give a
            // ratio of 0.5 and a magnitude of 0.1 + 0.4 * 0.5 = 0.3.
            var finalImpactShakeMagnitude = _minMaxImpactShakeMagnitude.x + (shakeMagnitudeRange * unitsHitRatio);
            var finalImpactShakeDuration = _minMaxImpactShakeDuration.x + (shakeDurationRange * unitsHitRatio);

            CameraHandler.Singleton.ShakeHandler.ApplyShake(finalImpactShakeDuration, finalImpactShakeMagnitude);
        }

        return hitSomeone;
    }

    private Unit[] GetHitUnits(Collider hitBox)
    {
        var activeUnits = CombatHandler.Singleton.ActiveUnits;
        var damageableUnits = new List<Unit>(64);

        foreach (var activeUnit in activeUnits)
        {
            // A unit counts as hit when the hit box is among its current triggers, and the owner
            // is skipped so the wielder never hits itself. The list follows ActiveUnits order,
            // which decides who gets full damage under cleave.
            if (activeUnit.ActiveTriggers.Contains(hitBox) == true && _owner != activeUnit)
            {
                damageableUnits.Add(activeUnit);
            }
        }

        return damageableUnits.ToArray();
    }
}
