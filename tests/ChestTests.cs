/*
 * Tests the chest menu that opens when a chest is clicked with the hammer: renaming through the
 * Name field, colour swatches that tint the chest's first material, and the limits on names and
 * colour indices. It also covers the refusals on unlinked or private chests, the input-chest
 * filter and the muting of player controls while typing. State is set both through the interface
 * and by sending "fp_name" and "fp_color" to the chest. It is read back from ChestTracker, the
 * menu texts and the renderer's shared materials.
 */
using System.Linq;
using HarmonyLib;
using StandIns;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace FireKeeper.Tests
{
    public class ChestTests
    {
        /// <summary>
        /// Every object named Swatch under the chest menu, inactive ones included, in hierarchy
        /// order; the tests use the array position as the colour index and index 16 as the swatch
        /// that clears the tint.
        /// </summary>
        private static GameObject[] Swatches => Game.Find("FireKeeper_ChestMenu").GetComponentsInChildren<Transform>(true)
            .Where(t => t.name == "Swatch").Select(t => t.gameObject).ToArray();

        /// <summary>
        /// Shared materials of the chest's first mesh renderer; comparing these arrays shows
        /// whether a tint swapped a material or left it as it was.
        /// </summary>
        private static Material[] Materials(Component chest) => chest.GetComponentInChildren<MeshRenderer>().sharedMaterials;

        /// <summary>
        /// Either Return submits the text or clearing the selection ends editing; the tests expect
        /// both paths to commit the name. One frame lets the field process the change.
        /// </summary>
        private static void Type(string text, bool enter)
        {
            var field = Game.Find("Name").GetComponent<TMP_InputField>();
            field.ActivateInputField();
            field.text = text;
            if (enter) ZInput.Press(KeyCode.Return); else EventSystem.current.SetSelectedGameObject(null);
            Engine.Frame(0.02f);
        }

        /// <summary>
        /// The payload has an empty part after the bar, so this chest is linked as the smelter's
        /// input only.
        /// </summary>
        private static ChestTracker LinkedChest(out Machine smelter)
        {
            smelter = Game.Place<Machine>("smelter", 0f, 6f);
            var chest = Game.Place<ChestTracker>("piece_chest_wood", -2.5f, 6f);
            smelter.Send("links", chest.Id + "|");
            return chest;
        }

        [Fact]
        public void NameAndColourOfALinkedChest()
        {
            Game.NewWorld();
            var chest = LinkedChest(out var smelter);
            var original = Materials(chest);
            Game.HoldHammer();
            Game.Click(chest);
            // A short run lets the menu open and fill its texts before they are read.
            Engine.Run(0.3f);
            Assert.Equal(chest.DisplayName, Game.Text("Title"));
            // The Machines text lists the chest's role followed by the smelter's name.
            Assert.Contains(Lang.Get("chest_as_input") + "</color>  " + smelter.DisplayName, Game.Text("Machines"));
            // The colour lock stays hidden because the chest is linked.
            Assert.False(Game.Find("ColorLocked").activeSelf);

            // Leading and trailing spaces are trimmed, so the name becomes "Copper stock".
            Type("  Copper stock  ", enter: true);
            Engine.Run(0.3f);
            Assert.Equal("Copper stock", chest.CustomName);
            Assert.Equal("Copper stock", Game.Text("Title"));
            // The chest's hover text opens with the name in colour #FFC061, on its own line.
            Assert.StartsWith("<color=#FFC061>Copper stock</color>\n", chest.Container.GetHoverText());

            EventSystem.Click(Swatches[3]);
            Engine.Frame(0.02f);
            Assert.Equal(3, chest.ColorIndex);
            Assert.True(Swatches[3].transform.Find("Outline").gameObject.activeSelf);
            var tinted = Materials(chest);
            // Only the first material is swapped for a new instance whose colour is the original
            // times the palette entry; the second keeps the same instance.
            Assert.NotSame(original[0], tinted[0]);
            Assert.Equal(original[0].color * ChestColors.Palette[3], tinted[0].color);
            Assert.Same(original[1], tinted[1]);
            // The test also pins the wood chest's first material to the colour (0.55, 0.4, 0.25).
            Assert.Equal(new Color(0.55f, 0.4f, 0.25f), original[0].color);

            // Swatch 16 puts the original materials back.
            EventSystem.Click(Swatches[16]);
            Engine.Frame(0.02f);
            Assert.Equal(original, Materials(chest));
            // An empty "links" payload unlinks the chest, after which a colour click is refused
            // with chest_color_locked and the index reads -1.
            smelter.Send("links", "|");
            EventSystem.Click(Swatches[2]);
            Assert.Equal((Lang.Get("chest_color_locked"), -1), (Game.Messages.Last(), chest.ColorIndex));
        }

        [Fact]
        public void ChestEdits_CutNamesClampColoursAndRefuseUnlinkedOrPrivate()
        {
            Game.NewWorld();
            // This chest is never linked, so the lock shows and the swatches are hidden.
            var chest = Game.Place<ChestTracker>("piece_chest_wood", -2.5f, 6f);
            MenuHost.OpenChest(chest);
            Engine.Run(0.3f);
            Assert.True(Game.Find("ColorLocked").activeSelf);
            Assert.False(Swatches[0].activeSelf);
            // Forty characters, whether typed or sent by message, are cut to 32.
            Type(new string('x', 40), enter: false);
            Assert.Equal(32, chest.CustomName.Length);
            chest.Send("fp_name", new string('y', 40));
            Assert.Equal(32, chest.CustomName.Length);
            // Indices are clamped: 99 becomes 15 and -5 becomes -1.
            chest.Send("fp_color", "99");
            Assert.Equal(15, chest.ColorIndex);
            chest.Send("fp_color", "-5");
            Assert.Equal(-1, chest.ColorIndex);

            // A private chest created by player 42 refuses the rename with link_private. The
            // stored name stays as the 32 y's, and the field is expected to show the 32 x's typed
            // earlier.
            chest.Container.m_privacy = Container.PrivacySetting.Private;
            chest.Piece.SetCreator(42L);
            Type("Mine", enter: true);
            Assert.Equal(Lang.Get("link_private"), Game.Messages.Last());
            Assert.Equal(new string('y', 32), chest.CustomName);
            Assert.Equal(new string('x', 32), Game.Find("Name").GetComponent<TMP_InputField>().text);
        }

        [Fact]
        public void Tint_ColoursAChestWithoutWoodWhole()
        {
            Game.NewWorld();
            var smelter = Game.Place<Machine>("smelter", 0f, 6f);
            // A blackmetal chest: index 0 tints its first material, and -1 restores the original
            // array.
            var chest = Game.Place<ChestTracker>("piece_chest_blackmetal", -2.5f, 6f);
            smelter.Send("links", chest.Id + "|");
            var original = Materials(chest);
            chest.Send("fp_color", "0");
            Assert.Equal(original[0].color * ChestColors.Palette[0], Materials(chest)[0].color);
            chest.Send("fp_color", "-1");
            Assert.Equal(original, Materials(chest));
        }

        [Fact]
        public void InputChestAcceptsOnlyWhatItsMachinesUse()
        {
            Game.NewWorld();
            var chest = LinkedChest(out _);
            // A chest with no link, used to show that the filter applies only to input chests.
            var outputOnly = Game.Place<ChestTracker>("piece_chest_wood", 2.5f, 6f);
            Game.Fill(chest, "Wood", 3);
            InventoryGui.instance.Show(chest.Container);
            var player = World.Player.GetInventory();
            var wood = World.Give("Wood", 10);
            var ore = World.Give("CopperOre", 10);
            var gui = InventoryGui.instance;

            // Wood is refused both by shift-click and by placing it at (4, 1). A single message
            // lists what the linked smelter uses, and the player keeps all 10 wood.
            gui.m_playerGrid.OnLeftClick(wood.m_gridPos, InventoryGrid.Modifier.Move);
            gui.m_playerGrid.OnLeftClick(wood.m_gridPos, InventoryGrid.Modifier.Select);
            gui.m_containerGrid.OnLeftClick(new Vector2i(4, 1), InventoryGrid.Modifier.Select);
            Assert.Equal(Lang.Format("chest_filter_lines", "Copper ore, Scrap iron, Coal"), Game.Messages.Single(m => m.StartsWith(Lang.Format("chest_filter_lines", "").Trim())));
            Assert.Equal(10, player.CountItems("$item_wood"));
            gui.Hide();

            InventoryGui.instance.Show(chest.Container);
            gui.m_playerGrid.OnLeftClick(ore.m_gridPos, InventoryGrid.Modifier.Select);
            // Copper ore placed the same way is accepted.
            gui.m_containerGrid.OnLeftClick(new Vector2i(4, 1), InventoryGrid.Modifier.Select);
            Assert.Equal(10, Game.Count(chest, "CopperOre"));
            // The wood already in the chest, picked up at (0, 0), may still be moved within the
            // chest to (3, 1).
            gui.m_containerGrid.OnLeftClick(new Vector2i(0, 0), InventoryGrid.Modifier.Select);
            gui.m_containerGrid.OnLeftClick(new Vector2i(3, 1), InventoryGrid.Modifier.Select);
            Assert.Equal("Wood", chest.Inventory.GetItemAt(3, 1)?.m_dropPrefab.name);

            World.Give("Coal", 5);
            World.Player.EquipItem(World.Give("FireKeeper_RedHammer", 1));
            Engine.Run(2f);
            var said = Game.Messages.Count;
            // This moves the player's items into the chest: the 5 coal go in, while the wood and
            // the equipped hammer stay with the player and no message is shown.
            chest.Inventory.MoveAll(player);
            Assert.Equal((5, 10, 1, said), (Game.Count(chest, "Coal"), player.CountItems("$item_wood"), player.GetAllItems().Count(i => i.m_equipped), Game.Messages.Count));
            // The unlinked chest takes all 10 wood with no filter.
            outputOnly.Inventory.MoveAll(player);
            Assert.Equal(10, Game.Count(outputOnly, "Wood"));
        }

        [Fact]
        public void TypingMutesThePlayersControls()
        {
            Game.NewWorld();
            // Delegate to the private Player.TakeInput, so the test can check whether the player
            // currently reacts to controls.
            var takeInput = AccessTools.MethodDelegate<System.Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
            MenuHost.OpenChest(Game.Place<ChestTracker>("piece_chest_wood", -2.5f, 6f));
            Engine.Run(0.3f);
            var field = Game.Find("Name").GetComponent<TMP_InputField>();
            // While the field has focus, TakeInput is false and Attack reads as neither held nor
            // pressed.
            field.ActivateInputField();
            ZInput.Press("Attack");
            Engine.Frame(0.02f);
            Assert.False(takeInput(World.Player));
            Assert.False(ZInput.GetButton("Attack") || ZInput.GetButtonDown("Attack"));
            field.text = "Coffre";
            // Return submits the text and gives control back, so the next Attack press goes
            // through.
            ZInput.Press(KeyCode.Return);
            Engine.Frame(0.02f);
            ZInput.Press("Attack");
            Engine.Frame(0.02f);
            Assert.True(takeInput(World.Player));
            Assert.True(ZInput.GetButtonDown("Attack"));
        }
    }
}
