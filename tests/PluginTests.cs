/*
 * Exercises the reload plugin through xUnit in the way the loader and the game drive it: a static
 * constructor adds the plugin to one shared host GameObject, and each test gets a new Player from
 * the instance constructor. Helpers build items, run a host frame with chosen keys pressed,
 * capture console output and start an item database. Tests change static state such as the
 * plugin's AutoReload and ReloadRequested flags, Time.deltaTime, ZInput keys, Console.Out and the
 * host itself, so parallel runs are turned off. Expected values are exact numbers worked out from
 * the plugin's config defaults and a 0.5 second frame.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TalroTro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarvetraSkillReload.Tests;

/// <summary>
/// Drives the plugin as the loader and the game do: one plugin for the whole run, added to a
/// GameObject so that its Awake applies the patches, and a new local player for each test.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// Not readonly: the load test destroys this plugin and puts a new host in its place, and every
    /// later test uses the new one.
    /// </summary>
    private static GameObject _host = new GameObject("BepInEx_Manager");
    private readonly Player _player;
    /// <summary>
    /// Instance fields, so xUnit's new instance per test gives every test fresh items whose attacks
    /// and secondaries are unchanged by earlier tests.
    /// </summary>
    private readonly ItemDrop.ItemData _staff = Item("StaffLightning", Skills.SkillType.ElementalMagic, Reloading(2f, 10f));
    private readonly ItemDrop.ItemData _crossbow = Item("Arbalest", Skills.SkillType.Crossbows, Reloading(3f, 5f));
    private readonly ItemDrop.ItemData _bow = Item("Bow", Skills.SkillType.Bows, new Attack());

    /// <summary>
    /// The host is active, so AddComponent runs the plugin's Awake at once and the patches are in
    /// place before any test body runs.
    /// </summary>
    static PluginTests() => _host.AddComponent<GarvetraSkillReloadPlugin>();

    public PluginTests()
    {
        // Resets the plugin's static flags and the frame time, which earlier tests may have
        // changed.
        GarvetraSkillReloadPlugin.AutoReload = true;
        GarvetraSkillReloadPlugin.ReloadRequested = false;
        Time.deltaTime = 0.5f;
        // Player.Awake makes the new player Player.m_localPlayer, so key messages from the plugin
        // reach this test's player.
        _player = Spawn<Player>("Player");
    }

    private static T Spawn<T>(string name) where T : Character, new()
    {
        GameObject gameObject = new GameObject(name);
        // Skills is added before the character, so GetSkills finds it even inside the character's
        // Awake.
        gameObject.AddComponent<Skills>();
        return gameObject.AddComponent<T>();
    }

    private static Attack Reloading(float seconds, float eitrDrain) =>
        new Attack { m_requiresReload = true, m_reloadTime = seconds, m_reloadEitrDrain = eitrDrain };

    /// <summary>
    /// Secondary and attack may be null; a null attack stands for a non-weapon item such as armor.
    /// </summary>
    private static ItemDrop.ItemData Item(string prefab, Skills.SkillType skill, Attack? attack, Attack? secondary = null)
    {
        ItemDrop drop = new GameObject(prefab).AddComponent<ItemDrop>();
        // The drop prefab points back to this item, so an ObjectDB holding the prefab can reach
        // the item data.
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_skillType = skill, m_attack = attack, m_secondaryAttack = secondary };
        return drop.m_itemData;
    }

    private static void Frame(params KeyCode[] keys)
    {
        ZInput.SetKeysDown(keys);
        _host.SendMessage("Update");
        // Clears the keys after the frame, so later Updates in the same test see no key held.
        ZInput.SetKeysDown();
    }

    private static string Console(Action action)
    {
        TextWriter original = System.Console.Out;
        StringWriter output = new StringWriter();
        System.Console.SetOut(output);
        // Console.Out is put back in finally, so a throwing action cannot leave output captured
        // for other tests.
        try { action(); } finally { System.Console.SetOut(original); }
        return output.ToString();
    }

    [Fact]
    public void LoadBindsDefaultsAppliesEveryPatchAndUnloadRemovesThem()
    {
        // OnDestroy on the host unloads the plugin, which must remove every patch under its GUID.
        _host.SendMessage("OnDestroy");
        Assert.False(Harmony.HasAnyPatches(GarvetraSkillReloadPlugin.PluginGuid));

        GarvetraSkillReloadPlugin plugin = null!;
        string log = Console(() => plugin = (_host = new GameObject("BepInEx_Manager")).AddComponent<GarvetraSkillReloadPlugin>());

        Assert.Contains("Garvetra Skill Reload loaded.", log);
        // Bind returns an entry that already exists and ignores the default passed here, so each
        // assertion below reads the plugin's own default.
        Assert.Equal(8, new Harmony(GarvetraSkillReloadPlugin.PluginGuid).GetPatchedMethods().Count());
        ConfigFile config = plugin.Config;
        Assert.True(config.Bind("Weapons", "MagicWeapons", false, "").Value);
        Assert.True(config.Bind("Weapons", "Bows", false, "").Value);
        Assert.True(config.Bind("Weapons", "Crossbows", false, "").Value);
        Assert.Equal(8f, config.Bind("Kick", "StaminaCost", 0f, "").Value);
        Assert.Equal(1.5f, config.Bind("Kick", "Range", 0f, "").Value);
        Assert.Equal(KeyCode.E, config.Bind("Controls", "ReloadKey", KeyCode.None, "").Value);
        Assert.Equal(KeyCode.Q, config.Bind("Controls", "AutoReloadKey", KeyCode.None, "").Value);
        Assert.Equal(2.5f, config.Bind("Garvetra", "BaseReloadSeconds", 0f, "").Value);
        Assert.Equal(50f, config.Bind("Garvetra", "MaxReloadReductionPercent", 0f, "").Value);
        Assert.Equal(25f, config.Bind("Garvetra", "BaseEitrCost", 0f, "").Value);
        Assert.Equal(50f, config.Bind("Garvetra", "MaxEitrReductionPercent", 0f, "").Value);
    }

    [Fact]
    public void AutoReloadKeyTogglesAndTellsThePlayer()
    {
        Frame(KeyCode.Q);
        Assert.False(GarvetraSkillReloadPlugin.AutoReload);
        Assert.Equal((MessageHud.MessageType.Center, "Auto reload : False"), (_player.m_messageType, _player.m_message));

        Frame(KeyCode.Q);
        Assert.True(GarvetraSkillReloadPlugin.AutoReload);
        Assert.Equal("Auto reload : True", _player.m_message);
    }

    [Fact]
    public void WithoutAutoReloadLoadingWaitsForTheReloadKeyAndRunsOnce()
    {
        GarvetraSkillReloadPlugin.AutoReload = false;
        foreach (ItemDrop.ItemData weapon in new[] { _staff, _crossbow })
        {
            _player.EquipItem(weapon);
            // Without auto reload and without the key, an Update must not start loading, so
            // progress stays 0.
            _player.gameObject.SendMessage("Update");
            Assert.Equal(0f, _player.m_loadingProgress);

            Frame(KeyCode.E);
            _player.gameObject.SendMessage("Update");
            _player.gameObject.SendMessage("Update");
            // One key press gives a single loading step: two Updates at dt 0.5 leave progress at
            // 0.5, not 1.
            Assert.Equal(0.5f, _player.m_loadingProgress);
            // HideHandItems resets loading progress to 0, so the next weapon in the loop starts
            // from zero.
            _player.HideHandItems();
        }
    }

    [Fact]
    public void ReloadKeyIsIgnoredForOtherWeaponsAndLoadedOnes()
    {
        GarvetraSkillReloadPlugin.AutoReload = false;
        _player.EquipItem(_bow);
        Frame(KeyCode.E);
        // The bow's attack does not require reload, so the key request is dropped.
        Assert.False(GarvetraSkillReloadPlugin.ReloadRequested);

        _player.EquipItem(_crossbow);
        GarvetraSkillReloadPlugin.AutoReload = true;
        Time.deltaTime = 5f;
        // A 5 second frame is at least the crossbow's 3 second loading time, so one Update loads
        // it.
        _player.gameObject.SendMessage("Update");
        Assert.True(_player.IsWeaponLoaded());
        Frame(KeyCode.E);
        Assert.False(GarvetraSkillReloadPlugin.ReloadRequested);
    }

    [Fact]
    public void StaffLoadingTimeScalesWithElementalMagicDownToTheFloor()
    {
        Assert.Equal(2.5f, _staff.GetWeaponLoadingTime());
        _player.GetSkills().GetSkill(Skills.SkillType.ElementalMagic).m_level = 50f;
        // 1.875 = 2.5 × (1 − 50% × 50/100): the base seconds, with half of the 50% maximum
        // reduction at skill level 50.
        Assert.Equal(1.875f, _staff.GetWeaponLoadingTime());
        // The crossbow keeps its own m_reloadTime of 3, so only the staff is scaled.
        Assert.Equal(3f, _crossbow.GetWeaponLoadingTime());

        GarvetraSkillReloadPlugin.BaseReloadSeconds.Value = 0.01f;
        // With a 0.01 base the expected 0.05 is longer than the base, so a lower bound applies;
        // the default of 2.5 is restored even if the assertion fails.
        try { Assert.Equal(0.05f, _staff.GetWeaponLoadingTime()); }
        finally { GarvetraSkillReloadPlugin.BaseReloadSeconds.Value = 2.5f; }
    }

    [Fact]
    public void StaffEitrDrainScalesWhileLoadingAndIsRestoredAfterEveryUpdate()
    {
        _player.GetSkills().GetSkill(Skills.SkillType.ElementalMagic).m_level = 40f;
        _player.EquipItem(_staff);
        _player.gameObject.SendMessage("Update");
        // At level 40 the drain is 25 × (1 − 50% × 40/100) = 20 per second, and one 0.5 second
        // frame takes 10 eitr from 100.
        Assert.Equal(90f, _player.m_eitr);
        // The scaled drain applies only during the loading call, so the staff's own value of 10 is
        // back afterwards.
        Assert.Equal(10f, _staff.m_shared.m_attack.m_reloadEitrDrain);

        GarvetraSkillReloadPlugin.AutoReload = false;
        _player.gameObject.SendMessage("Update");
        Assert.Equal(10f, _staff.m_shared.m_attack.m_reloadEitrDrain);

        GarvetraSkillReloadPlugin.AutoReload = true;
        _player.EquipItem(_crossbow);
        _player.gameObject.SendMessage("Update");
        // The crossbow keeps its own drain of 5: 5 × 0.5 = 2.5, taking eitr from 90 to 87.5.
        Assert.Equal(87.5f, _player.m_eitr);
    }

    [Fact]
    public void LoadedWeaponStaysLoadedOnlyWhenItIsTheNextOneEquipped()
    {
        Time.deltaTime = 5f;
        _player.EquipItem(_crossbow);
        _player.gameObject.SendMessage("Update");
        _player.HideHandItems();
        _player.EquipItem(_crossbow);
        // HideHandItems on its own clears the loaded weapon, yet the crossbow is expected to still
        // count as loaded when it is equipped again straight away.
        Assert.True(_player.IsWeaponLoaded());

        _player.HideHandItems();
        _player.EquipItem(_bow);
        _player.EquipItem(_crossbow);
        // Equipping the bow in between makes the crossbow lose its loaded state.
        Assert.False(_player.IsWeaponLoaded());
    }

    [Fact]
    public void AreaHitsOnCharactersTrainTheOwner()
    {
        Aoe aoe = new GameObject("Aoe").AddComponent<Aoe>();
        aoe.Setup(_player, Item("StaffFireball", Skills.SkillType.ElementalMagic, new Attack()));
        Collider target = Spawn<Character>("Boar").gameObject.AddComponent<Collider>();

        Assert.True(aoe.OnHit(target, default));
        // The hit trains the skill of the owner's weapon by 0.5 and adds 3 adrenaline.
        Assert.Equal(0.5f, _player.GetSkills().GetSkill(Skills.SkillType.ElementalMagic).m_accumulator);
        Assert.Equal(3f, _player.m_adrenaline);

        aoe.m_skill = Skills.SkillType.Bows;
        aoe.m_canRaiseSkill = false;
        aoe.OnHit(target, default);
        Assert.Equal(0f, _player.GetSkills().GetSkill(Skills.SkillType.Bows).m_accumulator);
        // With m_canRaiseSkill false no skill is trained, but adrenaline still rises from 3 to 6.
        Assert.Equal(6f, _player.m_adrenaline);

        GameObject barrel = new GameObject("Barrel");
        barrel.AddComponent<Barrel>();
        aoe.m_canRaiseSkill = true;
        Assert.True(aoe.OnHit(barrel.AddComponent<Collider>(), default));
        Assert.Equal(0f, _player.GetSkills().GetSkill(Skills.SkillType.Bows).m_accumulator);
        // A destructible that is not a character still counts as a hit, but it gives neither skill
        // nor adrenaline.
        Assert.Equal(6f, _player.m_adrenaline);

        // An Aoe without Setup has no owner, and a hit must still succeed and not throw.
        Assert.True(new GameObject("Trap").AddComponent<Aoe>().OnHit(target, default));
    }

    private sealed class Barrel : MonoBehaviour, IDestructible { }

    [Fact]
    public void DeathLowersBattleSkillsOnceAndSparesLifeSkills()
    {
        Skills skills = _player.GetSkills();
        skills.m_DeathLowerFactor = 1f;
        Game.m_skillReductionRate = 0.05f;
        foreach (Skills.SkillType type in new[] { Skills.SkillType.Swords, Skills.SkillType.Cooking })
        {
            skills.GetSkill(type).m_level = 40f;
            skills.GetSkill(type).m_accumulator = 0.5f;
        }

        skills.OnDeath();

        // 40 − 40 × 1 × 0.05 = 38; a second lowering would give 36.1, so 38 shows the loss was
        // applied once.
        Assert.Equal((38f, 0f), (skills.GetSkill(Skills.SkillType.Swords).m_level, skills.GetSkill(Skills.SkillType.Swords).m_accumulator));
        // Cooking is a life skill, so its level and its progress are both kept.
        Assert.Equal((40f, 0.5f), (skills.GetSkill(Skills.SkillType.Cooking).m_level, skills.GetSkill(Skills.SkillType.Cooking).m_accumulator));
        Assert.Equal((MessageHud.MessageType.TopLeft, "$msg_skills_lowered"), (_player.m_messageType, _player.m_message));
    }

    [Fact]
    public void BrokenShieldOnATamedCreatureTrainsWhomItFollows()
    {
        Character wolf = Spawn<Character>("Wolf");
        wolf.gameObject.AddComponent<Tameable>();
        wolf.gameObject.AddComponent<MonsterAI>().m_follow = _player.gameObject;
        SE_Shield shield = new SE_Shield(wolf, 10f) { m_levelUpSkillOnBreak = Skills.SkillType.BloodMagic, m_levelUpSkillFactor = 2f };
        Skills.Skill bloodMagic = _player.GetSkills().GetSkill(Skills.SkillType.BloodMagic);

        shield.OnDamaged(10f);
        // 10 damage is not more than the 10 that the shield absorbs, so it is not broken yet and
        // nothing is trained.
        shield.IsDone();
        wolf.m_tamed = true;
        shield.IsDone();
        Assert.Equal(0f, bloodMagic.m_accumulator);

        shield.OnDamaged(5f);
        Assert.True(shield.IsDone());
        // 15 damage breaks the shield, and the player that the tamed wolf follows gains the factor
        // of 2.
        Assert.Equal(2f, bloodMagic.m_accumulator);

        wolf.m_tamed = false;
        shield.IsDone();
        wolf.m_tamed = true;
        shield.m_levelUpSkillOnBreak = Skills.SkillType.None;
        shield.IsDone();
        // Neither an untamed wolf nor a shield with skill None trains anything, so the progress
        // stays at 2.
        Assert.Equal(2f, bloodMagic.m_accumulator);
    }

    private static void StartDatabase(params ItemDrop.ItemData[] items)
    {
        GameObject database = new GameObject("ObjectDB");
        // Items must be in the list before Awake runs, so the object is inactive while the
        // ObjectDB is added and filled, and SetActive(true) then runs Awake.
        database.SetActive(false);
        database.AddComponent<ObjectDB>().m_items.AddRange(items.Select(item => item.m_dropPrefab));
        database.SetActive(true);
    }

    [Fact]
    public void DatabaseStartGivesWeaponsWithoutASecondaryOneCopyOfTheKnifeSecondary()
    {
        Attack kick = new Attack(), own = new Attack();
        ItemDrop.ItemData knife = Item("KnifeFlint", Skills.SkillType.Knives, new Attack(), kick);
        ItemDrop.ItemData sword = Item("SwordIron", Skills.SkillType.Swords, new Attack(), own);
        ItemDrop.ItemData armor = Item("ArmorLeather", Skills.SkillType.None, null);

        StartDatabase(_bow, knife, _staff, sword, armor);

        Assert.NotNull(_bow.m_shared.m_secondaryAttack);
        // Weapons without a secondary get a copy of the knife's secondary, not the knife's own
        // object, and every such weapon shares that one copy.
        Assert.NotSame(kick, _bow.m_shared.m_secondaryAttack);
        Assert.Same(_bow.m_shared.m_secondaryAttack, _staff.m_shared.m_secondaryAttack);
        Assert.Same(kick, knife.m_shared.m_secondaryAttack);
        Assert.Same(own, sword.m_shared.m_secondaryAttack);
        // Armor has no primary attack, so it gets no secondary.
        Assert.Null(armor.m_shared.m_secondaryAttack);

        ConfigEntry<bool> bows = _host.GetComponent<GarvetraSkillReloadPlugin>().Config.Bind("Weapons", "Bows", true, "");
        ItemDrop.ItemData longbow = Item("BowHuntsman", Skills.SkillType.Bows, new Attack());
        bows.Value = false;
        // Bind returns the plugin's existing entry, so setting it to false turns bows off; it is
        // set back to true even if the start throws.
        try { StartDatabase(knife, longbow); } finally { bows.Value = true; }
        Assert.Null(longbow.m_shared.m_secondaryAttack);

        // With no knife in the database no kick can be found, so a warning is logged and the
        // crossbow keeps a null secondary.
        Assert.Contains("Expected unarmed kick attack not found.", Console(() => StartDatabase(_crossbow)));
        Assert.Null(_crossbow.m_shared.m_secondaryAttack);
    }
}
