// Stand-in for what the game loads when a world starts (and for the BepInEx chainloader): the
// network and scene, the object DB with the items and pieces FireKeeper's jobs use, the inventory
// screen under a canvas, the camera and the local player. The example and the tests build with it.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Adds the plug-in to the loader's kept object, as the loader does at start.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            // Each call makes its own manager object, whereas the BepInEx chainloader adds every
            // plug-in to one shared manager.
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }
    }
}

namespace StandIns
{
    public static class World
    {
        public static GameObject Prefabs;
        public static Player Player;
        public static Canvas Canvas;

        private static Material Mat(string name, Color color) { var m = new Material(Shader.Find("Standard")) { name = name }; m.color = color; return m; }

        private static GameObject New(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(parent, false);
            return go;
        }

        private static GameObject Item(string name, string shared, int maxStack, params Material[] materials)
        {
            var go = New(name, Prefabs.transform, typeof(ZNetView), typeof(ItemDrop), typeof(MeshRenderer));
            var drop = go.GetComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + shared;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            go.GetComponent<MeshRenderer>().sharedMaterials = materials.Length > 0 ? materials : new[] { Mat(name, Color.gray) };
            return go;
        }

        private static GameObject PieceOf(string name, string title, Vector3 size, params Material[] materials)
        {
            var go = New(name, Prefabs.transform, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(BoxCollider));
            go.layer = LayerMask.NameToLayer("piece");
            go.GetComponent<Piece>().m_name = title;
            var col = go.GetComponent<BoxCollider>();
            col.size = size;
            col.center = new Vector3(0f, size.y / 2f, 0f);
            New("Model", go.transform, typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterials = materials.Length > 0 ? materials : new[] { Mat(name, Color.gray) };
            return go;
        }

        private static SmokeSpawner Smoke(GameObject piece)
        {
            var spawner = New("SmokeSpawner", piece.transform, typeof(SmokeSpawner)).GetComponent<SmokeSpawner>();
            spawner.m_smokePrefab = New("smoke", Prefabs.transform);
            New("smoke_particles", piece.transform, typeof(ParticleSystem));
            return spawner;
        }

        private static Smelter SmelterOf(GameObject go, string title, GameObject fuel, int maxOre, int maxFuel, float sec, params (GameObject from, GameObject to)[] conversions)
        {
            var s = go.AddComponent<Smelter>();
            s.m_name = title;
            s.m_fuelItem = fuel != null ? fuel.GetComponent<ItemDrop>() : null;
            s.m_maxOre = maxOre; s.m_maxFuel = maxFuel; s.m_secPerProduct = sec; s.m_fuelPerProduct = maxFuel > 0 ? 1 : 0;
            s.m_spawnStack = true;
            s.m_outputPoint = New("Output", go.transform).transform;
            s.m_outputPoint.localPosition = new Vector3(0f, 0.5f, 1.2f);
            foreach (var (from, to) in conversions)
                s.m_conversion.Add(new Smelter.ItemConversion { m_from = from != null ? from.GetComponent<ItemDrop>() : null, m_to = to.GetComponent<ItemDrop>() });
            s.m_addOreSwitch = New("add_ore", go.transform, typeof(Switch)).GetComponent<Switch>();
            s.m_addWoodSwitch = New("add_fuel", go.transform, typeof(Switch)).GetComponent<Switch>();
            s.m_emptyOreSwitch = New("empty", go.transform, typeof(Switch)).GetComponent<Switch>();
            return s;
        }

        /// <summary>Loads a world, as the server (or a client of another server) would.</summary>
        public static void Build(bool server = true)
        {
            Prefabs = new GameObject("Prefabs");
            Prefabs.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(Prefabs);
            Localization.instance = new Localization();
            foreach (var (key, text) in Texts) Localization.instance.m_translations[key] = text;

            var items = new Dictionary<string, GameObject>();
            void I(string name, string shared, int stack) => items[name] = Item(name, shared, stack);
            I("Wood", "wood", 50); I("Stone", "stone", 50); I("Resin", "resin", 50); I("CopperOre", "copperore", 50);
            I("Copper", "copper", 50); I("IronScrap", "ironscrap", 50); I("Iron", "iron", 50); I("Coal", "coal", 50);
            I("SurtlingCore", "surtlingcore", 20); I("Eitr", "eitr", 50); I("Sap", "sap", 50); I("Softtissue", "softtissue", 50);
            I("FreezeGland", "freezegland", 20); I("Needle", "needle", 50); I("Barley", "barley", 50); I("BarleyFlour", "barleyflour", 20);
            I("Flax", "flax", 50); I("LinenThread", "linenthread", 50); I("RawMeat", "meat_raw", 20); I("CookedMeat", "meat_cooked", 20);
            I("BlackMetalScrap", "blackmetalscrap", 50); I("BlackMetal", "blackmetal", 50); I("BoneFragments", "bonefragments", 50);
            var icon = new Texture2D(4, 4) { name = "hammer_icon" };
            icon.SetPixels(Enumerable.Repeat(new Color(0.6f, 0.5f, 0.4f, 1f), 16).ToArray());
            items["Hammer"] = Item("Hammer", "hammer", 1, Mat("hammer_wood", new Color(0.6f, 0.45f, 0.3f)), Mat("hammer_metal", Color.gray));
            items["Hammer"].GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f)) };
            items["Hammer"].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = New("_HammerPieceTable", Prefabs.transform, typeof(PieceTable)).GetComponent<PieceTable>();

            var pieces = new List<GameObject>();
            var workbench = PieceOf("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f));
            workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            pieces.Add(workbench);

            var smelter = PieceOf("smelter", "$piece_smelter", new Vector3(1.5f, 2.5f, 1.5f));
            SmelterOf(smelter, "$piece_smelter", items["Coal"], 10, 20, 30f, (items["CopperOre"], items["Copper"]), (items["IronScrap"], items["Iron"])).m_smokeSpawner = Smoke(smelter);
            var furnace = PieceOf("blastfurnace", "$piece_blastfurnace", new Vector3(1.5f, 2.5f, 1.5f));
            SmelterOf(furnace, "$piece_blastfurnace", items["Coal"], 10, 20, 30f, (items["BlackMetalScrap"], items["BlackMetal"])).m_smokeSpawner = Smoke(furnace);
            var refinery = PieceOf("eitrrefinery", "$piece_eitrrefinery", new Vector3(2f, 2.5f, 2f));
            SmelterOf(refinery, "$piece_eitrrefinery", items["Softtissue"], 20, 20, 40f, (items["Sap"], items["Eitr"])).m_smokeSpawner = Smoke(refinery);
            New("Radiator", refinery.transform, typeof(Radiator));
            New("Radiator", refinery.transform, typeof(Radiator));
            var kiln = PieceOf("charcoal_kiln", "$piece_charcoalkiln", new Vector3(2f, 2f, 2f));
            SmelterOf(kiln, "$piece_charcoalkiln", null, 25, 0, 15f, (items["Wood"], items["Coal"])).m_smokeSpawner = Smoke(kiln);
            var frostKiln = PieceOf("piece_FrostKiln", "$piece_frostkiln", new Vector3(2f, 2f, 2f));
            SmelterOf(frostKiln, "$piece_frostkiln", items["FreezeGland"], 25, 10, 15f, (items["Wood"], items["Coal"]));
            var windmill = PieceOf("windmill", "$piece_windmill", new Vector3(3f, 6f, 3f));
            SmelterOf(windmill, "$piece_windmill", null, 50, 0, 10f, (items["Barley"], items["BarleyFlour"])).m_windmill = windmill.AddComponent<Windmill>();
            var wheel = PieceOf("piece_spinningwheel", "$piece_spinningwheel", new Vector3(1.5f, 2f, 1.5f));
            SmelterOf(wheel, "$piece_spinningwheel", null, 40, 0, 30f, (items["Flax"], items["LinenThread"]));
            pieces.AddRange(new[] { smelter, furnace, refinery, kiln, frostKiln, windmill, wheel });

            var oven = PieceOf("piece_oven", "$piece_oven", new Vector3(2f, 2f, 2f));
            var cooking = oven.AddComponent<CookingStation>();
            cooking.m_name = "$piece_oven"; cooking.m_useFuel = true; cooking.m_fuelItem = items["Wood"].GetComponent<ItemDrop>();
            cooking.m_maxFuel = 10; cooking.m_secPerFuel = 60f; cooking.m_overCookedItem = items["Coal"].GetComponent<ItemDrop>();
            cooking.m_slots = Enumerable.Range(0, 4).Select(i => New("slot" + i, oven.transform).transform).ToArray();
            cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = items["RawMeat"].GetComponent<ItemDrop>(), m_to = items["CookedMeat"].GetComponent<ItemDrop>(), m_cookTime = 20f });
            cooking.m_spawnPoint = New("Spawn", oven.transform).transform;
            Smoke(oven);
            pieces.Add(oven);

            var fire = PieceOf("fire_pit", "$piece_firepit", new Vector3(1.5f, 0.5f, 1.5f));
            var fireplace = fire.AddComponent<Fireplace>();
            fireplace.m_fuelItem = items["Wood"].GetComponent<ItemDrop>();
            fireplace.m_enabledObject = New("_enabled", fire.transform);
            Smoke(fire);
            pieces.Add(fire);

            var shield = PieceOf("piece_shieldgenerator", "$piece_shieldgenerator", new Vector3(1.5f, 2f, 1.5f));
            shield.AddComponent<ShieldGenerator>().m_fuelItems.Add(items["BoneFragments"].GetComponent<ItemDrop>());
            pieces.Add(shield);

            var chest = PieceOf("piece_chest_wood", "$piece_chestwood", new Vector3(1.2f, 1f, 0.8f), Mat("chest_wood_planks", new Color(0.55f, 0.4f, 0.25f)), Mat("chest_iron_bands", Color.gray));
            chest.AddComponent<Container>().m_name = "$piece_chestwood";
            var metalChest = PieceOf("piece_chest_blackmetal", "$piece_chestblackmetal", new Vector3(1.2f, 1f, 0.8f), Mat("blackmetal_chest", new Color(0.2f, 0.2f, 0.22f)));
            var metalContainer = metalChest.AddComponent<Container>();
            metalContainer.m_name = "$piece_chestblackmetal"; metalContainer.m_width = 6; metalContainer.m_height = 3;
            var ward = PieceOf("guard_stone", "$piece_guardstone", new Vector3(0.5f, 2f, 0.5f));
            ward.AddComponent<PrivateArea>();
            pieces.AddRange(new[] { chest, metalChest, ward });

            var main = new GameObject("_GameMain");
            main.SetActive(false);
            var db = main.AddComponent<ObjectDB>();
            db.m_items.AddRange(items.Values);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_Hammer";
            recipe.m_item = items["Hammer"].GetComponent<ItemDrop>();
            recipe.m_craftingStation = workbench.GetComponent<CraftingStation>();
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = items["Wood"].GetComponent<ItemDrop>(), m_amount = 3 }, new Piece.Requirement { m_resItem = items["Stone"].GetComponent<ItemDrop>(), m_amount = 2 } };
            db.m_recipes.Add(recipe);
            main.AddComponent<MessageHud>();
            main.SetActive(true);

            var net = new GameObject("_NetScene");
            net.SetActive(false);
            net.AddComponent<ZNet>().m_isServer = server;
            if (!server) net.GetComponent<ZNet>().m_serverPeer = new ZNetPeer(1L);
            var scene = net.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(items.Values);
            scene.m_prefabs.AddRange(pieces);
            net.SetActive(true);

            var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            ((RectTransform)gui.transform).sizeDelta = new Vector2(1920f, 1080f);
            Canvas = gui.GetComponent<Canvas>();
            gui.AddComponent<EventSystem>();
            EventSystem.current = gui.GetComponent<EventSystem>();
            var inv = New("Inventory_screen", gui.transform, typeof(RectTransform));
            inv.SetActive(false);
            var screen = inv.AddComponent<InventoryGui>();
            inv.AddComponent<AudioSource>();
            screen.m_crafting = New("Crafting", inv.transform, typeof(RectTransform)).GetComponent<RectTransform>();
            screen.m_info = New("Info", inv.transform, typeof(RectTransform)).GetComponent<RectTransform>();
            New("RecipeName", screen.m_crafting, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "TitleFont" };
            var slot = New("InventoryElement", Prefabs.transform, typeof(RectTransform), typeof(Image));
            slot.GetComponent<Image>().sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
            slot.GetComponent<Image>().type = Image.Type.Sliced;
            screen.m_playerGrid = New("PlayerGrid", inv.transform, typeof(RectTransform), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
            screen.m_containerGrid = New("ContainerGrid", inv.transform, typeof(RectTransform), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
            screen.m_playerGrid.m_elementPrefab = screen.m_containerGrid.m_elementPrefab = slot;
            inv.SetActive(true);

            var cam = new GameObject("GameCamera", typeof(Camera), typeof(GameCamera));
            cam.transform.position = new Vector3(0f, 1.6f, 0f);

            var player = new GameObject("Player", typeof(ZNetView), typeof(Player));
            Player = player.GetComponent<Player>();
            Player.OnSpawned();
        }

        /// <summary>Builds a piece from its prefab where a player (or, with no creator, the world) puts it.</summary>
        public static GameObject Place(string prefab, Vector3 position, bool playerBuilt = true)
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            if (playerBuilt) go.GetComponent<Piece>().SetCreator(Player.GetPlayerID());
            return go;
        }

        /// <summary>The camera, at the player's eyes, looks at the piece's middle.</summary>
        public static void AimAt(Component target)
        {
            var cam = GameCamera.instance.transform;
            cam.position = Player.transform.position + Vector3.up * 1.6f;
            cam.rotation = Quaternion.LookRotation(target.GetComponent<Collider>().bounds.center - cam.position);
        }

        /// <summary>The local player picks up items; they go into their inventory.</summary>
        public static ItemDrop.ItemData Give(string prefab, int amount)
        {
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            Player.GetInventory().AddItem(go, amount);
            Player.AddKnownItem(go.GetComponent<ItemDrop>().m_itemData);
            return Player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab == go);
        }

        private static readonly (string, string)[] Texts =
        {
            ("item_wood", "Wood"), ("item_stone", "Stone"), ("item_copperore", "Copper ore"), ("item_copper", "Copper"),
            ("item_coal", "Coal"), ("item_surtlingcore", "Surtling core"), ("item_ironscrap", "Scrap iron"), ("item_iron", "Iron"),
            ("item_barley", "Barley"), ("item_flax", "Flax"), ("item_meat_raw", "Raw meat"), ("item_meat_cooked", "Cooked meat"),
            ("item_hammer", "Hammer"), ("piece_smelter", "Smelter"), ("piece_chestwood", "Chest"), ("piece_oven", "Stone oven"),
            ("piece_eitrrefinery", "Eitr refinery"), ("piece_windmill", "Windmill"), ("piece_spinningwheel", "Spinning wheel"),
        };
    }
}
