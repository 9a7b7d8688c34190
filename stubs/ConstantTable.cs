// Stand-in for the code's hidden-constant table, whose data is not in this source: it holds no
// value, and every look-up is refused.
using System;

internal static class ConstantTable
{
    public static int xsv(int id) => throw new NotSupportedException($"Hidden constant {id} is not in this source.");
}
