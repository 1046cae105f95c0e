// Stand-in for the world's resources and wildlife: pickables that drop their item, trees and rocks
// that take chop/pickaxe damage and drop their wood or stone, the bird, and animation sync.
using System.Collections.Generic;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public float m_respawnTimeMinutes;
    public float m_aggravateRange;
    public bool m_tarPreventsPicking;
    public bool m_pickEffectAtSpawnPoint;
    public string m_overrideName = "";
    public EffectList m_pickEffector = new EffectList();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register<bool>("RPC_SetPicked", RPC_SetPicked);
    }

    public bool GetPicked() => m_nview != null && m_nview.GetZDO() != null && m_nview.GetZDO().GetBool(ZDOVars.s_picked);
    public int GetEnabled => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_enabled, 1) : 1;
    public bool CanBePicked() => !GetPicked() && m_itemPrefab != null;
    public Vector3 GetSpawnOffset() => Vector3.up * 0.2f;
    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName() => m_overrideName.Length > 0 ? m_overrideName : m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name;

    /// <summary>Picks it: the item drops next to the pickable, which is used up (or waits to regrow).</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        // m_extraDrops is never read, so only m_amount of m_itemPrefab drops, while the game's
        // pickable also rolls its extra drop table.
        Drop(m_itemPrefab, 0, m_amount);
        m_nview?.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
        if (m_nview == null) Destroy(gameObject);
        return true;
    }

    /// <summary>Drops a stack of an item next to the pickable (the offset spreads several stacks).</summary>
    public void Drop(GameObject prefab, int offset, int stack)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        ItemDrop.DropItem(item, stack, transform.position + GetSpawnOffset() + Vector3.right * 0.3f * offset, Quaternion.identity);
    }

    /// <summary>Used up, or waiting to regrow.</summary>
    public void RPC_SetPicked(long sender, bool picked)
    {
        if (picked && m_respawnTimeMinutes <= 0f && m_nview.IsOwner()) m_nview.Destroy();
        else m_nview.GetZDO()?.Set(ZDOVars.s_picked, picked);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>What trees and rocks share: health in the ZDO, a minimum tool tier, drops when destroyed.</summary>
public abstract class Breakable : MonoBehaviour, IDestructible
{
    public float m_health = 30f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    protected ZNetView m_nview;
    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
    protected abstract float Amount(HitData hit);

    public void Damage(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier) return;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        float health = (zdo != null ? zdo.GetFloat(ZDOVars.s_health, m_health) : m_health) - Amount(hit);
        if (zdo != null) zdo.Set(ZDOVars.s_health, health); else m_health = health;
        if (health > 0f) return;
        foreach (GameObject drop in m_dropWhenDestroyed.GetDropList())
            Instantiate(drop, transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.5f, Quaternion.identity);
        if (m_nview != null) m_nview.Destroy(); else Destroy(gameObject);
    }
}

public partial class TreeBase : Breakable { protected override float Amount(HitData hit) => hit.m_damage.m_chop; }
public partial class TreeLog : Breakable { protected override float Amount(HitData hit) => hit.m_damage.m_chop; }
public partial class MineRock : Breakable { protected override float Amount(HitData hit) => hit.m_damage.m_pickaxe; }
public partial class MineRock5 : Breakable { protected override float Amount(HitData hit) => hit.m_damage.m_pickaxe; }
public class Destructible : Breakable { protected override float Amount(HitData hit) => hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe; }

public partial class RandomFlyingBird : MonoBehaviour
{
    public GameObject m_flyingModel;
    public GameObject m_landedModel;
    public GameObject m_singleModel;
    public EffectList m_randomNoise = new EffectList();
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    public void SetBool(string name, bool value) => _values[name] = value;
    /// <summary>
    /// Values only go into a dictionary and never reach an Animator or the ZDO as they do in the
    /// game. A value set by hash is keyed by the hash's text, so GetBool by name never finds it.
    /// </summary>
    public void SetBool(int hash, bool value) => _values[hash.ToString()] = value;
    public void SetFloat(string name, float value) => _values[name] = value;
    public void SetFloat(int hash, float value) => _values[hash.ToString()] = value;
    public void SetTrigger(string name) => _values[name] = true;
    public bool GetBool(string name) => _values.TryGetValue(name, out object v) && v is bool b && b;
}
