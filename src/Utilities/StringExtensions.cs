namespace AlvaTix.CloudClient.Utilities;

/// <summary>
/// net48 has no string.Contains(string, StringComparison); this gives the window's code that form.
/// </summary>
internal static class StringExtensions
{
    public static bool Contains(this string text, string value, StringComparison comparison)
    {
        return text.IndexOf(value, comparison) >= 0;
    }
}
