namespace PelraRel.Core.Localization;

/// <summary>Interface languages; Uzbek is the source text (see Lang).</summary>
public enum UiLanguage
{
	Uz,
	Ru,
	Kk,
	Ky,
	Tg,
	Az
}
