// The start: a host example that loads the plugin as the BepInEx loader does and plays the game's
// part on the stand-ins in stubs/. The first argument is the player's Elemental Magic level; each line
// of standard input is one frame of half a second, holding the keys pressed in it (q, e, both or none).
using System;
using System.Globalization;
using System.Linq;
using TalroTro;
using UnityEngine;

// Parses the Elemental Magic level, builds the plugin host and an item database with four items,
// and prints each item's secondary attack. It then equips the staff on a player who has that skill
// level. Each input line is one frame: the host sets the pressed keys, runs Update on the plugin
// host and then on the player, and prints the centre message, the held weapon, the loading state
// and the eitr. At the end it sends OnDestroy to the plugin host.
float level = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 0f;

GameObject pluginHost = new GameObject("BepInEx_Manager");
pluginHost.AddComponent<GarvetraSkillReloadPlugin>();

GameObject database = new GameObject("ObjectDB");
database.SetActive(false);
ObjectDB objectDB = database.AddComponent<ObjectDB>();
ItemDrop.ItemData Item(string prefab, Skills.SkillType skill, ItemDrop.ItemData.ItemType type, Attack attack, Attack secondary = null)
{
    ItemDrop drop = new GameObject(prefab).AddComponent<ItemDrop>();
    drop.m_itemData.m_dropPrefab = drop.gameObject;
    drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_skillType = skill, m_itemType = type, m_attack = attack, m_secondaryAttack = secondary };
    objectDB.m_items.Add(drop.gameObject);
    return drop.m_itemData;
}
Attack knifeSecondary = new Attack();
Item("KnifeFlint", Skills.SkillType.Knives, ItemDrop.ItemData.ItemType.OneHandedWeapon, new Attack(), knifeSecondary);
ItemDrop.ItemData staff = Item("StaffLightning", Skills.SkillType.ElementalMagic, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
    new Attack { m_requiresReload = true, m_reloadTime = 2f, m_reloadEitrDrain = 10f });
Item("CrossbowArbalest", Skills.SkillType.Crossbows, ItemDrop.ItemData.ItemType.Bow,
    new Attack { m_requiresReload = true, m_reloadTime = 3f });
Item("BowFineWood", Skills.SkillType.Bows, ItemDrop.ItemData.ItemType.Bow, new Attack());
database.SetActive(true);
// The label is "own" when the secondary attack is the same instance as knifeSecondary, "kick copy"
// for any other Attack, and "none" for null.
Console.WriteLine("secondary attacks: " + string.Join(", ", objectDB.m_items.Select(item => item.name + " " +
    (item.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack is Attack secondary ? secondary == knifeSecondary ? "own" : "kick copy" : "none"))));

GameObject playerObject = new GameObject("Player");
playerObject.AddComponent<Skills>().GetSkill(Skills.SkillType.ElementalMagic).m_level = level;
// Skills is added first so that GetSkills finds it, and Player's Awake sets m_localPlayer.
Player player = playerObject.AddComponent<Player>();
player.EquipItem(staff);
// With the stub values unchanged, the staff loads in 4 frames (2 s / 0.5 s) and drains 5 eitr a
// frame, 20 in all.
Time.deltaTime = 0.5f;

string line;
for (int frame = 1; (line = Console.ReadLine()) != null; frame++)
{
    // Any character other than q or e becomes KeyCode.None.
    ZInput.SetKeysDown(line.Select(key => key switch { 'q' => KeyCode.Q, 'e' => KeyCode.E, _ => KeyCode.None }).ToArray());
    player.m_message = null;
    pluginHost.SendMessage("Update");
    playerObject.SendMessage("Update");
    ItemDrop.ItemData held = player.GetCurrentWeapon();
    string message = player.m_messageType == MessageHud.MessageType.Center ? player.m_message : null;
    Console.WriteLine($"frame {frame}: message '{message}', holding {held.m_dropPrefab?.name ?? "nothing"}, " +
        $"loaded {player.IsWeaponLoaded()}, loading {player.m_loadingProgress:0.###}/{held.GetWeaponLoadingTime():0.###} s, eitr {player.m_eitr:0.###}");
}

pluginHost.SendMessage("OnDestroy");
