// Engine stand-in: the UnityEngine calls made here, and PlayerLoop.RunFrame, by which the host runs a frame.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public static void Destroy(Object obj)
        {
            // Destruction is immediate here and OnDestroy runs at once, while Unity defers it to
            // the end of the frame.
            if (obj is MonoBehaviour behaviour && Component.Live.Remove(behaviour))
            {
                behaviour.Routines.Clear();
                behaviour.Call("OnDestroy");
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Component.Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        public GameObject(string name) { }

        public Transform transform { get; } = new();

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T { gameObject = this };
            Component.Live.Add(component);
            component.Call("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> Live = new();

        public GameObject gameObject;
        public Transform transform => gameObject.transform;
    }

    /// <summary>
    /// position is a field here, so position.x can be set in place; in Unity it is a property, and
    /// that assignment does not compile.
    /// </summary>
    public class Transform { public Vector3 position; }

    public struct Vector3
    {
        public float x, y, z;

        public static float Distance(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public class MonoBehaviour : Component
    {
        internal readonly List<IEnumerator> Routines = new();

        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Routines.Add(routine);
        }
    }

    public static class Time { public static float time; public static int frameCount; }

    public class AsyncOperation
    {
        internal Task Task;
        public bool isDone => Task.IsCompleted;
    }

    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.time += deltaTime;
            Time.frameCount++;
            var live = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var behaviour in live) behaviour.Call("Update");
            foreach (var behaviour in live)
                behaviour.Routines.RemoveAll(routine =>
                    (routine.Current == null || routine.Current is AsyncOperation { isDone: true }) && !routine.MoveNext());
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Http = new();
        private string _url;

        /// <summary>
        /// A timeout of 0, the default, fails WaitAsync at once with ConnectionError, while Unity
        /// treats 0 as no timeout.
        /// </summary>
        public int timeout;
        public Result result;
        public string error;
        public DownloadHandler downloadHandler = new();

        public static UnityWebRequest Get(string url) => new() { _url = url };

        public AsyncOperation SendWebRequest() => new() { Task = Send() };

        private async Task Send()
        {
            string[] redirect = Environment.GetEnvironmentVariable("WEBREQUEST_REDIRECT")?.Split('=', 2);
            string url = redirect?.Length == 2 && _url.StartsWith(redirect[0]) ? redirect[1] + _url[redirect[0].Length..] : _url;
            try
            {
                using HttpResponseMessage response = await Http.GetAsync(url).WaitAsync(TimeSpan.FromSeconds(timeout));
                downloadHandler.text = await response.Content.ReadAsStringAsync();
                (error, result) = response.IsSuccessStatusCode ? (null, Result.Success) : ("HTTP " + (int)response.StatusCode, Result.ProtocolError);
            }
            catch (Exception e) { (error, result) = (e.Message, Result.ConnectionError); }
        }

        public void Dispose() { }
    }

    public class DownloadHandler { public string text; }
}
