// Stand-in for the Unity engine: Object, ScriptableObject, Component, Behaviour and MonoBehaviour, with
// Unity's "fake null" for destroyed objects (a destroyed component's transform throws), Destroy, FindObjectsOfType and Instantiate.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// ToString gives the short type name, as "Tree (Transform)", where Unity gives the full one,
    /// as "Tree (UnityEngine.Transform)".
    /// </summary>
    public class Object
    {
        [NonSerialized] internal bool _destroyed;

        private string _name;

        /// <summary>A component's name is its GameObject's.</summary>
        public string name
        {
            get => this is Component component && component._gameObject != null ? component._gameObject.name : _name;
            set
            {
                if (this is Component component && component._gameObject != null)
                {
                    component._gameObject.name = value;
                }
                else
                {
                    _name = value;
                }
            }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>
        /// The object is destroyed at once here, whereas Unity destroys it at the end of the
        /// current frame, so later code in the same frame sees fake null sooner than in Unity.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj._destroyed)
            {
                return;
            }

            switch (obj)
            {
                case GameObject gameObject:
                    gameObject.DestroyHierarchy();
                    break;
                case Component component:
                    component.gameObject.RemoveComponent(component);
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
            => PlayerLoop.GameObjects.Where(gameObject => gameObject.activeInHierarchy)
                .SelectMany(gameObject => gameObject.Components).OfType<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            switch (original)
            {
                case GameObject gameObject:
                    return (T)(object)Cloner.CloneGameObject(gameObject, parent, worldPositionStays, out _);
                case Component component:
                    Cloner.CloneGameObject(component.gameObject, parent, worldPositionStays, out var map);
                    return (T)map[component];
                default:
                    var copy = (T)Activator.CreateInstance(original.GetType(), true);
                    Cloner.CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
                    copy.name = original.name + "(Clone)";
                    return copy;
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The new instance gets no Awake or OnEnable here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _destroyed ? throw new MissingReferenceException($"The {GetType().Name} has been destroyed but you are still trying to access it.") : _gameObject.transform;
        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here: setting it calls no OnEnable or OnDisable, as Unity does for a
        /// MonoBehaviour.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _awoken;
        [NonSerialized] internal bool _started;
    }
}
