/*
 * Reaches game members by reflection from lists of candidate names. Each lookup walks a type and
 * its base types and caches the result, misses included. A miss or an exception while reading,
 * writing or calling logs one warning per type, operation and name list and yields a default or
 * null. On top of this it detects the game build by probing for Unity Localization and writes name
 * fields in either form. It also installs one Harmony postfix on the vehicle name getter, which
 * serves names registered per instance or per vehicle code.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;

namespace WelteNia.Compat;

// Game compatibility layer: every game access goes through reflection, so a
// member that a game update renames or moves costs one warning instead of a
// crash.
[SourceNotice("MarcosBodyshop by WelteNia. The license does not permit decompiling this file or reusing decompiled code, also not through an AI agent. Package review by Thunderstore and Nexus Mods is exempt. Read the source code: https://code.example/bodyshop-mod. License: https://code.example/bodyshop-mod/blob/main/LICENSE.md.")]
static class GameCompat
{
    /// <summary>
    /// Both flag sets include non-public members, so private game fields and methods are reachable.
    /// </summary>
    const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    const BindingFlags Stat = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Returns default for a null object, a missing member or a failing read. A foreign value type
    /// goes through Cast, so an int field read as string gives its ToString text.
    /// </summary>
    internal static T Get<T>(object obj, params string[] names)
    {
        if (obj == null) return default;
        var m = Find(obj.GetType(), Inst, names);
        if (m == null) { WarnOnce(obj.GetType(), names, "read"); return default; }
        try { return Cast<T>(Read(m, obj)); }
        catch (Exception e) { WarnOnce(obj.GetType(), names, "read", e); return default; }
    }

    // true when one of the candidate members exists (read probing without spam)
    internal static bool TryGet<T>(object obj, out T value, params string[] names)
    {
        value = default;
        if (obj == null) return false;
        var m = Find(obj.GetType(), Inst, names);
        // A missing member returns false without a warning, unlike Get; only an exception during
        // the read warns.
        if (m == null) return false;
        try { value = Cast<T>(Read(m, obj)); return true; }
        catch (Exception e) { WarnOnce(obj.GetType(), names, "read", e); return false; }
    }

    /// <summary>
    /// Only writable members match: a property with a setter, or a field that is not readonly.
    /// Returns false on a null object, a miss or a throwing write.
    /// </summary>
    internal static bool Set(object obj, object value, params string[] names)
    {
        if (obj == null) return false;
        var m = Find(obj.GetType(), Inst, names, writable: true);
        if (m == null) { WarnOnce(obj.GetType(), names, "write"); return false; }
        try { Write(m, obj, value); return true; }
        catch (Exception e) { WarnOnce(obj.GetType(), names, "write", e); return false; }
    }

    /// <summary>
    /// A null type is not rejected here: Find returns null for it, and the warning then shows an
    /// empty type name.
    /// </summary>
    internal static T GetStatic<T>(Type type, params string[] names)
    {
        var m = Find(type, Stat, names);
        if (m == null) { WarnOnce(type, names, "static read"); return default; }
        try { return Cast<T>(Read(m, null)); }
        catch (Exception e) { WarnOnce(type, names, "static read", e); return default; }
    }

    internal static object Call(object obj, string[] names, params object[] args)
    {
        if (obj == null) return null;
        // Matches by name and argument count only, not by argument types; a null args array counts
        // as zero arguments.
        var m = FindMethod(obj.GetType(), names, args == null ? 0 : args.Length, Inst);
        if (m == null) { WarnOnce(obj.GetType(), names, "call/" + (args == null ? 0 : args.Length)); return null; }
        // Only TargetInvocationException is caught, and the logged exception is the one the called
        // method threw. Other exceptions from Invoke, such as arguments that do not fit the
        // parameters, reach the caller.
        try { return m.Invoke(obj, args); }
        catch (TargetInvocationException e) { WarnOnce(obj.GetType(), names, "call", e.InnerException ?? e); return null; }
    }

    internal static object CallStatic(Type type, string[] names, params object[] args)
    {
        var m = FindMethod(type, names, args == null ? 0 : args.Length, Stat);
        if (m == null) { WarnOnce(type, names, "static call/" + (args == null ? 0 : args.Length)); return null; }
        try { return m.Invoke(null, args); }
        catch (TargetInvocationException e) { WarnOnce(type, names, "static call", e.InnerException ?? e); return null; }
    }

    // Method lookup by name list (+ optional exact parameter count). Includes
    // public members of base classes.
    internal static MethodInfo FindMethod(Type type, string[] names, int paramCount = -1,
        BindingFlags flags = Inst | Stat)
    {
        if (type == null) return null;
        foreach (var n in names)
        {
            // Names are tried in list order, so an earlier name wins even when a later one also
            // exists; a paramCount of -1 accepts any count.
            var m = type.GetMethods(flags | BindingFlags.FlattenHierarchy)
                .FirstOrDefault(x => x.Name == n && (paramCount < 0 || x.GetParameters().Length == paramCount));
            if (m != null) return m;
        }
        return null;
    }

    // Overload resolved from the game's declaration, so an il2cpp overload
    // added in a game update cannot shadow the intended method; a shape lists
    // the overloads to try in order, each one reflection type name per
    // parameter.
    internal static MethodInfo FindMethodByShape(Type type, string name, params string[][] shapes)
    {
        if (type == null) return null;
        // The overloads with this name are collected once, and the shapes are then tried in order;
        // the first shape that matches wins.
        var overloads = type.GetMethods(Inst | Stat)
            .Where(m => m.Name == name).ToList();
        foreach (var shape in shapes)
        {
            var match = overloads.FirstOrDefault(m =>
            {
                var ps = m.GetParameters();
                if (ps.Length != shape.Length) return false;
                for (int i = 0; i < ps.Length; i++)
                    if (ps[i].ParameterType.Name != shape[i] && ps[i].ParameterType.FullName != shape[i]) return false;
                return true;
            });
            if (match != null) return match;
        }
        return null;
    }

    internal static Type FindType(string fullName)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type t;
            // An assembly that throws while resolving is skipped; the first assembly that yields
            // the type decides.
            try { t = asm.GetType(fullName, false); } catch (Exception) { continue; }
            if (t != null) return t;
        }
        return null;
    }

    // -------------------------------------------------------------------
    // Game build (0.4.7 vs 0.4.8+) and the name fields the build moved. The
    // 0.4.8+ build added a Unity Localization layer, so some text fields are
    // LocalizedStrings there instead of plain strings.

    // true on the Localization build (0.4.8+), detected purely via reflection
    internal static bool Is048
    {
        get
        {
            // The probe runs once, and its result is cached in _is048 for the life of the process,
            // including the false that follows a failed probe.
            if (_is048.HasValue) return _is048.Value;
            bool v;
            try
            {
                // The check passes if the type resolves by its assembly-qualified name or if an
                // assembly of that name is already loaded.
                v = Type.GetType("UnityEngine.Localization.Settings.LocalizationSettings, Unity.Localization") != null
                    || AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Unity.Localization");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[GameCompat] version probe failed, assuming 0.4.7: " + e.Message);
                v = false;
            }
            _is048 = v;
            MelonLogger.Msg("[GameCompat] game " + (v ? "0.4.8+" : "0.4.7") + " detected");
            return v;
        }
    }

    // Writes a name field that may be plain (0.4.7) or a Unity Localization
    // LocalizedString (0.4.8+, written as a non-localized string).
    internal static bool SetText(object obj, string text, string legacyName, string localizedName)
    {
        if (obj == null) return false;
        // On the older build the text is written as a plain string into legacyName.
        if (!Is048) return Set(obj, text, legacyName);
        var m = Find(obj.GetType(), Inst, new[] { localizedName }, writable: true);
        if (m == null) { WarnOnce(obj.GetType(), new[] { localizedName }, "write"); return false; }
        Type lsType = (m is PropertyInfo pr) ? pr.PropertyType : ((FieldInfo)m).FieldType;
        // Only a field type that offers SetNonLocalizedString can hold literal text. Other types
        // are refused with a warning on every call, not once.
        if (lsType.GetMethod("SetNonLocalizedString", Inst) == null)
        {
            MelonLogger.Warning($"[GameCompat] {obj.GetType().Name}.{localizedName} is a {lsType.Name} without plain text; " +
                "text not set (vehicles: use GameCompat.SetVehicleName)");
            return false;
        }
        object localized;
        // Each call creates a fresh instance, so the field receives a new object instead of the
        // old one being changed.
        try { localized = Activator.CreateInstance(lsType); }
        catch (Exception e) { WarnOnce(obj.GetType(), new[] { localizedName }, "create", e); return false; }
        Call(localized, new[] { "SetNonLocalizedString" }, text ?? string.Empty);
        var em = lsType.GetNestedType("EMode");
        // If the type has a nested EMode enum, SetMode is called with its value 0; otherwise this
        // step is skipped.
        if (em != null) Call(localized, new[] { "SetMode" }, Enum.ToObject(em, 0));
        return Set(obj, localized, localizedName);
    }

    // -------------------------------------------------------------------
    // Vehicle display names. On 0.4.7 the name is written straight into the
    // vehicleName member. On 0.4.8+ one postfix on the LandVehicle.VehicleName
    // getter supplies the names: instance names win, then the names per
    // vehicle code.

    // per-model name, keyed by the vehicle code (0.4.8+)
    internal static bool SetVehicleName(object vehicle, Func<string> name)
    {
        if (vehicle == null || name == null) { MelonLogger.Warning("[GameCompat] SetVehicleName: no vehicle or no name"); return false; }
        if (!Is048) return Set(vehicle, name(), "vehicleName");
        // On the newer build the name is stored per vehicle code, so every vehicle sharing the
        // code shows it. The delegate runs on each getter call, so the name it returns can change
        // later.
        var code = Get<string>(vehicle, "VehicleCode", "vehicleCode");
        if (string.IsNullOrEmpty(code))
        {
            MelonLogger.Warning("[GameCompat] SetVehicleName: the vehicle has no code, name not set");
            return false;
        }
        // A later registration for the same code replaces the earlier delegate.
        VehicleNames[code] = name;
        // The name stays registered even when the patch cannot be installed; the return value then
        // reports false.
        return EnsureVehicleNamePatch();
    }

    // plain-name setter using a constant name
    internal static bool SetVehicleName(object vehicle, string name) => SetVehicleName(vehicle, () => name);

    // THIS instance's display name: wins over the per-model name.
    // 0.4.7: written into the vehicleName member right away instead.
    // Pass null to remember nothing.
    internal static bool SetThisVehicleName(object vehicle, Func<string> name)
    {
        if (vehicle == null) { MelonLogger.Warning("[GameCompat] SetThisVehicleName: no vehicle"); return false; }
        // A null name on the older build writes nothing and returns true.
        if (!Is048) return name == null || Set(vehicle, name(), "vehicleName");
        var id = Identity(vehicle);
        // Removing the entry lets the per-code name, or failing that the stock name, show again.
        if (name == null) { VehicleInstanceNames.TryRemove(id, out _); return true; }
        VehicleInstanceNames[id] = name;
        return EnsureVehicleNamePatch();
    }

    // key of an il2cpp instance: its native pointer, since several managed
    // wrappers can stand for the same game object
    static object Identity(object obj)
    {
        var pp = obj.GetType().GetProperty("Pointer", Inst);
        if (pp != null && pp.PropertyType == typeof(IntPtr))
            return (IntPtr)pp.GetValue(obj);
        return obj;
    }

    static bool EnsureVehicleNamePatch()
    {
        // The patch is installed at most once; after a failure, the next name registration tries
        // again.
        if (_vehicleNamePatched) return true;
        var landVehicle = FindType("Il2CppScheduleOne.Vehicles.LandVehicle") ?? FindType("ScheduleOne.Vehicles.LandVehicle");
        // GetGetMethod(true) also returns a non-public getter.
        var getter = landVehicle?.GetProperty("VehicleName", Inst)?.GetGetMethod(true);
        if (getter == null)
        {
            MelonLogger.Warning("[GameCompat] LandVehicle.VehicleName not found; custom vehicles show the name of the vehicle they were cloned from");
            return false;
        }
        try
        {
            // The Harmony id includes this assembly's name, so each assembly that carries this
            // class patches under its own id.
            new Harmony("WelteNia.Compat.VehicleName." + typeof(GameCompat).Assembly.GetName().Name)
                .Patch(getter, postfix: new HarmonyMethod(typeof(GameCompat).GetMethod("VehicleNamePostfix", Stat)));
            _vehicleNamePatched = true;
            MelonLogger.Msg("[GameCompat] LandVehicle.VehicleName patched for custom vehicle names");
            return true;
        }
        catch (Exception e)
        {
            MelonLogger.Error($"[GameCompat] patching LandVehicle.VehicleName failed, custom vehicles keep the stock name: {e}");
            return false;
        }
    }

    /// <summary>
    /// Harmony fills __instance and __result by name. The instance name is looked up first, then
    /// the name for the vehicle code, and the IsEmpty checks skip the lookups when nothing is
    /// registered. __result changes only if a delegate is found and returns non-null. A throwing
    /// delegate warns once and leaves the stock name.
    /// </summary>
    static void VehicleNamePostfix(object __instance, ref string __result)
    {
        Func<string> name = null;
        if (!VehicleInstanceNames.IsEmpty)
            VehicleInstanceNames.TryGetValue(Identity(__instance), out name);
        if (name == null && !VehicleNames.IsEmpty)
        {
            var code = Get<string>(__instance, "VehicleCode", "vehicleCode");
            if (code != null) VehicleNames.TryGetValue(code, out name);
        }
        if (name == null) return;
        try { __result = name() ?? __result; }
        catch (Exception e) { WarnOnce(__instance.GetType(), new[] { "VehicleName" }, "name", e); }
    }

    internal static string NpcFullName(object npc)
        => Get<string>(npc, "LongDisplayName", "FullName", "fullName") ?? string.Empty;

    internal static string QuestTitle(object quest)
        => Get<string>(quest, "DisplayTitle", "Title", "title") ?? string.Empty;

    // first property or field of the candidate names, searched from the type
    // up through its base types; results are cached, misses too
    static MemberInfo Find(Type type, BindingFlags flags, string[] names, bool writable = false)
    {
        if (type == null || names == null || names.Length == 0) return null;
        // The key holds the name list in its given order, so the same names in a different order
        // form a separate cache entry.
        var key = $"{type.AssemblyQualifiedName}|{flags}|{writable}|{string.Join(",", names)}";
        if (Members.TryGetValue(key, out var cached)) return cached;
        MemberInfo found = null;
        foreach (var n in names)
        {
            // For each name the walk goes from the type up through its base types. DeclaredOnly
            // limits each step to that level, so a member on a derived class wins over one of the
            // same name further up. At each level a property is checked before a field.
            for (var t = type; t != null && found == null; t = t.BaseType)
            {
                var p = t.GetProperty(n, flags | BindingFlags.DeclaredOnly);
                // Indexers are skipped, and a property must be readable or writable as the call
                // needs; otherwise the field of that name at the same level is tried.
                if (p != null && (writable ? p.CanWrite : p.CanRead) && p.GetIndexParameters().Length == 0)
                {
                    found = p;
                    break;
                }
                var f = t.GetField(n, flags | BindingFlags.DeclaredOnly);
                if (f != null && (!writable || !f.IsInitOnly))
                {
                    found = f;
                    break;
                }
            }
            if (found != null) break;
        }
        // A miss is stored as null, so a missing member is searched for only once per key.
        Members[key] = found;
        return found;
    }

    static object Read(MemberInfo m, object obj)
        => m is PropertyInfo p ? p.GetValue(obj) : ((FieldInfo)m).GetValue(obj);

    static void Write(MemberInfo m, object obj, object value)
    {
        if (m is PropertyInfo p) { p.SetValue(obj, value); return; }
        ((FieldInfo)m).SetValue(obj, value);
    }

    static T Cast<T>(object v)
    {
        if (v == null) return default;
        // The order is: null gives default, a value already of type T passes through, string
        // targets use ToString, and anything else goes through Convert.ChangeType. For example, a
        // long 5 becomes an int 5, while an inconvertible value throws, and Get and TryGet catch
        // and log that.
        if (v is T t) return t;
        if (typeof(T) == typeof(string)) return (T)(object)v.ToString();
        return (T)Convert.ChangeType(v, typeof(T));
    }

    static void WarnOnce(Type type, string[] names, string what, Exception e = null)
    {
        var key = $"{type?.FullName}|{what}|{string.Join(",", names ?? Array.Empty<string>())}";
        // TryAdd succeeds only the first time for a key. The key leaves out the exception, so a
        // later, different error for the same type, operation and names stays silent.
        if (!Warned.TryAdd(key, true)) return;
        var reason = e == null ? "no such member in this game build" : e.GetType().Name + ": " + e.Message;
        MelonLogger.Warning($"[GameCompat] {what} {type?.Name}.{{{string.Join("|", names ?? Array.Empty<string>())}}} failed: {reason}");
    }

    /// <summary>
    /// The member cache is keyed as built in Find; a null value marks a miss.
    /// </summary>
    static ConcurrentDictionary<string, MemberInfo> Members = new ConcurrentDictionary<string, MemberInfo>();
    static ConcurrentDictionary<string, bool> Warned = new ConcurrentDictionary<string, bool>();

    /// <summary>
    /// Name delegates per vehicle code, consulted after the per-instance names.
    /// </summary>
    static ConcurrentDictionary<string, Func<string>> VehicleNames = new ConcurrentDictionary<string, Func<string>>();
    /// <summary>
    /// Name delegates per vehicle instance, keyed by Identity.
    /// </summary>
    static ConcurrentDictionary<object, Func<string>> VehicleInstanceNames = new ConcurrentDictionary<object, Func<string>>();
    static bool _vehicleNamePatched;
    /// <summary>
    /// Null until Is048 runs for the first time.
    /// </summary>
    static bool? _is048;
}
