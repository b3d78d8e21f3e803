using System.Collections.Generic;
using Chassis.Api;
using WelteNia.Localization;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using Il2CppScheduleOne.Vehicles.Modification.VehicleColors;
using MarcosBodyshop.Api;
using MarcosBodyshop.Config;
using UnityEngine;

namespace MarcosBodyshop.Builtin;

/// The paint shop. It works the same with or without Chassis, because nobody should have to
/// install two mods to buy a paint job: with Chassis every finish works on anything, and without
/// it the factory colours, which the game sets apart from a custom paint job by itself, still
/// work. It registers two categories when there are two things to paint.
internal static class PaintShop
{
    /// <summary>
    /// Both categories share the side shot and the same finishes; the second only shows where
    /// Chassis reports a second paint target on the vehicle.
    /// </summary>
    internal static void Register()
    {
        BodyshopApi.RegisterCategory(new BodyshopCategory
        {
            Id = "paint", Label = L10n.T("Paint"), Icon = "paint", Order = 100, Camera = Shots.Side,
            Note = NoteOf, Entries = Entries,
        });
        BodyshopApi.RegisterCategory(new BodyshopCategory
        {
            Id = "paint2", Label = L10n.T("Second Paint"), Icon = "paint", Order = 110,
            AppliesTo = ChassisApi.HasSecondPaint, Camera = Shots.Side,
            Note = Note2Of, Entries = Entries2,
        });
    }

    /// <summary>
    /// Stock when Chassis holds no "paint2" tuning, else the first entry that reports itself
    /// installed, else Custom for a value no entry produces.
    /// </summary>
    private static string Note2Of(LandVehicle v)
    {
        if (ChassisApi.GetTuning(v, "paint2") == null) return L10n.T("Stock");
        foreach (var e in Entries2(v)) if (e.Installed(v)) return e.Label;
        return L10n.T("Custom");
    }

    /// <summary>
    /// The same finishes as the first paint, but every entry writes and reads the "paint2" key, and
    /// there are no factory colours for the second paint.
    /// </summary>
    private static IEnumerable<BodyshopEntry> Entries2(LandVehicle v)
    {
        foreach (var (name, hex) in Palette)
            yield return Custom("Metallic", name, hex, "metallic", "paint_metallic", true);
        yield return Stock("Metallic", true);
        foreach (var (name, hex) in Palette)
            yield return Custom("Matte", name, hex, "matte", "paint_matte", true);
        yield return Stock("Matte", true);
        foreach (var (name, hex) in Chrome)
            yield return Custom("Chrome", name, hex, "chrome", "paint_chrome", true);
        yield return Stock("Chrome", true);
    }

    /// What the Paint card on the back shelf says is on the car now.
    private static string NoteOf(LandVehicle v)
    {
        // A Chassis paint job overrides the owned colour, so it is checked before the factory
        // colour is named.
        if (ChassisApi.GetTuning(v, "paint") != null)
        {
            // Any entry that is not a factory one wins.
            var factory = L10n.T("Factory");
            foreach (var e in Entries(v))
                if (e.Group != factory && e.Installed(v)) return e.Label;
            return L10n.T("Custom");
        }
        // Vehicles with paint targets of their own show Stock, because the game's owned colour
        // does not describe them.
        if (!ChassisApi.HasOwnPaintTargets(v))
            return FactoryName(v.OwnedColor);
        return L10n.T("Stock");
    }

    private static IEnumerable<BodyshopEntry> Entries(LandVehicle v)
    {
        // Factory colours are offered only where the game's own colour does the painting; they
        // come first, ahead of the custom finishes.
        if (!ChassisApi.HasOwnPaintTargets(v))
            foreach (var e in Factory()) yield return e;
        foreach (var (name, hex) in Palette)
            yield return Custom("Metallic", name, hex, "metallic", "paint_metallic");
        yield return Stock("Metallic");
        foreach (var (name, hex) in Palette)
            yield return Custom("Matte", name, hex, "matte", "paint_matte");
        yield return Stock("Matte");
        foreach (var (name, hex) in Chrome)
            yield return Custom("Chrome", name, hex, "chrome", "paint_chrome");
        yield return Stock("Chrome");
    }

    /// The game's own colour library, which is exactly what Markus' Sales Menu sells from.
    private static IEnumerable<BodyshopEntry> Factory()
    {
        // The library can be missing before the game has loaded it; then the list just has no
        // factory group and a warning is logged.
        var lib = Singleton<VehicleColors>.Instance?.colorLibrary;
        if (lib == null)
        {
            Core.Log.Warning("[Paint] the game's colour library is not loaded - no factory colours.");
            yield break;
        }
        for (var i = 0; i < lib.Count; i++)
        {
            var data = lib[i];
            // The Custom colour is skipped: it is the game's marker for a non-factory paint, not a
            // colour with a name to sell.
            if (data == null || data.color == EVehicleColor.Custom) continue;
            // Copied into locals so each entry's lambdas keep this colour and not the loop's next
            // element.
            var col = data.color; var uiColor = data.UIColor;
            yield return new BodyshopEntry
            {
                Id = "factory_" + col.ToString().ToLowerInvariant(),
                Group = L10n.T("Factory"), Label = L10n.T(data.colorName),
                Text = L10n.T("Factory paint."),
                Price = Prefs.Price("paint_factory", 100),
                Swatch = "#" + uiColor.r.ToString("X2") + uiColor.g.ToString("X2") + uiColor.b.ToString("X2"),
                Installed = x => x.OwnedColor == col && ChassisApi.GetTuning(x, "paint") == null,
                Preview = x => PreviewFactory(x, col),
                EndPreview = EndFactory,
                Apply = x => { ChassisApi.ClearPaint(x, false); x.SendOwnedColor(col); return null; },
            };
        }
    }

    private static string FactoryName(EVehicleColor c)
    {
        // A failed or missing name lookup falls back to the enum name, so the note always has some
        // text.
        try { return L10n.T(Singleton<VehicleColors>.Instance?.GetColorName(c) ?? c.ToString()); }
        catch (System.Exception ex) { Core.Log.Warning($"[Paint] the name of colour {c} failed: {ex.Message}"); return c.ToString(); }
    }

    /// Chassis only weakly holds a preview of its own paint job, and weakly held, it is already
    /// collected when we ask it to undo, so our colour goes with it and the car comes out in the
    /// factory colour. It puts its preview on first, though.
    private static void PreviewFactory(LandVehicle v, EVehicleColor col)
    {
        // Chassis' stock preview goes on first and our colour two frames later, so its undo cannot
        // overwrite the factory colour.
        if (ChassisApi.GetTuning(v, "paint") != null)
            ChassisApi.PreviewTuning(v, "paint", "");
        // The vehicle may be destroyed during those two frames, hence the null check; a preview
        // ended or replaced in the meantime keeps its colour off.
        var n = ++_factoryPreview;
        Later.Frames(2, () => { if (v != null && n == _factoryPreview) v.ApplyColor(col); });
    }

    /// <summary>Counts factory previews and their ends, so a late colour knows it is stale.</summary>
    private static int _factoryPreview;

    private static void EndFactory(LandVehicle v)
    {
        // Ends Chassis' preview first, then puts back the owned colour, which the preview had only
        // shown and not bought.
        _factoryPreview++;
        ChassisApi.EndPreview(v, "paint");
        v.ApplyOwnedColor();
    }

    private static BodyshopEntry Custom(string group, string name, string hex, string finish,
        string priceId, bool second = false)
    {
        // The stored tuning value is "hex,finish", for example "C8312B,matte"; Installed compares
        // it without regard to case.
        var key = second ? "paint2" : "paint";
        var value = hex + "," + finish;
        // The parse result is not checked; the palettes hold only six-digit hex strings.
        ColorUtility.TryParseHtmlString("#" + hex, out var colour);
        return new BodyshopEntry
        {
            Id = group.ToLowerInvariant() + "_" + name.Replace(" ", "").ToLowerInvariant(),
            Group = L10n.T(group), Label = L10n.T(name),
            Text = L10n.T(group + " paint."),
            Price = Prefs.Price(priceId, 250), Swatch = "#" + hex,
            Installed = x => string.Equals(ChassisApi.GetTuning(x, key), value, System.StringComparison.OrdinalIgnoreCase),
            Preview = x => ChassisApi.PreviewTuning(x, key, value),
            EndPreview = x => ChassisApi.EndPreview(x, key),
            Apply = x => ChassisApi.SetPaint(x, colour, finish, second) ? null : "The paint was refused.",
        };
    }

    /// <summary>
    /// Free and unrefunded; it counts as installed exactly when no tuning is stored under the key.
    /// </summary>
    private static BodyshopEntry Stock(string group, bool second = false)
    {
        var key = second ? "paint2" : "paint";
        return new BodyshopEntry
        {
            Id = group.ToLowerInvariant() + "_stock", Group = L10n.T(group),
            Label = L10n.T("Factory Paint"), Text = L10n.T("Back to the factory colour. Free, no refund."),
            Price = 0,
            Installed = x => ChassisApi.GetTuning(x, key) == null,
            Preview = x => ChassisApi.PreviewTuning(x, key, ""),
            EndPreview = x => ChassisApi.EndPreview(x, key),
            Apply = x => ChassisApi.ClearPaint(x, second) ? null : "The paint was refused.",
        };
    }

    /// <summary>
    /// Ids are built from these names with spaces removed, so "Sky Blue" in Metallic becomes
    /// "metallic_skyblue"; names must stay unique within a finish.
    /// </summary>
    private static readonly (string name, string hex)[] Palette =
    {
        ("Black", "16181B"), ("Graphite", "3C4046"), ("Silver", "9A9FA6"), ("White", "ECEDEF"),
        ("Yellow", "E8C23A"), ("Orange", "E57D2A"), ("Red", "C8312B"), ("Wine", "6E1E22"),
        ("Pink", "E07FA8"), ("Purple", "6B3FA0"), ("Navy", "1F2A4A"), ("Blue", "22408A"),
        ("Sky Blue", "7FB4E3"), ("Teal", "2E9A9E"), ("Lime", "8ED36B"), ("Forest", "2E5A34"),
    };

    private static readonly (string name, string hex)[] Chrome =
    {
        ("Chrome", "D8DCE0"), ("Gold Chrome", "D9B44A"), ("Rose Chrome", "D99A8E"), ("Black Chrome", "2A2D31"),
    };
}
