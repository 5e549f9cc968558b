/*
 * Drives a charge-and-release melee slash for its owner. TryActivate starts the ability from the
 * Ready state. While the ability runs, TryActivate must keep being called to hold the charge.
 * Update raises the charge each frame and starts the release once the hold stops, the charge
 * animation has finished and the charge reaches _minChargeToRelease. On the release animation's
 * trigger frame the slash effects play and every unit inside the hit box is damaged, and on its
 * step frame the owner is pushed. When the release animation ends, Interrupt cancels any running
 * step and moves the state machine to Cooldown.
 */
using UnityEngine;
using UnityEngine.Serialization;
using System.Collections.Generic;
using System;
using UtilityClasses;

public sealed class CainBlazingCrescentActiveAbility : BaseActiveAbility
{
    [SerializeField] private SpriteAnimationData _chargeAnimation;
    [SerializeField] private SpriteAnimationData _releaseAnimation;
    [SerializeField] private float _hitImpactStutterDuration;
    [SerializeField] private Sprite _triggerFrame;
    [SerializeField] private Step _step;
    /// <summary>
    /// Set by every TryActivate call and cleared at the end of each active Update. It is true only
    /// when TryActivate ran since the previous Update, so a frame without a call counts as letting
    /// go of the charge.
    /// </summary>
    private bool _continueCharge;
    /// <summary>
    /// Becomes true when the charge animation finishes; release cannot start before that, however
    /// long the charge is held.
    /// </summary>
    private bool _canRelease;
    /// <summary>
    /// True from the start of the release; it stops further charge growth and a second release.
    /// </summary>
    private bool _releasing;
    [SerializeField] private float _minChargeToRelease;
    [SerializeField] private float _chargeToEnterChargedMode;
    private const float _maxCharge = 1f;
    [SerializeField] private float _chargeSpeed;
    /// <summary>
    /// Reset to 0 on activation and raised by _chargeSpeed per second in Update; charged mode
    /// begins at _chargeToEnterChargedMode.
    /// </summary>
    private float _currentChargeValue;

    [SerializeField] private VFX _slashVFX;
    [SerializeField] private VFX _sparksVFX;
    [SerializeField] private VFX _chargedModeIndicatorVFX;
    [SerializeField] private VFX _nonChargedSlashVFX;

    [SerializeField] private GameObject _hitBoxPrefab;
    /// <summary>
    /// Created once in OnInitialized and moved beside the owner every Update, so it is already in
    /// place when the trigger frame asks which units touch it.
    /// </summary>
    private Collider _hitBoxInstance;
    [SerializeField] private Vector3 _hitBoxOffset;

    /// <summary>
    /// Target range handed to Remap along with the charge and the release range from
    /// _minChargeToRelease to _maxCharge, to scale the fire damage;
    /// _chargeToPhysicalDamageMultiplierMap plays the same part for physical damage.
    /// </summary>
    [SerializeField, FormerlySerializedAs("_chargeToDamageMultiplierMap")] private Vector2 _chargeToFireDamageMultiplierMap;
    [SerializeField] private Vector2 _chargeToPhysicalDamageMultiplierMap;

    [SerializeField] private Vector2 _minMaxImpactShakeMagnitude;
    [SerializeField] private Vector2 _minMaxImpactShakeDuration;
    /// <summary>
    /// Number of damaged units at which the impact shake reaches the top of both shake ranges.
    /// </summary>
    [SerializeField] private int _unitsToMaxImpactShake;

    /// <summary>
    /// Holds the cancel callbacks of running steps; Interrupt invokes it and then clears it.
    /// </summary>
    private event Action OnInterrupted;

    public override bool TryActivate()
    {
        // Outside Ready the call never restarts the ability; it only signals that the charge is
        // still being held.
        if(StateMachineHandler.CurrentState != StateMachineHandler.TryGetState(UtilityData.AbilityState.Ready))
        {
            if(_currentChargeValue < _maxCharge)
            {
                _continueCharge = true;
            }
            else
            {
                // At full charge the hold is not renewed and the value is pinned at 1, so Update
                // treats the next frame as a release and fires as soon as the charge animation is
                // done.
                _currentChargeValue = _maxCharge;
            }

            return false;
        }

        StateMachineHandler.SetState(UtilityData.AbilityState.Active);

        // _continueCharge starts true so the first Update keeps charging instead of releasing.
        _continueCharge = true;
        _canRelease = false;
        _releasing = false;
        _currentChargeValue = 0f;

        PlayChargeAnimation();

        return true;
    }

    private void PlayChargeAnimation()
    {
        var animator = _owner.GetComponent<ISpriteGraphics>().GraphicsHandler.SpriteFrameAnimator;

        PlayerCharacterHandler playerCharacterHandler = _owner.GetComponent<PlayerCharacterHandler>();

        // Player characters are turned toward the last valid input direction before the animation
        // starts.
        if(playerCharacterHandler != null && InputHandler.Singleton != null)
        {
            playerCharacterHandler.GraphicsHandler.TryFlipGraphics(InputHandler.Singleton.LastValidInputDirection.x);
        }

        animator.PlayAnimation(_chargeAnimation);

        // Release is allowed only after this fires, which gives every charge a windup of at least
        // one full charge animation.
        animator.OnAnimationFinished += delegate
        {
            _canRelease = true;
        };
    }

    private void PlayReleaseAnimation()
    {
        var animator = _owner.GetComponent<ISpriteGraphics>().GraphicsHandler.SpriteFrameAnimator;

        PlayerCharacterHandler playerCharacterHandler = _owner.GetComponent<PlayerCharacterHandler>();

        if(playerCharacterHandler != null && InputHandler.Singleton != null)
        {
            playerCharacterHandler.GraphicsHandler.TryFlipGraphics(InputHandler.Singleton.LastValidInputDirection.x);
        }

        // The same override object is passed to the animator and later changed from the frame
        // handler, which lets the hit frame be lengthened after the animation has started.
        UtilityClasses.FrameAnimationPropertiesOverride animationPropertiesOverride = new UtilityClasses.FrameAnimationPropertiesOverride();

        animator.PlayAnimation(_releaseAnimation, animationPropertiesOverride);

        animator.OnFrameChanged += delegate(Sprite currentFrame)
        {
            // Cleared on every frame change so that only the frame on which a hit lands is held
            // longer.
            animationPropertiesOverride.ExtraFrameDuration = 0f;

            if(currentFrame == _triggerFrame)
            {
                ISpriteGraphics graphics = _owner.GetComponent<ISpriteGraphics>();
                bool flip = graphics.GraphicsHandler.SpriteRenderer.flipX;
                PlaySlashVFX(graphics.GraphicsHandler.SpriteRenderer.transform.position, flip);
                
                // A hit adds _hitImpactStutterDuration to the trigger frame, giving a short pause
                // on impact; a miss leaves the timing unchanged.
                if(TryApplyAbilityDamage(_currentChargeValue))
                {
                    animationPropertiesOverride.ExtraFrameDuration = _hitImpactStutterDuration;
                }
            }

            // Sprite references are compared, so the step fires on the exact frame asset stored in
            // _step, separately from the damage frame.
            if(currentFrame == _step.StepFrame)
            {
                ApplyStep(_owner, _step);
            }
        };

        // The end of the release ends the ability through Interrupt, which also stops any step
        // still moving the owner.
        animator.OnAnimationFinished += delegate
        {
            Interrupt();
        };
    }

    private void PlaySlashVFX(Vector3 position, bool flipped)
    {
        // Below the charged-mode threshold only the non-charged slash plays; at or above it the
        // charged slash plays together with sparks.
        if(_currentChargeValue < _chargeToEnterChargedMode)
        {
            PlayNonChargedSlashVFX(position, flipped);
            return;
        }

        BaseVFX slashVFX = flipped ? _slashVFX.InstanceFlipped : _slashVFX.Instance;
        // The x offset is mirrored when the sprite is flipped, so the effect stays on the side the
        // owner faces; y and z are kept.
        Vector3 offset = (flipped ? new Vector3(-_slashVFX.Offset.x, _slashVFX.Offset.y, _slashVFX.Offset.z) : _slashVFX.Offset);
        slashVFX.transform.position = position + offset;
        slashVFX.PassWorldPositionToMaterial(_owner.transform.position);
        slashVFX.Play();

        PlaySparksVFX(position, flipped);
    }

    private void PlaySparksVFX(Vector3 position, bool flipped)
    {
        BaseVFX sparksVFX = flipped ? _sparksVFX.InstanceFlipped : _sparksVFX.Instance;
        Vector3 offset = (flipped ? new Vector3(-_sparksVFX.Offset.x, _sparksVFX.Offset.y, _sparksVFX.Offset.z) : _sparksVFX.Offset);
        sparksVFX.transform.position = position + offset;
        sparksVFX.PassWorldPositionToMaterial(_owner.transform.position);
        sparksVFX.Play();
    }
    
    private void PlayNonChargedSlashVFX(Vector3 position, bool flipped)
    {
        BaseVFX unchargedSlashVFX = flipped ? _nonChargedSlashVFX.InstanceFlipped : _nonChargedSlashVFX.Instance;
        Vector3 offset = (flipped ? new Vector3(-_nonChargedSlashVFX.Offset.x, _nonChargedSlashVFX.Offset.y, _nonChargedSlashVFX.Offset.z) : _nonChargedSlashVFX.Offset);
        unchargedSlashVFX.transform.position = position + offset;
        unchargedSlashVFX.PassWorldPositionToMaterial(_owner.transform.position);
        unchargedSlashVFX.Play();
    }
    
    private void PlayChargedIndicatorVFX(Vector3 position, bool flipped)
    {
        BaseVFX chargedModeIndicatorVFX = flipped ? _chargedModeIndicatorVFX.InstanceFlipped : _chargedModeIndicatorVFX.Instance;
        Vector3 offset = (flipped ? new Vector3(-_chargedModeIndicatorVFX.Offset.x, _chargedModeIndicatorVFX.Offset.y, _chargedModeIndicatorVFX.Offset.z) : _chargedModeIndicatorVFX.Offset);
        chargedModeIndicatorVFX.transform.position = position + offset;
        chargedModeIndicatorVFX.Play();
    }

    private void ApplyStep(Component unit, Step step)
    {
        // Owners without IMoving get no step.
        if(unit.GetComponent<IMoving>() is not IMoving moving)
        {
            return;
        }

        Rigidbody rigidbody = moving.MovementHandler.Rigidbody;

        float flipMultiplier = 1f;

        ISpriteGraphics graphics = unit.GetComponent<ISpriteGraphics>();

        if(graphics != null && graphics.GraphicsHandler.SpriteRenderer.flipX)
        {
            flipMultiplier = -1f;
        }

        // Step.Direction's x becomes world x, mirrored when flipped, and its y becomes world z.
        // For Direction (1, 0.2), Velocity 5 and a flipped sprite, the velocity is (-5, 0, 1).
        Vector3 direction = new(step.Direction.x * flipMultiplier, 0f, step.Direction.y);

        rigidbody.velocity = direction * step.Velocity;

        bool stepCancelled = false;

        // Stops the step once, on whichever comes first, an Interrupt or the timer below; the flag
        // keeps the later trigger from zeroing velocity again.
        void cancelStep()
        {
            if(stepCancelled)
            {
                return;
            }

            OnInterrupted -= cancelStep;

            rigidbody.velocity = Vector3.zero;

            stepCancelled = true;
        }

        OnInterrupted += cancelStep;

        // Ends the step after step.Duration seconds of fixed time even if the ability is never
        // interrupted.
        DelayedCallback abilityEndedCallback = new(Time.fixedTime + step.Duration, typeFixed: true);
        abilityEndedCallback.OnTriggered += cancelStep;
    }

    protected override void Update()
    {
        // Runs before the active check so the hit box follows the owner even while the ability is
        // idle.
        UpdateHitBoxPositions();

        if(!this.IsActive())
        {
            return;
        }

        // If the hold ends below _minChargeToRelease, charging continues below and the release
        // follows as soon as that value is reached.
        if(!_continueCharge && !_releasing && _canRelease && _currentChargeValue >= _minChargeToRelease)
        {
            _releasing = true;
            _canRelease = false;
            PlayReleaseAnimation();
            return;
        }

        if(!_releasing)
        {
            float charge = _currentChargeValue + (_chargeSpeed * Time.deltaTime);
            
            // True only on the frame the charge crosses the threshold, so the indicator plays
            // once; with threshold 0.5, _chargeSpeed 2 and a 0.02 s frame, the step from 0.48 to
            // 0.52 triggers it.
            if(charge >= _chargeToEnterChargedMode && _currentChargeValue < _chargeToEnterChargedMode)
            {
                bool flipped = _owner.GetComponent<ISpriteGraphics>().GraphicsHandler.SpriteRenderer.flipX;
                PlayChargedIndicatorVFX(_owner.transform.position, flipped);
            }

            _currentChargeValue = charge;
        }

        // Cleared every active frame, so TryActivate must run again before the next Update to keep
        // charging.
        _continueCharge = false;
    }

    public override bool IsInterruptible()
    {
        return false;
    }

    public override void Interrupt()
    {
        // Only an active ability is ended; calls in Ready or Cooldown do nothing.
        if(StateMachineHandler.CurrentState != StateMachineHandler.TryGetState(UtilityData.AbilityState.Active))
        {
            return;
        }

        OnInterrupted?.Invoke();
        // Cleared after invoking so that callbacks of this activation cannot run during a later
        // one.
        OnInterrupted = null;

        StateMachineHandler.SetState(UtilityData.AbilityState.Cooldown);
    }

    protected override void OnInitialized()
    {
        _slashVFX.TryCreateInstances();
        _sparksVFX.TryCreateInstances();
        _chargedModeIndicatorVFX.TryCreateInstances();
        _nonChargedSlashVFX.TryCreateInstances();
        CreateHitBoxColliderInstance();
    }

    private void CreateHitBoxColliderInstance()
    {
        _hitBoxInstance = Instantiate(_hitBoxPrefab).GetComponent<Collider>();
    }
    
    private void UpdateHitBoxPositions()
    {
        if(_owner == null)
        {
            return;
        }

        // Mirrors the x offset with the sprite flip; the earlier return covers the time before an
        // owner is assigned.
        Vector3 offset = _owner.GraphicsHandler.SpriteRenderer.flipX ? new Vector3(-_hitBoxOffset.x, _hitBoxOffset.y, _hitBoxOffset.z) : _hitBoxOffset;
        _hitBoxInstance.transform.position = _owner.transform.position + offset;
    }

    private bool TryApplyAbilityDamage(float charge)
    {
        bool charged = charge >= _chargeToEnterChargedMode;

        Unit[] hitUnits = GetHitUnits(_hitBoxInstance);
        float cleaveStep = _owner.Cleave;
        bool damageDealt = false;
        int unitsDamaged = 0;

        for(int i = 0; i < hitUnits.Length; i++)
        {
            Unit hitUnit = hitUnits[i];

            // Damage falls off by position in the hit list; with Cleave 0.5 the first three units
            // take 1, 0.5 and 0.25 of the damage.
            float damageMultiplier = Mathf.Pow(cleaveStep, i);

            int damage = _owner.Damage;
            
            // Owner damage is scaled by the charge-based factor and the falloff. For example,
            // damage 10, factor 1.5 and falloff 0.5 give 7.5, which is rounded up to 8. It is
            // never below 1.
            float fireDamage = damage * UtilityMethods.Remap(charge, _minChargeToRelease, _maxCharge, _chargeToFireDamageMultiplierMap.x, _chargeToFireDamageMultiplierMap.y) * damageMultiplier;
            
            int roundedFireDamage = Mathf.CeilToInt(fireDamage);

            if(roundedFireDamage < 1)
            {
                roundedFireDamage = 1;
            }
            
            float physicalDamage = damage * UtilityMethods.Remap(charge, _minChargeToRelease, _maxCharge, _chargeToPhysicalDamageMultiplierMap.x, _chargeToPhysicalDamageMultiplierMap.y) * damageMultiplier;
            
            int roundedPhysicalDamage = Mathf.CeilToInt(physicalDamage);

            if(roundedPhysicalDamage < 1)
            {
                roundedPhysicalDamage = 1;
            }

            // Physical damage comes first. Fire is added, with skipEffect, only in charged mode
            // and only if the physical hit was accepted. Only accepted hits count toward the shake
            // and the result.
            bool damageApplied = hitUnit.TryApplyDamage(roundedPhysicalDamage, DamageTypesHandler.DamageType.Physical);

            if(damageApplied)
            {
                unitsDamaged++;
                damageDealt = true;
                
                if(charged)
                {
                    hitUnit.TryApplyDamage(roundedFireDamage, DamageTypesHandler.DamageType.Fire, skipEffect: true);
                }
            }
        }

        if(damageDealt)
        {
            // Shake strength grows with the share of _unitsToMaxImpactShake reached, capped at 1.
            // For example, 2 of 4 units gives 0.5, so a magnitude range of 0.1 to 0.5 yields 0.3.
            // When _unitsToMaxImpactShake is 0, the float division gives infinity, which the cap
            // turns into 1.
            float impactShakeInterpolant = (float)unitsDamaged / _unitsToMaxImpactShake;
            
            if(impactShakeInterpolant > 1f)
            {
                impactShakeInterpolant = 1f;
            }
            
            float shakeMagnitudeRange = _minMaxImpactShakeMagnitude.y - _minMaxImpactShakeMagnitude.x;
            float shakeDurationRange = _minMaxImpactShakeDuration.y - _minMaxImpactShakeDuration.x;
            float interpolatedShakeMagnitude = _minMaxImpactShakeMagnitude.x + (shakeMagnitudeRange * impactShakeInterpolant);
            float interpolatedShakeDuration = _minMaxImpactShakeDuration.x + (shakeDurationRange * impactShakeInterpolant);
            
            CameraHandler.Singleton.ShakeHandler.ApplyShake(interpolatedShakeDuration, interpolatedShakeMagnitude);
        }

        // The trigger-frame handler uses this to decide whether to stutter the hit frame.
        return damageDealt;
    }

    private Unit[] GetHitUnits(Collider hitBox)
    {
        // The order of ActiveUnits decides which unit takes full damage and which take the cleave
        // falloff.
        IEnumerable<Unit> activeUnits = CombatHandler.Singleton.ActiveUnits;

        List<Unit> hitUnits = new(64);

        foreach(Unit unit in activeUnits)
        {
            // A unit counts as hit when it lists the hit box among its active triggers; the owner
            // never counts.
            if(unit.ActiveTriggers.Contains(hitBox) && _owner != unit)
            {
                hitUnits.Add(unit);
            }
        }

        return hitUnits.ToArray();
    }
}
