using System.Collections.Generic;

/// <summary>
/// Stands for the strings that the code hides from a reader. Those strings are not part of this
/// source: this class holds none and decodes nothing, so every lookup throws, naming the id.
/// </summary>
internal static class ResourceStrings
{
    internal static string ResolveString(int id)
    {
        throw new KeyNotFoundException("Hidden string " + id + " is not part of this source.");
    }
}
