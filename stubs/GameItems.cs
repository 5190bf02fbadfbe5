// Stand-in for the game's items, inventories, players, chests, pieces and screens (global
// namespace), written from FireKeeper's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Inventories top up stacks with the same name and quality, then fill free slots row by row, and
/// refuse an addition that doesn't fit. A chest saves its inventory to network data from the
/// inventory's change callback, which is skipped while it loads, and on each poll it reloads if the
/// data revision differs from the one it last read or wrote. Grid clicks reach the inventory
/// screen, which drops a dragged stack onto a slot, sends a stack to the other grid or picks one
/// up. Prefabs are looked up by the stable hash of their names.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class SharedData
    {
        public string m_name = string.Empty, m_description = string.Empty;
        public int m_maxStackSize = 1, m_maxQuality = 1;
        public Sprite[] m_icons = new Sprite[0];
        public PieceTable m_buildPieces;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1, m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview != null && m_nview.GetZDO() != null) m_itemData.m_stack = m_nview.GetZDO().GetInt(ZDOVars.s_stack, m_itemData.m_stack);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
    }

    /// <summary>A newly made drop writes its item to its network data.</summary>
    public static void OnCreateNew(ItemDrop item)
    {
        if (item.m_nview != null && item.m_nview.GetZDO() != null) item.m_nview.GetZDO().Set(ZDOVars.s_stack, item.m_itemData.m_stack);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        OnCreateNew(drop);
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    public string m_name;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private int Room(ItemDrop.ItemData like)
    {
        int max = like.m_shared.m_maxStackSize;
        int free = m_inventory.Where(i => Same(i, like)).Sum(i => Mathf.Max(0, max - i.m_stack));
        return free + (m_width * m_height - m_inventory.Count) * max;
    }

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    private Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        return CanAddItem(data, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack <= 0 ? item.m_stack : stack);

    /// <summary>Fills the stacks already there, then empty slots; refuses what doesn't fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        var template = prefab.GetComponent<ItemDrop>().m_itemData;
        if (!CanAddItem(template, amount)) return false;
        var item = template.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack, max = item.m_shared.m_maxStackSize;
        foreach (var stack in m_inventory.Where(i => Same(i, item)))
        {
            int move = Mathf.Min(left, max - stack.m_stack);
            if (move > 0) { stack.m_stack += move; left -= move; }
        }
        while (left > 0)
        {
            var copy = item.Clone();
            copy.m_stack = Mathf.Min(left, max);
            copy.m_equipped = false;
            copy.m_gridPos = FreeSlot().Value;
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => RemoveItem(item, item.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (item.m_equipped || !CanAddItem(item, item.m_stack)) return;
        var copy = item.Clone();
        if (fromInventory.RemoveItem(item)) AddItem(copy);
    }

    /// <summary>Moves an amount to a grid slot: an empty slot, or a stack of the same item with room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        var there = GetItemAt(x, y);
        if (there == item) return true;
        if (there != null && (!Same(there, item) || there.m_stack + amount > there.m_shared.m_maxStackSize)) return false;
        if (!fromInventory.RemoveItem(item, amount)) return false;
        if (there != null) there.m_stack += amount;
        else
        {
            var copy = item.Clone();
            copy.m_stack = amount; copy.m_equipped = false; copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToList())
            if (!item.m_equipped) MoveItemToThis(fromInventory, item);
    }

    public void Changed() => m_onChanged?.Invoke();

    /// <summary>"prefab:stack:quality:x:y" per item, for the network data.</summary>
    public string Save() => string.Join(";", m_inventory.Select(i =>
        string.Join(":", i.m_dropPrefab.name, i.m_stack, i.m_quality, i.m_gridPos.x, i.m_gridPos.y)));

    public void Load(string data)
    {
        m_inventory.Clear();
        foreach (var part in (data ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = part.Split(':');
            var prefab = ObjectDB.instance.GetItemPrefab(f[0]);
            if (prefab == null) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = int.Parse(f[1], CultureInfo.InvariantCulture);
            item.m_quality = int.Parse(f[2], CultureInfo.InvariantCulture);
            item.m_gridPos = new Vector2i(int.Parse(f[3], CultureInfo.InvariantCulture), int.Parse(f[4], CultureInfo.InvariantCulture));
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class PieceTable : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = string.Empty;
    public Requirement[] m_resources = new Requirement[0];
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetCreator() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public void SetCreator(long uid) { if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
        {
            if (item == null) continue;
            m_itemByHash[Utils.GetPrefabName(item).GetStableHashCode()] = item;
            var drop = item.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_dropPrefab = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var go) ? go : null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var go) ? go : null;
}

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    private ItemDrop.ItemData m_rightItem;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public int m_attacks;

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        if (item != null) item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item) { if (m_rightItem == item) EquipItem(null); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        m_attacks++;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private long m_playerID;
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    public bool m_dead, m_teleporting;

    private void Awake() => m_playerID = ZDOMan.GetSessionID();

    public long GetPlayerID() => m_playerID;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>The local player entered the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => m_localPlayer = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !m_dead && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus());

    /// <summary>With discover, whether every ingredient is known; else whether the inventory holds them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            var shared = req.m_resItem.m_itemData.m_shared;
            if (discover ? !IsMaterialKnown(shared.m_name) : m_inventory.CountItems(shared.m_name) < req.m_amount * amount) return false;
        }
        return true;
    }
}

public class Vagon : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Chest";
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public int m_width = 5, m_height = 2;
    public Vagon m_wagon;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse, m_loading;
    private uint m_lastRevision = uint.MaxValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview != null && m_nview.GetZDO() != null) Load();
    }

    private void Update() => CheckForChanges();

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForChanges()
    {
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    /// <summary>Reads the items from the network data when it changed since the last read or save.</summary>
    private bool Load()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_loading = true;
        try { m_inventory.Load(zdo.GetString(ZDOVars.s_items)); }
        finally { m_loading = false; }
        m_lastRevision = zdo.DataRevision;
        return true;
    }

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_items, m_inventory.Save());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name) + "\n[<color=yellow><b>E</b></color>] $piece_container_open";
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    private bool HaveAccess(long playerID) => GetComponent<Piece>()?.GetCreator() == playerID || m_permitted.Contains(playerID);

    /// <summary>False inside an enabled ward that the local player has no access to.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var area in m_allAreas)
            if (area.m_enabled && Vector3.Distance(area.transform.position, point) < area.m_radius + radius && !area.HaveAccess(me))
                return false;
        return true;
    }
}

public class WearNTear : MonoBehaviour
{
    public Action m_onDestroyed;

    public void Highlight()
    {
        // The glow is the renderer's, which is not stood in.
    }

    /// <summary>The piece is taken down: its owners are told, then it goes.</summary>
    public void Remove()
    {
        m_onDestroyed?.Invoke();
        Destroy(gameObject);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public GameObject m_elementPrefab;
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory) => m_inventory = inventory;

    /// <summary>A click on a slot, as the pointer gives it to the inventory screen.</summary>
    public void OnLeftClick(Vector2i pos, Modifier mod) => InventoryGui.instance.OnSelectedItem(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);
    public void OnRightClick(Vector2i pos) => InventoryGui.instance.OnRightClickItem(this, m_inventory.GetItemAt(pos.x, pos.y), pos);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) =>
        m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);

    internal bool Drop(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) => DropItem(fromInventory, item, amount, pos);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_crafting, m_info;
    public InventoryGrid m_playerGrid, m_containerGrid;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private Container m_currentContainer;
    private bool m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        if (Player.m_localPlayer != null) m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
        m_containerGrid.UpdateInventory(container != null ? container.GetInventory() : null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>While dragging, a click drops on the slot; a move click sends the stack to the
    /// other grid; a plain click picks the stack up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem != null)
        {
            if (grid.Drop(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            var other = grid == m_playerGrid ? m_containerGrid : m_playerGrid;
            if (other.GetInventory() != null) other.GetInventory().MoveItemToThis(grid.GetInventory(), item);
            return;
        }
        SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    /// <summary>A right click equips the item, or takes it off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        var player = Player.m_localPlayer;
        if (item == null || player == null || grid.GetInventory() != player.GetInventory()) return;
        if (item.m_equipped) player.UnequipItem(item); else player.EquipItem(item);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;
    private void Awake() => instance = this;
    public static bool InFreeFly() => instance != null && instance.m_freeFly;
}

/// <summary>The game's screens that hold the player's attention while shown.</summary>
public abstract class GameScreen<T> : MonoBehaviour where T : GameScreen<T>
{
    public static T instance;
    public bool m_visible;
    private void Awake() => instance = (T)this;
    protected static bool Shown() => instance != null && instance.m_visible;
}

public class Menu : GameScreen<Menu> { public static bool IsVisible() => Shown(); }
public class Console : GameScreen<Console> { public static bool IsVisible() => Shown(); }
public class TextInput : GameScreen<TextInput> { public static bool IsVisible() => Shown(); }
public class Minimap : GameScreen<Minimap> { public static bool IsOpen() => Shown(); }
public class Hud : GameScreen<Hud> { public static bool InRadial() => Shown(); }
public class StoreGui : GameScreen<StoreGui> { public static bool IsVisible() => Shown(); }
public class Chat : GameScreen<Chat> { public bool HasFocus() => m_visible; }
