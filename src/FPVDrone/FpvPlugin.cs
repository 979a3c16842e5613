using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace FPVDrone
{
    /// <summary>
    /// FPV Drone: a craftable quad you fly with the mouse from its own camera.
    /// T cycles the flight mode, V toggles the chase view, E leaves the link.
    /// </summary>
    [BepInPlugin(Guid, "FPV Drone", "1.0.0")]
    public class FpvPlugin : BaseUnityPlugin
    {
        public const string Guid = "melvidex.fpvdrone";
        internal static FpvPlugin Instance;
        private static ManualLogSource _log;

        /// <summary>
        /// These helpers drop messages until Awake has set the logger, so early calls are safe
        /// no-ops.
        /// </summary>
        internal static void Log(string msg) { if (_log != null) _log.LogInfo(msg); }
        internal static void Warn(string msg) { if (_log != null) _log.LogWarning(msg); }
        internal static void Error(string msg) { if (_log != null) _log.LogError(msg); }

        private void Awake()
        {
            Instance = this;
            _log = Logger;
            // Config is bound before patching, because the patches read Cfg entries that stay null
            // until Bind runs.
            Cfg.Bind(Config);
            new Harmony(Guid).PatchAll(typeof(FpvPlugin).Assembly);
            // The HUD lives on the plugin's own GameObject and shares its lifetime.
            gameObject.AddComponent<FpvHud>();
            Log("FPV Drone loaded");
        }
    }
}
