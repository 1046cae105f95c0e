// Stand-in for the world's resources and wildlife: pickables that drop their item, trees and rocks
// that take chop/pickaxe damage and drop their wood or stone, the bird, and animation sync.
using System.Collections.Generic;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public string m_overrideName = "";
    public EffectList m_pickEffector = new EffectList();
    private ZNetView _nview;
    private void Awake() => _nview = GetComponent<ZNetView>();
    public bool GetPicked() => _nview != null && _nview.GetZDO() != null && _nview.GetZDO().GetBool(ZDOVars.s_picked);
    public bool CanBePicked() => !GetPicked() && m_itemPrefab != null;
    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    public string GetHoverName() => m_overrideName.Length > 0 ? m_overrideName : m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name;

    /// <summary>Picks it: the item drops next to the pickable, which is used up (or waits to regrow).</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        ItemDrop.ItemData item = m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = m_itemPrefab;
        ItemDrop.DropItem(item, m_amount, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        if (m_respawnTimeMinutes > 0f && _nview?.GetZDO() != null) _nview.GetZDO().Set(ZDOVars.s_picked, true);
        else if (_nview != null) _nview.Destroy();
        else Destroy(gameObject);
        return true;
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

public class TreeBase : Breakable { protected override float Amount(HitData hit) => hit.m_damage.m_chop; }
public class TreeLog : Breakable { protected override float Amount(HitData hit) => hit.m_damage.m_chop; }
public class MineRock : Breakable { protected override float Amount(HitData hit) => hit.m_damage.m_pickaxe; }
public class MineRock5 : Breakable { protected override float Amount(HitData hit) => hit.m_damage.m_pickaxe; }
public class Destructible : Breakable { protected override float Amount(HitData hit) => hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe; }

public class RandomFlyingBird : MonoBehaviour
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
    public void SetBool(int hash, bool value) => _values[hash.ToString()] = value;
    public void SetFloat(string name, float value) => _values[name] = value;
    public void SetFloat(int hash, float value) => _values[hash.ToString()] = value;
    public void SetTrigger(string name) => _values[name] = true;
    public void SetInt(string name, int value) => _values[name] = value;
    public bool GetBool(string name) => _values.TryGetValue(name, out object v) && v is bool b && b;
}
