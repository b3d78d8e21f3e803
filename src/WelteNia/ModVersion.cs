/*
 * Holds the mod's version as one compile-time string constant.
 */
namespace WelteNia;

[SourceNotice(SourceNotice.Short)]
internal static class ModVersion
{
    internal const string Current = "1.0.1";
}
