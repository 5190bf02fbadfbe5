/*
 * Checks the per-language text files under the config folder: a player edit in English.txt
 * overrides single keys, EnsureFiles only appends keys that are absent, and lookups parse the file
 * loosely, falling back to built-in English and then to the key itself. Every test edits the
 * shared English.txt in place, so each one ends in Restore, which regenerates the file and reloads
 * texts before the next test reads it.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace FireKeeper.Tests
{
    public class LangTests
    {
        private static readonly string Folder = Path.Combine(Game.ConfigPath, "FireKeeper", "Languages");
        private static string English => Path.Combine(Folder, "English.txt");

        /// <summary>
        /// Deleting the file first makes EnsureFiles write a fresh default copy, and ReloadTexts
        /// then drops any edited values still held in memory.
        /// </summary>
        private static void Restore()
        {
            File.Delete(English);
            Lang.EnsureFiles();
            Game.ReloadTexts();
        }

        [Fact]
        public void PlayerEditWinsKeyByKeyAndShowsInMessages()
        {
            Game.NewWorld();
            try
            {
                // Only the link_saved line is rewritten, so the asserts below show that the edited
                // key wins while untouched keys such as reset keep their defaults.
                var lines = File.ReadAllLines(English).Select(l => l.StartsWith("link_saved =") ? "link_saved = Chained!" : l);
                File.WriteAllLines(English, lines);
                Game.ReloadTexts();
                Game.HoldHammer();
                var smelter = Game.Place<Smelter>("smelter", 0f, 6f);
                Game.Link(smelter, new[] { Game.Place<Container>("piece_chest_wood", -2.5f, 6f) }, new UnityEngine.Component[0]);
                Assert.Equal("Chained!", Game.Messages.Last());
                Assert.Equal("Reset", Lang.Get("reset"));
                Assert.Contains("FireKeeper: ", smelter.OnHoverAddOre());
                // The French hover prefix differs from the English one by a space before the
                // colon, which shows the prefix is looked up per language.
                Localization.instance.SetLanguage("French");
                Assert.Contains("FireKeeper : ", smelter.OnHoverAddOre());
            }
            finally { Restore(); }
        }

        [Fact]
        public void EnsureFiles_KeepsFilesAndAppendsOnlyMissingKeys()
        {
            Game.NewWorld();
            try
            {
                var full = File.ReadAllText(English);
                Assert.StartsWith("# FireKeeper - English", full);
                Lang.EnsureFiles();
                Assert.Equal(full, File.ReadAllText(English));

                // Dropping the reset and power lines and appending a custom reset leaves reset
                // present but power missing. EnsureFiles must then add back power alone, after a
                // blank separator line, and leave every kept line untouched.
                var kept = File.ReadAllLines(English).Where(l => !l.StartsWith("reset =") && !l.StartsWith("power =")).Append("reset = Again").ToArray();
                File.WriteAllLines(English, kept);
                Lang.EnsureFiles();
                var after = File.ReadAllLines(English);
                Assert.Equal(kept, after.Take(kept.Length));
                Assert.Equal(new[] { "", "power = Machine" }, after.Skip(kept.Length));
            }
            finally { Restore(); }
        }

        [Fact]
        public void Get_ParsesFileAndFallsBackToEnglishThenKey()
        {
            Game.NewWorld();
            try
            {
                // The text mixes a blank line, a commented entry, an empty key, a line without an
                // equals sign, a padded value containing a second equals sign, and an unbalanced
                // format string; only the reset and autonomy lines are expected to count.
                File.WriteAllText(English, "\n# reset = Comment\n= no key\nno equals\n  reset = A = B \nautonomy = Broken {0\nvar\n");
                Game.ReloadTexts();
                // Trimming and splitting on the first equals sign give A = B rather than A.
                Assert.Equal("A = B", Lang.Get("reset"));
                Assert.Equal("Links saved", Lang.Get("link_saved"));
                Assert.Equal("no_such_key", Lang.Get("no_such_key"));
                // Formatting the malformed template returns it unchanged instead of throwing.
                Assert.Equal("Broken {0", Lang.Format("autonomy", "5 min"));
                // With German, reset still reads A = B, so a language without its own value falls
                // back to the edited English file.
                Game.ReloadTexts("German");
                Assert.Equal("A = B", Lang.Get("reset"));
                Game.ReloadTexts("French");
                Assert.Equal("Liaisons enregistrées", Lang.Get("link_saved"));
            }
            finally { Restore(); }
        }
    }
}
