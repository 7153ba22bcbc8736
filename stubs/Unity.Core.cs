// Stand-in for Unity's core object model (UnityEngine.Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour): objects with names and instance ids, destroyed objects that compare equal to null, a
// hierarchy of transforms, components found by type, and the MonoBehaviour life cycle (Awake, OnEnable,
// Start, Update, LateUpdate, OnDisable, OnDestroy) called by name through reflection and driven by HostLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public partial class Object
    {
        private static int s_nextInstanceId = 1;
        /// <summary>Every object not yet destroyed, by instance id.</summary>
        internal static readonly Dictionary<int, Object> s_live = new Dictionary<int, Object>();

        private int m_instanceId;
        private string m_name = "";
        internal bool m_destroyed;
        internal bool m_destroyQueued;
        internal bool m_destroying;

        public Object()
        {
            m_instanceId = s_nextInstanceId++;
            s_live[m_instanceId] = this;
        }

        /// <summary>
        /// Reading or setting the name of a destroyed object still works in this stub, while Unity
        /// throws a MissingReferenceException for it.
        /// </summary>
        public virtual string name
        {
            get { return m_name; }
            set { m_name = value ?? ""; }
        }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        public override bool Equals(object other)
        {
            return CompareObjects(this, other as Object) && (other is Object || other == null);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        internal bool IsAlive
        {
            get { return !m_destroyed; }
        }

        private static bool CompareObjects(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y)
        {
            return CompareObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !CompareObjects(x, y);
        }

        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null) && !exists.m_destroyed;
        }

        // ---- Destroy ----

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed || obj.m_destroyQueued)
                return;
            HostLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // The allowDestroyingAssets argument is ignored in this stub, so prefab assets are
            // destroyed like scene objects. Unity refuses to destroy an asset unless that argument
            // is true.
            if (ReferenceEquals(obj, null) || obj.m_destroyed)
                return;
            obj.DestroyNow();
        }

        /// <summary>
        /// The body is empty in this stub, so the call changes nothing. In Unity, the call moves
        /// the root object into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>Destroys the object at once (components and children first for a GameObject).</summary>
        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(m_instanceId);
        }

        // ---- Find ----

        /// <summary>The active scene objects of type T (inactive ones and assets are left out).</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var result = new List<T>();
            foreach (var obj in s_live.Values.ToArray())
            {
                if (!(obj is T t) || obj.m_destroyed || !InScene(obj))
                    continue;
                if (!IsFindable(obj))
                    continue;
                result.Add(t);
            }
            // Sorted in both modes, so that runs repeat.
            result.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return result.ToArray();
        }

        private static bool IsFindable(Object obj)
        {
            if (obj is GameObject go)
                return go.activeInHierarchy;
            if (obj is Component c)
                return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }

        /// <summary>Scene objects only: assets (prefabs, textures, sprites, fonts, ...) are not found.</summary>
        private static bool InScene(Object obj)
        {
            if (obj is GameObject go)
                return !go.IsAsset;
            if (obj is Component c)
                return c.gameObject != null && !c.gameObject.IsAsset;
            return false;
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, null, null, false);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, null, position, rotation, true);
        }

        private static Object CloneObject(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldStays)
        {
            if (!original)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                var copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = Cloner.CloneHierarchy(sourceGo);
            var clone = (GameObject)map[sourceGo];
            clone.name = sourceGo.name + "(Clone)";
            var t = clone.transform;
            if (parent != null)
                t.SetParentInternal(parent, worldStays);
            if (position.HasValue)
                t.position = position.Value;
            if (rotation.HasValue)
                t.rotation = rotation.Value;
            clone.RunAwakeInHierarchy();
            return original is Component ? map[original] : clone;
        }

        /// <summary>A field-by-field copy registered as a new object (Unity copies serialized state).</summary>
        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_instanceId = s_nextInstanceId++;
            copy.m_destroyed = false;
            copy.m_destroyQueued = false;
            s_live[copy.m_instanceId] = copy;
            copy.OnCloned(this);
            return copy;
        }

        /// <summary>Lets a copied object give itself fresh state that must not be shared with the original.</summary>
        internal virtual void OnCloned(Object original)
        {
        }
    }

    public partial class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        private Transform m_transform;
        private bool m_activeSelf = true;
        internal bool m_asset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, new Type[0])
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(c => c == typeof(RectTransform));
            m_transform = rect ? new RectTransform() : new Transform();
            AttachComponent(m_transform);
            if (components != null)
            {
                foreach (var type in components)
                {
                    if (!typeof(Transform).IsAssignableFrom(type))
                        AddComponent(type);
                }
            }
        }

        public Transform transform
        {
            get { return m_transform; }
        }

        /// <summary>A prefab asset (see HostLoop.CreatePrefab) or a part of one: outside the scene, no life cycle.</summary>
        internal bool IsAsset
        {
            get { return m_transform.root.gameObject.m_asset; }
        }

        /// <summary>Active and in the scene: what lets scripts receive Awake, OnEnable, Start and Update.</summary>
        internal bool Live
        {
            get { return activeInHierarchy && !IsAsset; }
        }

        /// <summary>
        /// The stub stores any integer. Unity accepts only layers 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf)
                    return false;
                var parent = m_transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
                return;
            bool wasActive = Live;
            m_activeSelf = value;
            bool isActive = Live;
            if (wasActive == isActive)
                return;
            if (isActive)
                RunAwakeInHierarchy();
            else
                RunDisableInHierarchy();
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: " + componentType + " is not a component type");
            if (componentType == typeof(RectTransform))
            {
                // Unity swaps the Transform for a RectTransform that keeps its place in the hierarchy.
                if (!(m_transform is RectTransform))
                    ReplaceTransform(new RectTransform());
                return m_transform;
            }
            // As Unity, what the type's [RequireComponent] names is added first.
            foreach (var required in Component.RequiredTypes(componentType))
            {
                if (!m_components.Any(c => c.IsAlive && required.IsInstanceOfType(c)))
                    AddComponent(required);
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(component);
            if (Live)
                component.RunAwakeAndEnable();
            return component;
        }

        private void ReplaceTransform(Transform replacement)
        {
            var old = m_transform;
            replacement.m_gameObject = this;
            replacement.localPosition = old.localPosition;
            replacement.localRotation = old.localRotation;
            replacement.localScale = old.localScale;
            replacement.m_children = old.m_children;
            foreach (var child in replacement.m_children)
                child.m_parent = replacement;
            old.m_children = new List<Transform>();
            var parent = old.m_parent;
            if (!ReferenceEquals(parent, null))
            {
                int index = parent.m_children.IndexOf(old);
                parent.m_children[index] = replacement;
                replacement.m_parent = parent;
            }
            m_components[m_components.IndexOf(old)] = replacement;
            m_transform = replacement;
            old.MarkDestroyed();
        }

        internal void SetTransform(Transform transform)
        {
            m_transform = transform;
            AttachComponent(transform);
        }

        internal void AttachComponent(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        internal void DetachComponent(Component component)
        {
            m_components.Remove(component);
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components)
                if (c is T t && c.IsAlive)
                    return t;
            return default(T);
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            return m_components.Where(c => c.IsAlive).OfType<T>().ToArray();
        }

        public Component[] GetComponents(Type type)
        {
            return m_components.Where(c => c.IsAlive && type.IsInstanceOfType(c)).ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            foreach (var go in SelfAndDescendants(false))
            {
                var c = go.GetComponent<T>();
                if (c != null)
                    return c;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return SelfAndDescendants(includeInactive).SelectMany(go => go.GetComponents<T>()).ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                    continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null)
                    return c;
            }
            return default(T);
        }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                yield break;
            yield return this;
            foreach (var child in m_transform.m_children.ToArray())
            {
                foreach (var go in child.gameObject.SelfAndDescendants(includeInactive))
                    yield return go;
            }
        }

        /// <summary>Finds an active scene object by name, or by a path "root/child/..." from a root object.</summary>
        public static GameObject Find(string name)
        {
            int slash = name.IndexOf('/');
            foreach (var obj in s_live.Values.OrderBy(o => o.GetInstanceID()).ToArray())
            {
                if (!(obj is GameObject go) || !go.Live)
                    continue;
                if (slash < 0 && go.name == name)
                    return go;
                if (slash >= 0 && go.transform.parent == null && go.name == name.Substring(0, slash))
                {
                    var found = go.transform.Find(name.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy)
                        return found.gameObject;
                }
            }
            return null;
        }

        // ---- life cycle ----

        internal void RunAwakeInHierarchy()
        {
            if (!Live)
                return;
            foreach (var c in m_components.ToArray())
            {
                if (c.IsAlive)
                    c.RunAwakeAndEnable();
            }
            foreach (var child in m_transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf)
                    child.gameObject.RunAwakeInHierarchy();
            }
        }

        internal void RunDisableInHierarchy()
        {
            foreach (var child in m_transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf)
                    child.gameObject.RunDisableInHierarchy();
            }
            foreach (var c in m_components.ToArray())
            {
                if (c.IsAlive)
                    c.RunDisable();
            }
        }

        internal override void DestroyNow()
        {
            if (m_destroyed || m_destroying)
                return;
            if (Live)
                RunDisableInHierarchy();
            DestroyTree();
            m_transform.SetParentInternal(null);
        }

        private void DestroyTree()
        {
            m_destroying = true;
            foreach (var child in m_transform.m_children.ToArray())
                child.gameObject.DestroyTree();
            foreach (var c in m_components.ToArray())
            {
                if (c.IsAlive)
                    c.DestroyComponent(false);
            }
            MarkDestroyed();
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject
        {
            get { return m_gameObject; }
        }

        public Transform transform
        {
            get { return m_gameObject?.transform; }
        }

        public override string name
        {
            get { return m_gameObject != null ? m_gameObject.name : base.name; }
            set
            {
                if (m_gameObject != null)
                    m_gameObject.name = value;
                else
                    base.name = value;
            }
        }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public bool TryGetComponent<T>(out T component) { return m_gameObject.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return m_gameObject.GetComponents(type); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_gameObject.GetComponentInParent<T>(includeInactive); }

        // ---- life cycle (overridden by Behaviour/MonoBehaviour) ----

        internal virtual void RunAwakeAndEnable()
        {
        }

        internal virtual void RunDisable()
        {
        }

        internal override void DestroyNow()
        {
            if (m_destroyed || m_destroying)
                return;
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            // As Unity, a component that a sibling's [RequireComponent] still needs stays.
            foreach (var other in m_gameObject.m_components)
            {
                if (other == this || !other.IsAlive)
                    continue;
                foreach (var required in RequiredTypes(other.GetType()))
                {
                    if (required.IsInstanceOfType(this) && !m_gameObject.m_components.Any(c => c != this && c.IsAlive && required.IsInstanceOfType(c)))
                    {
                        Debug.LogError("Can't remove " + GetType().Name + " because " + other.GetType().Name + " depends on it");
                        return;
                    }
                }
            }
            DestroyComponent(true);
        }

        internal static IEnumerable<Type> RequiredTypes(Type type)
        {
            foreach (RequireComponent attribute in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var t in new[] { attribute.m_Type0, attribute.m_Type1, attribute.m_Type2 })
                {
                    if (t != null)
                        yield return t;
                }
            }
        }

        internal virtual void DestroyComponent(bool disableFirst)
        {
            MarkDestroyed();
            m_gameObject?.DetachComponent(this);
        }
    }

    public partial class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value)
                    return;
                m_enabled = value;
                if (gameObject == null || !gameObject.Live || m_destroyed)
                    return;
                if (value)
                    OnBecameEnabled();
                else
                    OnBecameDisabled();
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_enabled && IsAlive && gameObject != null && gameObject.activeInHierarchy; }
        }

        internal virtual void OnBecameEnabled()
        {
        }

        internal virtual void OnBecameDisabled()
        {
        }
    }

    /// <summary>Base of scripts: life-cycle methods are found by name (any visibility) and called by HostLoop.</summary>
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_enabledCalled;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        internal override void RunAwakeAndEnable()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                HostLoop.Register(this);
                InvokeMessage("Awake");
                if (m_destroyed || !gameObject.Live)
                    return;
            }
            if (enabled && !m_enabledCalled)
            {
                m_enabledCalled = true;
                InvokeMessage("OnEnable");
            }
        }

        internal override void OnBecameEnabled()
        {
            if (!m_awoken)
            {
                RunAwakeAndEnable();
                return;
            }
            if (!m_enabledCalled)
            {
                m_enabledCalled = true;
                InvokeMessage("OnEnable");
            }
        }

        internal override void OnBecameDisabled()
        {
            if (m_enabledCalled)
            {
                m_enabledCalled = false;
                InvokeMessage("OnDisable");
            }
        }

        internal override void RunDisable()
        {
            // Deactivating the GameObject stops its coroutines; disabling the script alone does not.
            StopAllCoroutines();
            OnBecameDisabled();
        }

        internal override void DestroyComponent(bool disableFirst)
        {
            if (m_destroying)
                return;
            m_destroying = true;
            if (disableFirst && gameObject != null && gameObject.Live)
                OnBecameDisabled();
            StopAllCoroutines();
            // OnDestroy runs while the script still compares unequal to null, as in Unity.
            if (m_awoken)
                InvokeMessage("OnDestroy");
            base.DestroyComponent(disableFirst);
            HostLoop.Unregister(this);
        }

        internal void InvokeMessage(string method)
        {
            var m = HostLoop.FindMessage(GetType(), method);
            if (m == null)
                return;
            try
            {
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                HostLoop.ReportException(e.InnerException ?? e);
            }
        }

        // ---- coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (!isActiveAndEnabled)
                throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in m_coroutines.ToArray())
                co.Stop();
            m_coroutines.Clear();
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set { m_localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_localRotation; }
            set { m_localRotation = value; }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; }
        }

        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition); }
            set { m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = m_parent == null ? position : m_parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(SafeDiv(p.x, m_localScale.x), SafeDiv(p.y, m_localScale.y), SafeDiv(p.z, m_localScale.z));
        }

        private static float SafeDiv(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent)
                return;
            for (var p = parent; p != null; p = p.m_parent)
            {
                if (p == this)
                    throw new InvalidOperationException("Cannot parent a transform under itself");
            }
            bool wasActive = gameObject.Live;
            SetParentInternal(parent, worldPositionStays);
            if (!wasActive && gameObject.Live)
                gameObject.RunAwakeInHierarchy();
            else if (wasActive && !gameObject.Live)
                gameObject.RunDisableInHierarchy();
        }

        internal void SetParentInternal(Transform parent, bool worldPositionStays)
        {
            var worldPos = position;
            var worldRot = rotation;
            var worldScale = lossyScale;
            SetParentInternal(parent);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                var ps = m_parent == null ? Vector3.one : m_parent.lossyScale;
                m_localScale = new Vector3(SafeDiv(worldScale.x, ps.x), SafeDiv(worldScale.y, ps.y), SafeDiv(worldScale.z, ps.z));
            }
        }

        internal void SetParentInternal(Transform parent)
        {
            if (!ReferenceEquals(m_parent, null))
                m_parent.m_children.Remove(this);
            m_parent = parent;
            if (!ReferenceEquals(parent, null))
                parent.m_children.Add(this);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.m_parent != null)
                    t = t.m_parent;
                return t;
            }
        }

        public int childCount
        {
            get { return m_children.Count; }
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_children.Count)
                throw new UnityException("Transform child out of bounds");
            return m_children[index];
        }

        /// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0)
                    continue;
                Transform next = null;
                foreach (var child in t.m_children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                    return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator()
        {
            return m_children.ToList().GetEnumerator();
        }
    }

    public partial class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
