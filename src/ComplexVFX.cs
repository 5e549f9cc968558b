/*
 * Groups child effects so that they play and receive a world position together, and can also grow
 * this object's local scale over a set duration. The scale tween hooks a closure onto the
 * GameCycle state's update event. The closure removes itself once the tween finishes or once this
 * component has been destroyed.
 */
using UnityEngine;
using UnityEngine.Serialization;

    public class ComplexVFX : BaseVFX
    {
        [SerializeField] private Vector3 _originalScale;
        [SerializeField] private Vector3 _targetScale;
        [SerializeField] private float _scaleAnimationDuration;
        [SerializeField] private AnimationCurve _scaleCurve;

        [FormerlySerializedAs("_VFXs")] [SerializeField] private BaseVFX[] _childrenVFX;
        
        public override void Play()
        {
            foreach (var baseVFX in _childrenVFX)
            {
                baseVFX.Play();
            }
            
            TryPlayScaleAnimationEffect();
        }

        public override void PassWorldPositionToMaterial(Vector3 position)
        {
            foreach (var baseVFX in _childrenVFX)
            {
                baseVFX.PassWorldPositionToMaterial(position);
            }
        }

        private void TryPlayScaleAnimationEffect()
        {
            // A zero or negative duration skips the tween and leaves the scale as it is.
            if (_scaleAnimationDuration > 0f)
            {
                float elapsedTime = 0;
                State.StateUpdateEvent scaleUpdate = null;
                scaleUpdate = () =>
                {
                    // Unity's overloaded equality reports a destroyed component as null, so the
                    // handler unsubscribes itself instead of touching a dead transform.
                    if (this == null)
                    {
                        GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate -= scaleUpdate;
                        return;
                    }
                    elapsedTime += Time.deltaTime;
                    // Progress is elapsed time over duration, clamped at 1. For example, a
                    // duration of 0.5 with 0.1 s frames gives 0.2, 0.4 and so on up to 1. The
                    // clamp is what lets the exact equality test below end the tween.
                    float weight = elapsedTime / _scaleAnimationDuration < 1 ? elapsedTime / _scaleAnimationDuration : 1;
                    ScaleAnimation(weight);
                    if (weight == 1)
                    {
                        GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate -= scaleUpdate;
                    }
                };
                GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate += scaleUpdate;
            }
        }

        private void ScaleAnimation(float weight)
        {
            float curve = _scaleCurve.Evaluate(weight);
            float xLerp = Mathf.Lerp(_originalScale.x, _targetScale.x, curve);
            float yLerp = Mathf.Lerp(_originalScale.y, _targetScale.y, curve);
            float zLerp = Mathf.Lerp(_originalScale.z, _targetScale.z, curve);
            Vector3 lerpedScale = new (xLerp, yLerp, zLerp);
            transform.localScale = lerpedScale;
        }
    }
