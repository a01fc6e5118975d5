// Unity 引擎（宿主程序）的替身：只有 src/ 用到的成员，外加宿主跑帧用的 Engine.Frame。
// Stand-in for the Unity engine, the host program: only the members src/ uses, plus Engine.Frame, the frame that the
// host example and the tests run. There is no sound device and no renderer: nothing is heard, and GUI.Label prints
// the banner text to the console when it changes. Web requests really read files and download links, and
// DownloadHandlerAudioClip hands the bytes on to NLayer (MPEG), NVorbis (OGGVORBIS) and NAudio.Core (WAV).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NLayer;
using NVorbis;

namespace UnityEngine
{
    // 引擎主循环：按下的键只在这一帧有效；先 Update，再推进协程，最后 OnGUI。
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();

        public static void Frame(params KeyCode[] pressed)
        {
            Input.Pressed = pressed;
            foreach (var component in Components()) component.Send("Update");
            foreach (var behaviour in Components().OfType<MonoBehaviour>()) behaviour.StepCoroutines();
            // Each component gets OnGUI once per frame, where Unity may call it several times a
            // frame, once per GUI event.
            foreach (var component in Components()) component.Send("OnGUI");
            GUI.EndFrame();
            Input.Pressed = new KeyCode[0];
        }

        // A snapshot, so that what a message adds or destroys takes effect from the next pass.
        private static Component[] Components() => Objects.SelectMany(o => o.Components).ToArray();
    }

    public class Object
    {
        public string name { get; set; } = string.Empty;
        private bool _destroyed;

        // A destroyed object tests false, as a missing one does.
        public static implicit operator bool(Object obj) => obj != null && !obj._destroyed;

        // Destroying a clip lets go of its samples; destroying a GameObject calls OnDestroy on its
        // components and takes it out of the frames.
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once, and only the object passed tests false afterwards;
            // Unity defers it to the end of the frame and also destroys a GameObject's components,
            // so they test false too.
            obj._destroyed = true;
            if (obj is AudioClip clip) clip.Release();
            if (!(obj is GameObject gameObject) || !Engine.Objects.Remove(gameObject)) return;
            foreach (var component in gameObject.Components) component.Send("OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            Engine.Objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            // Only Awake is sent; Unity also sends OnEnable and, before the first Update, Start,
            // which never run here.
            component.Send("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        // Unity calls these messages by name, private or not, and logs what they throw without stopping the frame.
        internal void Send(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }
    }

    public class MonoBehaviour : Component
    {
        private readonly List<Coroutine> _coroutines = new List<Coroutine>();

        // The coroutine runs to its first yield at once.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            _coroutines.Add(coroutine);
            if (!coroutine.Step()) _coroutines.Remove(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => _coroutines.Remove(routine);

        internal void StepCoroutines()
        {
            foreach (var coroutine in _coroutines.ToArray())
                if (_coroutines.Contains(coroutine) && !coroutine.Step()) _coroutines.Remove(coroutine);
        }
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private AsyncOperation _waiting;

        internal Coroutine(IEnumerator routine) => _stack.Push(routine);

        // yield return null waits a frame, a yielded IEnumerator runs inside this one until it ends, a yielded
        // AsyncOperation waits until it is done. False once the routine has ended.
        internal bool Step()
        {
            if (_waiting != null && !_waiting.isDone) return true;
            _waiting = null;
            try
            {
                while (_stack.Count > 0)
                {
                    var top = _stack.Peek();
                    if (!top.MoveNext()) { _stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { _stack.Push(nested); continue; }
                    _waiting = top.Current as AsyncOperation;
                    return true;
                }
            }
            catch (Exception e) { Console.WriteLine(e); }
            return false;
        }
    }

    public class AsyncOperation
    {
        private readonly Task _task;
        internal AsyncOperation(Task task) => _task = task;
        public bool isDone => _task.IsCompleted;
    }

    // isPlaying is true from Play() until clip.length seconds of unpaused play have passed.
    public sealed class AudioSource : Component
    {
        private float _played;
        private float _since;
        private bool _running;
        private bool _paused;

        public bool playOnAwake;
        public bool loop;
        public float spatialBlend;
        public float volume = 1f;
        public AudioClip clip;

        public bool isPlaying => _running && clip != null && (loop || _played + Time.unscaledTime - _since < clip.length);

        public void Play() { _played = 0f; _since = Time.unscaledTime; _running = true; _paused = false; }

        public void Pause()
        {
            if (!_running) return;
            _played += Time.unscaledTime - _since;
            _running = false;
            _paused = true;
        }

        public void UnPause()
        {
            if (!_paused) return;
            _since = Time.unscaledTime;
            _running = true;
            _paused = false;
        }

        public void Stop() { _running = false; _paused = false; }
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;

        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        // Interleaved samples, written from the offsetSamples-th sample frame on.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        internal void Release() => _data = null;
    }

    /// <summary>
    /// Unity's AudioType has more members and other numbers for these three.
    /// </summary>
    public enum AudioType { MPEG, OGGVORBIS, WAV }

    /// <summary>
    /// Unity's KeyCode numbers these keys differently (F1 is 282) and has many more; only the names
    /// match.
    /// </summary>
    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        internal static KeyCode[] Pressed = new KeyCode[0];
        public static bool GetKeyDown(KeyCode key) => Array.IndexOf(Pressed, key) >= 0;
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Read live from a stopwatch, so it advances within a frame, where Unity's value stays
        /// fixed from the start of each frame.
        /// </summary>
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    // 渲染器的替身：横幅文字变了就打印一行；某帧没画任何字，横幅就算消失了。
    public static class GUI
    {
        private static string _shown;
        private static bool _drawn;

        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            _drawn = true;
            if (text == _shown) return;
            _shown = text;
            Console.WriteLine("[GUI] " + text);
        }

        internal static void EndFrame()
        {
            if (!_drawn) _shown = null;
            _drawn = false;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only these four fields, where Unity's copy constructor copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            richText = other.richText;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize;
        public TextAnchor alignment;
        public bool richText;
        public GUIStyleState normal = new GUIStyleState();
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    /// <summary>
    /// Only two members, numbered 0 and 1; Unity's TextAnchor has nine, with MiddleCenter at 4, so
    /// casts to int differ.
    /// </summary>
    public enum TextAnchor { UpperLeft, MiddleCenter }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920, where Unity gives the current width of the game window in pixels.
        /// </summary>
        public static int width => 1920;
    }
}

namespace UnityEngine.Networking
{
    // file:// 读本地文件，http(s):// 真下载；失败时 result 不是 Success，error 给出原因。
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's Result also has DataProcessingError, which this stub lacks.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient Http = new HttpClient();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        internal readonly string Url;

        internal UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            Url = url;
            this.downloadHandler = downloadHandler;
        }

        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, new DownloadHandler());

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation(Task.Run(Fetch));

        private async Task Fetch()
        {
            try
            {
                var uri = new Uri(Url);
                if (uri.IsFile) downloadHandler.data = File.ReadAllBytes(uri.LocalPath);
                else
                {
                    using var response = await Http.GetAsync(uri, _cancel.Token);
                    if (!response.IsSuccessStatusCode)
                    {
                        error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                        result = Result.ProtocolError;
                        return;
                    }
                    downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                }
                result = Result.Success;
            }
            catch (Exception e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
        }

        public void Dispose() => _cancel.Cancel();
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(Task task) : base(task) { }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioType Type;

        // The decoded clip, named after the file, or null when the bytes don't decode.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            try
            {
                using var stream = new MemoryStream(www.downloadHandler.data);
                int channels, rate;
                float[] samples;
                switch (((DownloadHandlerAudioClip)www.downloadHandler).Type)
                {
                    case AudioType.MPEG:
                        var mpeg = new MpegFile(stream);
                        (channels, rate, samples) = (mpeg.Channels, mpeg.SampleRate, ReadAll(mpeg.ReadSamples));
                        break;
                    case AudioType.OGGVORBIS:
                        using (var vorbis = new VorbisReader(stream, false))
                            (channels, rate, samples) = (vorbis.Channels, vorbis.SampleRate, ReadAll(vorbis.ReadSamples));
                        break;
                    default:
                        using (var wave = new WaveFileReader(stream))
                            (channels, rate, samples) = (wave.WaveFormat.Channels, wave.WaveFormat.SampleRate, ReadAll(wave.ToSampleProvider().Read));
                        break;
                }
                if (samples.Length < channels) return null;
                var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(new Uri(www.Url).LocalPath), samples.Length / channels, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            catch (Exception) { return null; }
        }

        private static float[] ReadAll(Func<float[], int, int, int> read)
        {
            var all = new List<float>();
            var buffer = new float[4096];
            int count;
            while ((count = read(buffer, 0, buffer.Length)) > 0) all.AddRange(buffer.Take(count));
            return all.ToArray();
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip { Type = audioType });
    }
}
