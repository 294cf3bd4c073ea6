// Stand-in for Valheim's world: Aoe, Pickable, WearNTear, string hashing, and Game,
// which starts the listen server's world and spawns players. Not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same value for the same text in every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public Character m_owner;

    // Damages the character on the collider's GameObject; true when there is one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        Character character = collider.GetComponentInParent<Character>();
        if (character == null)
            return false;

        if (m_damage.GetTotalDamage() > 0f)
        {
            var hit = new HitData { m_damage = m_damage, m_point = hitPoint };
            hit.SetAttacker(m_owner);
            character.Damage(hit);
        }

        return true;
    }
}

public class Pickable : MonoBehaviour
{
    internal bool m_picked;

    // Picks it once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked)
            return false;

        m_picked = true;
        return true;
    }
}

public class WearNTear : MonoBehaviour
{
    internal float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
    }
}

// Host: what Valheim's scenes and Game do when a world starts and a player spawns.
public static class Game
{
    // A listen server: ZNet, ZRoutedRpc, ObjectDB (with "Coins"), Minimap, MessageHud and Console.
    public static void StartListenServer(params string[] admins)
    {
        ZNet.instance = new ZNet();
        ZNet.instance.m_adminList.AddRange(admins);
        ZRoutedRpc.instance = new ZRoutedRpc();
        ObjectDB.instance = new ObjectDB();
        ObjectDB.instance.m_items.Add(new GameObject("Coins"));
        // A blank placeholder for Valheim's "SoftDeath" art, which the game has loaded.
        new Sprite { name = "SoftDeath" };
        Minimap.instance = new Minimap();
        MessageHud.instance = new MessageHud();
        Console.instance = new Console();
    }

    // Spawns the player of that name, or brings it back to life where it already exists.
    public static Player SpawnPlayer(string name, bool local = false)
    {
        Player player = Player.GetAllPlayers().Find(p => p.GetPlayerName() == name);
        if (player == null)
        {
            var gameObject = new GameObject(name);
            gameObject.AddComponent<Collider>();
            player = gameObject.AddComponent<Player>();
            player.m_name = name;
        }

        if (local)
            Player.m_localPlayer = player;

        player.OnSpawned();
        return player;
    }
}
