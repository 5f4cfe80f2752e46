// Stand-in for the Unity engine: what src/FenneZa.cs calls and a host needs. It plays no sound.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Unity defers destruction to the end of the frame and also destroys components and
        /// assets; this stub acts at once and only on a GameObject, and ignores anything else.
        /// </summary>
        public static void Destroy(Object obj) => (obj as GameObject)?.DestroyTree();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public readonly string name;
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.Find(c => c is T) as T;

        internal void DestroyTree()
        {
            // Unity calls these private methods by name.
            foreach (string message in new[] { "OnDisable", "OnDestroy" })
                foreach (Component component in components.ToArray())
                    component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)
                        ?.Invoke(component, null);
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyTree();
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parent;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// This stub matches direct children by exact name only, while Unity's Find also accepts a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string name) => children.Find(child => child.gameObject.name == name);
    }

    public class AudioClip : Object
    {
        public float length;
    }

    public enum AudioRolloffMode { Logarithmic }

    public sealed class AudioSource : Component
    {
        private static readonly List<AudioSource> live = new List<AudioSource>();
        private bool playing;
        private bool paused;
        public bool playOnAwake, loop, ignoreListenerPause;
        public AudioClip clip;
        public float pitch, volume, spatialBlend, dopplerLevel, minDistance, maxDistance, time;
        public AudioRolloffMode rolloffMode;

        public AudioSource()
        {
            live.Add(this);
        }

        public bool isPlaying => playing && !paused;
        public void Pause() => paused = playing;
        public void UnPause() => paused = false;

        public void Play()
        {
            playing = true;
            paused = false;
        }

        public void Stop()
        {
            playing = paused = false;
            time = 0f;
        }

        private void OnDestroy()
        {
            Stop();
            live.Remove(this);
        }

        /// <summary>The host's audio clock: moves every playing source on by one frame.</summary>
        public static void AdvanceAll(float seconds)
        {
            foreach (AudioSource source in live)
            {
                if (!source.isPlaying || source.clip == null) continue;
                source.time += seconds;
                if (source.time < source.clip.length) continue;
                if (source.loop) source.time %= source.clip.length;
                else source.Stop();
            }
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[WRN] " + message);
        public static void LogError(object message) => Console.WriteLine("[ERR] " + message);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Min(1f, Math.Max(0f, value));
    }

    public static class Time
    {
        public static float timeScale = 1f;
    }
}
