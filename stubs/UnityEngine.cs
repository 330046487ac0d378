// Engine stand-in: the few UnityEngine calls that the plug-in and the other stand-ins make, and
// PlayerLoop.RunFrame, by which the host runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Object
    {
        public static void Destroy(Object obj)
        {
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

        public Transform transform { get; } = new Transform();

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
        internal static readonly List<Component> Live = new List<Component>();

        public GameObject gameObject;
        public Transform transform => gameObject.transform;
    }

    public class Transform
    {
        public Vector3 position;
    }

    public struct Vector3
    {
        public float x, y, z;

        public static float Distance(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public class MonoBehaviour : Component
    {
        internal readonly List<IEnumerator> Routines = new List<IEnumerator>();

        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Routines.Add(routine);
        }
    }

    public static class Time
    {
        public static float time;
        public static int frameCount;
    }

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
            MonoBehaviour[] live = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in live) behaviour.Call("Update");
            foreach (MonoBehaviour behaviour in live)
            {
                behaviour.Routines.RemoveAll(routine =>
                    (routine.Current == null || routine.Current is AsyncOperation { isDone: true }) && !routine.MoveNext());
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Http = new HttpClient();
        private string _url;

        public int timeout;
        public Result result;
        public string error;
        public DownloadHandler downloadHandler = new DownloadHandler();

        public static UnityWebRequest Get(string url) => new UnityWebRequest { _url = url };

        public AsyncOperation SendWebRequest() => new AsyncOperation { Task = Send() };

        private async Task Send()
        {
            // WEBREQUEST_REDIRECT=FROM=TO fetches a URL that starts with FROM from TO instead.
            string[] redirect = Environment.GetEnvironmentVariable("WEBREQUEST_REDIRECT")?.Split('=', 2);
            string url = redirect?.Length == 2 && _url.StartsWith(redirect[0]) ? redirect[1] + _url.Substring(redirect[0].Length) : _url;
            try
            {
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
                using HttpResponseMessage response = await Http.GetAsync(url, cancel.Token);
                downloadHandler.text = await response.Content.ReadAsStringAsync(cancel.Token);
                error = response.IsSuccessStatusCode ? null : "HTTP " + (int)response.StatusCode;
                result = error == null ? Result.Success : Result.ProtocolError;
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException)
            {
                (error, result) = (e.Message, Result.ConnectionError);
            }
        }

        public void Dispose() { }
    }

    public class DownloadHandler
    {
        public string text;
    }
}
