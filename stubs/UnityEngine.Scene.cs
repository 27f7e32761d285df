// Stand-in for the Unity engine's scene (namespace UnityEngine): not the real thing. It holds only
// the members that src/ calls, plus SceneRunner, which runs the frames that Unity's player loop
// would run, for the start and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        public string name;

        public static implicit operator bool(Object obj) {
            return obj != null;
        }

        /// <summary>
        /// Copies the original's GameObject, active state and components (field values copied)
        /// into the scene, and returns the copy of the original.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Component {
            GameObject source = original.gameObject;
            GameObject copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            T result = null;
            foreach (Component component in source.components.Where(c => !(c is Transform))) {
                Component clone = (Component)component.MemberwiseClone();
                copy.Add(clone);
                if (component == original) {
                    result = (T)clone;
                }
            }
            return result;
        }

        /// <summary>
        /// The first such component on an object active in hierarchy.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object {
            return SceneRunner.components.Where(c => c.gameObject.activeInHierarchy).OfType<T>().FirstOrDefault();
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) {
            this.name = name;
            transform = new Transform();
            Add(transform);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Awake runs at once on an object active in hierarchy, else when it becomes active, as in
        /// Unity.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() {
            T component = new T();
            Add(component);
            return component;
        }

        internal void Add(Component component) {
            component.gameObject = this;
            component.awoken = component.started = false;
            components.Add(component);
            SceneRunner.components.Add(component);
            component.Awaken();
        }

        public T GetComponent<T>() {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value) {
            activeSelf = value;
            Awaken(transform);
        }

        private static void Awaken(Transform trans) {
            foreach (Component component in trans.gameObject.components.ToArray()) {
                component.Awaken();
            }
            for (int i = 0; i < trans.childCount; i++) {
                Awaken(trans.GetChild(i));
            }
        }
    }

    public class Component : Object {
        internal bool awoken, started;

        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() {
            return gameObject.GetComponent<T>();
        }

        internal void Awaken() {
            if (!awoken && gameObject.activeInHierarchy) {
                awoken = true;
                Send("Awake");
            }
        }

        /// <summary>
        /// Calls the message by name, whatever its access, as Unity does.
        /// </summary>
        internal void Send(string message) {
            for (Type type = GetType(); type != null; type = type.BaseType) {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null) {
                    method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class MonoBehaviour : Component {
        /// <summary>
        /// WWW finishes its request in its constructor, so the coroutine runs to its end at once.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) {
            while (routine.MoveNext()) {
            }
            return new Coroutine();
        }
    }

    public class Coroutine {
    }

    public class Transform : Component {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale;

        public Transform parent {
            get { return parentTransform; }
            set {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                parentTransform?.children.Add(this);
            }
        }

        public int childCount { get { return children.Count; } }

        public Transform GetChild(int index) {
            return children[index];
        }
    }

    /// <summary>
    /// Stand-in only: runs Unity's frames on the scene, in the order the behaviours were made.
    /// </summary>
    public static class SceneRunner {
        internal static readonly List<Component> components = new List<Component>();

        /// <summary>
        /// Start, once, on each behaviour active in hierarchy (those made during Start too), then
        /// Update on each started one. Input set for this frame is cleared after it.
        /// </summary>
        public static void Frame() {
            for (int i = 0; i < components.Count; i++) {
                if (!components[i].started && components[i].gameObject.activeInHierarchy) {
                    components[i].started = true;
                    components[i].Send("Start");
                }
            }
            foreach (Component component in components.ToArray()) {
                if (component.started && component.gameObject.activeInHierarchy) {
                    component.Send("Update");
                }
            }
            Input.touches = new Touch[0];
            Input.keysUp.Clear();
        }

        /// <summary>
        /// Runs OnDestroy on every behaviour and empties the scene.
        /// </summary>
        public static void Teardown() {
            foreach (Component component in components.ToArray()) {
                component.Send("OnDestroy");
            }
            components.Clear();
        }
    }
}
