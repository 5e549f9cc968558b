/*
 * Plays a mesh-based effect that starts hidden. When played, either at once or after _playDelay
 * seconds, it shows itself and runs up to three independent tweens: texture frames that hide the
 * object when they end, a colour gradient written to the material, and a scale curve. The colour
 * and scale tweens run as closures on the GameCycle state's update event. The texture frames chain
 * through DelayedCallback objects, with each frame scheduling the next.
 */
using System;
using UnityEngine;

public sealed class MeshVFX : BaseVFX
{
    [Serializable]
    private class TiledOffsetFrame
    {
        /// <summary>
        /// The texture offset applied while this frame is shown, and how long it stays before the
        /// next frame.
        /// </summary>
        [field: SerializeField] public Vector2 Offset { get; private set; }
        [field: SerializeField] public float Duration { get; private set; }
    }
    
    private DelayedCallback _currentAnimationCallback;

    [SerializeField] private TiledOffsetFrame[] _frames;
    [SerializeField] private float _animationSpeed = 1;
    [SerializeField] private Gradient _colorGradient;
    [SerializeField] private float _colorGradientDuration;
    [SerializeField] private Vector3 _originalScale;
    [SerializeField] private Vector3 _targetScale;
    [SerializeField] private float _scaleAnimationDuration;
    [SerializeField] private AnimationCurve _scaleCurve;

    private static readonly int AlbedoST = Shader.PropertyToID("_Albedo_ST");
    private static readonly int OverridingColor = Shader.PropertyToID("_OverridingColor");

    protected override void OnAwake()
    {
        // Hide deactivates the object during Awake, so the effect stays inactive until PlayEffect
        // calls Show.
        Hide();
    }

    public override void Play()
    {
        // Only exactly zero plays at once; any other value goes through a DelayedCallback set for
        // Time.time plus the delay.
        if (_playDelay == 0)
        {
            // play immediately
            PlayEffect();
        }
        else
        {
            // play after delay
            DelayedCallback delayedPlay = new(Time.time + _playDelay);
            delayedPlay.OnTriggered += PlayEffect;
        }
    }

    private void PlayEffect()
    {
        Show();
        
        if (_frames is { Length: > 0 })
        {
            // The animation is not looped, so once the last frame's time is up the effect hides
            // itself. With no frames, the effect stays shown.
            PlayAnimation(_frames, false, _animationSpeed, Hide);
        }
        TryPlayColorGradientEffect();
        TryPlayScaleAnimationEffect();
    }

    private void TryPlayColorGradientEffect()
    {
        if (_colorGradientDuration > 0f)
        {
            float elapsedTime = 0;
            State.StateUpdateEvent colorUpdate = null;
            colorUpdate = () =>
            {
                elapsedTime += Time.deltaTime;
                // This uses the same clamped progress as the scale tween: the weight rises from 0
                // to exactly 1, and the gradient is sampled at that point.
                float weight = elapsedTime / _colorGradientDuration < 1 ? elapsedTime / _colorGradientDuration : 1;
                ColorGradientAnimation(weight);
                if (weight == 1)
                {
                    GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate -= colorUpdate;
                }
            };
            GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate += colorUpdate;
        }
    }
    
    private void TryPlayScaleAnimationEffect()
    {
        if (_scaleAnimationDuration > 0f)
        {
            float elapsedTime = 0;
            State.StateUpdateEvent scaleUpdate = null;
            scaleUpdate = () =>
            {
                if (this == null)
                {
                    GameSystems.Singleton.StateMachineHandler.TryGetState("GameCycle").OnUpdate -= scaleUpdate;
                    return;
                }
                elapsedTime += Time.deltaTime;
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

    private void ColorGradientAnimation(float weight)
    {
        Color lerpedColor = _colorGradient.Evaluate(weight);
        _material.SetColor(OverridingColor, lerpedColor);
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

    private void PlayAnimation(TiledOffsetFrame[] frames, bool looped, float animationSpeed,
        Action onAnimationFinished = null)
    {
        // Only the offset half of _Albedo_ST changes per frame; the tiling in x and y is kept from
        // the value read here.
        Vector4 initialAlbedoST = _material.GetVector(AlbedoST);

        void PlayFrame(int frame)
        {
            if (this == null)
            {
                return;
            }

            // Running past the last frame either wraps to the first frame or fires the finish
            // callback and stops scheduling.
            if (frame == frames.Length)
            {
                if (looped)
                {
                    frame = 0;
                }
                else
                {
                    onAnimationFinished?.Invoke();
                    return;
                }
            }

            Vector4 newTiledOffset = new Vector4(
                initialAlbedoST.x,
                initialAlbedoST.y,
                frames[frame].Offset.x,
                frames[frame].Offset.y
            );

            _material.SetVector(AlbedoST, newTiledOffset);

            // Frame time is divided by speed, so a 0.1 s frame at speed 2 lasts 0.05 s. The new
            // callback replaces the previous one in the field.
            _currentAnimationCallback = new DelayedCallback(Time.time + frames[frame].Duration / animationSpeed);
            _currentAnimationCallback.OnTriggered += () => PlayFrame(frame + 1);
        }

        PlayFrame(0);
    }

    protected override void Hide()
    {
        base.Hide();

        // Scale is restored only when a scale tween is configured, so an effect with a static
        // scale keeps whatever scale it was authored with.
        if (_scaleAnimationDuration == 0) return;
        transform.localScale = _originalScale;
    }
}
