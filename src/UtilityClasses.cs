/*
 * Small shared helper types, each standing alone: a boolean callback, a unit target, an animation
 * override, unit groups and an array wrapper.
 */
using System;
using UnityEngine;

namespace UtilityClasses
{
    public delegate bool BoolExpression();

    public sealed class Target
    {
        public Unit Unit { get; }
        public Vector3 Offset { get; }

        /// <summary>
        /// The properties have no setters, so a Target stays fixed after construction.
        /// </summary>
        public Target(Unit unit, Vector3 offset)
        {
            this.Unit = unit;
            this.Offset = offset;
        }
    }

    public sealed class FrameAnimationPropertiesOverride
    {
        public float ExtraFrameDuration { get; set; }
    }

    public enum UnitGroups
    {
        PlayerFriendly,
        Neutral,
        Hostile1,
        Hostile2
    }

    [Serializable]
    public sealed class ArrayContainer<T>
    {
        /// <summary>
        /// A public field, because Unity serializes fields but not auto-properties.
        /// </summary>
        public T[] array;

        public ArrayContainer(T[] array) => this.array = array;
    }
}
