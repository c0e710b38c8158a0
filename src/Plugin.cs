/*
 * The plug-in's BepInEx start: the chainloader puts Plugin on its manager object and Unity calls Awake,
 * which applies every patch of GalacticScaleFixes unless the loaded GalacticScale already has the fixes.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace GalacticScalePatch
{
    [BepInPlugin(Guid, "GalacticScaleFixes", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "GalacticScaleFixes";

        public static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            if (GalacticScaleFixes.AlreadyFixed())
            {
                Log.LogInfo("GalacticScale already cancels pending scans; nothing is patched.");
                return;
            }
            new Harmony(Guid).CreateClassProcessor(typeof(GalacticScaleFixes)).Patch();
            Log.LogInfo("GalacticScale fixes applied.");
        }
    }
}
