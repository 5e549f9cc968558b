/*
 * Drives a unit's sprite, though only for units that implement IMoving. Each late update it eases
 * the sprite toward the unit's rigidbody, passes the position to the shader and flips the sprite
 * by horizontal velocity. It also swaps the idle and run animations on movement state changes, and
 * can flash the sprite white. Initialize must run first, because it creates the animator and the
 * material instance and subscribes to the GameCycle state once GameSystems exists. Dispose removes
 * those subscriptions and disposes the animator.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;


    [Serializable]
    public class SpriteGraphicsHandler : IDisposable
    {
        #region Class Variables
        [SerializeField] private Unit _unit;
        [SerializeField] private SpriteRenderer _spriteRenderer;
        private Material _material;
    
        private ISpriteGraphics iSpriteGraphics;

        private const float _graphicsInterpolation = 30f; // this is a magic number that I found feels right
        private DelayedCallback _activeWhiteFlash;
        public SpriteRenderer SpriteRenderer => _spriteRenderer;
        /// <summary>
        /// Read from the unit's data in Initialize and added to y only in the position sent to the
        /// shader, never to the sprite itself.
        /// </summary>
        private float _shadowHeightOffset;

        private event Action _onDisposed;

        private static readonly int WorldPosition = Shader.PropertyToID("_WorldPosition");
        private static readonly int WhiteOverwrite = Shader.PropertyToID("_WhiteOverwrite");
        public SpriteFrameAnimator SpriteFrameAnimator { get; private set; }
        
        #endregion

        public void Initialize(ISpriteGraphics spriteGraphics)
        {
            SpriteFrameAnimator = new SpriteFrameAnimator(new[] { _spriteRenderer });
      
            if (_unit is IMoving moving)
            {
                HandleMovingAnimations(moving);
            }
        
            iSpriteGraphics = spriteGraphics;

            CreateMaterialInstance();

            _shadowHeightOffset = _unit.UnitData.ShadowHeightOffset;
        
            // GameSystems may not exist yet when a unit initializes, so the late-update
            // subscription waits until the singleton is available.
            UtilityMethods.ExecuteUponExpressionIsTrue(() => GameSystems.Singleton != null, () =>
            {
                GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnLateUpdate += UpdateGraphics;
            });
        }

        /// <summary>
        /// This currently uses a simple lerp for position updating
        /// </summary>
        private void UpdateGraphics()
        {
            if (_unit is IMoving moving)
            {
                Vector3 rbPosition = moving.MovementHandler.Rigidbody.transform.position;
                Vector3 sprPosition = _spriteRenderer.transform.position;
                // Lerp clamps its factor to 1. At 60 fps the factor is about 0.5, so the sprite
                // closes half the gap each frame; at 30 fps or lower it jumps straight onto the
                // rigidbody.
                float multiplier = _graphicsInterpolation * Time.deltaTime;
                var xLerp = Mathf.Lerp(sprPosition.x, rbPosition.x, multiplier);
                var yLerp = Mathf.Lerp(sprPosition.y, rbPosition.y, multiplier);
                var zLerp = Mathf.Lerp(sprPosition.z, rbPosition.z, multiplier);
                Vector3 lerpedPosition = new Vector3(xLerp, yLerp, zLerp);
                // Only the sprite's own position is snapped; the shader below receives the
                // unsnapped lerped values.
                UtilityMethods.SnapToPixelGrid(ref lerpedPosition);
                _spriteRenderer.transform.position = lerpedPosition;

                Vector3 finalWorldPosition = new Vector3(xLerp, yLerp + _shadowHeightOffset, zLerp);
                PassWorldPositionToMaterial(finalWorldPosition);

                // With no horizontal velocity, the sprite keeps its last facing.
                if (iSpriteGraphics.xVelocity == 0) return;
            
                TryFlipGraphics(iSpriteGraphics.xVelocity);

                _spriteRenderer.flipX = !(iSpriteGraphics.xVelocity > 0);
                
                return;
            }
        }

        public void TryFlipGraphics(float xDirection)
        {
            // Positive x faces right with no flip, negative faces left, and zero leaves the
            // current facing.
            if (xDirection == 0) return;
            _spriteRenderer.flipX = !(xDirection > 0);
        }

        private void CreateMaterialInstance()
        {
            // using sprite renderer's .material means that a material instance will be created for this object at runtime
            _material = _spriteRenderer.material;
        }

        private void PassWorldPositionToMaterial(Vector3 position)
        {
            _material.SetVector(WorldPosition, position);
        }

        private void HandleMovingAnimations(IMoving moving)
        {
            Action<State> onStateChanged = state =>
            {
                switch (state)
                {
                    // The states are looked up by name on each change and compared with the new
                    // state; any other state plays nothing.
                    case var value when value == moving.MovementHandler.StateMachineHandler.TryGetState("Idle"):
                        {
                            SpriteAnimationData idleAnimation = _unit.IdleAnimation;
                            // A missing animation leaves whatever is already playing untouched.
                            if (idleAnimation == null) return;
                        
                            SpriteFrameAnimator.PlayAnimation(idleAnimation, null);
                            break;
                        }
                    case var value when value == moving.MovementHandler.StateMachineHandler.TryGetState("Moving"):
                        {
                            SpriteAnimationData runAnimation = _unit.RunAnimation;
                            if (runAnimation == null) return;

                            SpriteFrameAnimator.PlayAnimation(runAnimation, null);
                            break;
                        }
                }
            };
            moving.MovementHandler.StateMachineHandler.OnStateChanged += onStateChanged;

            // The handler is removed on Dispose, so the movement state machine stops calling into
            // this object.
            _onDisposed += () =>
            {
                moving.MovementHandler.StateMachineHandler.OnStateChanged -= onStateChanged;
            };
        }
        
        public void FlashWhiteForDuration(float duration)
        {
            // A new flash cancels the pending reset of the previous one, so overlapping calls hold
            // the white state until the latest duration ends.
            _activeWhiteFlash?.ForceStop();
            _activeWhiteFlash = new DelayedCallback(Time.time + duration, false);
            _activeWhiteFlash.OnTriggered += () =>
            {
                _activeWhiteFlash = null;
                _material.SetFloat(WhiteOverwrite, 0);
            };

            _material.SetFloat(WhiteOverwrite, 1);
        }

        public void Dispose()
        {
            // GameSystems must exist at disposal, because the unsubscription goes through its
            // state machine.
            GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnLateUpdate -= UpdateGraphics;

            SpriteFrameAnimator.Dispose();
            SpriteFrameAnimator = null;
            _onDisposed?.Invoke();
            _onDisposed = null;
        }
    }
