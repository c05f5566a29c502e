namespace QUALARA.EasyCreator.Services.Panels;

/// <summary>
/// The curated, web-safe font stacks the text-block panel may use. A
/// STORE-ADMIN'S panel property is a CSS property value stitched into an inline
/// style attribute, so it must never be interpolated raw - the admin supplies a NAME and we
/// substitute a safe, fixed stack (or nothing). Adding a font means editing this map.
/// </summary>
public static class TextBlockFonts
{
    /// <summary>
    /// Names are matched case-insensitively against this table; the stacks are emitted as-is into a
    /// style attribute, so they must stay free of double quotes and semicolons.
    /// </summary>
    private static readonly (string Name, string Stack)[] _fonts =
    {
        ("Source Sans 3", "'Source Sans 3', sans-serif"),
        ("Montserrat", "'Montserrat', sans-serif"),
        ("Arial", "Arial, sans-serif"),
        ("Arial Black", "'Arial Black', sans-serif"),
        ("Comic Sans MS", "'Comic Sans MS', cursive"),
        ("Courier New", "'Courier New', monospace"),
        ("Georgia", "Georgia, serif"),
        ("Helvetica", "Helvetica, sans-serif"),
        ("Tahoma", "Tahoma, sans-serif"),
        ("Times New Roman", "'Times New Roman', serif"),
        ("Trebuchet MS", "'Trebuchet MS', sans-serif"),
        ("Verdana", "Verdana, sans-serif")
    };

    /// <summary>Admin-selectable names in list order.</summary>
    public static IEnumerable<string> Names
    {
        // Yields names lazily in table order, which is the order shown to the admin.
        get
        {
            foreach (var font in _fonts)
            {
                yield return font.Name;
            }
        }
    }

    /// <summary>Safe CSS font-family stack for the admin's name, or null when the name is NOT in the list.</summary>
    public static string? Stack(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // "  arial " matches "Arial"; a name missing from the table yields null, so no font-family
        // is written at all.
        var n = name.Trim();
        foreach (var font in _fonts)
        {
            if (string.Equals(font.Name, n, StringComparison.OrdinalIgnoreCase))
            {
                return font.Stack;
            }
        }

        return null;
    }
}
