// Stand-in for the Unity player loop: object lifetime, Instantiate's copy of a hierarchy, the
// by-name calls of Awake/OnEnable/Start/Update/LateUpdate/OnDisable, and the frame counter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static int FrameCount;

        /// <summary>Drops the whole world, as a new start of the player would.</summary>
        internal static void Reset()
        {
            Live.Clear();
            Behaviours.Clear();
            Roots.Clear();
            PendingDestroy.Clear();
            FrameCount = 0;
            Input.Reset();
            EventSystems.EventSystem.current = null;
        }

        internal static void Frame()
        {
            FrameCount++;
            Input.NextFrame();
            foreach (var behaviour in Behaviours.ToArray())
            {
                if (!behaviour.onEnabled || behaviour.started) continue;
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (var behaviour in Behaviours.ToArray()) if (behaviour.onEnabled) Call(behaviour, "Update");
            foreach (var behaviour in Behaviours.ToArray()) if (behaviour.onEnabled) Call(behaviour, "LateUpdate");
            foreach (var obj in PendingDestroy.ToArray()) DestroyNow(obj);
            PendingDestroy.Clear();
        }

        /// <summary>Brings every behaviour under root in line with its active and enabled state.</summary>
        internal static void Sync(GameObject root)
        {
            if (root.destroyed) return;
            foreach (var behaviour in root.components.OfType<MonoBehaviour>().ToArray())
            {
                if (behaviour.destroyed) continue;
                var active = root.activeInHierarchy;
                if (active && !behaviour.awoken)
                {
                    behaviour.awoken = true;
                    Call(behaviour, "Awake");
                }
                var shouldRun = active && behaviour.enabled && !behaviour.destroyed;
                if (shouldRun == behaviour.onEnabled) continue;
                behaviour.onEnabled = shouldRun;
                Call(behaviour, shouldRun ? "OnEnable" : "OnDisable");
            }
            foreach (var child in root.transform.children.ToArray()) Sync(child.gameObject);
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        private static void Call(MonoBehaviour behaviour, string name)
        {
            var type = behaviour.GetType();
            if (!Methods.TryGetValue((type, name), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                Methods[(type, name)] = method;
            }
            if (method == null) return;
            try
            {
                // A Start that returns IEnumerator is only called and its enumerator dropped,
                // whereas Unity runs such a Start as a coroutine.
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
            }
        }

        /// <summary>
        /// No OnDestroy is ever called here, unlike Unity, which calls it on each destroyed
        /// behaviour that has awoken.
        /// </summary>
        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    go.transform.parent?.children.Remove(go.transform);
                    Roots.Remove(go);
                    go.active = false;
                    Sync(go);
                    foreach (var t in go.GetComponentsInChildren<Transform>(true)) MarkDestroyed(t.gameObject);
                    break;
                case Component component:
                    if (component is MonoBehaviour behaviour && behaviour.onEnabled) Call(behaviour, "OnDisable");
                    component.gameObject.components.Remove(component);
                    MarkDestroyed(component);
                    break;
                default:
                    MarkDestroyed(obj);
                    break;
            }
        }

        private static void MarkDestroyed(Object obj)
        {
            if (obj is GameObject go) foreach (var component in go.components) MarkDestroyed(component);
            obj.destroyed = true;
            Live.Remove(obj);
            if (obj is MonoBehaviour behaviour) Behaviours.Remove(behaviour);
        }

        /// <summary>
        /// Copies the hierarchy with every component and serialized field; references into the
        /// original hierarchy are pointed at their copies, event listeners are not copied.
        /// </summary>
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map.Where(pair => pair.Key is Component).ToList())
                CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map);
            if (parent != null) copy.transform.SetParent(parent, false);
            else Sync(copy);
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var types = source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes;
            var copy = new GameObject(source.name, types, false) { active = source.active, layer = source.layer };
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components.Skip(1).Where(c => !c.destroyed))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType());
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (var child in source.transform.children.Where(c => !c.destroyed))
            {
                var childCopy = CloneTree(child.gameObject, map);
                Roots.Remove(childCopy);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        private static void CopyFields(object source, object target, Type type, Dictionary<object, object> map)
        {
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Private fields without SerializeField are copied too, whereas Unity's
                    // Instantiate copies only serialized fields and leaves the others at what the
                    // new object's initializers give.
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) || field.IsInitOnly) continue;
                    field.SetValue(target, CloneValue(field.GetValue(source), map));
                }
            }
        }

        private static object CloneValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object obj: return map.TryGetValue(obj, out var mapped) ? mapped : obj;
                case string _: return value;
                // Listeners set in the editor are lost as well, while Unity's Instantiate copies
                // those persistent listeners and drops only ones added at run time.
                case Events.UnityEventBase _: return Activator.CreateInstance(value.GetType());
                case Delegate _: return null;
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (var i = 0; i < array.Length; i++) arrayCopy.SetValue(CloneValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list:
                    var listCopy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) listCopy.Add(CloneValue(item, map));
                    return listCopy;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || type == typeof(decimal)) return value;
            var copy = type.IsValueType ? value : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, type, map);
            return copy;
        }
    }
}
