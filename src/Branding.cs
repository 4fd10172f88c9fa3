/*
 * Builds the localized display name, which always carries a beta suffix, and a title that appends
 * the release string.
 */
namespace BelreVel;

public static class Branding
{
    public const string Release = "1.2.10";
    public const bool Beta = true;
    public static string Name(bool persian) => (persian ? "ریفت CS2" : "Rift CS2") + (persian ? " بتا" : " Beta");
    public static string Title(bool persian) => Name(persian) + " · " + Release;
}
