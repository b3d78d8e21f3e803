/*
 * Registers the German texts with L10n under the language code "de". Each key is the exact English
 * text that other code passes to the lookup, and each value is what German players see instead.
 * Strings with a placeholder keep "{0}" in the German so the same argument can be filled in. Some
 * English keys share one German word, for example "Fitted" and "Installed" both become
 * "Eingebaut".
 */
namespace MarcosBodyshop.Localization;

using System.Collections.Generic;
using WelteNia.Localization;

/// <summary>
/// Die deutschen Texte neben den englischen.
/// </summary>
internal static class German
{
    /// <summary>
    /// Die einzige Stelle, an der der Wortschatz nach de kopiert wird.
    /// </summary>
    internal static void Register()
    {
        // The dictionary uses the default string comparer, so a key matches only when the English
        // text is identical in case, spacing and final punctuation. For example, "{0} fitted." and
        // "{0} fitted" are separate entries. The indexer initializer means a repeated key silently
        // keeps the last value instead of throwing. The keys "The price changed to {0}." and "{0}
        // is using the garage." are the forms that Sync.Heard rebuilds from host messages, so they
        // must stay in step with its constants.
        L10n.Register("de", new Dictionary<string, string>
        {
            // Kategorien des Ladens
            ["Paint"] = "Lack",
            ["Second Paint"] = "Zweitlack",
            ["Lights & Looks"] = "Licht & Optik",
            ["Horn"] = "Hupe",
            ["Engine"] = "Motor",
            ["Brakes"] = "Bremsen",
            ["Transmission"] = "Getriebe",
            ["Suspension"] = "Fahrwerk",
            ["Tyres"] = "Reifen",
            ["Steering"] = "Lenkung",
            ["Weight"] = "Gewicht",
            ["Fitted"] = "Eingebaut",
            ["Removed"] = "Ausgebaut",
            ["Free"] = "Gratis",
            ["Installed"] = "Eingebaut",
            ["Stock"] = "Serie",
            ["Custom"] = "Individuell",
            ["None"] = "Ohne",
            ["{0} fitted"] = "{0} eingebaut",
            ["Unlocked. Removing and refitting is free."] = "Freigeschaltet. Aus- und Wiedereinbau sind gratis.",
            ["Pay once to unlock. Removing and refitting is free after that."] = "Einmal zahlen zum Freischalten. Danach sind Aus- und Wiedereinbau gratis.",
            ["Back to stock. Free, no refund."] = "Zurück zur Serie. Gratis, keine Erstattung.",

            // Farben
            ["Factory"] = "Werksfarben",
            ["Metallic"] = "Metallic",
            ["Matte"] = "Matt",
            ["Chrome"] = "Chrom",
            ["Factory paint."] = "Werkslack.",
            ["Factory Paint"] = "Werkslack",
            ["Back to the factory colour. Free, no refund."] = "Zurück zur Werksfarbe. Gratis, keine Erstattung.",
            ["Metallic paint."] = "Metalliclack.",
            ["Matte paint."] = "Mattlack.",
            ["Chrome paint."] = "Chromlack.",
            ["Black"] = "Schwarz",
            ["Graphite"] = "Graphit",
            ["Silver"] = "Silber",
            ["White"] = "Weiß",
            ["Yellow"] = "Gelb",
            ["Red"] = "Rot",
            ["Wine"] = "Weinrot",
            ["Purple"] = "Lila",
            ["Navy"] = "Marineblau",
            ["Blue"] = "Blau",
            ["Sky Blue"] = "Himmelblau",
            ["Ice Blue"] = "Eisblau",
            ["Teal"] = "Petrol",
            ["Lime"] = "Limette",
            ["Forest"] = "Waldgrün",
            ["Green"] = "Grün",
            ["Gold Chrome"] = "Goldchrom",
            ["Rose Chrome"] = "Roséchrom",
            ["Black Chrome"] = "Schwarzchrom",

            // Licht & Optik
            ["Xenon Headlights"] = "Xenon-Scheinwerfer",
            ["Coloured headlight glow."] = "Farbiges Scheinwerferlicht.",
            ["Underglow"] = "Unterboden-Neon",
            ["Neon under the body."] = "Neon unter der Karosserie.",
            ["Underglow Sides"] = "Unterboden-Neon: Seiten",
            ["All Four Sides"] = "Rundum",
            ["Sides Only"] = "Nur die Seiten",
            ["Front and Back"] = "Vorne und hinten",
            ["Neon all around the body."] = "Neon rund um die Karosserie.",
            ["Neon along both sides."] = "Neon an beiden Seiten.",
            ["Neon under the front and the back."] = "Neon unter Front und Heck.",
            ["Fit underglow first."] = "Bau zuerst Unterboden-Neon ein.",
            ["Window Tint"] = "Scheibentönung",
            ["Light Smoke"] = "Leicht getönt",
            ["Dark Smoke"] = "Dunkel getönt",
            ["Limo"] = "Limousine",
            ["Darker glass."] = "Dunkleres Glas.",
            ["Rim Colour"] = "Felgenfarbe",
            ["Painted rims."] = "Lackierte Felgen.",
            ["Tyre Smoke"] = "Reifenqualm",
            ["Coloured drift smoke."] = "Farbiger Driftqualm.",

            // Hupen
            ["Clown Horn"] = "Clownshupe",
            ["Rubber Duck"] = "Quietscheente",
            ["Freight Train"] = "Güterzug",
            ["Bicycle Horn"] = "Fahrradhupe",
            ["Hold G to honk."] = "Halte G zum Hupen.",

            // Technik und Gewicht
            ["Engine upgrade."] = "Motortuning.",
            ["Brake upgrade."] = "Bessere Bremsen.",
            ["Transmission upgrade."] = "Besseres Getriebe.",
            ["Suspension upgrade."] = "Besseres Fahrwerk.",
            ["Turbo upgrade."] = "Turbotuning.",
            ["Tyre upgrade."] = "Bessere Reifen.",
            ["Steering upgrade."] = "Bessere Lenkung.",
            ["Less weight, quicker off the line."] = "Weniger Gewicht, schneller vom Fleck.",
            ["Quick Steering Rack"] = "Direkte Lenkung",
            ["Race Steering Rack"] = "Rennlenkung",
            ["Lightweight Panels"] = "Leichtbau-Verkleidung",
            ["Carbon Body"] = "Carbon-Karosserie",
            ["Nitrous Kit"] = "Lachgas-Kit",
            ["Hold {0} for nitro. The tank refills by itself."] = "Halte {0} für Nitro. Der Tank füllt sich von selbst wieder auf.",
            ["Left Ctrl"] = "Strg links",
            ["Right Ctrl"] = "Strg rechts",
            ["Left Shift"] = "Umschalt links",
            ["Left Alt"] = "Alt links",

            // Leistung
            ["Speed"] = "Tempo",
            ["Acceleration"] = "Beschleunigung",
            ["Braking"] = "Bremsen",
            ["Handling"] = "Handling",

            // Das Bauen am Fahrzeug
            ["Pimp my ride"] = "Motz meine Karre auf",
            ["Thanks buddy"] = "Danke, Kumpel",
            ["Someone is in the vehicle"] = "Jemand sitzt im Fahrzeug",
            ["Vehicle must be parked inside the shop"] = "Das Fahrzeug muss in der Werkstatt stehen",

            // Rückmeldungen von der Garage
            ["There is no garage '{0}'."] = "Es gibt keine Werkstatt '{0}'.",
            ["The menu is already open."] = "Das Menü ist schon offen.",
            ["The vehicle is not ready yet."] = "Das Fahrzeug ist noch nicht bereit.",
            ["The player is not ready yet."] = "Der Spieler ist noch nicht bereit.",
            ["The vehicle moved."] = "Das Fahrzeug wurde bewegt.",
            ["One moment."] = "Einen Moment.",
            ["Not available."] = "Nicht verfügbar.",
            ["Already installed."] = "Schon eingebaut.",
            ["Not enough cash."] = "Nicht genug Geld.",
            ["The garage refused."] = "Die Werkstatt hat abgelehnt.",
            ["{0} fitted."] = "{0} eingebaut.",
            ["{0} removed."] = "{0} ausgebaut.",
            ["{0} installed."] = "{0} eingebaut.",
            ["There is no garage here."] = "Hier gibt es keine Werkstatt.",
            ["{0} is using the garage."] = "{0} benutzt gerade die Werkstatt.",
            ["Another player"] = "Ein anderer Spieler",
            ["The vehicle is gone."] = "Das Fahrzeug ist weg.",
            ["The garage is not yours right now."] = "Die Werkstatt gehört gerade nicht dir.",
            ["This category is not installed on the host."] = "Diese Kategorie ist beim Host nicht installiert.",
            ["This category does not fit the vehicle."] = "Diese Kategorie passt nicht zum Fahrzeug.",
            ["This part is not available on the host."] = "Dieses Teil gibt es beim Host nicht.",
            ["The price changed to {0}."] = "Der Preis hat sich auf {0} geändert.",
            ["This part cannot be fitted."] = "Dieses Teil kann nicht eingebaut werden.",
            ["The garage could not do it."] = "Die Werkstatt hat es nicht geschafft.",
            ["The garage could not fit it."] = "Die Werkstatt konnte es nicht einbauen.",
            ["The paint was refused."] = "Der Lack wurde abgelehnt.",
            ["The part does not fit."] = "Das Teil passt nicht.",

            // Der Laden
            ["Browse"] = "Blättern",
            ["Buy"] = "Kaufen",
            ["Back"] = "Zurück",
            ["Nothing here"] = "Hier ist nichts",
            ["more above"] = "weiter oben",
            ["more below"] = "weiter unten",
            ["The garage sent bad data."] = "Die Werkstatt hat fehlerhafte Daten geschickt.",
        });
    }
}
