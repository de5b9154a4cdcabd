// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement,
// UnityEngine.Networking): only the types and members that the game's scripts call, plus Engine, the
// host side that registers scenes, steps frames, sets input, clicks buttons, lists objects and quits.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static Vector2 MoveTowards(Vector2 current, Vector2 target, float maxDistanceDelta)
        {
            float dx = target.x - current.x, dy = target.y - current.y, d = MathF.Sqrt(dx * dx + dy * dy);
            if (d <= maxDistanceDelta || d == 0) return target;
            return new Vector2(current.x + dx / d * maxDistanceDelta, current.y + dy / d * maxDistanceDelta);
        }
    }

    [Serializable]
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    [Serializable]
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        static Quaternion Axis(float degrees, float ax, float ay, float az)
        {
            float h = degrees * Mathf.Deg2Rad / 2, s = MathF.Sin(h);
            return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(h));
        }
        // Unity's order: z first, then x, then y.
        public static Quaternion Euler(Vector3 e) => Axis(e.y, 0, 1, 0) * Axis(e.x, 1, 0, 0) * Axis(e.z, 0, 0, 1);
        internal Quaternion inverse => new Quaternion(-x, -y, -z, w);
        public Vector3 eulerAngles
        {
            get
            {
                float r12 = 2 * (y * z - w * x), r02 = 2 * (x * z + w * y), r22 = 1 - 2 * (x * x + y * y);
                float r10 = 2 * (x * y + w * z), r11 = 1 - 2 * (x * x + z * z);
                return new Vector3(Deg(MathF.Asin(Math.Clamp(-r12, -1, 1))), Deg(MathF.Atan2(r02, r22)), Deg(MathF.Atan2(r10, r11)));
            }
        }
        static float Deg(float radians) { float d = radians * Mathf.Rad2Deg % 360; return d < 0 ? d + 360 : d + 0f; }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z), t = Cross(u, v) * 2;
            return v + t * q.w + Cross(u, t);
        }
        static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public static class Mathf
    {
        public const float Rad2Deg = 180f / MathF.PI, Deg2Rad = MathF.PI / 180f;
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    }

    public static class Time
    {
        /// <summary>
        /// Always 1/60 s here, however long the frame took in real time; Unity measures each frame.
        /// </summary>
        public static float deltaTime => Engine.deltaTime;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Printed like Log, with no error level or stack trace, where Unity logs it as an error.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine(message);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        /// <summary>
        /// min and max are dropped here; Unity keeps them for the Inspector.
        /// </summary>
        public RangeAttribute(float min, float max) { }
    }

    /// <summary>
    /// Only these keys exist, and their numbers differ from Unity's.
    /// </summary>
    public enum KeyCode { A, B, D, R, S, W, Alpha1, Alpha2, Mouse0 }

    public static class Input
    {
        internal static Dictionary<KeyCode, int> held = new Dictionary<KeyCode, int>();
        internal static readonly Vector3 centre = new Vector3(Engine.screenWidth / 2f, Engine.screenHeight / 2f, 0);
        public static Vector3 mousePosition { get; internal set; } = centre;
        public static bool GetKey(KeyCode key) => held.ContainsKey(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    }

    public class Object
    {
        string _name;
        internal bool destroyed;
        public virtual string name { get => _name; set => _name = value; }
        internal virtual bool gone => destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.gone ? b is null || b.gone : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Only a GameObject works here: a Component throws InvalidCastException, where Unity
        /// removes just that component. Removal waits for the end of a Step, and no OnDestroy is
        /// sent.
        /// </summary>
        public static void Destroy(Object obj) => Engine.dying.Add((GameObject)obj);
        /// <summary>
        /// A Component throws here, where Unity keeps its GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).kept = true;
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Clone(original, null);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }
        static GameObject Clone(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name) { tag = original.tag, activeSelf = original.activeSelf };
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.Attach(parent);
            // Skip(1) leaves out the Transform the copy already has. Fields are copied as they
            // stand, so a reference to an object inside the original's hierarchy still points
            // there, where Unity points it at the matching copy.
            foreach (Component component in original.components.Skip(1)) copy.components.Add(component.CopyTo(copy));
            foreach (Transform child in original.transform.children) Clone(child.gameObject, copy.transform);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool kept;
        public string tag = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            Engine.scene.Add(this);
        }
        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; Unity also sends OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new()
        {
            // Unity runs Awake and OnEnable here; this stub sends no Awake, and the first message
            // a script gets is Start in a Step.
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => Tree().Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));
        public static GameObject Find(string name) => Engine.scene.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool started;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool gone => gameObject.destroyed;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal virtual Component CopyTo(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            copy.started = false;
            return copy;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        internal void Attach(Transform parent)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }
        // As in Unity, a new parent keeps the world position and rotation.
        public Transform parent
        {
            get => _parent;
            set { Vector3 p = position; Quaternion r = rotation; Attach(value); position = p; rotation = r; }
        }
        public Vector3 position
        {
            // No scale exists here, so world position is the parent's position plus its rotation
            // applied to localPosition.
            get => _parent is null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent is null ? value : _parent.rotation.inverse * (value - _parent.position);
        }
        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : _parent.rotation.inverse * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Returns nothing, where Unity returns a Coroutine.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => Engine.Resume(new Engine.Routine { owner = this, body = routine });
    }

    public class Camera : Component
    {
        public float orthographicSize = 5;
        public static Camera main => Engine.scene.Where(o => o.tag == "MainCamera" && o.activeInHierarchy)
            .Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c is not null);
        // World units around the camera's position map to pixels around the screen's centre.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            // The camera is taken as orthographic and unrotated: at the default size 5, a unit is
            // 1080 / 10 = 108 pixels, so a point 1 unit right of the camera lands at x = 1068.
            float pixels = Engine.screenHeight / (2 * orthographicSize);
            return new Vector3(Engine.screenWidth / 2f + (p.x - c.x) * pixels, Engine.screenHeight / 2f + (p.y - c.y) * pixels, p.z - c.z);
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        /// <summary>
        /// Stored but never read: Physics applies no gravity, only velocity.
        /// </summary>
        public float gravityScale = 1;
        public bool simulated = true;
        public void Sleep() => velocity = Vector2.zero;
    }

    // A circle, which is all the game's contacts need.
    public class Collider2D : Component
    {
        /// <summary>
        /// Every overlap is handled as a trigger and only the moving object's scripts hear of it;
        /// in Unity both objects get OnTriggerEnter2D, and colliders that aren't triggers get
        /// OnCollisionEnter2D instead.
        /// </summary>
        public float radius = 0.5f;
    }

    public class Sprite : Object { }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
    }

    public class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitUntil
    {
        internal Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }

    public class AsyncOperation
    {
        volatile bool done;
        public bool isDone { get => done; internal set => done = value; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    public static class JsonUtility
    {
        const BindingFlags Fields = BindingFlags.Public | BindingFlags.Instance;
        // Unity serializes a nested value only when its type is [Serializable].
        static bool Serializable(Type type) => (type.Attributes & TypeAttributes.Serializable) != 0;

        public static string ToJson(object obj) => Write(obj).ToJsonString();
        static JsonNode Write(object value)
        {
            if (value is null || value.GetType().IsPrimitive || value is string) return JsonSerializer.SerializeToNode(value);
            JsonObject node = new JsonObject();
            foreach (FieldInfo field in value.GetType().GetFields(Fields))
                if (Serializable(field.FieldType)) node[field.Name] = Write(field.GetValue(value));
            return node;
        }

        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : (T)Read(JsonNode.Parse(json), typeof(T));
        static object Read(JsonNode node, Type type)
        {
            if (!(node is JsonObject members) || type.IsPrimitive || type == typeof(string)) return JsonSerializer.Deserialize(node, type);
            object result = Activator.CreateInstance(type);
            foreach (FieldInfo field in type.GetFields(Fields))
            {
                if (members[field.Name] is null || !Serializable(field.FieldType)) continue;
                try { field.SetValue(result, Read(members[field.Name], field.FieldType)); }
                catch (Exception) { }
            }
            return result;
        }
    }

    /// <summary>
    /// The host side of the engine: scenes, the player loop, input, clicks, the object list and quitting.
    /// </summary>
    public static class Engine
    {
        internal class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public object wait;
            public int frame;
            public double time;
        }

        public const float deltaTime = 1 / 60f;
        public const int screenWidth = 1920, screenHeight = 1080;
        public static int frameCount { get; private set; }
        static double time;
        internal static List<GameObject> scene = new List<GameObject>();
        internal static HashSet<GameObject> dying = new HashSet<GameObject>();
        static Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static List<Routine> routines = new List<Routine>();
        static List<(int frame, Action action)> posted = new List<(int, Action)>();
        static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();
        static (string name, AsyncOperation operation, int frame)? loading;
        static Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        public static void Reset()
        {
            scene.Clear(); dying.Clear(); routines.Clear(); touching.Clear(); Input.held.Clear();
            Input.mousePosition = Input.centre;
            lock (posted) posted.Clear();
            loading = null;
            frameCount = 0;
            time = 0;
        }

        internal static AsyncOperation Load(string name)
        {
            if (!scenes.ContainsKey(name))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            AsyncOperation operation = new AsyncOperation();
            loading = (name, operation, frameCount);
            return operation;
        }

        /// <summary>Held outside the scene: never updated, never found, only cloned.</summary>
        public static void MakePrefab(GameObject prefab) => scene.RemoveAll(o => prefab.Tree().Contains(o));

        public static void Hold(KeyCode key, int frames) => Input.held[key] = frames;
        public static void SetMouse(float x, float y) => Input.mousePosition = new Vector3(x, y, 0);

        public static IEnumerable<GameObject> Objects => scene.Where(o => o.activeInHierarchy).ToList();

        public static bool Click(string name, int index = 0)
        {
            UI.Button button = Objects.Where(o => o.name == name).Select(o => o.GetComponent<UI.Button>())
                .Where(b => b is not null).ElementAtOrDefault(index);
            button?.onClick.Invoke();
            return button is not null;
        }

        public static void Quit()
        {
            foreach (MonoBehaviour script in Scripts()) Send(script, "OnApplicationQuit");
        }

        internal static void Post(Action action)
        {
            lock (posted) posted.Add((frameCount, action));
        }

        public static void Step()
        {
            frameCount++;
            time = frameCount / 60.0;
            if (loading.HasValue && loading.Value.frame < frameCount)
            {
                (string name, AsyncOperation operation, int _) = loading.Value;
                loading = null;
                foreach (GameObject o in scene.Where(o => !Root(o).kept).ToList()) Remove(o);
                scenes[name]();
                operation.Complete();
            }
            foreach (MonoBehaviour script in Scripts().Where(s => !s.started))
            {
                script.started = true;
                Send(script, "Start");
            }
            // FixedUpdate runs exactly once per Step; Unity runs it on its own fixed clock, zero
            // or more times per frame.
            foreach (MonoBehaviour script in Scripts()) Send(script, "FixedUpdate");
            Physics();
            foreach (MonoBehaviour script in Scripts()) Send(script, "Update");
            List<(int frame, Action action)> due;
            lock (posted)
            {
                due = posted.Where(p => p.frame < frameCount).ToList();
                posted.RemoveAll(p => p.frame < frameCount);
            }
            foreach ((int _, Action action) in due) action();
            foreach (Routine routine in routines.ToList())
                if (Ready(routine)) Resume(routine);
            foreach (KeyCode key in Input.held.Keys.ToList())
                if (--Input.held[key] <= 0) Input.held.Remove(key);
            foreach (GameObject o in dying.ToList()) foreach (GameObject part in o.Tree().ToList()) Remove(part);
            dying.Clear();
        }

        static GameObject Root(GameObject o) => o.transform.parent is null ? o : Root(o.transform.parent.gameObject);
        static bool Alive(GameObject o) => !o.destroyed && !dying.Contains(o) && o.activeInHierarchy;

        static void Remove(GameObject o)
        {
            o.destroyed = true;
            o.transform.Attach(null);
            scene.Remove(o);
        }

        static List<MonoBehaviour> Scripts() => scene.Where(Alive).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();

        // Runs a script's message the way Unity does: only while its object lives, logging what it throws.
        static void Send(MonoBehaviour script, string message, params object[] args)
        {
            if (!Alive(script.gameObject)) return;
            Type type = script.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
                messages[(type, message)] = method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { method?.Invoke(script, args); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException.GetType().Name + ": " + e.InnerException.Message); }
        }

        // Bodies move by their velocity; a mover whose circle first overlaps another gets OnTriggerEnter2D.
        static void Physics()
        {
            List<GameObject> live = scene.Where(Alive).ToList();
            foreach (GameObject o in live)
            {
                Rigidbody2D body = o.GetComponent<Rigidbody2D>();
                if (body is null || !body.simulated || (body.velocity.x == 0 && body.velocity.y == 0)) continue;
                o.transform.position += (Vector3)body.velocity * deltaTime;
                Collider2D mine = o.GetComponent<Collider2D>();
                if (mine is null) continue;
                foreach (Collider2D other in live.Where(x => x != o).Select(x => x.GetComponent<Collider2D>()).Where(c => c is not null).ToList())
                {
                    Vector3 a = o.transform.position, b = other.transform.position;
                    float dx = a.x - b.x, dy = a.y - b.y, reach = mine.radius + other.radius;
                    bool overlap = dx * dx + dy * dy < reach * reach;
                    if (!overlap) touching.Remove((mine, other));
                    else if (touching.Add((mine, other)) && Alive(other.gameObject))
                        foreach (MonoBehaviour script in o.components.OfType<MonoBehaviour>()) Send(script, "OnTriggerEnter2D", other);
                }
            }
        }

        static bool Ready(Routine r)
        {
            if (r.frame >= frameCount) return false;
            switch (r.wait)
            {
                case WaitForSeconds w: return time + 1e-6 >= r.time + w.seconds;
                case WaitUntil w: return w.predicate();
                case AsyncOperation w: return w.isDone;
                default: return true;
            }
        }

        // Runs a coroutine to its next yield; it ends with its object or with an exception.
        internal static void Resume(Routine r)
        {
            routines.Remove(r);
            if (!Alive(r.owner.gameObject)) return;
            try
            {
                if (!r.body.MoveNext()) return;
            }
            catch (Exception e)
            {
                Debug.LogError(e.GetType().Name + ": " + e.Message);
                return;
            }
            r.wait = r.body.Current;
            r.frame = frameCount;
            r.time = time;
            routines.Add(r);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static AsyncOperation LoadSceneAsync(string sceneName) => Engine.Load(sceneName);
    }
}

namespace UnityEngine.UI
{
    public class Button : Component
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public class ButtonClickedEvent
        {
            List<Action> listeners = new List<Action>();
            public void AddListener(Action call) => listeners.Add(call);
            public void Invoke() { foreach (Action call in listeners.ToList()) call(); }
        }
        internal override Component CopyTo(GameObject owner)
        {
            Button copy = (Button)base.CopyTo(owner);
            copy.onClick = new ButtonClickedEvent();
            return copy;
        }
    }
}

namespace UnityEngine.Networking
{
    using System.Net.Http;

    /// <summary>A real HTTP request, sent through HttpClient.</summary>
    public class UnityWebRequest : System.IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }
        static readonly HttpClient client = new HttpClient();
        HttpRequestMessage request;
        HttpResponseMessage response;
        public Result result { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Post(string uri, string postData) => new UnityWebRequest
        {
            request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(postData, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded") }
        };

        /// <summary>
        /// HttpClient keeps content headers such as Content-Type out of request headers, so
        /// TryAddWithoutValidation drops them without a word here; Unity sets them.
        /// </summary>
        public void SetRequestHeader(string name, string value) => request.Headers.TryAddWithoutValidation(name, value);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation();
            client.SendAsync(request).ContinueWith(task =>
            {
                if (task.IsFaulted) { result = Result.ConnectionError; error = task.Exception.InnerException.Message; }
                else
                {
                    response = task.Result;
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    if (result != Result.Success) error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                }
                operation.isDone = true;
            });
            return operation;
        }

        /// <summary>
        /// Only response.Headers are read, so content headers such as Content-Type come back null
        /// here, unlike Unity.
        /// </summary>
        public string GetResponseHeader(string name) => response != null && response.Headers.TryGetValues(name, out var values) ? string.Join(",", values) : null;

        public void Dispose() { request.Dispose(); response?.Dispose(); }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }
}
