using System;
using System.Linq;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The game, the loader and Harmony's patches are process-wide, so the example's start runs once for
/// the whole test run. Tests work in their own places in that world.
/// </summary>
public static class World
{
    static World()
    {
        Program.Start();
        Engine.Step(2);
    }

    public static void Started() { }

    /// <summary>A fresh local player at the position; the previous one lets go of what it mans or tows
    /// and is removed, and no button stays held.</summary>
    public static Player Player(Vector3 position)
    {
        Started();
        foreach (var button in new[] { "Use", "Attack", "SecondaryAttack", "AltPlace" }) ZInput.SetButton(button, false);
        if (global::Player.m_localPlayer is { } old && old)
        {
            if (Gunworks.Gun.Manned) old.StopDoodadControl();
            Solrenia.FieldArtillery.CarriageControls.TryReleaseTow(old);
            UnityEngine.Object.Destroy(old.gameObject);
        }
        var player = StockWorld.SpawnPlayer(position);
        Engine.Step();
        return player;
    }

    public static T Spawn<T>(string prefab, Vector3 position) where T : Component
    {
        Started();
        var spawned = StockWorld.Spawn(prefab, position);
        Engine.Step();
        return spawned.GetComponent<T>() ?? spawned.GetComponentInChildren<T>(true);
    }

    public static GameObject Item(string prefab) => ObjectDB.instance.GetItemPrefab(prefab);

    public static void Give(Player player, string prefab, int amount)
    {
        var data = Item(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_stack = amount;
        data.m_dropPrefab = Item(prefab);
        player.GetInventory().AddItem(data);
    }

    public static string LastMessage() => MessageHud.instance.m_shown.LastOrDefault().Text;
}
