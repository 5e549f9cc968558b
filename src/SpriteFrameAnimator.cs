/*
 * Plays a SpriteAnimationData on one or more SpriteRenderers at once. PlayAnimation stops any
 * previous animation and clears both events. It then shows the frames one by one, and each frame
 * schedules the next through a DelayedCallback after the frame's duration plus the override's
 * optional extra time. Dispose stops the current chain.
 */
using System;
using UnityEngine;

public sealed class SpriteFrameAnimator : IDisposable
{
    public SpriteFrameAnimator(params SpriteRenderer[] spriteRenderers)
    {
        _animatedSpriteRenderers = spriteRenderers;
    }

    public event Action OnAnimationFinished;
    public event Action<Sprite> OnFrameChanged;

    private readonly SpriteRenderer[] _animatedSpriteRenderers;
    private DelayedCallback _currentAnimation;

    public void PlayAnimation(SpriteAnimationData animationData, UtilityClasses.FrameAnimationPropertiesOverride propertiesOverride = null)
    {
        StopCurrentAnimation();

        int frameID = 0;
        PlayNextFrame();

        // A local function so each callback continues from the captured frameID.
        void PlayNextFrame() 
        {
            // If last frame has been reached
            if (frameID == animationData.Frames.Length)
            {
                // Raised once per pass for a looped animation; a non-looped one stops here without
                // scheduling anything. With empty Frames, a non-looped animation finishes at once.
                OnAnimationFinished?.Invoke();

                if (animationData.Looped)
                {
                    frameID = 0;
                }
                else
                {
                    return;
                }
            }

            var currentFrameInfo = animationData.Frames[frameID];
            var currentSprite = currentFrameInfo.Sprite;

            foreach (var animatedSpriteRenderer in _animatedSpriteRenderers)
            {
                animatedSpriteRenderer.sprite = currentSprite;
            }

            OnFrameChanged?.Invoke(currentSprite);

            float extraFrameDuration = propertiesOverride?.ExtraFrameDuration ?? 0f;
            // For example, at Time.time 3 with a duration of 0.1 and an extra 0.05, the next frame
            // shows at 3.15.
            _currentAnimation = new DelayedCallback(Time.time + currentFrameInfo.Duration + extraFrameDuration, false);
            _currentAnimation.OnTriggered += PlayNextFrame;

            frameID++;
        }
    }

    private void StopCurrentAnimation()
    {
        // Clearing the events drops every subscriber, so listeners must subscribe again after each
        // PlayAnimation call.
        OnAnimationFinished = null;
        OnFrameChanged = null;

        _currentAnimation?.ForceStop();
    }

    public void Dispose()
    {
        StopCurrentAnimation();
    }
}
