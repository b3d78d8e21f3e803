using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace MarcosBodyshop.Api;

/// Registration API for the MarcosBodyshop mod
/// Mod authors add their own garages, categories and tuning with this class, and read
/// what others registered.
///
/// This API is only for mods, and the mod's own things are registered the same way, so a mod is not
/// in any way worse off than the paint shop and the performance parts.
public static class BodyshopApi
{
    /// The garage that is always there, in the building, whatever else is installed.
    public const string MarcoGarage = "marco";

    #region Registering

    /// Adds a garage.
    public static void RegisterGarage(BodyshopGarage garage) => Shop.Registry.AddGarage(garage);

    /// <summary>
    /// Looks up a garage by its id.
    /// </summary>
    public static BodyshopGarage Garage(string id) => Shop.Registry.Garage(id);

    /// <summary>
    /// Adds a bay to a registered garage; the result tells whether it was added.
    /// </summary>
    public static bool AddBay(string garageId, BodyshopBay bay) => Shop.Registry.AddBay(garageId, bay);

    /// <summary>
    /// The paint shop and performance parts come in through this same call.
    /// </summary>
    public static void RegisterCategory(BodyshopCategory category) => Shop.Registry.AddCategory(category);
    public static bool RemoveCategory(string id) => Shop.Registry.RemoveCategory(id);
    public static BodyshopCategory Category(string id) => Shop.Registry.Category(id);

    /// Added to a category, which is how another mod keeps to its own vehicles: "only with Chassis",
    /// "not on a bike", "only Bosses' trucks". Returns what is wrong, or null when it applies.
    public static void Gate(string categoryId, System.Func<LandVehicle, string> rule)
        => Shop.Registry.AddGate(categoryId, rule);
    #endregion

    #region Reading

    /// The vehicle in a garage, or a reason there is no report for it to show.
    public static LandVehicle VehicleIn(string garageId, out string reason)
        => Shop.Registry.VehicleIn(garageId, out reason, out _);

    /// Opens a garage's report, as the service buzzer would. It refuses, saying why, when it
    /// cannot open.
    public static bool Open(string garageId, out string reason) => Shop.Session.Request(garageId, out reason);

    /// <summary>
    /// Whether a garage's report is open at the moment.
    /// </summary>
    public static bool IsOpen => Shop.Session.IsOpen;
    public static void Close() => Shop.Session.Close("closed by a mod");
    #endregion

    #region Events

    /// A purchase finished: the vehicle, the category id and the entry id.
    public static event System.Action<LandVehicle, string, string> Purchased;

    /// Informational: the report was taken down or put back.
    public static event System.Action<LandVehicle, bool> MenuChanged;
    #endregion

    #region For the mod

    internal static void RaisePurchased(LandVehicle v, string category, string entry)
    {
        // With no subscribers there is nothing to call.
        if (Purchased == null) return;
        // A failing handler is logged and never stops the purchase or the subscribers after it.
        foreach (System.Action<LandVehicle, string, string> h in Purchased.GetInvocationList())
            try { h(v, category, entry); }
            catch (System.Exception e) { Core.Log.Error($"[Api] a {nameof(Purchased)} handler failed: {e}"); }
    }

    internal static void RaiseMenu(LandVehicle v, bool open)
    {
        if (MenuChanged == null) return;
        // The same rule as RaisePurchased: a handler fault is logged, not thrown.
        foreach (System.Action<LandVehicle, bool> h in MenuChanged.GetInvocationList())
            try { h(v, open); }
            catch (System.Exception e) { Core.Log.Error($"[Api] a {nameof(MenuChanged)} handler failed: {e}"); }
    }
    #endregion
}
