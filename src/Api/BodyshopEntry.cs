using System;
using Chassis.Api;
using Il2CppScheduleOne.Vehicles;

namespace MarcosBodyshop.Api;

/// <summary>
/// Tells whether Price is charged on each install or once to unlock the entry.
/// </summary>
[WelteNia.SourceNotice(WelteNia.SourceNotice.Short)]
public enum PriceRule { EveryTime, UnlockOnce }

/// <summary>
/// One offered upgrade as the bodyshop's catalogue understands it.
/// </summary>
[WelteNia.SourceNotice(WelteNia.SourceNotice.Short)]
public sealed class BodyshopEntry
{
    public string Id;
    public string Label;
    public string Text;

    /// <summary>
    /// Free-form grouping key. Nothing shown gives it a fixed set of values.
    /// </summary>
    public string Group;

    public int Price;
    /// <summary>
    /// Defaults to charging Price on every install.
    /// </summary>
    public PriceRule Rule = PriceRule.EveryTime;
    public string Swatch;
    public TuningStats Stats;
    public bool Toggle;

    /// <summary>
    /// Installed, Unlocked and Blocked are queried per vehicle. Blocked follows the Locked
    /// convention.
    /// </summary>
    public Func<LandVehicle, bool> Installed;
    public Func<LandVehicle, bool> Unlocked;
    public Func<LandVehicle, string> Blocked;

    /// <summary>
    /// Preview and EndPreview are meant as a pair around showing the upgrade.
    /// </summary>
    public Action<LandVehicle> Preview;
    public Action<LandVehicle> EndPreview;

    /// <summary>Applies the upgrade. Returns null when it is done, a reason otherwise.</summary>
    public Func<LandVehicle, string> Apply;

    /// <summary>
    /// Nullable result, so the entry may supply no shot of its own.
    /// </summary>
    public Func<LandVehicle, CameraShot?> Camera;
}
