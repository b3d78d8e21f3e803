// Stand-in only (no such class in the engine): the host's handle on the UnityEngine stand-in - frames, keys,
// the world's shaders, and the lines a player would see or hear.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class EngineHost
    {
        public static event Action<string> Seen;
        // Raised in Frame after time and keys are set, before rigidbodies move (the game's drive step).
        public static event Action<float> Stepped;
        public static void Report(string line) => Seen?.Invoke(line);

        internal static readonly HashSet<KeyCode> HeldCodes = new();
        internal static readonly HashSet<Key> PressedThisFrame = new();
        private static readonly HashSet<Key> _pending = new();

        // One frame: time moves on by dt, keys pressed since the last frame count as pressed in this one,
        // Stepped runs, rigidbodies move, sounds that ran out stop.
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            PressedThisFrame.Clear();
            PressedThisFrame.UnionWith(_pending);
            _pending.Clear();
            Stepped?.Invoke(dt);
            foreach (var rb in Object.Live.OfType<Rigidbody>().ToArray()) rb.Integrate(dt);
            foreach (var s in Object.Live.OfType<AudioSource>().ToArray()) s.Advance(dt);
        }

        public static void Press(Key key) => _pending.Add(key);
        public static void Hold(KeyCode key) => HeldCodes.Add(key);
        public static void Release(KeyCode key) => HeldCodes.Remove(key);

        // A shader of the world, found by Shader.Find; properties are the names Material.HasProperty knows.
        public static Shader AddShader(string name, params string[] properties) => Shader.World[name] = new Shader(name, properties);

        // A scene change: every root game object goes, except those kept by DontDestroyOnLoad.
        public static void UnloadScene()
        {
            foreach (var g in GameObject.Roots.ToArray()) if (!g.KeepOnLoad) Object.Destroy(g);
        }
    }
}
