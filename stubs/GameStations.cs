// Stand-in for the game's production and fire pieces (global namespace): smelters, cooking
// stations, fireplaces, shield generators, windmills, radiators and smoke spawners. They keep
// their state in their ZDO and run once a second, the way the pieces of the game do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Switch : MonoBehaviour
{
    public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;
    public Func<string> m_onHover;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => m_onHover != null ? m_onHover() : string.Empty;
}

public class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    /// <summary>A roof over the chimney.</summary>
    public bool m_blocked;
    public int m_spawned;
    private float m_time;

    /// <summary>
    /// The stub only reads m_blocked, while the game works out a blocked chimney from a physics
    /// check above the spawner.
    /// </summary>
    public bool IsBlocked() => m_blocked;

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_interval) return;
        m_time = 0f;
        // The stub only counts a puff in m_spawned and never instantiates m_smokePrefab, unlike
        // the game, which spawns smoke objects.
        if (!IsBlocked() && m_smokePrefab != null) m_spawned++;
    }
}

public class Radiator : MonoBehaviour
{
    public float m_interval = 2f;
    public int m_shots;
    private float m_time;

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_interval) return;
        m_time = 0f;
        m_shots++;
    }
}

public class StationExtension : MonoBehaviour
{
    public GameObject m_connectionPrefab;
}

public class Windmill : MonoBehaviour
{
    /// <summary>The wind the stand-in world blows at this mill, 0 to 1.</summary>
    public float m_wind = 1f;

    /// <summary>
    /// The stub clamps a fixed wind value set on the component, while the game's output depends on
    /// the world's current wind.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetPowerOutput() => Mathf.Clamp01(m_wind);
}

/// <summary>Base of the pieces that work once a second on their owner's side.</summary>
public abstract class TickingPiece : MonoBehaviour
{
    protected ZNetView m_nview;
    private float m_tickTimer;

    protected ZDO Zdo => m_nview.GetZDO();

    protected abstract void Tick();

    /// <summary>Finds the network view and, when it has data, hooks the piece's destruction; false without data.</summary>
    protected bool Hook(Action onDestroyed)
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return false;
        var wnt = GetComponent<WearNTear>();
        if (wnt != null) wnt.m_onDestroyed += onDestroyed;
        return true;
    }

    private void Update()
    {
        m_tickTimer += Time.deltaTime;
        while (m_tickTimer >= 1f) { m_tickTimer -= 1f; Tick(); }
    }

    protected void DropItems(GameObject prefab, int amount, Transform at)
    {
        if (prefab == null) return;
        var template = prefab.GetComponent<ItemDrop>().m_itemData;
        for (int left = amount; left > 0; left -= template.m_shared.m_maxStackSize)
            ItemDrop.DropItem(template, Mathf.Min(left, template.m_shared.m_maxStackSize), at.position + Vector3.up, Quaternion.identity);
    }
}

public class Smelter : TickingPiece
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 20, m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public bool m_spawnStack;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public Windmill m_windmill;
    public SmokeSpawner m_smokeSpawner;
    public Switch m_addOreSwitch, m_addWoodSwitch, m_emptyOreSwitch;
    private bool m_blockedSmoke;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (!Hook(OnDestroyed)) return;
        if (m_addOreSwitch != null) { m_addOreSwitch.m_onUse = OnAddOre; m_addOreSwitch.m_onHover = OnHoverAddOre; }
        if (m_addWoodSwitch != null) { m_addWoodSwitch.m_onUse = OnAddFuel; m_addWoodSwitch.m_onHover = OnHoverAddFuel; }
        if (m_emptyOreSwitch != null) m_emptyOreSwitch.m_onHover = OnHoverEmptyOre;
    }

    protected override void Tick() => UpdateSmelter();

    /// <summary>One second of work: bakes the front ore (faster in a strong wind) and, once
    /// baked, takes it and its fuel and hands out the product.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateSmoke();
        if (!m_nview.IsOwner()) return;
        if (!IsActive()) { if (GetQueueSize() == 0) FlushStack(); return; }
        float power = m_windmill != null ? m_windmill.GetPowerOutput() : 1f;
        float timer = GetBakeTimer() + power;
        if (timer >= m_secPerProduct)
        {
            timer = 0f;
            string ore = GetQueuedOre();
            RemoveOneOre();
            if (m_maxFuel > 0) SetFuel(Mathf.Max(0f, GetFuel() - m_fuelPerProduct));
            Produce(ore);
        }
        SetBakeTimer(timer);
    }

    private void Produce(string ore)
    {
        if (!m_spawnStack) { Spawn(ore, 1); return; }
        string pending = Zdo.GetString(ZDOVars.s_spawnOre);
        int amount = Zdo.GetInt(ZDOVars.s_spawnAmount);
        if (amount > 0 && pending != ore) { Spawn(pending, amount); amount = 0; }
        Zdo.Set(ZDOVars.s_spawnOre, ore);
        Zdo.Set(ZDOVars.s_spawnAmount, amount + 1);
        if (GetQueueSize() == 0) FlushStack();
    }

    private void FlushStack()
    {
        int amount = Zdo.GetInt(ZDOVars.s_spawnAmount);
        if (amount <= 0) return;
        Zdo.Set(ZDOVars.s_spawnAmount, 0);
        Spawn(Zdo.GetString(ZDOVars.s_spawnOre), amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsActive() => (m_maxFuel == 0 || GetFuel() > 0f) && (m_maxOre == 0 || GetQueueSize() > 0) && !m_blockedSmoke;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSmoke() => m_blockedSmoke = m_smokeSpawner != null && m_smokeSpawner.IsBlocked();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetQueuedOre() => GetQueueSize() > 0 ? Zdo.GetString(("item" + 0).GetStableHashCode()) : string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveOneOre()
    {
        int n = GetQueueSize();
        if (n == 0) return;
        for (int i = 0; i < n - 1; i++) Zdo.Set(("item" + i).GetStableHashCode(), Zdo.GetString(("item" + (i + 1)).GetStableHashCode()));
        Zdo.Set(("item" + (n - 1)).GetStableHashCode(), string.Empty);
        Zdo.Set(ZDOVars.s_queued, n - 1);
    }

    private void QueueOre(string name, bool cheated)
    {
        int n = GetQueueSize();
        Zdo.Set(("item" + n).GetStableHashCode(), name);
        Zdo.Set(ZDOVars.s_queued, n + 1);
    }

    private int GetQueueSize() => Zdo.GetInt(ZDOVars.s_queued);
    private float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel);
    private void SetFuel(float fuel) => Zdo.Set(ZDOVars.s_fuel, fuel);
    private float GetBakeTimer() => Zdo.GetFloat(ZDOVars.s_bakeTimer);
    private void SetBakeTimer(float time) => Zdo.Set(ZDOVars.s_bakeTimer, time);

    private ItemConversion GetConversion(string ore) =>
        m_conversion.FirstOrDefault(c => c.m_from != null ? c.m_from.gameObject.name == ore : string.IsNullOrEmpty(ore));

    /// <summary>The product of an ore appears at the output point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        var conversion = GetConversion(ore);
        if (conversion == null) return;
        var at = m_outputPoint != null ? m_outputPoint : transform;
        var drop = Instantiate(conversion.m_to.gameObject, at.position, at.rotation).GetComponent<ItemDrop>();
        drop.SetStack(stack);
        ItemDrop.OnCreateNew(drop);
    }

    /// <summary>A player puts one ore from their inventory into the queue.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || GetQueueSize() >= m_maxOre || !user.GetInventory().RemoveItem(item, 1)) return false;
        QueueOre(item.m_dropPrefab.name, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || GetFuel() + 1f > m_maxFuel || !user.GetInventory().RemoveItem(item, 1)) return false;
        SetFuel(GetFuel() + 1f);
        return true;
    }

    /// <summary>The piece is destroyed: its queue and fuel fall out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        if (!m_nview.IsOwner()) return;
        var at = m_outputPoint != null ? m_outputPoint : transform;
        while (GetQueueSize() > 0)
        {
            DropItems(ObjectDB.instance.GetItemPrefab(GetQueuedOre()), 1, at);
            RemoveOneOre();
        }
        if (m_fuelItem != null) DropItems(m_fuelItem.gameObject, Mathf.FloorToInt(GetFuel()), at);
        SetFuel(0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre() => Localization.instance.Localize(m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")\n[E] $piece_smelter_add");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel() => Localization.instance.Localize(m_name + " (" + Mathf.FloorToInt(GetFuel()) + "/" + m_maxFuel + ")\n[E] $piece_smelter_addfuel");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverEmptyOre() => Localization.instance.Localize(m_name + "\n[E] $piece_smelter_empty");
}

public class CookingStation : TickingPiece
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public float m_cookTime = 10f;
    }

    private const int StatusRaw = 0, StatusDone = 1, StatusBurnt = 2;
    public string m_name = "Oven";
    public bool m_useFuel, m_canOvercookItems = true;
    public ItemDrop m_fuelItem, m_overCookedItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 60f;
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_spawnPoint;
    private float m_fuelTimer;

    private static int SlotKey(int slot) => ("slot" + slot).GetStableHashCode();
    private static int StatusKey(int slot) => ("slotstatus" + slot).GetStableHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (!Hook(OnDestroyed)) return;
        m_nview.Register<int, string>("RPC_SetSlotVisual", RPC_SetSlotVisual);
    }

    protected override void Tick() => UpdateCooking();

    private ItemConversion ConversionFrom(string item) => m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == item);
    private ItemConversion ConversionTo(string item) => m_conversion.FirstOrDefault(c => c.m_to != null && c.m_to.gameObject.name == item);

    /// <summary>Cooks every slot by the time passed; done food burns past twice its cook time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = GetDeltaTime();
        if (m_useFuel && GetFuel() <= 0f) return;
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Zdo.GetString(SlotKey(i));
            if (item.Length == 0) continue;
            cooking = true;
            float time = Zdo.GetFloat(SlotKey(i)) + dt;
            int status = Zdo.GetInt(StatusKey(i));
            var raw = ConversionFrom(item);
            var done = ConversionTo(item);
            if (status == StatusRaw && raw != null && time >= raw.m_cookTime) { item = raw.m_to.gameObject.name; status = StatusDone; }
            else if (status == StatusDone && m_canOvercookItems && done != null && m_overCookedItem != null && time > done.m_cookTime * 2f)
            { item = m_overCookedItem.gameObject.name; status = StatusBurnt; }
            Zdo.Set(SlotKey(i), item);
            Zdo.Set(SlotKey(i), time);
            Zdo.Set(StatusKey(i), status);
        }
        if (!cooking || !m_useFuel) return;
        m_fuelTimer += dt;
        while (m_fuelTimer >= m_secPerFuel) { m_fuelTimer -= m_secPerFuel; SetFuel(Mathf.Max(0f, GetFuel() - 1f)); }
    }

    /// <summary>Time since the last cooking step, from the piece's own clock in its data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetDeltaTime()
    {
        float now = Time.time;
        float last = Zdo.GetFloat(ZDOVars.s_startTime, now);
        Zdo.Set(ZDOVars.s_startTime, now);
        return now - last;
    }

    /// <summary>An item goes into the first free slot, when the station cooks it.</summary>
    private void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        if (!m_nview.IsOwner() || ConversionFrom(itemName) == null) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (Zdo.GetString(SlotKey(i)).Length > 0) continue;
            Zdo.Set(SlotKey(i), itemName);
            Zdo.Set(SlotKey(i), 0f);
            Zdo.Set(StatusKey(i), StatusRaw);
            Zdo.Set(ZDOVars.s_cheatedQueued + i, cheated);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, itemName);
            return;
        }
    }

    private void RPC_SetSlotVisual(long sender, int slot, string item)
    {
        foreach (Transform child in m_slots[slot]) Destroy(child.gameObject);
        if (item.Length > 0) new GameObject(item).transform.SetParent(m_slots[slot], false);
    }

    private float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel);
    private void SetFuel(float fuel) => Zdo.Set(ZDOVars.s_fuel, fuel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        if (!m_nview.IsOwner()) return;
        var at = m_spawnPoint != null ? m_spawnPoint : transform;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = Zdo.GetString(SlotKey(i));
            if (item.Length > 0) DropItems(ObjectDB.instance.GetItemPrefab(item), 1, at);
            Zdo.Set(SlotKey(i), string.Empty);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[E] $piece_cstand_cook");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string HoverText() => GetHoverText();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverFuelSwitch() => Localization.instance.Localize(m_name + " (" + Mathf.FloorToInt(GetFuel()) + "/" + m_maxFuel + ")\n[E] $piece_smelter_addfuel");
}

public class Fireplace : TickingPiece
{
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f, m_startFuel = 3f, m_secPerFuel = 3f;
    public bool m_infiniteFuel, m_canTurnOff, m_disableCoverCheck;
    public GameObject m_enabledObject;
    /// <summary>
    /// m_wet is never set in this stub, so rain and cover never put the fire out; the game checks
    /// them unless m_disableCoverCheck is set.
    /// </summary>
    private bool m_wet;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.IsOwner() && Zdo.GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            Zdo.Set(ZDOVars.s_fuel, m_startFuel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => UpdateState();

    public bool IsBurning() => !m_wet && (m_infiniteFuel || Zdo.GetFloat(ZDOVars.s_fuel) > 0f);

    /// <summary>The owner burns one unit of fuel per m_secPerFuel seconds unless the fuel is infinite.</summary>
    protected override void Tick()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && !m_infiniteFuel && IsBurning())
            Zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, Zdo.GetFloat(ZDOVars.s_fuel) - 1f / m_secPerFuel));
        UpdateState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState()
    {
        if (m_enabledObject != null) m_enabledObject.SetActive(IsBurning());
    }
}

public class ShieldGenerator : MonoBehaviour
{
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public float m_maxFuel = 10f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
}
