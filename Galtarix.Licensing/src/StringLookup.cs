namespace Galtarix.Licensing
{
	/// <summary>
	/// The code's hidden strings are not decoded here: each is handed back as it stands.
	/// </summary>
	internal static class StringLookup
	{
		internal static string Get(string text) { return text; }

		internal static string ᐁ(string text) { return text; }
	}
}
