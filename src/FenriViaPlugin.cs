/*
 * Loads the impostor mode under BepInEx. Awake binds ten settings, builds the single ModeRuntime
 * and only then installs the Harmony patches. From then on, Unity's Update and OnGUI calls are
 * forwarded to that runtime. The static _instance is the only route from the nested static patch
 * class, which Harmony calls without any plug-in reference, to the runtime.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace FenriVia
{
    /// <summary>
    /// The BepInEx entry point: binds the settings, drives the one ModeRuntime from Update and
    /// OnGUI, and patches RunManager.ChangeLevel so the runtime sees level changes and each
    /// session opens in the shop.
    /// </summary>
    [BepInPlugin(PluginGuid, "Vellaza", "1.0.0")]
    public sealed class FenriViaPlugin : BaseUnityPlugin
    {
        private const string PluginGuid = "FenriVia.Vellaza";
        /// <summary>
        /// Set first in Awake. The static patch methods reach the runtime only through this field
        /// and do nothing while it is null.
        /// </summary>
        private static FenriViaPlugin _instance;
        private ModeRuntime _runtime;

        internal ConfigEntry<float> MeetingDuration;
        internal ConfigEntry<float> KillRange;
        internal ConfigEntry<float> KillCooldown;
        internal ConfigEntry<float> TrapEnergyCost;
        internal ConfigEntry<float> TrapCooldown;
        internal ConfigEntry<float> TrapLifetime;
        internal ConfigEntry<float> MonsterEnergyCost;
        internal ConfigEntry<float> MonsterExtraEnemyEnergyCost;
        internal ConfigEntry<float> MonsterCooldown;
        internal ConfigEntry<float> AnomalousEnergyRegen;

        internal ManualLogSource Log => Logger;

        private void Awake()
        {
            _instance = this;
            // Bind reads the value saved under this section and key in the plug-in's config file,
            // or writes the default there when the key is missing, so an edited file overrides
            // these defaults on the next start.
            MeetingDuration = Config.Bind("Meeting", "MeetingDuration", 60f, "Seconds a crew meeting lasts.");
            KillRange = Config.Bind("Kill", "KillRange", 2.5f, "Metres within which the impostor can kill.");
            KillCooldown = Config.Bind("Kill", "KillCooldown", 30f, "Seconds between kills (at least 8).");
            TrapEnergyCost = Config.Bind("Traps", "TrapEnergyCost", 20f, "Energy a small trap costs; a wide one costs 25 more.");
            TrapCooldown = Config.Bind("Traps", "TrapCooldown", 20f, "Seconds between traps (at least 5).");
            TrapLifetime = Config.Bind("Traps", "TrapLifetime", 90f, "Seconds a trap stays (at least 10).");
            MonsterEnergyCost = Config.Bind("Monsters", "MonsterEnergyCost", 40f, "Base energy of a monster summon.");
            MonsterExtraEnemyEnergyCost = Config.Bind("Monsters", "MonsterExtraEnemyEnergyCost", 10f, "Energy for each enemy a summon spawns beyond the first.");
            MonsterCooldown = Config.Bind("Monsters", "MonsterCooldown", 45f, "Seconds between summons (at least 15).");
            AnomalousEnergyRegen = Config.Bind("Energy", "AnomalousEnergyRegen", 2f, "Energy the impostor regains each second (0 to 3).");
            // Built after every entry is bound and before the patches exist, so a patched
            // ChangeLevel never meets a null _runtime.
            _runtime = new ModeRuntime(this);
            // The patches are applied once per process, however often the plug-in is loaded.
            if (!Harmony.HasAnyPatches(PluginGuid)) new Harmony(PluginGuid).PatchAll(typeof(FenriViaPlugin).Assembly);
            Log.LogInfo("Vellaza impostor mode loaded.");
        }

        private void Update() { _runtime.Tick(); }

        /// <summary>
        /// Unity calls OnGUI once per GUI event, often several times in one frame, whereas Update
        /// runs once a frame.
        /// </summary>
        private void OnGUI() { _runtime.DrawGUI(); }

        [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
        private static class ChangeLevelPatch
        {
            // While no session runs, a run leaving the lobby for its first level opens in the shop.
            private static void Prefix(ref RunManager.ChangeLevelType _changeLevelType)
            {
                // Example: with ShouldStartInShop true, a RunLevel request made from the lobby
                // (neither a level nor the shop) is rewritten to Shop through the ref parameter
                // before the original runs. The same request made from a level or the shop passes
                // unchanged. Harmony binds the parameter by name, so it must keep the original's
                // name.
                if (_instance != null && _instance._runtime.ShouldStartInShop && _changeLevelType == RunManager.ChangeLevelType.RunLevel &&
                    !SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop())
                    _changeLevelType = RunManager.ChangeLevelType.Shop;
            }

            /// <summary>
            /// Runs after the original has finished, so the runtime learns of each transition once
            /// the game has applied it; __instance is the RunManager the call was made on.
            /// </summary>
            private static void Postfix(RunManager __instance, bool _completedLevel, bool _levelFailed)
            {
                if (_instance != null) _instance._runtime.OnLevelTransition(__instance, _completedLevel, _levelFailed);
            }
        }
    }
}
