/*
 * Each action is stored with the frame it falls due in, and Tick runs every due action. An action
 * is removed before it runs, so one that throws is logged and dropped, never retried.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarcosBodyshop;

// Runs an action a few frames later, outside the event handler that queued it
internal static class Later
{
    private static readonly List<(int Frame, Action Action)> _queue = [];

    internal static void Frames(int frames, Action action)
    {
        // A count of zero or less still waits one frame.
        _queue.Add((Time.frameCount + System.Math.Max(1, frames), action));
    }

    internal static void Tick()
    {
        if (_queue.Count == 0) return;
        var frame = Time.frameCount;
        // Walking backwards keeps RemoveAt from shifting entries not yet visited.
        for (var i = _queue.Count - 1; i >= 0; i--)
        {
            if (_queue[i].Frame > frame) continue;
            var action = _queue[i].Action;
            _queue.RemoveAt(i);
            try { action(); }
            catch (Exception ex) { Core.Log.Error($"[Core] a delayed action failed: {ex}"); }
        }
    }
}
