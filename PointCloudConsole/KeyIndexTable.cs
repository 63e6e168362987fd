/*
 * Keeps two shared, static string-to-integer lookup tables.
 */
using System.Collections.Generic;

internal class KeyIndexTable
{
    /// <summary>
    /// Both fields stay null until assigned.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, int> PrimaryIndex;
    internal static System.Collections.Generic.Dictionary<string, int> SecondaryIndex;
}
