// Stand-in for the game's own classes, which can't be had here: a plain version of each class and
// member that the plugin and its host use, in the global namespace as the game has them. Harmony
// matches patches by name, so every patched method keeps the parameter names that its patch uses and
// every field read through AccessTools keeps its name and type.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public float GetWeaponLoadingTime() => m_shared.m_attack.m_reloadTime;

        public enum ItemType { None, OneHandedWeapon, Bow, TwoHandedWeapon }

        public class SharedData
        {
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_attack;
            public Attack m_secondaryAttack;
        }
    }
}

public class Attack
{
    public bool m_requiresReload;
    public float m_reloadTime;
    public float m_reloadEitrDrain;

    public Attack Clone() => (Attack)MemberwiseClone();
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords, Knives, Bows, Crossbows, ElementalMagic, BloodMagic, Cooking, Fishing, Farming, Crafting, Ride, All = 999 }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    public float m_DeathLowerFactor = 0.25f;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    /// <summary>The skill of that type, made at level 0 on first use.</summary>
    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill)) m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f) => GetSkill(skillType).m_accumulator += factor;

    /// <summary>The game's own death penalty: every skill loses the same share of its level and its progress.</summary>
    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor * Game.m_skillReductionRate;
            skill.m_accumulator = 0f;
        }
    }
}

public static class Game
{
    public static float m_skillReductionRate = 1f;
}

public interface IDestructible { }

public class Character : MonoBehaviour, IDestructible
{
    public bool m_tamed;
    public float m_health = 100f;
    public float m_adrenaline;
    private Tameable m_tameable;
    private MonsterAI m_tameableMonsterAI;

    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_health <= 0f;
    public Skills GetSkills() => GetComponent<Skills>();
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => GetSkills()?.RaiseSkill(skill, value);
    public void AddAdrenaline(float v) => m_adrenaline += v;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_unarmedWeapon = new ItemDrop.ItemData { m_shared = { m_attack = new Attack() } };

    /// <summary>The held weapon, or the unarmed item when the hands are empty.</summary>
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_unarmedWeapon;

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        m_rightItem = null;
        ResetLoadedWeapon();
    }

    public void EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) => m_rightItem = item;

    protected virtual void ResetLoadedWeapon() { }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_eitr = 100f;
    public float m_loadingProgress;
    public MessageHud.MessageType m_messageType;
    public string m_message;
    private ItemDrop.ItemData m_weaponLoaded;

    private void Awake() => m_localPlayer = this;

    /// <summary>Prints the message and keeps it as the last one shown.</summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        m_messageType = type;
        m_message = msg;
        Console.WriteLine($"{name} sees ({type}): {msg}");
    }

    public bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();

    public float GetSkillLevel(Skills.SkillType skill) => GetSkills().GetSkill(skill).m_level;

    protected override void ResetLoadedWeapon()
    {
        m_weaponLoaded = null;
        m_loadingProgress = 0f;
    }

    /// <summary>The frame update loads a held weapon that requires reload and is not loaded.</summary>
    private void Update()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_requiresReload && !IsWeaponLoaded())
            UpdateWeaponLoading(weapon, Time.deltaTime);
    }

    /// <summary>Drains the weapon's reload eitr for dt and advances loading until its loading time is reached.</summary>
    public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        m_eitr -= weapon.m_shared.m_attack.m_reloadEitrDrain * dt;
        m_loadingProgress += dt;
        if (m_loadingProgress < weapon.GetWeaponLoadingTime()) return;
        m_weaponLoaded = weapon;
        m_loadingProgress = 0f;
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

/// <summary>The keys that the host pressed in this frame.</summary>
public static class ZInput
{
    private static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();

    public static void SetKeysDown(params KeyCode[] keys)
    {
        s_keysDown.Clear();
        s_keysDown.UnionWith(keys);
    }

    public static bool GetKeyDown(KeyCode key) => s_keysDown.Contains(key);
}

public static class InventoryGui
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new List<GameObject>();

    /// <summary>The item database's start; the items are in place by then.</summary>
    private void Awake() { }
}

public class Aoe : MonoBehaviour
{
    public Skills.SkillType m_skill;
    public bool m_canRaiseSkill = true;
    private bool m_gaveSkill;
    private Character m_owner;
    private ItemDrop.ItemData m_itemData;

    public void Setup(Character owner, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_itemData = item;
    }

    /// <summary>Counts a hit on a destructible object that is not the owner.</summary>
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject hitObject = Projectile.FindHitObject(collider);
        IDestructible destructible = hitObject ? hitObject.GetComponent<IDestructible>() : null;
        if (destructible == null || destructible == (IDestructible)m_owner) return false;
        m_gaveSkill = true;
        return true;
    }
}

public static class Projectile
{
    public static GameObject FindHitObject(Collider collider) => collider ? collider.gameObject : null;
}

public class Tameable : MonoBehaviour { }

public class MonsterAI : MonoBehaviour
{
    public GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
}

public class StatusEffect
{
    public Character m_character;
}

public class SE_Shield : StatusEffect
{
    public Skills.SkillType m_levelUpSkillOnBreak;
    public float m_levelUpSkillFactor = 1f;
    private float m_damage;
    private float m_totalAbsorbDamage;

    public SE_Shield(Character character, float totalAbsorbDamage)
    {
        m_character = character;
        m_totalAbsorbDamage = totalAbsorbDamage;
    }

    public void OnDamaged(float damage) => m_damage += damage;

    /// <summary>The shield is done once its damage has passed what it could absorb.</summary>
    public bool IsDone() => m_damage > m_totalAbsorbDamage;
}
