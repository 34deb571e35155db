namespace PelraRel.Core.Localization;

// Translation tables read by Lang: Uzbek key then target text, at even and odd indices.
// No translation text stands in the tree, so the tables are empty and text shows as written
// (Lang.Pick still picks the Russian variant the caller passes).

internal static class LangRu
{
	internal static readonly string[] Pairs = new string[0];
}

internal static class LangKk
{
	internal static readonly string[] Pairs = new string[0];
}

internal static class LangKy
{
	internal static readonly string[] Pairs = new string[0];
}

internal static class LangTg
{
	internal static readonly string[] Pairs = new string[0];
}

internal static class LangAz
{
	internal static readonly string[] Pairs = new string[0];
}
