/*
 * Loads configuration and Harmony patches that change weapon, skill and reload behaviour in the
 * game. The staff whose drop prefab is named StaffLightning gets a reload time and a reload Eitr
 * cost that shrink with the local player's Elemental Magic level, computed through
 * GarvetraScaling. Reloading of that staff and of reload crossbows runs only when a request flag
 * set in Update or the auto-reload toggle allows it, and both are read in the UpdateWeaponLoading
 * prefix. A loaded weapon is remembered when hand items are hidden and marked loaded again when
 * that same item is equipped next. Other patches copy a knife's secondary attack onto items that
 * lack one once ObjectDB wakes, raise skills and adrenaline on area hits and broken tame shields,
 * and leave a set of life skills untouched on death.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TalroTro;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class GarvetraSkillReloadPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.example.dundrskillreload";
    public const string PluginName = "Garvetra Skill Reload";
    public const string PluginVersion = "1.0.0";

    /// <summary>
    /// These are read by the patches each time they run, so the values in effect are the ones
    /// current at that moment; the null! initialisers are replaced in Awake before any patch is
    /// applied.
    /// </summary>
    internal static ConfigEntry<float> BaseReloadSeconds = null!;
    internal static ConfigEntry<float> MaxReductionPercent = null!;
    internal static ConfigEntry<float> BaseEitrCost = null!;
    internal static ConfigEntry<float> MaxEitrReductionPercent = null!;

    public static ManualLogSource logger = BepInEx.Logging.Logger.CreateLogSource(PluginName);

    private Harmony _harmony = null!;
    private static ConfigEntry<bool> AffectMagic = null!;
    private static ConfigEntry<bool> AffectBows = null!;
    private static ConfigEntry<bool> AffectCrossbows = null!;
    private ConfigEntry<float> StaminaCost = null!;
    private ConfigEntry<float> KickRange = null!;

    private static ConfigEntry<KeyCode> _reloadKey = null!;
    private static ConfigEntry<KeyCode> _autoReloadKey = null!;


    /// <summary>
    /// Update sets this from the reload key and the UpdateWeaponLoading prefix clears it, so with
    /// auto reload off each request lets the game's loading update run once.
    /// </summary>
    internal static bool ReloadRequested = false;
    /// <summary>
    /// Starts on. While it is true, the UpdateWeaponLoading prefix never blocks the game's loading
    /// update for the staff or for reload crossbows.
    /// </summary>
    internal static bool AutoReload = true;
    /// <summary>
    /// Holds the weapon that was loaded when the local player's hand items were hidden. The next
    /// EquipItem by the local player reads it and clears it.
    /// </summary>
    internal static ItemDrop.ItemData? loadedItem = null;

    /// <summary>
    /// Every config entry is bound before PatchAll, so no patch that reads the static entries can
    /// run while they are still unset.
    /// </summary>
    private void Awake()
    {
        AffectMagic = Config.Bind("Weapons", "MagicWeapons", true, "Enable kick secondary on magic weapons.");
        AffectBows = Config.Bind("Weapons", "Bows", true, "Enable kick secondary on bows.");
        AffectCrossbows = Config.Bind("Weapons", "Crossbows", true, "Enable kick secondary on crossbows.");
        StaminaCost = Config.Bind("Kick", "StaminaCost", 8f, "Stamina cost of the kick.");
        KickRange = Config.Bind("Kick", "Range", 1.5f, "Intended melee attack range.");

        _reloadKey = Config.Bind("Controls", "ReloadKey", KeyCode.E, "Key to manually reload a crossbow.");
        _autoReloadKey = Config.Bind("Controls", "AutoReloadKey", KeyCode.Q, "Key to enable auto reload of a crossbow.");

        BaseReloadSeconds = Config.Bind(
            "Garvetra",
            "BaseReloadSeconds",
            2.5f,
            "Garvetra reload duration at Elemental Magic level 0, in seconds.");

        MaxReductionPercent = Config.Bind(
            "Garvetra",
            "MaxReloadReductionPercent",
            50f,
            "Reload-time reduction at Elemental Magic level 100.");

        BaseEitrCost = Config.Bind(
            "Garvetra",
            "BaseEitrCost",
            25f,
            "Garvetra Eitr cost at Elemental Magic level 0.");

        MaxEitrReductionPercent = Config.Bind(
            "Garvetra",
            "MaxEitrReductionPercent",
            50f,
            "Eitr-cost reduction at Elemental Magic level 100.");

        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll();

        logger.LogInfo("Garvetra Skill Reload loaded. Garvetra reload and Eitr cost scale with Elemental Magic.");
    }

    private void OnDestroy()
    {
        // UnpatchSelf removes only the patches registered under PluginGuid.
        _harmony?.UnpatchSelf();
    }

    private void Update()
    {
        if (ZInput.GetKeyDown(_autoReloadKey.Value))
        {
            AutoReload = !AutoReload;
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Auto reload : " + AutoReload);
            }
        }
        if (ZInput.GetKeyDown(_reloadKey.Value))
        {

            Player player = Player.m_localPlayer;
            if (player != null && !player.IsDead() && !InventoryGui.IsVisible())
            {

                ItemDrop.ItemData currentWeapon = player.GetCurrentWeapon();

                // Only the staff or a crossbow whose primary attack requires a reload and is not
                // yet loaded can take a request. In every other case the key press does nothing
                // and the flag keeps its old value.
                if ((!GarvetraScaling.IsGarvetra(currentWeapon) && currentWeapon.m_shared?.m_skillType != Skills.SkillType.Crossbows) ||
                    currentWeapon.m_shared.m_attack == null || !currentWeapon.m_shared.m_attack.m_requiresReload || player.IsWeaponLoaded())
                {
                    return;
                }
                ReloadRequested = true;
            }
        }
    }

    /// <summary>
    /// Runs two passes over the item prefabs. The first pass takes the secondary attack of the
    /// first Knives-skill item that has one. The second pass assigns a single clone of it to items
    /// that have none, so all receiving items share that one Attack instance.
    /// </summary>
    internal static void ConfigureWeapons(ObjectDB db)
    {
        // A null database or item list returns without changing anything.
        if (db == null || db.m_items == null) return;

        Attack? sharedKick = null;

        foreach (GameObject prefab in db.m_items)
        {
            if (prefab == null) continue;

            ItemDrop drop = prefab.GetComponent<ItemDrop>();

            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                continue;
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) { logger.LogWarning("FOund it"); }
            if (shared.m_skillType != Skills.SkillType.Knives)
            {
                continue;
            }
            logger.LogWarning("FOund one");
            if (shared.m_secondaryAttack != null)
            {
                sharedKick = shared.m_secondaryAttack;
                break;
            }
        }

        // If no Knives item carries a secondary attack, nothing is assigned.
        if (sharedKick == null)
        {
            logger.LogWarning("Expected unarmed kick attack not found.");
            return;
        }

        Attack sharedClone = sharedKick.Clone();

        foreach (GameObject prefab in db.m_items)
        {
            if (prefab == null) continue;

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                continue;
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;

            // An item can match more than one kind. Items that match none of the three kinds are
            // never filtered by the Weapons settings, so any other item with a primary attack and
            // no secondary attack also receives the clone.
            bool isRanged =
                shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
                shared.m_skillType == Skills.SkillType.Bows;

            bool isCrossbow = shared.m_skillType == Skills.SkillType.Crossbows;

            bool isMagic =
                shared.m_skillType == Skills.SkillType.ElementalMagic ||
                shared.m_skillType == Skills.SkillType.BloodMagic;

            // Items that already have a secondary attack keep it, and items with no primary attack
            // or of a kind whose Weapons setting is off are left unchanged.
            if ((isRanged && !AffectBows.Value) || (isCrossbow && !AffectCrossbows.Value) || (isMagic && !AffectMagic.Value))
            {
                continue;
            }

            if (shared.m_secondaryAttack != null)
            {
                continue;
            }


            if (shared.m_attack == null)
            {
                continue;
            }

            shared.m_secondaryAttack = sharedClone;
        }
    }
}

/// <summary>
/// Identifies the staff by its drop prefab name and turns the local player's Elemental Magic level
/// into a reduction fraction. Both the reload-time patch and the Eitr-cost patch use that fraction.
/// </summary>
internal static class GarvetraScaling
{
    internal static bool IsGarvetra(ItemDrop.ItemData? item)
    {
        if (item == null) return false;
        // An item without a drop prefab falls back to an empty name and so never matches.
        string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty;
        return prefabName == "StaffLightning";
    }

    /// <summary>
    /// The level is read from Player.m_localPlayer, not from whoever holds the item. With no local
    /// player the fraction is 0 and no reduction applies. Level 60 gives 0.6, and levels above 100
    /// clamp to 1.
    /// </summary>
    internal static float SkillFraction()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return 0f;

        float level = player.GetSkillLevel(Skills.SkillType.ElementalMagic);
        return Mathf.Clamp01(level / 100f);
    }

    /// <summary>
    /// Multiplies the clamped config percent by the skill fraction, which gives a value from 0 to
    /// 1. For example, 50 percent at level 60 gives 0.5 × 0.6 = 0.3. A configured 150 percent
    /// clamps to 100, so level 100 then gives a full reduction.
    /// </summary>
    internal static float Reduction(float configuredPercent)
    {
        return (Mathf.Clamp(configuredPercent, 0f, 100f) / 100f) * SkillFraction();
    }
}

/// <summary>
/// Harmony patch for Aoe.OnHit.
/// Raises the wielding owner's skill and adrenaline when an area hit lands on a character.
/// </summary>
[HarmonyPatch(typeof(Aoe), "OnHit")]
static class AoeOnHitPatch
{
    static readonly FieldInfo m_gaveSkill =
        AccessTools.Field(typeof(Aoe), "m_gaveSkill");

    static readonly FieldInfo m_owner =
        AccessTools.Field(typeof(Aoe), "m_owner");

    static readonly FieldInfo m_itemData =
        AccessTools.Field(typeof(Aoe), "m_itemData");

    /// <summary>
    /// Runs only after hits that the original method reported as landed. When the Aoe's skill is
    /// All or None, the skill of its item data is used instead. If that is also unset, no skill is
    /// raised, but adrenaline still is.
    /// </summary>
    static void Postfix(
        Aoe __instance,
        Collider collider,
        Vector3 hitPoint,
        ref bool __result)
    {

        if (!__result) return;


        Skills.SkillType skill =
            __instance.m_skill;
        if (skill == Skills.SkillType.All || skill == Skills.SkillType.None)
        {
            ItemDrop.ItemData weapon =
                (ItemDrop.ItemData)m_itemData.GetValue(__instance);
            if (weapon?.m_shared != null)
            {
                skill = weapon.m_shared.m_skillType;
            }
        }
        // Hits on objects that are not Characters raise nothing and add no adrenaline.
        GameObject hitObject = Projectile.FindHitObject(collider);
        if (hitObject == null) return;
        IDestructible hitDestructible =
            hitObject.GetComponent<IDestructible>();

        Character owner =
            (Character)m_owner.GetValue(__instance);
        if (hitDestructible is Character)
        {
            if (
                (bool)m_gaveSkill.GetValue(__instance) &&
                owner &&
                skill != Skills.SkillType.All &&
                skill != Skills.SkillType.None &&
                __instance.m_canRaiseSkill)
            {
                // The raise happens only when the Aoe's m_gaveSkill field is true and
                // m_canRaiseSkill allows it. The amount is a fixed 0.5 per landed character hit.
                owner.RaiseSkill(skill, 0.5f);
            }

            if (owner)
            {
                // Adrenaline is added for every character hit that has an owner present, whatever
                // the result of the skill checks.
                owner.AddAdrenaline(3f);
            }
        }
    }
}

/// <summary>
/// Exclude life skills from battle skill lowering on death
/// </summary>
internal static class ExcludeLifeSkillDeathLowering
{
    // Skills that should NOT lose progress on death
    private static readonly List<Skills.SkillType> LifeSkills = new List<Skills.SkillType>
    {
        Skills.SkillType.Cooking,
        Skills.SkillType.Fishing,
        Skills.SkillType.Farming,
        Skills.SkillType.Crafting,
        Skills.SkillType.Ride
    };

    /// <summary>
    /// Reads the private skill map by reflection and lowers each non-life skill by the given
    /// fraction of its current level, then resets its accumulated progress. For example, level 40
    /// with factor 0.05 loses 2 and ends at 38. Life skills keep both their level and their
    /// accumulator.
    /// </summary>
    internal static void LowerBattleSkill(
        Skills skills,
        float factor)
    {
        Dictionary<Skills.SkillType, Skills.Skill> skillData =
            (Dictionary<Skills.SkillType, Skills.Skill>)
            AccessTools.Field(typeof(Skills), "m_skillData")
            .GetValue(skills);

        foreach (KeyValuePair<Skills.SkillType, Skills.Skill> entry in skillData)
        {
            if (LifeSkills.Contains(entry.Key))
            {
                continue;
            }

            float amount = entry.Value.m_level * factor;

            entry.Value.m_level -= amount;
            entry.Value.m_accumulator = 0;
        }

        // The message goes to the local player whichever Skills instance was passed in.
        Player.m_localPlayer.Message(
            MessageHud.MessageType.TopLeft,
            "$msg_skills_lowered");
    }
}

/// <summary>
/// Harmony patch for Skills.OnDeath.
/// </summary>
[HarmonyPatch(typeof(Skills), "OnDeath")]
static class SkillsOnDeathPatch
{
    /// <summary>
    /// Returning false skips the game's own OnDeath entirely. Skill loss then comes only from
    /// LowerBattleSkill, using m_DeathLowerFactor multiplied by Game.m_skillReductionRate.
    /// </summary>
    static bool Prefix(Skills __instance)
    {
        ExcludeLifeSkillDeathLowering.LowerBattleSkill(
            __instance,
            __instance.m_DeathLowerFactor *
            Game.m_skillReductionRate);

        return false;
    }
}

/// <summary>
/// Harmony patch for SE_Shield.IsDone.
/// </summary>
[HarmonyPatch(typeof(SE_Shield), "IsDone")]
static class BloodMagicLevelingPatch
{
    static readonly FieldInfo m_damage =
        AccessTools.Field(typeof(SE_Shield), "m_damage");

    static readonly FieldInfo m_totalAbsorbDamage =
        AccessTools.Field(typeof(SE_Shield), "m_totalAbsorbDamage");

    static readonly FieldInfo m_tameable =
        AccessTools.Field(typeof(Character), "m_tameable");

    static readonly FieldInfo m_tameableMonsterAI =
        AccessTools.Field(typeof(Character), "m_tameableMonsterAI");

    /// <summary>
    /// After an IsDone call on a shield whose character is tamed, the tame's follow target gains
    /// the shield's level-up skill when m_damage exceeds m_totalAbsorbDamage. The raise repeats on
    /// every call where these conditions hold.
    /// </summary>
    static void Postfix(SE_Shield __instance)
    {
        Character character = __instance.m_character;

        if (!character.IsTamed()) return;

        // The cached character fields are tried first. When the tameable field is null, both
        // components are fetched from the character instead.
        Tameable tameable =
            (Tameable)m_tameable.GetValue(character);

        MonsterAI monsterAI =
            (MonsterAI)m_tameableMonsterAI.GetValue(character);

        if (!tameable)
        {
            tameable = character.GetComponent<Tameable>();
            monsterAI = character.GetComponent<MonsterAI>();
        }

        if (!tameable || !monsterAI) return;
        if (!((float)m_damage.GetValue(__instance) >
              (float)m_totalAbsorbDamage.GetValue(__instance))) return;

        if (__instance.m_levelUpSkillOnBreak == Skills.SkillType.None) return;

        // The follow target stands in for the tame's owner. With no target, or a target that has
        // no Character, no skill is raised.
        GameObject followTarget = monsterAI.GetFollowTarget();
        if (!followTarget) return;

        Character owner = followTarget.GetComponent<Character>();
        if (owner == null) return;

        Skills followSkills = owner.GetSkills();
        if (followSkills != null)
        {
            followSkills.RaiseSkill(
                __instance.m_levelUpSkillOnBreak,
                __instance.m_levelUpSkillFactor);
        }
    }
}

/// <summary>
/// Harmony patch for ItemDrop.ItemData.GetWeaponLoadingTime.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
static class GarvetraReloadDurationPatch
{
    /// <summary>
    /// Replaces whatever loading time the game computed for the staff with the configured base
    /// scaled by the reduction, with a floor of 0.05 seconds. For example, base 2.5 with 50 percent
    /// at level 60 gives 2.5 × (1 − 0.3) = 1.75 seconds, and a base of 0 gives 0.05.
    /// </summary>
    static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        if (!GarvetraScaling.IsGarvetra(__instance)) return;


        float reduction = GarvetraScaling.Reduction(GarvetraSkillReloadPlugin.MaxReductionPercent.Value);
        __result = Mathf.Max(
            0.05f,
            GarvetraSkillReloadPlugin.BaseReloadSeconds.Value * (1f - reduction));
    }
}

/// <summary>
/// Harmony patch for Humanoid.HideHandItems.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "HideHandItems")]
static class GarvetraHideHandItemsPatch
{
    /// <summary>
    /// Acts only for the local player. It records the current weapon when that weapon needs
    /// reloading and is loaded, so that EquipItem can restore the loaded state. The original method
    /// always runs.
    /// </summary>
    static bool Prefix(
      Humanoid __instance,
      bool onlyRightHand = false,
      bool animation = true)
    {
        Player player = Player.m_localPlayer;
        if (__instance != player) return true;
        if (player.GetCurrentWeapon() != null && player.GetCurrentWeapon().m_shared.m_attack.m_requiresReload && player.IsWeaponLoaded())
        {
            GarvetraSkillReloadPlugin.loadedItem = player.GetCurrentWeapon();

        }

        return true;
    }
}


/// <summary>
/// Harmony patch for Humanoid.EquipItem.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "EquipItem")]
static class GarvetraEquipItemPatch
{
    static readonly FieldInfo LoadedWeaponField =
        AccessTools.Field(typeof(Player), "m_weaponLoaded");

    /// <summary>
    /// Restores the loaded state only when the equipped item is the very instance recorded by
    /// HideHandItems, by writing it into the player's private m_weaponLoaded field. The record is
    /// cleared on every equip by the local player, so only the next equip can use it.
    /// </summary>
    static bool Prefix(
      Humanoid __instance,
      ItemDrop.ItemData item,
      bool triggerEquipEffects = true)
    {
        Player player = Player.m_localPlayer;
        if (__instance != player) return true;

        if (GarvetraSkillReloadPlugin.loadedItem != null &&
            item == GarvetraSkillReloadPlugin.loadedItem)
        {
            LoadedWeaponField?.SetValue(player, item);
        }

        GarvetraSkillReloadPlugin.loadedItem = null;

        return true;
    }
}

/// <summary>
/// Harmony patch for Player.UpdateWeaponLoading.
/// </summary>
[HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
static class GarvetraReloadEitrPatch
{
    /// <summary>
    /// These carry the staff's original reload Eitr drain from Prefix to Postfix around a single
    /// UpdateWeaponLoading call.
    /// </summary>
    static float _originalDrain;
    static bool _changed;

    /// <summary>
    /// For the staff, the shared attack's reload Eitr drain is overwritten with the scaled cost for
    /// the length of the game's loading update. For example, base 25 with a 0.3 reduction gives
    /// 17.5. Other weapons pass through without any change.
    /// </summary>
    static bool Prefix(Player __instance, ItemDrop.ItemData weapon)
    {
        _changed = false;

        bool isGarvetra =
            GarvetraScaling.IsGarvetra(weapon) &&
            weapon.m_shared?.m_attack != null;
        bool isReloadCrossbow =
            weapon.m_shared.m_skillType == Skills.SkillType.Crossbows &&
            weapon.m_shared.m_attack.m_requiresReload;
        if (!isGarvetra && !isReloadCrossbow) return true;
        // Store original
        if (isGarvetra)
        {
            _originalDrain = weapon.m_shared.m_attack.m_reloadEitrDrain;

            float reduction =
                GarvetraScaling.Reduction(
                    GarvetraSkillReloadPlugin.MaxEitrReductionPercent.Value);

            // Apply temporary reduced cost
            weapon.m_shared.m_attack.m_reloadEitrDrain =
                GarvetraSkillReloadPlugin.BaseEitrCost.Value *
                (1f - reduction);

            _changed = true;
        }
        // With no request pending and auto reload off, the game's loading update is skipped for
        // this call. Harmony still runs the Postfix, which puts the drain back.
        if (!GarvetraSkillReloadPlugin.ReloadRequested && !GarvetraSkillReloadPlugin.AutoReload) { return false; }
        // A pending request is used up on the first call that gets past the gate, including calls
        // made while auto reload is on.
        GarvetraSkillReloadPlugin.ReloadRequested = false;
        return true;


    }

    /// <summary>
    /// Puts the original drain back, so the reduced cost lasts only for the one loading-update
    /// call.
    /// </summary>
    static void Postfix(ItemDrop.ItemData weapon)
    {

        if (_changed && weapon != null)
            weapon.m_shared.m_attack.m_reloadEitrDrain = _originalDrain;

        _changed = false;
    }
}

/// <summary>
/// Harmony patch for ObjectDB.Awake.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), "Awake")]
static class ObjectDBAwakePatch
{
    static void Postfix(ObjectDB __instance)
    {
        // Gives the kick secondary once the item database has started.
        GarvetraSkillReloadPlugin.ConfigureWeapons(__instance);
    }
}
