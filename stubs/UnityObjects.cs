/*
 * Stand-in for Unity's object model, written for this plug-in: Object (a destroyed object
 * compares equal to null), GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject and
 * Transform with parent and child, world and local position and rotation. Objects belong to the
 * active scene unless kept with DontDestroyOnLoad. The frame loop that calls the messages lives
 * in EngineLoop.cs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId = 1;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int id = nextId++;
        internal bool destroyed;

        private string objectName;
        public virtual string name { get { return objectName; } set { objectName = value; } }
        public HideFlags hideFlags { get; set; }

        public Object() { name = ""; Live.Add(this); }

        public override string ToString() { return name + " (" + GetType().Name + ")"; }
        public override bool Equals(object other) { return ReferenceEquals(this, other) || other == null && destroyed; }
        public override int GetHashCode() { return id; }

        private static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }

        public static void Destroy(Object o) { if (!Dead(o)) o.DestroyNow(); }
        public static void Destroy(Object o, float delay) { Destroy(o); }

        internal virtual void DestroyNow() { destroyed = true; Live.Remove(this); }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.sceneHandle = SceneManagement.Scene.DontDestroyOnLoadHandle;
        }

        /// <summary>Every live object of the type, loaded or not, active or not.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            Object[] found = Live.Where(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray();
            Array a = Array.CreateInstance(type, found.Length);
            Array.Copy(found, a, found.Length);
            return (Object[])a;
        }

        /// <summary>The live objects of the type that are in the scene and active.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.OfType<T>().Where(o => !o.destroyed && Active(o)).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }

        private static bool Active(Object o)
        {
            if (o is Component c) return c.gameObject.activeInHierarchy;
            if (o is GameObject g) return g.activeInHierarchy;
            return false;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool selfActive = true;
        internal int sceneHandle;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            Type t = types.FirstOrDefault(x => typeof(Transform).IsAssignableFrom(x)) ?? typeof(Transform);
            AddComponent(t);
            foreach (Type x in types) if (!typeof(Transform).IsAssignableFrom(x)) AddComponent(x);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return selfActive; } }
        public bool activeInHierarchy
        {
            get { return selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public SceneManagement.Scene scene { get { return new SceneManagement.Scene(transform.root.gameObject.sceneHandle); } }

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool was = activeInHierarchy;
            selfActive = value;
            if (!was && activeInHierarchy) EngineLoop.Activated(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) EngineLoop.Awaken(mb);
            return c;
        }

        internal IEnumerable<Component> Components { get { return components; } }
        internal void Detach(Component c) { components.Remove(c); }

        public T GetComponent<T>() { return components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c)); }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject g, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            into.AddRange(g.components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in g.transform.Children) Collect(child.gameObject, includeInactive, into);
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToList()) if (!c.destroyed) c.DestroyNow();
            if (transform.parent != null) transform.parent.Children.Remove(transform);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        public override string name { get { return go != null ? go.name : base.name; } set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get { return go.tag; } set { go.tag = value; } }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return go.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponent(string typeName) { return go.Components.FirstOrDefault(c => !c.destroyed && c.GetType().Name == typeName); }

        /// <summary>The component on this object or the nearest one above it.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return go.GetComponentsInChildren<T>(includeInactive); }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            if (this is MonoBehaviour mb) EngineLoop.Destroyed(mb);
            if (go != null && !(this is Transform)) go.Detach(this);
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool enabled
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour mb) EngineLoop.EnabledChanged(mb, value);
            }
        }
        public bool isActiveAndEnabled { get { return on && !destroyed && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return EngineLoop.Start(this, routine); }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentT;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public Transform root { get { return parentT == null ? this : parentT.root; } }
        public IEnumerator GetEnumerator() { return Children.ToList().GetEnumerator(); }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (parentT != null) parentT.Children.Remove(this);
            parentT = p;
            if (p != null) p.Children.Add(this);
            else gameObject.sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }

        public Vector3 position
        {
            get { return parentT == null ? localPos : parentT.TransformPoint(localPos); }
            set { localPos = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentT == null ? localRot : parentT.rotation * localRot; }
            set { localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x != 0 ? local.x / s.x : 0, s.y != 0 ? local.y / s.y : 0, s.z != 0 ? local.z / s.z : 0);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }


        public Transform Find(string n)
        {
            foreach (Transform c in Children) if (c.name == n || c.gameObject.name == n) return c;
            return null;
        }
    }
}
