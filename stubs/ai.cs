// Stand-in for the driver's hidden-string table: each id stands for its own digits, so every key,
// name and message reads as that token. It decodes nothing.
using System;
using System.Globalization;

public static class ai
{
	public static String ib(Int32 id) { return id.ToString(CultureInfo.InvariantCulture); }
}
