// Stand-in for the code's hidden-string table, whose data is not in this source: it holds no
// value, and every look-up is refused.
using System;

internal static class StringTable
{
    public static string xsp(int id) => throw new NotSupportedException($"Hidden string {id} is not in this source.");
}
