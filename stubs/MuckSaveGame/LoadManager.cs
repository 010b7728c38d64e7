/*
 * Stand-in for the optional save plugin: only the path of the save the player selected, which
 * the plugin reads by reflection (type LoadManager in the assembly named MuckSaveGame).
 */
namespace MuckSaveGame
{
    public class LoadManager
    {
        /// <summary>The selected save file, or null when none is being loaded.</summary>
        public static string selectedSavePath;
    }
}
