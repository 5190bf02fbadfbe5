/*
 * Checks the red hammer item: its registration in ObjectDB and ZNetScene, its localized texts, its
 * tinted icon and materials, its recipe, and its blocking of the holder's attacks. RedRecipe and
 * Amount look up the recipe and a resource amount by name and fail if either is missing or
 * doubled. The second test copies databases with CopyOtherDB. It shows that the recipe takes
 * amounts from a hammer recipe when one exists, falls back to defaults otherwise, and is added
 * only once.
 */
using System.Linq;
using StandIns;
using UnityEngine;
using Xunit;

namespace FireKeeper.Tests
{
    public class RedHammerTests
    {
        private static Recipe RedRecipe(ObjectDB db) => db.m_recipes.Single(r => r.name == "Recipe_FireKeeper_RedHammer");

        private static int Amount(Recipe recipe, string item) => recipe.m_resources.Single(r => r.m_resItem.name == item).m_amount;

        [Fact]
        public void RedHammerIsRegisteredInObjectDBAndSceneAndSwallowsAttacks()
        {
            Game.NewWorld();
            var db = ObjectDB.instance;
            var red = db.GetItemPrefab("FireKeeper_RedHammer");
            var hammer = db.GetItemPrefab("Hammer");
            Assert.Single(db.m_items, i => i == red);
            Assert.Same(red, ZNetScene.instance.GetPrefab("FireKeeper_RedHammer"));
            var shared = red.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(Lang.Get("hammer_name"), shared.m_name);
            Assert.Equal(Lang.Get("hammer_description"), shared.m_description);
            Assert.Equal(1, shared.m_maxQuality);
            Assert.Null(shared.m_buildPieces);
            var pixel = shared.m_icons[0].texture.GetPixels()[0];
            // The icon's first pixel must have a red channel more than twice its green one.
            Assert.True(pixel.r > pixel.g * 2f);
            var redMats = red.GetComponent<MeshRenderer>().sharedMaterials;
            var mats = hammer.GetComponent<MeshRenderer>().sharedMaterials;
            Assert.All(redMats, m => Assert.EndsWith("_firekeeper", m.name));
            // Every material is a renamed copy, and none of the regular hammer's materials share
            // the red tint.
            Assert.All(mats, m => Assert.NotEqual(redMats[0].color, m.color));

            var recipe = RedRecipe(db);
            var hammerRecipe = db.m_recipes.Single(r => r.name == "Recipe_Hammer");
            Assert.Same(hammerRecipe.m_craftingStation, recipe.m_craftingStation);
            Assert.Equal(3, Amount(recipe, "Wood"));
            Assert.Equal(2, Amount(recipe, "Stone"));
            World.Give("Wood", 1);
            World.Give("Stone", 1);
            // One wood and one stone pass the check with true only once a SurtlingCore is also
            // held; the check with false still fails because 3 wood and 2 stone are needed.
            Assert.False(World.Player.HaveRequirements(recipe, true, 1));
            World.Give("SurtlingCore", 1);
            Assert.True(World.Player.HaveRequirements(recipe, true, 1));
            Assert.False(World.Player.HaveRequirements(recipe, false, 1));

            World.Player.EquipItem(World.Give("Hammer", 1));
            Engine.Frame(0.02f);
            Assert.True(World.Player.StartAttack(null, false));
            Game.HoldHammer();
            Engine.Frame(0.02f);
            // Holding the red hammer makes the player's attack fail, while another humanoid can
            // still attack.
            Assert.False(World.Player.StartAttack(null, false));
            var other = new GameObject("Troll", typeof(Humanoid)).GetComponent<Humanoid>();
            Assert.True(other.StartAttack(World.Player, false));
        }

        private static ObjectDB NewDB()
        {
            // The object is made inactive before AddComponent, so Unity does not call the new
            // ObjectDB's Awake.
            var go = new GameObject("db");
            go.SetActive(false);
            return go.AddComponent<ObjectDB>();
        }

        [Fact]
        public void RegisterInObjectDB_CopiesTheHammerRecipeOnceWithDefaultsWithoutOne()
        {
            Game.NewWorld();
            var other = NewDB();
            other.m_items.AddRange(ObjectDB.instance.m_items.Where(i => i.name != "FireKeeper_RedHammer"));
            var hammerRecipe = ScriptableObject.CreateInstance<Recipe>();
            hammerRecipe.m_item = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>();
            hammerRecipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 5 },
                new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>(), m_amount = 0 },
                new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>(), m_amount = 4 },
            };
            var db = NewDB();
            db.CopyOtherDB(other);
            // With no hammer recipe in the source, the copy uses amounts 3 and 2.
            Assert.Equal(new[] { 3, 2 }, RedRecipe(db).m_resources.Select(r => r.m_amount));

            other.m_recipes.Add(hammerRecipe);
            db.CopyOtherDB(other);
            db.CopyOtherDB(other);
            // With a hammer recipe of wood 5, stone 0 and resin 4, the copy keeps two entries:
            // wood as 5 and stone at 2. Copying twice still leaves one red hammer item and one
            // recipe.
            Assert.Equal(new[] { 5, 2 }, RedRecipe(db).m_resources.Select(r => r.m_amount));
            Assert.Single(db.m_items, i => i.name == "FireKeeper_RedHammer");
        }
    }
}
