// Plays the host's part: a listen server, the plug-ins loaded by the Chainloader, Alice killing Bob
// three times with a sword, then each line of standard input run through the game console.
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

// Three kills match the default Bounty TriggerKillCount of 3, and they all fall well inside the
// default 180-minute kill window.
Game.StartListenServer("Alice");
Chainloader.LoadPlugins(typeof(Game).Assembly, Assembly.Load("PvpOverhaul"));

Player alice = Game.SpawnPlayer("Alice", local: true);
Player bob = Game.SpawnPlayer("Bob");
var sword = new ItemDrop.ItemData();
sword.m_shared.m_name = "SwordIron";
sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
sword.m_shared.m_skillType = Skills.SkillType.Swords;
alice.EquipItem(sword);

for (int kill = 0; kill < 3; kill++)
{
    bob = Game.SpawnPlayer("Bob");
    while (!bob.IsDead())
    {
        var hit = new HitData { m_skill = Skills.SkillType.Swords };
        hit.m_damage.m_slash = 50f;
        hit.SetAttacker(alice);
        bob.Damage(hit);
        Steps(0.5f);
    }

    Steps(15f);
}

string line;
while ((line = System.Console.ReadLine()) != null)
{
    Console.instance.TryRunCommand(line);
    Steps(1f);
}

static void Steps(float seconds)
{
    // Advances in 0.1 s frames, so Steps(15f) runs about 150 frames.
    for (float t = 0f; t < seconds; t += 0.1f)
        FrameLoop.Step(0.1f);
}
