/*
 * Exposes a movement handler, a 2D move direction and a velocity.
 */
using UnityEngine;

public interface IMoving
{
    UnitMovementHandler MovementHandler { get; }

    Vector2 MoveDirection { get; }

    float Velocity { get; }
}
