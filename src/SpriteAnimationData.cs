/*
 * Asset holding an ordered list of sprite frames and a flag for whether playback wraps back to the
 * first frame. Each frame has its own display time in seconds.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "_ Animation", menuName = "Sprites/Animation Data")]
public sealed class SpriteAnimationData : ScriptableObject
{
    [field: SerializeField] public SpriteAnimationFrame[] Frames { get; private set; }
    [field: SerializeField] public bool Looped { get; private set; }

    [Serializable]
    public sealed class SpriteAnimationFrame
    {
        [field: SerializeField] public Sprite Sprite { get; private set; }
        [field: SerializeField] public float Duration { get; private set; }
    }
}
