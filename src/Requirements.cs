using WelteNia;

namespace MarcosBodyshop;

/// <summary>
/// Whether the mods this one stands on are usable, asked before the menu opens.
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class Requirements
{
    /// <summary>Null when every dependency is usable, else the sentence for the player.</summary>
    internal static string Problem() => WelteNia.Requirements.Require.Check();
}
