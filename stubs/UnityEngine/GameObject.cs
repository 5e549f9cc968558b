// Stand-in for the Unity engine: GameObject with its components, activation (Awake on first activation in
// the hierarchy), tags and component look-ups by class or interface.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each object's components and active flag and wakes behaviours on activation; unlike
    /// Unity, which calls OnDisable on active behaviours when an object is deactivated,
    /// SetActive(false) here calls nothing.
    /// </summary>
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var transformType = components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            PlayerLoop.GameObjects.Add(this);
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }
        /// <summary>
        /// Any string is accepted here, whereas Unity throws when a tag that is not defined in the
        /// project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal IEnumerable<Component> Components => _components;

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component._gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                PlayerLoop.Behaviours.Add(behaviour);
                if (activeInHierarchy)
                {
                    PlayerLoop.Awake(behaviour);
                }
            }

            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>Depth first, active objects only, as Unity's defaults.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            CollectComponents(found);
            return found.ToArray();
        }

        private void CollectComponents<T>(List<T> found)
        {
            if (!activeInHierarchy)
            {
                return;
            }

            found.AddRange(_components.OfType<T>());
            foreach (var child in transform.Children)
            {
                child.gameObject.CollectComponents(found);
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            _activeSelf = value;
            if (activeInHierarchy)
            {
                PlayerLoop.AwakeHierarchy(this);
            }
        }

        internal void RemoveComponent(Component component)
        {
            component._destroyed = true;
            _components.Remove(component);
            if (component is MonoBehaviour behaviour)
            {
                PlayerLoop.Behaviours.Remove(behaviour);
            }
        }

        internal void DestroyHierarchy()
        {
            foreach (var child in transform.Children.ToArray())
            {
                child.gameObject.DestroyHierarchy();
            }

            transform.SetParent(null);
            foreach (var component in _components.ToArray())
            {
                RemoveComponent(component);
            }

            _destroyed = true;
            PlayerLoop.GameObjects.Remove(this);
        }
    }
}
