/*
 * Exposes a sprite graphics handler and an xVelocity value for sprite-drawn objects.
 */
using UnityEngine;

public interface ISpriteGraphics
{
    SpriteGraphicsHandler GraphicsHandler { get; }

    float xVelocity { get; }
}
