// Stands in for the Unity engine (UnityEngine, .AI, .SceneManagement) and TextMeshPro: objects and
// components with their lookups, frames that run Update and coroutines, scene loads, rays and the floor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name;

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        internal static IEnumerable<T> All<T>(bool includeInactive) =>
            GameObject.Live.Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToList();

        public static T[] FindObjectsOfType<T>() where T : Object => All<T>(false).ToArray();

        /// <summary>
        /// Destroys the object, its children and their OnDestroy calls at once; Unity's Destroy
        /// waits until the end of the current frame.
        /// </summary>
        public static void Destroy(GameObject obj) => obj?.Kill();

        /// <summary>
        /// Marks the root of the target's hierarchy; Unity expects a root object and warns when it
        /// is given a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => (target as GameObject ?? ((Component)target).gameObject).transform.root.gameObject.kept = true;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        private bool activeSelf = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            Live.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Below(includeInactive).SelectMany(o => o.components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found)
                    return found;
            return default;
        }

        private IEnumerable<GameObject> Below(bool includeInactive) => includeInactive || activeInHierarchy
            ? transform.children.SelectMany(child => child.gameObject.Below(includeInactive)).Prepend(this)
            : Enumerable.Empty<GameObject>();

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.coroutines = new List<Coroutine>();
                // Awake runs as soon as the component is added, even on an inactive object, and
                // OnEnable and Start are never sent; Unity holds back Awake on an inactive object
                // until it is activated and sends OnEnable and Start as well.
                behaviour.Send("Awake");
            }
            return component;
        }

        // A copy of this object and its children, as Instantiate makes one from a prefab.
        internal GameObject Clone()
        {
            // The copy keeps the source's name, and its components are shallow copies whose
            // reference fields still point at the original's objects; Unity's Instantiate adds
            // "(Clone)" to the name and points references inside the copied hierarchy at the
            // copies.
            var copy = new GameObject(name) { activeSelf = activeSelf, layer = layer };
            copy.transform.localPosition = transform.localPosition;
            foreach (Component component in components.Where(c => c is not Transform))
                copy.Attach(component.Copy());
            foreach (Transform child in transform.children)
                child.gameObject.Clone().transform.SetParent(copy.transform, false);
            return copy;
        }

        internal void Kill()
        {
            if (destroyed)
                return;
            foreach (Transform child in transform.children.ToList())
                child.gameObject.Kill();
            transform.SetParent(null);
            Live.Remove(this);
            foreach (Component component in components)
            {
                (component as MonoBehaviour)?.Send("OnDestroy");
                component.destroyed = true;
            }
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        internal Component Copy() => (Component)MemberwiseClone();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public Transform root => parent ? parent.root : this;

        public Vector3 position
        {
            // Only the parents' positions are added up, and their rotation and scale are ignored;
            // Unity composes the parents' full transforms.
            get => parent ? parent.position + localPosition : localPosition;
            set => localPosition = parent ? value - parent.position : value;
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
                position = world;
        }

        public bool IsChildOf(Transform other) => this == other || (parent && parent.IsChildOf(other));
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            if (!coroutine.Step())
                coroutines.Remove(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines() => coroutines.Clear();

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator routine;
        private int resumeFrame;
        private double resumeTime;

        internal Coroutine(IEnumerator routine) => this.routine = routine;

        // Runs the routine on to its next yield once its wait is over; false when it has finished.
        internal bool Step()
        {
            if (Time.frameCount < resumeFrame || Time.realtimeSinceStartupAsDouble < resumeTime)
                return true;
            if (!routine.MoveNext())
                return false;
            resumeFrame = Time.frameCount + 1;
            // Only WaitForSecondsRealtime makes a timed wait; any other yielded value, including
            // WaitForSeconds or a nested coroutine, resumes on the next frame, while Unity honours
            // each of those.
            resumeTime = routine.Current is WaitForSecondsRealtime wait ? Time.realtimeSinceStartupAsDouble + wait.waitTime : 0d;
            return true;
        }
    }

    public class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;
        public float waitTime { get; set; }
    }

    // The host's side of the engine: it runs the frames and clears the world between sessions.
    public static class Host
    {
        public static void RunFrame(float seconds)
        {
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.realtimeSinceStartupAsDouble += seconds;
            Time.frameCount++;
            foreach (MonoBehaviour behaviour in Object.All<MonoBehaviour>(false))
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    behaviour.Send("Update");
            foreach (MonoBehaviour behaviour in Object.All<MonoBehaviour>(false))
                foreach (Coroutine coroutine in behaviour.coroutines.ToList())
                    if (behaviour && behaviour.coroutines.Contains(coroutine) && !coroutine.Step())
                        behaviour.coroutines.Remove(coroutine);
        }

        public static void Reset()
        {
            foreach (GameObject obj in GameObject.Live.ToList())
                Object.Destroy(obj);
            REPOLib.Modules.NetworkedEvent.Events.Clear();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// This clock moves only by the frame lengths that Host.RunFrame is given, unlike Unity's,
        /// which follows real time.
        /// </summary>
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float this[int index] => index == 0 ? x : index == 1 ? y : z;
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({x:F1}, {y:F1}, {z:F1})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public class Camera : Behaviour
    {
        public float nearClipPlane = 0.3f, farClipPlane = 1000f, fieldOfView = 60f;
        /// <summary>
        /// Takes the first enabled camera of any kind; Unity's Camera.main only returns an enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(camera => camera.enabled);
    }

    public class Renderer : Behaviour { }

    public class AudioListener : Behaviour { }

    public class Canvas : Behaviour { }

    public static class RenderSettings
    {
        public static bool fog;
        public static float fogStartDistance;
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        // The host's part: what the game ships under Resources/path.
        public static void Register(string path, Object asset) => Assets[path] = asset;
        public static T Load<T>(string path) where T : Object => Assets.GetValueOrDefault(path) as T;
    }

    public class BoxCollider : Component
    {
        public Vector3 center, size;

        // The slab test of a ray against this box, which stands unrotated in the world.
        internal bool Hit(Vector3 origin, Vector3 direction, float maxDistance)
        {
            Vector3 min = transform.position + center - size * 0.5f, max = min + size;
            float near = 0f, far = maxDistance;
            for (int axis = 0; axis < 3; axis++)
            {
                if (MathF.Abs(direction[axis]) < 1e-6f)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis])
                        return false;
                    continue;
                }
                float t1 = (min[axis] - origin[axis]) / direction[axis], t2 = (max[axis] - origin[axis]) / direction[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return near <= far;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "RoomVolume" };
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        public static int GetMask(params string[] layerNames) => layerNames.Select(n => Array.IndexOf(Layers, n)).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public static class Physics
    {
        /// <summary>
        /// A box that contains the ray's origin counts as a hit, and the trigger setting is
        /// ignored; Unity does not report colliders that a ray starts inside.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Object.FindObjectsOfType<BoxCollider>().Any(box => (layerMask & 1 << box.gameObject.layer) != 0 && box.Hit(origin, direction, maxDistance));
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    // The level's walkable floor: a flat rectangle of the given size, centred on its transform.
    public class NavMeshSurface : Behaviour
    {
        public Vector3 size;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// The area mask is ignored here; Unity's NavMesh.SamplePosition samples only the areas in
        /// the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            bool found = false;
            foreach (NavMeshSurface floor in Object.FindObjectsOfType<NavMeshSurface>())
            {
                Vector3 c = floor.transform.position, half = floor.size * 0.5f;
                var nearest = new Vector3(Math.Clamp(sourcePosition.x, c.x - half.x, c.x + half.x), c.y, Math.Clamp(sourcePosition.z, c.z - half.z, c.z + half.z));
                float distance = Vector3.Distance(nearest, sourcePosition);
                if (distance <= maxDistance)
                {
                    maxDistance = distance;
                    hit.position = nearest;
                    found = true;
                }
            }
            return found;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // Destroys what DontDestroyOnLoad did not keep, lets the host build the new scene, then tells.
        public static void LoadScene(string sceneName, Action build)
        {
            foreach (GameObject obj in GameObject.Live.Where(o => !o.transform.parent && !o.kept).ToList())
                Object.Destroy(obj);
            build();
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
    }
}
