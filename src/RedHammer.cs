/*
 * Builds and registers a red-tinted copy of the Hammer item, and tells whether an item or recipe
 * is that copy. GetOrCreatePrefab clones the Hammer once into an inactive, persistent container,
 * renames the clone, strips its build pieces and tints its icon and materials. RegisterInObjectDB
 * and RegisterInZNetScene both reuse that one prefab. The ObjectDB path also adds a recipe based
 * on the Hammer's, and the ZNetScene path lists the prefab under the stable hash of its name.
 * EquippedByLocalPlayer stores its answer per frame, so repeated calls within one frame cost a
 * single lookup.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FireKeeper;

/// <summary>
/// The Red Hammer: a copy of the Hammer tinted red, without build pieces. It is
/// recognised by its prefab name or by the item name it registers under.
/// </summary>
internal static class RedHammer
{
    internal const string PrefabName = "FireKeeper_RedHammer";
    internal const string UnlockMaterial = "$item_surtlingcore";

    private static readonly Color Red = new Color(1.45f, 0.32f, 0.24f, 1.0f);

    /// <summary>The private right-hand slot of Humanoid.</summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

    private static GameObject _container;
    private static GameObject _prefab;
    private static string _itemName;
    private static bool _cached;
    // Frame at which _cached was computed.
    private static int _cachedFrame = -1;

    internal static bool Is(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        // Matches by drop prefab name first. The item-name test works only once GetOrCreatePrefab
        // has set _itemName, so before that an item with no matching drop prefab is not
        // recognised.
        if (item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName) return true;
        return _itemName != null && item.m_shared != null && item.m_shared.m_name == _itemName;
    }

    internal static bool IsRecipe(Recipe recipe)
    {
        return recipe != null && recipe.m_item != null && recipe.m_item.gameObject.name == PrefabName;
    }

    /// <summary>The right-hand slot, i.e. what the character visibly holds.</summary>
    internal static bool EquippedByLocalPlayer
    {
        get
        {
            var frame = Time.frameCount;
            // _cachedFrame starts at -1, so the first call always computes. A second call in the
            // same frame returns the stored value, which means equipping mid-frame shows only from
            // the next frame.
            if (frame == _cachedFrame) return _cached;
            _cachedFrame = frame;
            var player = Player.m_localPlayer;
            // Reads the private right-hand slot through the field reference, so a hammer in the
            // left hand or only in the inventory does not count.
            _cached = player != null && Is(RightItem(player));
            return _cached;
        }
    }

    internal static void RegisterInObjectDB(ObjectDB db)
    {
        // Any exception is caught and logged, so a failure can leave the item or recipe
        // unregistered without breaking the caller.
        try
        {
            // Nothing is registered while db.m_items is empty.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            var hammer = db.GetItemPrefab("Hammer");
            if (hammer == null) return;

            var prefab = GetOrCreatePrefab(hammer);
            if (prefab == null) return;

            // The Contains check keeps repeated calls from adding the prefab twice, and the hashes
            // are refreshed only when it was actually added.
            if (!db.m_items.Contains(prefab))
            {
                db.m_items.Add(prefab);
                RefreshItemHashes(db);
            }
            AddRecipe(db, prefab);
        }
        catch (System.Exception ex)
        {
            FireKeeperPlugin.Log.LogError("Enregistrement du Marteau Rouge (ObjectDB) : " + ex);
        }
    }

    internal static void RegisterInZNetScene(ZNetScene scene)
    {
        try
        {
            if (scene == null) return;
            var hammer = scene.m_prefabs.Find(p => p != null && p.name == "Hammer");
            // An existing prefab is reused even when the scene has no Hammer.
            var prefab = _prefab != null ? _prefab : hammer != null ? GetOrCreatePrefab(hammer) : null;
            if (prefab == null) return;

            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);

            var namedPrefabs = Traverse.Create(scene).Field("m_namedPrefabs").GetValue<System.Collections.Generic.Dictionary<int, GameObject>>();
            // Writes the private name lookup directly so the prefab is found by the stable hash of
            // PrefabName. The indexer overwrites an earlier entry instead of throwing on a
            // duplicate key.
            if (namedPrefabs != null) namedPrefabs[PrefabName.GetStableHashCode()] = prefab;
        }
        catch (System.Exception ex)
        {
            FireKeeperPlugin.Log.LogError("Enregistrement du Marteau Rouge (ZNetScene) : " + ex);
        }
    }

    private static GameObject GetOrCreatePrefab(GameObject hammer)
    {
        if (_prefab != null) return _prefab;

        // The container is inactive, so clones parented to it are inactive in the hierarchy.
        // DontDestroyOnLoad keeps them across scene loads.
        if (_container == null)
        {
            _container = new GameObject("FireKeeper_Items");
            _container.SetActive(false);
            Object.DontDestroyOnLoad(_container);
        }

        var prefab = Object.Instantiate(hammer, _container.transform);
        prefab.name = PrefabName;

        var drop = prefab.GetComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        // _itemName is set only here, which is why Is can match by name only after the first
        // clone.
        _itemName = Lang.Get("hammer_name");
        shared.m_name = _itemName;
        shared.m_description = Lang.Get("hammer_description");
        shared.m_buildPieces = null;
        shared.m_maxQuality = 1;
        // Only the first icon is tinted, and the icon array is replaced by a single-element array.
        if (shared.m_icons is { Length: > 0 })
            shared.m_icons = new[] { UiKit.TintSprite(shared.m_icons[0], new Color(1.6f, 0.35f, 0.25f), 0.85f) };
        // Points the item data at the clone instead of the Hammer, which Is relies on through
        // m_dropPrefab.name.
        drop.m_itemData.m_dropPrefab = prefab;

        TintRenderers(prefab);

        _prefab = prefab;
        return prefab;
    }

    /// <summary>Copies the Hammer's own recipe so the mod never has to guess a price.</summary>
    private static void AddRecipe(ObjectDB db, GameObject prefab)
    {
        var item = prefab.GetComponent<ItemDrop>();
        // A recipe already pointing at this ItemDrop ends the method, so repeated registration
        // yields one recipe.
        foreach (var existing in db.m_recipes)
            if (existing != null && existing.m_item == item) return;

        Recipe hammerRecipe = null;
        foreach (var existing in db.m_recipes)
            if (existing != null && existing.m_item != null && existing.m_item.name == "Hammer") { hammerRecipe = existing; break; }

        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_FireKeeper_RedHammer";
        recipe.m_item = item;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        // With no Hammer recipe found, both station fields are null and the default amounts below
        // are kept.
        recipe.m_craftingStation = hammerRecipe != null ? hammerRecipe.m_craftingStation : null;
        recipe.m_repairStation = hammerRecipe != null ? hammerRecipe.m_repairStation : null;
        recipe.m_minStationLevel = 1;

        var wood = 3;
        var stone = 2;
        // Defaults of 3 Wood and 2 Stone are replaced by the Hammer recipe's amounts for items
        // with those names, and any other ingredient is dropped. For example, Wood 5 with Stone 1
        // yields 5 and 1, while an amount of 0 keeps the default.
        if (hammerRecipe != null && hammerRecipe.m_resources != null)
            foreach (var requirement in hammerRecipe.m_resources)
            {
                if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0) continue;
                if (requirement.m_resItem.name == "Wood") wood = requirement.m_amount;
                else if (requirement.m_resItem.name == "Stone") stone = requirement.m_amount;
            }

        var resources = new List<Piece.Requirement>();
        var woodPrefab = db.GetItemPrefab("Wood");
        var stonePrefab = db.GetItemPrefab("Stone");
        // An ingredient whose prefab is missing is left out, so the recipe can end with one
        // requirement or none.
        if (woodPrefab != null) resources.Add(new Piece.Requirement { m_resItem = woodPrefab.GetComponent<ItemDrop>(), m_amount = wood, m_recover = true });
        if (stonePrefab != null) resources.Add(new Piece.Requirement { m_resItem = stonePrefab.GetComponent<ItemDrop>(), m_amount = stone, m_recover = true });
        recipe.m_resources = resources.ToArray();

        db.m_recipes.Add(recipe);
    }

    private static void RefreshItemHashes(ObjectDB db)
    {
        // Each method name is tried in turn, the first one that exists is called, and the loop
        // stops. If neither exists, nothing is refreshed.
        foreach (var methodName in new[] { "UpdateRegisters", "UpdateItemHashes" })
        {
            var method = Traverse.Create(db).Method(methodName);
            if (!method.MethodExists()) continue;
            method.GetValue();
            return;
        }
    }

    private static void TintRenderers(GameObject prefab)
    {
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null) continue;
                // Each material is cloned before tinting, so the Hammer's own shared materials
                // keep their colour. The edited array is assigned back afterwards to take effect.
                var copy = new Material(materials[i]);
                copy.name = materials[i].name + "_firekeeper";
                // Materials without a _Color property are still cloned but keep their colour.
                if (copy.HasProperty("_Color")) copy.color = Red;
                materials[i] = copy;
            }
            renderer.sharedMaterials = materials;
        }
    }
}
