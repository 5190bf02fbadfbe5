/*
 * Supplies interface text from built-in English and French tables, overridden by per-language text
 * files in the config folder. EnsureFiles creates those files or appends any missing keys to them.
 * Get reloads the table whenever the selected game language changes, raising Version and clearing
 * MenuHost caches. A lookup falls back from the loaded table to the built-in English table, and
 * finally to the key itself.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using UnityEngine;

namespace FireKeeper;

/// <summary>
/// One .txt file per language, created once in the config folder
/// (BepInEx/config/FireKeeper/Languages) so everyone can correct or
/// write texts without recompiling.
/// </summary>
internal static class Lang
{
    /// <summary>
    /// Stays null until the first Get, which forces the first load.
    /// </summary>
    private static Dictionary<string, string> _current;
    private static string _currentLanguage;

    /// <summary>Incremented on each reload: lets cached texts know they must refresh.</summary>
    internal static int Version { get { CheckLanguage(); return _version; } }
    private static int _version;
    /// <summary>
    /// Resolves to a Languages folder inside a FireKeeper folder under the BepInEx config path.
    /// </summary>
    private static string Folder => Path.Combine(Path.Combine(Paths.ConfigPath, "FireKeeper"), "Languages");

    internal static void EnsureFiles()
    {
        // Any IO failure is only logged; Get still works from the built-in tables.
        try
        {
            // CreateDirectory does nothing when the folder already exists, so this is safe to
            // repeat.
            Directory.CreateDirectory(Folder);
            // Only these two languages get files; any other language falls back to English.txt in
            // Load.
            WriteOrComplete("English", English);
            WriteOrComplete("French", French);
        }
        catch (Exception e) { FireKeeperPlugin.Log.LogWarning($"Fichiers de langue impossibles à créer : {e.Message}"); }
    }

    internal static string Get(string key)
    {
        CheckLanguage();
        // Get("unknown_key") with no entry anywhere returns "unknown_key" itself, so a missing
        // text shows its key instead of failing.
        return _current.TryGetValue(key, out var value) ? value
             : English.TryGetValue(key, out value) ? value
             : key;
    }

    /// <summary>Reloads the table when the game's language changed, before any text or Version is read.</summary>
    private static void CheckLanguage()
    {
        // Before the game's localization exists, English is assumed.
        var current = Localization.instance is not null ? Localization.instance.GetSelectedLanguage() : "English";
        // Switching from English to French makes the next Get load the French table, raise Version
        // by one and clear the menu caches, so text cached elsewhere is rebuilt.
        if (_current is null || _currentLanguage != current)
        {
            _current = Load(current);
            _currentLanguage = current;
            _version++;
            MenuHost.ClearCaches();
        }
    }

    internal static string Format(string key, params object[] args)
    {
        // Get("autonomy") with "5 min" gives "Runs for about 5 min"; a file text with a broken
        // placeholder such as "{0" throws FormatException, and the unformatted text is returned
        // instead.
        try { return string.Format(Get(key), args); }
        catch (FormatException) { return Get(key); }
    }

    /// <summary>Built-in language first, then the file overrides it (full or partial, even a few keys).</summary>
    private static Dictionary<string, string> Load(string language)
    {
        // The built-in table is copied, so file overrides never change the static tables; only the
        // exact name "French" uses the French base.
        var result = new Dictionary<string, string>(language == "French" ? French : English);
        var path = Path.Combine(Folder, language + ".txt");
        // A language without its own file, for example German, reads English.txt over the English
        // base.
        if (!File.Exists(path)) path = Path.Combine(Folder, "English.txt");
        // File entries replace built-in ones key by key, so a file holding a single line changes
        // only that text.
        foreach (var pair in Parse(path)) result[pair.Key] = pair.Value;
        return result;
    }

    private static Dictionary<string, string> Parse(string path)
    {
        var result = new Dictionary<string, string>();
        // A missing file gives an empty result, and Load keeps the built-in table unchanged.
        if (!File.Exists(path)) return result;
        try
        {
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = raw.Trim();
                // Blank lines and lines starting with '#' are skipped after trimming.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var i = line.IndexOf('=');
                // A line with no '=' (-1) or with '=' at the start (0, an empty key) is skipped.
                if (i <= 0) continue;
                // The split is at the first '=', so a value may contain more '=' signs; "made =
                // Produced: {0}" gives key "made" and value "Produced: {0}", and a literal \n
                // becomes a line break. A repeated key keeps its last value.
                result[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim().Replace("\\n", "\n");
            }
        }
        catch (Exception e) { FireKeeperPlugin.Log.LogWarning($"Lecture de {path} impossible : {e.Message}"); }
        return result;
    }

    /// <summary>
    /// Missing keys are appended at the end of the file (creating it only if absent),
    /// so every text can be adjusted without losing anyone's edits.
    /// </summary>
    private static void WriteOrComplete(string language, Dictionary<string, string> defaults)
    {
        var path = Path.Combine(Folder, language + ".txt");
        // Existing keys are read with the same parser that Load uses, so a key counts as present
        // exactly when Load would see it.
        var existing = Parse(path);
        var added = new StringBuilder();
        // An existing file gets a blank separator line before the added keys; a new file starts
        // with a header instead.
        if (File.Exists(path)) added.AppendLine();
        else
        {
            added.AppendLine("# FireKeeper - " + language);
            added.AppendLine("# Format : cle = texte   (\\n = retour a la ligne, {0} {1} = valeurs). Redemarre le jeu apres modification.");
            added.AppendLine();
        }
        var count = 0;
        foreach (var pair in defaults)
            if (!existing.ContainsKey(pair.Key)) { added.AppendLine(pair.Key + " = " + pair.Value.Replace("\n", "\\n")); count++; }
        // When every key is already present, nothing is written and the file is left untouched.
        if (count == 0) return;
        // Appending never rewrites lines that are already there; if a file lacks two keys, only a
        // blank line and those two lines are added. The encoding has no byte-order mark, and
        // AppendAllText creates the file when it is absent.
        File.AppendAllText(path, added.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Base table for every language except French, and the final fallback in Get; {0} and {1} are
    /// filled by Format, and some values carry rich-text color tags.
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        ["hammer_name"] = "Red Hammer",
        ["hammer_description"] = "A forge hammer glowing red. Click a machine to open its menu and link chests, click a chest to name or color it.",
        ["server_no_mod"] = "This server doesn't have FireKeeper: links and the Red Hammer won't work.",
        ["version_mismatch"] = "FireKeeper: server version {0}, yours {1}.",
        ["credits"] = "FireKeeper v{0} by ZenbeDor",
        ["switch_on"] = "ON",
        ["switch_off"] = "OFF",
        ["menu_footer_one"] = "Each click adds one catalyst: drop it on a slot, or right-click / Shift + click it in your inventory",
        ["chest_footer_linked"] = "Only chests linked to a machine can be colored  •  everyone sees the color",
        ["status_running"] = "Running",
        ["status_waiting"] = "Waiting for resources",
        ["status_outputfull"] = "Output full",
        ["status_off"] = "Switched off",
        ["status_unloaded"] = "Chest not loaded",
        ["status_nolinks"] = "No linked chest",
        ["section_available"] = "Available in the inputs",
        ["section_production"] = "Production",
        ["section_boost"] = "Boost",
        ["section_links"] = "Linked chests",
        ["power"] = "Machine",
        ["power_desc"] = "Switched off, the machine keeps its links and its content.",
        ["input"] = "Input",
        ["available_none"] = "Nothing usable in the input chests.",
        ["autonomy"] = "Runs for about {0}",
        ["autonomy_none"] = "—",
        ["made"] = "Produced: <color=#FFC061>{0}</color>",
        ["reset"] = "Reset",
        ["cycle"] = "Current item",
        ["boost_hint_one"] = "Add {0} one by one (drop on a slot, right-click or Shift + click). They burn one after the other, {1} min of production each.",
        ["boost_none"] = "This machine can't be boosted.",
        ["boost_never_oven"] = "The stone oven always cooks at normal speed: no boost, whether boosts are enabled or not.",
        ["boost_disabled"] = "Boosts are disabled in the configuration.",
        ["safe_title"] = "No surrounding damage",
        ["safe_desc"] = "The machine no longer hurts what is around it. Production: +{0} s per item.",
        ["seed_reserved"] = "{0} always kept for replanting",
        ["boost_paused"] = "paused",
        ["boost_full"] = "All slots are in use: wait for a boost to end.",
        ["boost_wrong"] = "Only {0} can boost this machine.",
        ["boost_added"] = "{0} boost(s) added",
        ["smoke_cut"] = "Cut the smoke",
        ["smoke_desc"] = "Smoke off: the machine works indoors, but the boost is limited to {0} catalyst(s).",
        ["smoke_locked"] = "Can't turn the smoke off with {0} active boosts: wait until only {1} remain.",
        ["links_inputs"] = "Inputs",
        ["links_outputs"] = "Outputs",
        ["links_none"] = "None",
        ["chest_one"] = "chest",
        ["chest_filter_lines"] = "This chest can only hold these materials:\n{0}",
        ["chest_many"] = "chests",
        ["link_full"] = "full",
        ["link_unloaded"] = "not loaded",
        ["btn_link"] = "Link chests",
        ["link_step1"] = "Step 1 / 2 — input chests",
        ["link_step2"] = "Step 2 / 2 — output chests",
        ["link_help_click"] = "Click a chest: add / remove",
        ["link_help_next"] = "Click the machine: next step",
        ["link_help_save"] = "Click the machine: save",
        ["link_help_cancel"] = "{0}: cancel",
        ["link_saved"] = "Links saved",
        ["link_cancelled"] = "Linking cancelled",
        ["link_same"] = "This chest is already an input of this machine.",
        ["link_denied"] = "Access denied: protected area.",
        ["link_private"] = "This chest is private.",
        ["link_other_machine"] = "Finish linking the current machine first.",
        ["chest_name"] = "Name",
        ["chest_name_placeholder"] = "Name this chest…",
        ["chest_color"] = "Color",
        ["chest_color_locked"] = "Link this chest to a machine to color it.",
        ["chest_machines"] = "Linked machines",
        ["chest_machines_none"] = "No machine uses this chest.",
        ["chest_as_input"] = "Input of",
        ["chest_as_output"] = "Output of",
        ["hover_status"] = "FireKeeper: {0}",
        ["hover_menu"] = "[<color=yellow><b>{0}</b></color>] FireKeeper",
        ["key_click"] = "Click",
        ["key_backspace"] = "Backspace",
        ["access_denied"] = "Protected area: you can't change this.",
    };

    /// <summary>
    /// Holds the same keys as the English table; it is used as the base only when the selected
    /// language is exactly "French".
    /// </summary>
    private static readonly Dictionary<string, string> French = new()
    {
        ["hammer_name"] = "Marteau Rouge",
        ["hammer_description"] = "Un marteau de forge rougeoyant. Clique une machine pour ouvrir son menu et lier des coffres, clique un coffre pour le nommer ou le colorer.",
        ["server_no_mod"] = "Ce serveur n'a pas FireKeeper : les liaisons et le Marteau Rouge ne fonctionneront pas.",
        ["version_mismatch"] = "FireKeeper : version du serveur {0}, la tienne {1}.",
        ["credits"] = "FireKeeper v{0} par ZenbeDor",
        ["switch_on"] = "ON",
        ["switch_off"] = "OFF",
        ["menu_footer_one"] = "Un clic = un catalyseur : dépose-le sur une case, ou clic droit / Maj + clic dans ton inventaire",
        ["chest_footer_linked"] = "Seuls les coffres liés à une machine se colorent  •  couleur visible par tous",
        ["status_running"] = "En marche",
        ["status_waiting"] = "En attente de ressources",
        ["status_outputfull"] = "Sortie pleine",
        ["status_off"] = "Éteinte",
        ["status_unloaded"] = "Coffre non chargé",
        ["status_nolinks"] = "Aucun coffre lié",
        ["section_available"] = "Disponible dans les entrées",
        ["section_production"] = "Production",
        ["section_boost"] = "Boost",
        ["section_links"] = "Coffres liés",
        ["power"] = "Machine",
        ["power_desc"] = "Éteinte, la machine garde ses liens et son contenu.",
        ["input"] = "Matière",
        ["available_none"] = "Rien d'utilisable dans les coffres d'entrée.",
        ["autonomy"] = "Autonomie : environ {0}",
        ["autonomy_none"] = "—",
        ["made"] = "Produits : <color=#FFC061>{0}</color>",
        ["reset"] = "Remettre à zéro",
        ["cycle"] = "Objet en cours",
        ["boost_hint_one"] = "Ajoute les {0} un par un (dépôt sur une case, clic droit ou Maj + clic). Ils s'usent l'un après l'autre, {1} min de production chacun.",
        ["boost_none"] = "Cette machine ne peut pas être boostée.",
        ["boost_never_oven"] = "Le four en pierre cuit toujours à vitesse normale : pas de boost, que les boosts soient activés ou non.",
        ["boost_disabled"] = "Les boosts sont désactivés dans la configuration.",
        ["safe_title"] = "Sans dégâts autour",
        ["safe_desc"] = "La machine ne blesse plus ce qui l'entoure. Production : +{0} s par objet.",
        ["seed_reserved"] = "{0} toujours gardés pour replanter",
        ["boost_paused"] = "en pause",
        ["boost_full"] = "Toutes les cases sont occupées : attends la fin d'un boost.",
        ["boost_wrong"] = "Seul(e) {0} peut booster cette machine.",
        ["boost_added"] = "{0} boost(s) ajouté(s)",
        ["smoke_cut"] = "Couper la fumée",
        ["smoke_desc"] = "Fumée coupée : la machine fonctionne en intérieur, mais le boost est limité à {0} catalyseur(s).",
        ["smoke_locked"] = "Impossible de couper la fumée avec {0} boosts actifs : attends qu'il n'en reste que {1}.",
        ["links_inputs"] = "Entrées",
        ["links_outputs"] = "Sorties",
        ["links_none"] = "Aucune",
        ["chest_one"] = "coffre",
        ["chest_filter_lines"] = "Ce coffre ne peut contenir que ces matériaux :\n{0}",
        ["chest_many"] = "coffres",
        ["link_full"] = "plein",
        ["link_unloaded"] = "non chargé",
        ["btn_link"] = "Lier des coffres",
        ["link_step1"] = "Étape 1 / 2 — coffres d'entrée",
        ["link_step2"] = "Étape 2 / 2 — coffres de sortie",
        ["link_help_click"] = "Clic sur un coffre : ajouter / retirer",
        ["link_help_next"] = "Clic sur la machine : étape suivante",
        ["link_help_save"] = "Clic sur la machine : enregistrer",
        ["link_help_cancel"] = "{0} : annuler",
        ["link_saved"] = "Liaisons enregistrées",
        ["link_cancelled"] = "Liaison annulée",
        ["link_same"] = "Ce coffre est déjà une entrée de cette machine.",
        ["link_denied"] = "Accès refusé : zone protégée.",
        ["link_private"] = "Ce coffre est privé.",
        ["link_other_machine"] = "Termine d'abord la liaison de la machine en cours.",
        ["chest_name"] = "Nom",
        ["chest_name_placeholder"] = "Nommer ce coffre…",
        ["chest_color"] = "Couleur",
        ["chest_color_locked"] = "Lie ce coffre à une machine pour pouvoir le colorer.",
        ["chest_machines"] = "Machines reliées",
        ["chest_machines_none"] = "Aucune machine n'utilise ce coffre.",
        ["chest_as_input"] = "Entrée de",
        ["chest_as_output"] = "Sortie de",
        ["hover_status"] = "FireKeeper : {0}",
        ["hover_menu"] = "[<color=yellow><b>{0}</b></color>] FireKeeper",
        ["key_click"] = "Clic",
        ["key_backspace"] = "Retour arrière",
        ["access_denied"] = "Zone protégée : tu ne peux pas modifier ceci.",
    };
}
