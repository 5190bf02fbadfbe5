/*
 * Plugin entry point that loads the add-on. Awake binds every configuration entry, passes them to
 * Settings, makes sure the language files exist, and applies the Harmony patches class by class.
 * Update then runs the network, linking, menu and sync steps every frame, each with its own error
 * handling. OnDestroy shuts down linking, destroys the drawn lines and removes this plugin's
 * patches.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FireKeeper
{
    /// <summary>
    /// The id in the attribute is PluginGuid, which is also the Harmony id used to apply and
    /// remove the patches.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class FireKeeperPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zenbedor.valheim.firekeeper";
        public const string PluginName = "FireKeeper";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Log and Instance are static and set at the start of Awake; they stay null until then.
        /// </summary>
        internal static ManualLogSource Log;
        internal static FireKeeperPlugin Instance;

        internal static ConfigEntry<LogMode> Logs;
        internal static ConfigEntry<float> WindowScale;
        internal static ConfigEntry<KeyCode> CancelLinkKey;

        internal static ConfigEntry<int> MetalCapacity, KilnCapacity, WindmillCapacity, SpinningWheelCapacity;
        internal static ConfigEntry<float> KilnSpeed, WindmillSpeed, SpinningWheelSpeed, WindmillMinPower;

        internal static ConfigEntry<bool> BoostEnabled;
        internal static ConfigEntry<string> CatalystSmelter, CatalystKiln, CatalystBlastFurnace, CatalystEitrRefinery, CatalystWindmill, CatalystSpinningWheel;
        internal static ConfigEntry<float> BoostMinutes, RecoverMinutes;
        internal static ConfigEntry<string> BoostMultipliers;
        internal static ConfigEntry<int> NoSmokeMaxBoosts;

        internal static ConfigEntry<int> SeedReserve;
        internal static ConfigEntry<string> SeedItems;

        internal static ConfigEntry<bool> UnlimitedLights, UnlimitedStations, LightSmoke;

        internal static ConfigEntry<string> ExcludedPrefabs;
        internal static ConfigEntry<string> NoBonusPrefabs, NoBonusOutputs;
        internal static ConfigEntry<string> UnlimitedFuelExclusions;

        internal static ConfigEntry<int> DosesPerSecond;

        public enum LogMode { Light, Full }

        /// <summary>
        /// This is false until Logs is bound, so Debug messages sent earlier are dropped.
        /// </summary>
        internal static bool FullLogs { get { return Logs != null && Logs.Value == LogMode.Full; } }

        internal static void Debug(string message)
        {
            if (FullLogs) Log.LogInfo(message);
        }

        private Harmony _harmony;

        // Chaque étape tourne dans son propre bloc protégé : une erreur n'en bloque aucune autre et n'est journalisée qu'une fois.
        private static readonly Action[] Steps = {
            MachineManager.Update,
            LinkController.Update,
            MenuHost.Update,
            ServerSync.Update,
        };
        /// <summary>
        /// There is one flag per entry in Steps, in the same order. A step that fails logs only its
        /// first exception, yet still runs every frame afterwards.
        /// </summary>
        private readonly bool[] _errorLogged = new bool[Steps.Length];

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Logs = Config.Bind("General", "Logs", LogMode.Light, "Light : démarrage, avertissements, erreurs. Full : diagnostic complet (rapport de bug).");
            // AcceptableValueRange limits the values accepted for an entry; the same applies to
            // each ranged entry below.
            WindowScale = Config.Bind("General", "WindowScale", 1f, new ConfigDescription("Échelle maximale des fenêtres (réduite automatiquement sur petit écran).", new AcceptableValueRange<float>(0.5f, 2f)));
            CancelLinkKey = Config.Bind("General", "CancelLinkKey", KeyCode.Backspace, "Quitte le mode liaison sans enregistrer.");

            // The entries in the sections prefixed "Server - " hold the gameplay rules; the
            // "General" and "Performance" entries only affect the local display, controls, logs
            // and pacing.
            MetalCapacity = Config.Bind("Server - Capacity", "MetalStations", 2, new ConfigDescription("Multiplicateur de minerai/matière des fonderies, hauts-fourneaux et raffineries d'eitr. Le carburant max suit automatiquement.", new AcceptableValueRange<int>(1, 20)));
            KilnCapacity = Config.Bind("Server - Capacity", "CharcoalKiln", 2, new ConfigDescription("Multiplicateur de bois du four à charbon.", new AcceptableValueRange<int>(1, 20)));
            WindmillCapacity = Config.Bind("Server - Capacity", "Windmill", 2, new ConfigDescription("Multiplicateur d'orge du moulin.", new AcceptableValueRange<int>(1, 20)));
            SpinningWheelCapacity = Config.Bind("Server - Capacity", "SpinningWheel", 2, new ConfigDescription("Multiplicateur de lin du rouet.", new AcceptableValueRange<int>(1, 20)));

            KilnSpeed = Config.Bind("Server - Speed", "CharcoalKiln", 1f, new ConfigDescription("Vitesse de base du four à charbon (1 = vanilla).", new AcceptableValueRange<float>(0.1f, 10f)));
            WindmillSpeed = Config.Bind("Server - Speed", "Windmill", 1f, new ConfigDescription("Vitesse de base du moulin (1 = vanilla).", new AcceptableValueRange<float>(0.1f, 10f)));
            SpinningWheelSpeed = Config.Bind("Server - Speed", "SpinningWheel", 1f, new ConfigDescription("Vitesse de base du rouet (1 = vanilla).", new AcceptableValueRange<float>(0.1f, 10f)));
            WindmillMinPower = Config.Bind("Server - Speed", "WindmillMinPower", 0.25f, new ConfigDescription("Puissance minimale du moulin (0,25 = 25 %). Au-dessus, le vent du jeu décide (direction, force, autres mods comme CreativeMenu).", new AcceptableValueRange<float>(0f, 1f)));

            BoostEnabled = Config.Bind("Server - Boost", "Enabled", true, "Boost des machines par catalyseurs.");
            CatalystSmelter = Config.Bind("Server - Boost", "SmelterCatalyst", "SurtlingCore", "Prefab du catalyseur de la fonderie.");
            CatalystKiln = Config.Bind("Server - Boost", "CharcoalKilnCatalyst", "SurtlingCore", "Prefab du catalyseur du four à charbon.");
            CatalystBlastFurnace = Config.Bind("Server - Boost", "BlastFurnaceCatalyst", "Eitr", "Prefab du catalyseur du haut-fourneau.");
            CatalystEitrRefinery = Config.Bind("Server - Boost", "EitrRefineryCatalyst", "Eitr", "Prefab du catalyseur de la raffinerie d'eitr.");
            CatalystWindmill = Config.Bind("Server - Boost", "WindmillCatalyst", "FreezeGland", "Prefab du catalyseur du moulin.");
            CatalystSpinningWheel = Config.Bind("Server - Boost", "SpinningWheelCatalyst", "Needle", "Prefab du catalyseur du rouet.");
            BoostMinutes = Config.Bind("Server - Boost", "MinutesPerCatalyst", 10f, new ConfigDescription("Durée d'un catalyseur (le chrono ne tourne que pendant la production).", new AcceptableValueRange<float>(1f, 120f)));
            RecoverMinutes = Config.Bind("Server - Boost", "RecoverMinMinutes", 7f, new ConfigDescription("Machine détruite : un catalyseur à qui il reste au moins ce temps est rendu au sol.", new AcceptableValueRange<float>(0f, 120f)));
            // Four comma-separated speeds, one for each count of active catalysts from 1 to 4.
            BoostMultipliers = Config.Bind("Server - Boost", "Multipliers", "1.5,2,2.5,3", "Vitesse avec 1, 2, 3 et 4 catalyseurs actifs.");
            // The range of 0 to 4 matches the four multiplier slots.
            NoSmokeMaxBoosts = Config.Bind("Server - Boost", "NoSmokeMaxCatalysts", 2, new ConfigDescription("Fumée coupée : nombre maximum de catalyseurs actifs.", new AcceptableValueRange<int>(0, 4)));

            // Take reads this value through Settings when a seed reserve applies.
            SeedReserve = Config.Bind("Server - Farming", "SeedReserve", 50, new ConfigDescription("Le moulin et le rouet laissent toujours cette quantité dans leurs coffres d'entrée (graines à replanter).", new AcceptableValueRange<int>(0, 9999)));
            SeedItems = Config.Bind("Server - Farming", "SeedItems", "Barley,Flax", "Objets protégés par la réserve de graines.");

            UnlimitedLights = Config.Bind("Server - Fires", "UnlimitedLights", true, "Torches, feux, braseros, foyers, bains chauds : carburant illimité, allumés dès la pose, on peut les éteindre.");
            UnlimitedStations = Config.Bind("Server - Fires", "UnlimitedStations", true, "Générateur de bouclier : carburant illimité. (Le four en pierre se lie à des coffres et prend son bois dans les coffres d'entrée.)");
            LightSmoke = Config.Bind("Server - Fires", "LightSmoke", false, "Fumée des torches, feux, foyers, braseros et du four en pierre. false : coupée (meilleures performances, pas de dégâts de fumée). true : fumée vanilla. S'applique tout de suite.");

            ExcludedPrefabs = Config.Bind("Server - Exclusions", "ExcludedStations", "piece_FrostFoundry,FrostFoundry", "Prefabs jamais touchés par FireKeeper (séparés par des virgules).");
            NoBonusPrefabs = Config.Bind("Server - Exclusions", "NoBonusStations", "piece_FrostKiln", "Prefabs reliables mais sans bonus de vitesse, capacité ni boost.");
            NoBonusOutputs = Config.Bind("Server - Exclusions", "NoBonusProducts", "Bloodgold", "Produits (morceau du nom de prefab) fabriqués sans bonus de vitesse, capacité ni boost.");
            UnlimitedFuelExclusions = Config.Bind("Server - Exclusions", "NoUnlimitedFuel", "Frost", "Stations dont le carburant contient ce mot : jamais en carburant illimité.");

            // This is a single shared rate for all machines, from 8 to 1000 doses per second.
            DosesPerSecond = Config.Bind("Performance", "DosesPerSecond", 24, new ConfigDescription("Nombre maximum de doses distribuées par seconde (toutes machines confondues). Chaque dose renvoie le contenu du coffre aux joueurs proches : plus bas = moins de réseau. 24 suffit largement (une fonderie prend environ 1 minerai toutes les 30 s).", new AcceptableValueRange<int>(8, 1000)));

            // Settings.Watch runs only after every entry is bound, since each field is null before
            // its Bind call.
            Settings.Watch(this);
            Lang.EnsureFiles();

            _harmony = new Harmony(PluginGuid);
            // Each class marked with HarmonyPatch is patched on its own, so a class that fails is
            // logged and skipped while the others still apply.
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                // The log records only the exception message, not the stack trace.
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError("Échec du patch " + type.Name + " : " + e.Message); }
            }

            Log.LogInfo("FireKeeper " + PluginVersion + " chargé.");
        }

        /// <summary>
        /// Steps run in a fixed order: machines, then link editing, then menus, then server sync.
        /// </summary>
        private void Update()
        {
            for (int i = 0; i < Steps.Length; i++)
            {
                try { Steps[i](); }
                catch (Exception e)
                {
                    // Exceptions after the first one for a step are swallowed without being
                    // logged.
                    if (_errorLogged[i]) continue;
                    _errorLogged[i] = true;
                    Log.LogError("Erreur FireKeeper (" + Steps[i].Method.DeclaringType.Name + ") : " + e);
                }
            }
        }

        private void OnDestroy()
        {
            LinkController.Shutdown();
            Connections.Clear();
            // UnpatchAll with this plugin's Harmony id removes only the patches made under it.
            if (_harmony != null) _harmony.UnpatchAll(PluginGuid);
        }
    }
}
