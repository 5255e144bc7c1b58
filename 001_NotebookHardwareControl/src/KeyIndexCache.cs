/*
 * Holds a shared string-to-integer map; it stays null until something assigns it.
 */
using System.Collections.Generic;

internal class KeyIndexCache
{
    internal static Dictionary<string, int> Entries;
}
