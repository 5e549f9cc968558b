// Stand-in for the Unity engine: what Instantiate copies. A GameObject is copied with its children and
// components; every reference into the copied hierarchy, also inside arrays, lists and [Serializable]
// classes, points at the copy. The game's own classes keep what Unity serializes; the engine's keep all
// but their [NonSerialized] fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static GameObject CloneGameObject(GameObject original, Transform parent, bool worldPositionStays, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            bool loading = PlayerLoop.Loading;
            PlayerLoop.Loading = true;
            GameObject copy;
            try
            {
                copy = CreateShell(original, map);
                foreach (var pair in map.ToArray())
                {
                    if (pair.Key is Component component && !(component is Transform))
                    {
                        CopyFields(component, pair.Value, map);
                    }
                }

                copy.name = original.name + "(Clone)";
                if (parent != null)
                {
                    copy.transform.SetParent(parent, worldPositionStays);
                }
            }
            finally
            {
                PlayerLoop.Loading = loading;
            }

            if (copy.activeInHierarchy)
            {
                PlayerLoop.AwakeHierarchy(copy);
            }

            return copy;
        }

        private static GameObject CreateShell(GameObject original, Dictionary<object, object> map)
        {
            var copy = original.transform is RectTransform ? new GameObject(original.name, typeof(RectTransform)) : new GameObject(original.name);
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.tag = original.tag;
            copy.SetActive(original.activeSelf);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            // Only anchoredPosition and sizeDelta are carried over here; Unity's Instantiate
            // copies all of a RectTransform's layout, anchors and pivot included.
            if (original.transform is RectTransform rect)
            {
                ((RectTransform)copy.transform).anchoredPosition = rect.anchoredPosition;
                ((RectTransform)copy.transform).sizeDelta = rect.sizeDelta;
            }

            foreach (var component in original.Components.Where(component => !(component is Transform)))
            {
                map[component] = copy.AddComponent(component.GetType());
            }

            for (int i = 0; i < original.transform.childCount; i++)
            {
                var child = CreateShell(original.transform.GetChild(i).gameObject, map);
                child.transform.SetParent(copy.transform, false);
            }

            return copy;
        }

        private static bool IsEngineType(Type type) => type.Assembly == typeof(Object).Assembly;

        private static bool IsSerialized(FieldInfo field)
            => !field.IsStatic && !field.IsNotSerialized && (IsEngineType(field.DeclaringType) || field.IsPublic || field.IsDefined(typeof(SerializeField)));

        internal static void CopyFields(object original, object copy, Dictionary<object, object> map)
        {
            for (var type = original.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerialized(field) && TryCopyValue(field.GetValue(original), map, out var copied))
                    {
                        field.SetValue(copy, copied);
                    }
                }
            }
        }

        /// <summary>False for what Unity does not serialize: the copy keeps its own initial value.</summary>
        private static bool TryCopyValue(object value, Dictionary<object, object> map, out object copied)
        {
            copied = CopyValue(value, map);
            return value == null || copied != null;
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                // A null field of a [Serializable] class stays null in the copy here; Unity's
                // serializer does not keep null for such fields and gives the copy a new instance
                // with default values instead.
                case null:
                    return null;
                case Object unityObject:
                    return map.TryGetValue(unityObject, out var mapped) ? mapped : unityObject;
                case string _:
                    return value;
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    }

                    return arrayCopy;
            }

            var type = value.GetType();
            if (type.IsValueType)
            {
                return value;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var listCopy = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                {
                    listCopy.Add(CopyValue(item, map));
                }

                return listCopy;
            }

            if (type.IsDefined(typeof(SerializableAttribute)) && !typeof(Delegate).IsAssignableFrom(type))
            {
                var copy = RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, map);
                return copy;
            }

            return null;
        }
    }
}
