namespace Galtarix.Licensing.SharedData.Properties
{
    /// <summary>
    /// Texts of the licensing runtime. A hidden text is not decoded: its accessor hands back its own name.
    /// </summary>
    internal static class Resources
    {
        internal static string ThreadStopInvokedExitThread => "Stop requested: {0} leaves its thread.";

        internal static string NoEquivalency => "The license has no equivalent license.";

        internal static string ᐄ() => nameof(ᐄ);
    }
}
