/*
 * Builds a theme as a map from resource keys to frozen brushes, colours, drop-shadow effects and
 * flags, and installs that map into a ResourceDictionary. Values picks one of three styles.
 * Natural follows the system accent colours and the light or dark flag, while Luxury and Neon use
 * fixed palettes and also fill the shared accent keys through Accent. Apply first removes every
 * accent key and nulls the optional keys, then writes the map, so switching styles leaves no
 * values behind from the previous one.
 */
using System.Windows.Media;

namespace BelreVel;

public static class VisualTheme
{
    /// <summary>
    /// The three selectable styles in display order.
    /// </summary>
    public static readonly ThemeStyle[] Styles =
    [
        ThemeStyle.Natural,
        ThemeStyle.Luxury,
        ThemeStyle.Neon
    ];

    /// <summary>
    /// Keys that take the light2 accent at full opacity; the hover and pressed lists below take the
    /// same colour at 0.9 and 0.8 opacity.
    /// </summary>
    private static readonly string[] AccentFills =
    [
        "AccentFillColorDefaultBrush", "CheckBoxCheckBackgroundFillChecked", "CheckBoxCheckBackgroundStrokeChecked",
        "CheckBoxCheckBackgroundFillIndeterminate", "CheckBoxCheckBackgroundStrokeIndeterminate",
        "ComboBoxItemPillFillBrush", "ListViewItemPillFillBrush", "ProgressBarForeground", "TextControlBorderBrushFocused"
    ];

    private static readonly string[] AccentHovers =
    [
        "AccentFillColorSecondaryBrush", "CheckBoxCheckBackgroundFillCheckedPointerOver", "CheckBoxCheckBackgroundStrokeCheckedPointerOver",
        "CheckBoxCheckBackgroundFillIndeterminatePointerOver", "CheckBoxCheckBackgroundStrokeIndeterminatePointerOver"
    ];

    private static readonly string[] AccentPresses =
    [
        "AccentFillColorTertiaryBrush", "CheckBoxCheckBackgroundFillCheckedPressed", "CheckBoxCheckBackgroundStrokeCheckedPressed",
        "CheckBoxCheckBackgroundFillIndeterminatePressed", "CheckBoxCheckBackgroundStrokeIndeterminatePressed"
    ];

    private static readonly string[] AccentTexts = ["AccentTextFillColorPrimaryBrush", "AccentTextFillColorSecondaryBrush", "AccentTextFillColorTertiaryBrush"];
    private static readonly string[] OnAccent = ["TextOnAccentFillColorPrimaryBrush", "TextOnAccentFillColorSecondaryBrush", "TextOnAccentFillColorSelectedTextBrush"];
    private static readonly string[] Ramp = ["SystemAccentColor", "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorLight3", "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3"];
    /// <summary>
    /// Keys only some styles set: Apply gives each a null entry, which the chosen style may
    /// overwrite.
    /// </summary>
    private static readonly string[] Optional = ["BackdropGrid", "CardGlow", "ActionGlow", "TitleGlow", "LogoGlow", "WindowBorderColor"];

    /// <summary>
    /// Dark maps to Luxury and light to Natural, so through this overload Natural is only ever
    /// built in its light form.
    /// </summary>
    public static void Apply(System.Windows.ResourceDictionary resources, bool dark) => Apply(resources, dark ? ThemeStyle.Luxury : ThemeStyle.Natural, dark);

    public static void Apply(System.Windows.ResourceDictionary resources, ThemeStyle style, bool dark)
    {
        // Removing the keys, rather than nulling them, lets lookups for them fall back to other
        // dictionaries when the style is Natural, which never writes the accent keys.
        foreach (var key in AccentFills.Concat(AccentHovers).Concat(AccentPresses).Concat(AccentTexts).Concat(OnAccent).Concat(Ramp).Append("AccentFillColorSelectedTextBackgroundBrush")) resources.Remove(key);
        foreach (var key in Optional) resources[key] = null;
        foreach (var (key, value) in Values(style, dark)) resources[key] = value;
    }

    public static Dictionary<string, object> Values(ThemeStyle style, bool dark)
    {
        var v = new Dictionary<string, object>();
        // Local helper that turns each key and hex pair into a frozen solid brush in v.
        void Colors((string Key, string Hex)[] colors)
        {
            foreach (var (key, hex) in colors) v[key] = Solid(hex);
        }

        switch (style)
        {
        case ThemeStyle.Luxury:
            Colors([
                ("BackgroundBrush", "#191A1D"), ("CardBrush", "#202125"), ("TileHover", "#292A30"), ("TileBorder", "#303137"),
                ("FocusBorder", "#B9ACED"), ("MutedBrush", "#A7A8B0"), ("TextBrush", "#ECECEE"), ("AccentBrush", "#B9ACED"),
                ("ActionBrush", "#E7E2F4"), ("ActionText", "#24202F"), ("InputBrush", "#24252A"), ("BadgeBrush", "#2B2C32"),
                ("OverlayBrush", "#D0101114"), ("ChipBrush", "#C51D1D26"), ("ChipBorder", "#40FFFFFF"), ("ChipText", "#F2EFFA"),
                ("ButtonBorder", "#00000000"), ("CardActionBrush", "#2E2F36"), ("ProgressBrush", "#B9ACED"),
                ("WarningBrush", "#E3B27F"), ("CardPrimaryBrush", "#E7E2F4"), ("CardPrimaryText", "#24202F"),
                ("CardPrimaryBorder", "#00000000"), ("ChipOk", "#B9ACED"), ("ChipWarn", "#E3B27F")
            ]);
            // Backdrop and hero share the same brush instances as background and text.
            v["BackdropBrush"] = v["BackgroundBrush"];
            v["HeroBrush"] = v["TextBrush"];
            v["CardBaseColor"] = C("#202125");
            v["CardWashColor"] = C("#191A1E");
            v["ArtGrade"] = "";
            v["CardArtLight"] = false;
            v["GearGlowColor"] = C("#B9ACED");
            v["WindowBorderColor"] = C("#303137");
            // Selection tints come from the accent colour; the second colour is used for selected
            // text.
            Select(v, C("#B9ACED"), C("#DDD5F8"));
            // Argument order is main, light1, light2, light3, dark1, dark2, dark3, then the
            // on-accent text colour. Main and light2 are the same colour here.
            Accent(v, "#B9ACED", "#C7BCF1", "#B9ACED", "#DDD5F8", "#9A8AD6", "#7563AD", "#574888", "#24202F");
            break;
        case ThemeStyle.Neon:
            Colors([
                ("BackgroundBrush", "#0E0B18"), ("CardBrush", "#151124"), ("TileHover", "#1B1630"),
                ("MutedBrush", "#ADA4C6"), ("TextBrush", "#ECE8F6"), ("AccentBrush", "#C6A6FF"), ("ActionText", "#F7F4FF"),
                ("InputBrush", "#130F21"), ("BadgeBrush", "#191430"), ("OverlayBrush", "#D80A0812"),
                ("ChipBrush", "#D9100C1C"), ("ChipBorder", "#807C5CE0"), ("ChipText", "#ECE8F6"), ("ButtonBorder", "#4D7C5CE0"),
                ("CardActionBrush", "#1E1836"), ("WarningBrush", "#DDB38E"), ("CardPrimaryBrush", "#2B234F"),
                ("CardPrimaryText", "#DCCBFF"), ("CardPrimaryBorder", "#807C5CE0"), ("ChipOk", "#C6A6FF"), ("ChipWarn", "#DDB38E")
            ]);
            // Points are relative to the painted element's bounds, so (0,0) to (1,1) runs
            // diagonally from top left to bottom right; ProgressBrush and HeroBrush below use
            // (1,0) and run horizontally.
            v["TileBorder"] = Linear(new(0, 0), new(1, 1), ("#667C5CE0", 0.0), ("#40B45CC8", 1.0));
            v["FocusBorder"] = Linear(new(0, 0), new(1, 1), ("#B69CFF", 0.0), ("#D49BEF", 1.0));
            v["ActionBrush"] = Linear(new(0, 0), new(1, 1), ("#6246D6", 0.0), ("#7F44CC", 0.55), ("#9A4AB8", 1.0));
            v["ProgressBrush"] = Linear(new(0, 0), new(1, 0), ("#7F8BFF", 0.0), ("#A184FF", 0.5), ("#C987E6", 1.0));
            v["HeroBrush"] = Linear(new(0, 0), new(1, 0), ("#F4F0FF", 0.0), ("#CDBBFF", 1.0));
            v["BackdropBrush"] = NeonBackdrop();
            v["BackdropGrid"] = NeonGrid();
            v["CardBaseColor"] = C("#151124");
            v["CardWashColor"] = C("#120F1F");
            v["ArtGrade"] = "neon";
            v["CardArtLight"] = false;
            v["GearGlowColor"] = C("#8B6BFF");
            v["WindowBorderColor"] = C("#4A3B85");
            Select(v, C("#8C6FE6"), C("#C3B0F7"));
            v["CardGlow"] = Glow("#8B6BFF", 24, 0.35);
            v["ActionGlow"] = Glow("#7C5CE0", 18, 0.40);
            v["TitleGlow"] = Glow("#7C5CE0", 16, 0.30);
            v["LogoGlow"] = Glow("#7C5CE0", 22, 0.55);
            Accent(v, "#7C5CE0", "#957AE8", "#8C6FE6", "#C3B0F7", "#6A4AD0", "#5536B0", "#3F2885", "#FFFFFF");
            break;
        default:
            // The accent comes from the system: light2 on dark backgrounds and dark1 on light
            // ones.
            var accent = dark ? System.Windows.SystemColors.AccentColorLight2 : System.Windows.SystemColors.AccentColorDark1;
            var accentBrush = new SolidColorBrush(accent);
            accentBrush.Freeze();
            if (dark) Colors([
                ("BackgroundBrush", "#202020"), ("CardBrush", "#2B2B2B"), ("TileHover", "#323232"), ("TileBorder", "#3D3D3D"),
                ("MutedBrush", "#B4B4B4"), ("TextBrush", "#FFFFFF"), ("ActionText", "#000000"), ("InputBrush", "#2D2D2D"),
                ("BadgeBrush", "#2D2D2D"), ("OverlayBrush", "#B3141414"), ("ChipBrush", "#CC1C1C1C"),
                ("ChipBorder", "#33FFFFFF"), ("ChipText", "#FFFFFF"), ("ButtonBorder", "#3D3D3D"),
                ("CardActionBrush", "#383838"), ("WarningBrush", "#FCE100")
            ]);
            else Colors([
                ("BackgroundBrush", "#F3F3F3"), ("CardBrush", "#FFFFFF"), ("TileHover", "#FAFAFA"), ("TileBorder", "#E3E3E3"),
                ("MutedBrush", "#5C5C5C"), ("TextBrush", "#1B1B1B"), ("ActionText", "#FFFFFF"), ("InputBrush", "#FFFFFF"),
                ("BadgeBrush", "#FBFBFB"), ("OverlayBrush", "#80202020"), ("ChipBrush", "#CC202020"),
                ("ChipBorder", "#33FFFFFF"), ("ChipText", "#FFFFFF"), ("ButtonBorder", "#E0E0E0"),
                ("CardActionBrush", "#F5F5F5"), ("WarningBrush", "#9D5D00")
            ]);
            v["FocusBorder"] = accentBrush;
            v["AccentBrush"] = accentBrush;
            v["ActionBrush"] = accentBrush;
            v["ProgressBrush"] = accentBrush;
            v["CardPrimaryBrush"] = accentBrush;
            // Primary card text copies ActionText, so it is black in dark mode and white in light
            // mode.
            v["CardPrimaryText"] = v["ActionText"];
            Colors([("CardPrimaryBorder", "#00000000"), ("ChipWarn", "#FCE100")]);
            // ChipOk uses AccentColorLight2 in both light and dark modes.
            var ok = new SolidColorBrush(System.Windows.SystemColors.AccentColorLight2);
            ok.Freeze();
            v["ChipOk"] = ok;
            v["BackdropBrush"] = v["BackgroundBrush"];
            v["HeroBrush"] = v["TextBrush"];
            v["CardBaseColor"] = C(dark ? "#2B2B2B" : "#FFFFFF");
            v["CardWashColor"] = C(dark ? "#2B2B2B" : "#FFFFFF");
            v["ArtGrade"] = "";
            // Only the light Natural theme sets this flag to true.
            v["CardArtLight"] = !dark;
            v["GearGlowColor"] = accent;
            Select(v, accent, dark ? System.Windows.SystemColors.AccentColorLight3 : System.Windows.SystemColors.AccentColorDark2);
            break;
        }
        return v;
    }

    private static void Accent(Dictionary<string, object> v, string main, string light1, string light2, string light3,
        string dark1, string dark2, string dark3, string onAccent)
    {
        // Zip pairs the seven Ramp keys with the seven colours in order.
        foreach (var (key, hex) in Ramp.Zip([main, light1, light2, light3, dark1, dark2, dark3])) v[key] = C(hex);
        foreach (var key in AccentFills) v[key] = Solid(light2);
        foreach (var key in AccentHovers) v[key] = Solid(light2, 0.9);
        foreach (var key in AccentPresses) v[key] = Solid(light2, 0.8);
        foreach (var key in AccentTexts) v[key] = Solid(light3);
        foreach (var key in OnAccent) v[key] = Solid(onAccent);
        // Selected-text background uses main rather than light2.
        v["AccentFillColorSelectedTextBackgroundBrush"] = Solid(main);
    }

    private static void Select(Dictionary<string, object> v, Color accent, Color selectedText)
    {
        // Transparency is set through the brush Opacity, not the colour alpha, and each brush is
        // frozen.
        SolidColorBrush Tint(Color color, double opacity) { var b = new SolidColorBrush(color) { Opacity = opacity }; b.Freeze(); return b; }
        v["SelectHoverBorder"] = Tint(accent, 0.3);
        v["SelectOpenBorder"] = Tint(accent, 0.55);
        v["SelectRing"] = Tint(accent, 0.2);
        v["SelectActiveBrush"] = Tint(accent, 0.15);
        v["SelectActiveText"] = Tint(selectedText, 1.0);
        v["SelectCheckFill"] = Tint(accent, 1.0);
    }

    private static System.Windows.Media.Brush NeonBackdrop()
    {
        var group = new System.Windows.Media.DrawingGroup();
        var area = new System.Windows.Media.RectangleGeometry(new(0, 0, 1, 1));
        // This local Glow shadows the static Glow method inside this method. Each call adds a
        // radial gradient over the unit square, fading from the colour at the given alpha at its
        // centre to fully transparent at its radii.
        void Glow(double x, double y, double rx, double ry, string hex, byte alpha)
        {
            var c = C(hex);
            var b = new System.Windows.Media.RadialGradientBrush { Center = new(x, y), GradientOrigin = new(x, y), RadiusX = rx, RadiusY = ry };
            b.GradientStops.Add(new(Color.FromArgb(alpha, c.R, c.G, c.B), 0));
            b.GradientStops.Add(new(Color.FromArgb(0, c.R, c.G, c.B), 1));
            group.Children.Add(new System.Windows.Media.GeometryDrawing(b, null, area));
        }

        // The solid base is added first so the glows are painted over it; the first glow sits near
        // the top right and the second near the bottom left.
        group.Children.Add(new System.Windows.Media.GeometryDrawing(Solid("#0E0B18"), null, area));
        Glow(0.86, 0.02, 0.6, 0.5, "#5A3CC8", 56);
        Glow(0.04, 0.96, 0.5, 0.42, "#8C2E8C", 28);
        // Stretch Fill maps the unit square onto whatever area the brush paints.
        var brush = new System.Windows.Media.DrawingBrush(group) { Stretch = System.Windows.Media.Stretch.Fill };
        brush.Freeze();
        return brush;
    }

    private static System.Windows.Media.Brush NeonGrid()
    {
        var group = new System.Windows.Media.GeometryGroup();
        // Lines are placed on the 0.5 offset, so a 1-unit pen covers exactly the first column and
        // first row of each tile.
        group.Children.Add(new System.Windows.Media.LineGeometry(new(0.5, 0), new(0.5, 48)));
        group.Children.Add(new System.Windows.Media.LineGeometry(new(0, 0.5), new(48, 0.5)));
        var brush = new System.Windows.Media.DrawingBrush(new System.Windows.Media.GeometryDrawing(null, new System.Windows.Media.Pen(Solid("#0F9D8BFF"), 1), group))
        {
            // Absolute 48 by 48 tiles with no stretching repeat one vertical and one horizontal
            // line. The result is a fixed 48-unit grid whatever the element's size.
            TileMode = System.Windows.Media.TileMode.Tile,
            Viewport = new(0, 0, 48, 48),
            ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Viewbox = new(0, 0, 48, 48),
            ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
            Stretch = System.Windows.Media.Stretch.None
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Accepts #RRGGBB and #AARRGGBB strings; a string the converter cannot parse throws.
    /// </summary>
    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private static SolidColorBrush Solid(string hex, double opacity = 1)
    {
        var brush = new SolidColorBrush(C(hex)) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }

    private static LinearGradientBrush Linear(System.Windows.Point start, System.Windows.Point end, params (string Hex, double Offset)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        foreach (var (hex, offset) in stops) brush.GradientStops.Add(new(C(hex), offset));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// ShadowDepth 0 centres the shadow behind the element, so it shows as a halo of the given blur
    /// and opacity.
    /// </summary>
    private static System.Windows.Media.Effects.DropShadowEffect Glow(string hex, double blur, double opacity)
    {
        var effect = new System.Windows.Media.Effects.DropShadowEffect { Color = C(hex), BlurRadius = blur, ShadowDepth = 0, Opacity = opacity, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
        effect.Freeze();
        return effect;
    }
}
