/*
 * Holds the installed version string that the update check compares against the newest.
 */
namespace SmartCraftStorageForSeneaLUI
{
    internal static class PluginVersion
    {
        public const string Value = "1.1.0";
    }
}
