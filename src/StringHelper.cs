using System;
using System.Globalization;
using System.Text;

/// <summary>
/// Provides case-insensitive replacement of a ReplaceWith value in a string
/// </summary>
public static class StringHelper
{
    /// <summary>
    /// Replaces str1 with str2
    /// </summary>
    /// <param name="main">the main string</param>
    /// <param name="str1">value to be replaced</param>
    /// <param name="str2">value to be replaced with</param>
    /// <returns>string with the replaced content</returns>
    public static string ReplaceIgnoreCase(this string main, string str1, string str2)
    {
        // An empty search string would be found at every index and the loop would never end, so
        // the input is returned unchanged instead.
        if (string.IsNullOrEmpty(str1))
        {
            return (main);
        }
        // Matching follows the current culture's case-insensitive rules, so results can vary with
        // the thread culture.
        int startingIndex = main.IndexOf(str1, StringComparison.CurrentCultureIgnoreCase);
        while (startingIndex != -1)
        {
            // The matched text is removed by its own length, which culture rules may make differ
            // from str1's, e.g. a decomposed accented letter.
            CultureInfo.CurrentCulture.CompareInfo.IsPrefix(main.AsSpan(startingIndex), str1, CompareOptions.IgnoreCase, out int matchLength);
            StringBuilder sb = new StringBuilder(main);
            sb.Remove(startingIndex, matchLength);
            sb.Insert(startingIndex, str2);
            main = sb.ToString();
            // The next search starts just past the inserted text, so a replacement that contains
            // the search value is not matched again. For example, replacing "a" with "Aa" in "ab"
            // gives "Aab", and searching resumes at index 2. A null replacement counts as zero
            // length.
            startingIndex = main.IndexOf(str1, startingIndex + (str2 ?? string.Empty).Length, StringComparison.CurrentCultureIgnoreCase);
        }
        return (main);
    }
}
