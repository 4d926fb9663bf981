/*
 * Gives each known category id a display name and a sort position, both from one ordered table.
 */
namespace HWEncVppPreview.Core;

public static class HelpCategories
{
    private static readonly (string Id, Func<string> Name)[] Categories =
    [
        ("deinterlace", () => CoreText.CategoryDeinterlace),
        ("denoise", () => CoreText.CategoryDenoise),
        ("edge", () => CoreText.CategoryEdge),
        ("deband", () => CoreText.CategoryDeband),
        ("color", () => CoreText.CategoryColor),
        ("resize", () => CoreText.CategoryResize),
        ("framerate", () => CoreText.CategoryFramerate),
        ("overlay", () => CoreText.CategoryOverlay),
        ("ai", () => CoreText.CategoryAi),
        ("other", () => CoreText.CategoryOther)
    ];

    public static string DisplayName(string id) =>
        Categories.FirstOrDefault(category => category.Id == id).Name?.Invoke() ?? id ?? "";

    internal static int Order(string id)
    {
        var index = Array.FindIndex(Categories, category => category.Id == id);
        // Unknown ids sort last; with ten entries, any unrecognized id gets 10.
        return index >= 0 ? index : Categories.Length;
    }
}
