namespace Galtarix.Licensing
{
	/// <summary>
	/// The code's hidden strings are not decoded here: each is handed back as it stands.
	/// </summary>
	internal static class StringDecoder { internal static string Decode( string text ) { return text; } }
}
