namespace BelreVel;

public enum ThemeStyle
{
    Natural,
    Luxury,
    Neon
}
