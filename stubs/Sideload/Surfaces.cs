// Stand-in for the Sideload mod (not the real one): pages (surfaces) mounted from an embedded resource.
// Nothing is rendered: the host plays the page through SurfaceHandle.Call, and every event the mod emits
// to the page is reported as "page: <event> <data>".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(Sideload.SideloadMod), "Sideload", "1.37.0", "Stand-in")]

namespace Sideload
{
    public sealed class SideloadMod : MelonMod { }
}

namespace Sideload.Api
{
    public static class Surfaces
    {
        static readonly Dictionary<string, SurfaceHandle> Mounted = new();

        // Host-settable: false stands for a Sideload without surfaces.
        public static bool Available { get; set; } = true;

        // Mounts the page of the embedded resource `bundle` (from any loaded assembly) on `page`;
        // null, and a log line, when no assembly holds it.
        public static SurfaceHandle Mount(RectTransform page, string id, string bundle, float height, object options)
        {
            // The page text is not read: nothing here renders it.
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => !a.IsDynamic && a.GetManifestResourceInfo(bundle) != null))
            {
                MelonLogger.Error("surface '" + id + "': no embedded resource '" + bundle + "' in any loaded assembly.");
                return null;
            }
            Unmount(id);
            var h = new SurfaceHandle { Id = id };
            Mounted[id] = h;
            EngineHost.Report("page: mounted " + id);
            return h;
        }

        public static bool IsMounted(string id) => id != null && Mounted.ContainsKey(id);

        public static void Unmount(string id)
        {
            if (id == null || !Mounted.Remove(id, out var h)) return;
            h.Mounted = false;
            EngineHost.Report("page: unmounted " + id);
        }

        // Host side: the surface mounted under this id, or null.
        public static SurfaceHandle Find(string id) => id != null && Mounted.TryGetValue(id, out var h) ? h : null;
    }

    public sealed class SurfaceHandle
    {
        readonly Dictionary<string, Func<string, string>> _calls = new();

        public string Id { get; internal set; }
        public bool Mounted { get; internal set; } = true;

        // What the page's sideload.call(name, arg) reaches.
        public SurfaceHandle OnCall(string name, Func<string, string> handler)
        {
            _calls[name] = handler;
            return this;
        }

        // What the page's sideload.on(event, fn) receives; dropped once unmounted.
        public void Emit(string name, string data)
        {
            if (!Mounted) return;
            EngineHost.Report("page: " + name + (string.IsNullOrEmpty(data) ? "" : " " + data));
        }

        // Host side: the page calls `name` with `arg` and gets the handler's text (null, logged, when none).
        public string Call(string name, string arg)
        {
            if (_calls.TryGetValue(name, out var f)) return f(arg);
            MelonLogger.Warning("surface '" + Id + "': no handler for '" + name + "'.");
            return null;
        }
    }
}
