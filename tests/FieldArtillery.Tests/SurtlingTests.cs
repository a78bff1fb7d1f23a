/*
 * Exercises the Surtling chainsaw, drill and hauler through the running game. Helpers arm a player
 * with a tool and coal, hitch a hauler by pressing Use, and hold Attack around simulated frames.
 * Results are read back from inventories, hover text, messages and the targeted object's health.
 * The tests cover recipes, rotor animation, coal pulses, where harvested items go, target
 * selection, and how much of a tagged drop the player collects.
 */
using System;
using System.Linq;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

public class SurtlingTests
{
    /// <summary>
    /// Prefab names of the two tools, shared by the recipe check and the `Armed` calls.
    /// </summary>
    const string Saw = "solrenia_surtling_chainsaw", Drill = "solrenia_surtling_drill";

    [Fact]
    public void ChainsawFellsATreeOnCoalWhileTheRotorSpins()
    {
        foreach (var id in new[] { Saw, Drill })
        {
            // `Single` fails the test if a tool has no recipe or more than one.
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == id);
            Assert.Equal(("$forge", 2), (recipe.m_craftingStation.m_name, recipe.m_minStationLevel));
        }
        var player = Armed(new Vector3(4000, 50, 0), Saw, 1);
        var tree = World.Spawn<TreeBase>("Beech1", new Vector3(4000, 50, 2));
        // The rotor is the first child of the motor, and its resting rotation is the baseline for
        // the spin checks.
        var rotor = player.GetComponentInChildren<SurtlingMotor>().transform.GetChild(0);
        var rest = rotor.localRotation;
        Hold(() =>
        {
            Engine.Step(10);
            Assert.NotEqual(rest, rotor.localRotation);
            // While the tool works, the player is not in the game's own attack-hold state.
            Assert.False(player.m_attackHold);
            Engine.Step(40);
            // Two frames in a row with the same rotation show the rotor has stopped after one
            // coal's work.
            var still = rotor.localRotation;
            Engine.Step();
            Assert.Equal(still, rotor.localRotation);
        });
        // Unity's overloaded `==` reports a destroyed object as null, so this means the tree was
        // felled.
        Assert.True(tree == null);
        // All six pulses from the single coal are spent.
        Assert.True(Count(player.GetInventory(), "Wood") >= 2);
        Assert.Equal(0, Count(player.GetInventory(), "Coal"));
        Assert.EndsWith("Coal charge <color=orange>6 work pulses</color>", ItemDrop.ItemData.GetTooltip(player.GetCurrentWeapon(), 1, false, 0));
    }

    [Fact]
    public void DrillHarvestGoesIntoTheTowedHaulersCargo()
    {
        var player = Armed(new Vector3(4100, 50, 0), Drill, 1);
        var cargo = Tow(player, new Vector3(4100, 50, -3)).m_container.GetInventory();
        var rock = World.Spawn<MineRock5>("rock4", new Vector3(4100, 50, 2));
        Hold(() => Engine.Step(20));
        Assert.True(rock == null);
        // The stone goes into the hauler's cargo, not the player's inventory.
        Assert.InRange(Count(cargo, "Stone"), 4, 6);
        Assert.Equal(0, Count(player.GetInventory(), "Stone"));
        Assert.Equal("Hauler + Stone", World.LastMessage());
    }

    [Fact]
    public void HaulerIsAWorkbenchPieceThatTowsAndLetsGo()
    {
        var piece = World.Item("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
            .Single(p => p.name == "solrenia_surtling_hauler").GetComponent<Piece>();
        Assert.Equal("$piece_workbench", piece.m_craftingStation.m_name);
        // Each resource is printed as name followed by amount, for example `FineWood` and 24
        // become `FineWood24`.
        Assert.Equal("FineWood24 BronzeNails20 Resin12 SurtlingCore2", string.Join(" ", piece.m_resources.Select(r => r.m_resItem.name + r.m_amount)));
        var player = World.Player(new Vector3(4200, 50, 0));
        var hauler = World.Spawn<Vagon>("solrenia_surtling_hauler", new Vector3(4200, 50, -3));
        var cargo = hauler.m_container.GetInventory();
        Assert.Equal(("Surtling Hauler Cargo", 8, 4), (hauler.m_container.m_name, cargo.GetWidth(), cargo.GetHeight()));
        var glow = hauler.GetComponentInChildren<Light>();
        float before = glow.intensity;
        Engine.Step(3);
        // Over three frames the light's intensity changes.
        Assert.NotEqual(before, glow.intensity);
        Assert.Equal("smoke", hauler.GetComponentInChildren<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial.name);
        Assert.EndsWith("Tow hauler", hauler.GetHoverText());
        player.m_hovering = hauler.gameObject;
        Press("Use");
        Assert.True(hauler.IsAttached(player));
        Assert.Equal("Towing hauler. E lets go.", World.LastMessage());
        Assert.EndsWith("Unhitch", hauler.GetHoverText());
        // Fifty frames of 0.05 units move the player 2.5 units, so the hauler must follow past x =
        // 4201 while hitched.
        for (int i = 0; i < 50; i++) { player.transform.position += Vector3.right * 0.05f; Engine.Step(); }
        Assert.True(hauler.transform.position.x > 4201f);
        Press("Use");
        Assert.False(hauler.IsAttached(player));
    }

    [Fact]
    public void EachToolTargetsOnlyItsOwnResourcesAndNeverABuiltPiece()
    {
        (bool, bool) Targets(string prefab, float x, float y, float z = 2)
        {
            var player = World.Player(new Vector3(x, 50, 0));
            player.SetLookDir(Vector3.forward);
            var spawned = World.Spawn<Transform>(prefab, new Vector3(x, y, z));
            // The workbench is given a tree-type `Destructible` and the name `rock_bench`, and a
            // real beech stands behind it at z = 3. The expected `(false, false)` shows that
            // neither the built piece nor the tree behind it is picked.
            if (prefab == "piece_workbench")
            {
                spawned.gameObject.AddComponent<Destructible>().m_destructibleType = DestructibleType.Tree;
                spawned.name = "rock_bench";
                World.Spawn<TreeBase>("Beech1", new Vector3(x, 50, 3));
            }
            return (SurtlingHarvest.FindTarget(player, true, out _, out _), SurtlingHarvest.FindTarget(player, false, out _, out _));
        }
        Assert.Equal((true, false), Targets("Beech1", 4300, 50));
        Assert.Equal((true, false), Targets("Beech_log", 4310, 51.6f, 5));
        Assert.Equal((true, false), Targets("Beech_Stub", 4320, 51.3f));
        Assert.Equal((false, true), Targets("rock4", 4330, 50));
        Assert.Equal((false, true), Targets("MineRock_Copper", 4340, 50.5f));
        Assert.Equal((false, false), Targets("piece_workbench", 4350, 51, 1.5f));
    }

    [Fact]
    public void OneCoalGivesEightPulsesTakenFromTheBackpackBeforeTheCargo()
    {
        var player = Armed(new Vector3(4400, 50, 0), Drill, 1);
        var cargo = Tow(player, new Vector3(4400, 50, -3)).m_container.GetInventory();
        cargo.AddItem(World.Item("Coal"), 1);
        var rock = World.Spawn<MineRock5>("rock4", new Vector3(4400, 50, 2));
        // The huge health keeps the rock standing, so strikes can be counted without it breaking.
        rock.m_health = 1e6f;
        var zdo = rock.GetComponent<ZNetView>().GetZDO();
        // Each strike removes 165 health, so a drop of 330 counts as 2 strikes.
        int Strikes() => (int)Math.Round((1e6f - zdo.GetFloat("health", 1e6f)) / 165f);
        // Steps at most 200 frames until the count is reached. It then asserts equality, so an
        // overshoot also fails.
        void StepTo(int strikes) { for (int i = 0; i < 200 && Strikes() < strikes; i++) Engine.Step(); Assert.Equal(strikes, Strikes()); }
        Hold(() =>
        {
            StepTo(1);
            // The first strike burns the backpack's coal while the cargo's coal is untouched.
            Assert.Equal((0, 1), (Count(player.GetInventory(), "Coal"), Count(cargo, "Coal")));
            StepTo(8);
            Assert.Equal(1, Count(cargo, "Coal"));
            // Eight pulses per coal: strike 9 is the first one paid from the cargo.
            StepTo(9);
            Assert.Equal(0, Count(cargo, "Coal"));
            StepTo(16);
            int shown = MessageHud.instance.m_shown.Count(m => m.Text == "Surtling tools need Coal.");
            // With no coal left, 100 more frames bring no strike, and the out-of-coal message
            // appears exactly twice more.
            Engine.Step(100);
            Assert.Equal(16, Strikes());
            Assert.Equal(shown + 2, MessageHud.instance.m_shown.Count(m => m.Text == "Surtling tools need Coal."));
        });
    }

    [Fact]
    public void BackpackTakesWhatSlotsAndCarryWeightAllowAndLeavesTheRestUntagged()
    {
        var player = World.Player(new Vector3(4500, 50, 0));
        for (int i = 0; i < 31; i++) World.Give(player, "Hammer", 1);
        World.Give(player, "Wood", 48);
        // Only 2 of the 10 Wood fit, raising 48 to 50 and leaving 8 on the ground.
        var bySlots = Drop(player, new Vector3(4501, 50, 0));
        Engine.Step(10);
        Assert.Equal((50, 8), (Count(player.GetInventory(), "Wood"), bySlots.m_itemData.m_stack));

        player = World.Player(new Vector3(4510, 50, 0));
        player.m_maxCarryWeight = 7;
        var byWeight = Drop(player, new Vector3(4511, 50, 0));
        Engine.Step(10);
        // A carry limit of 7 lets 3 Wood in and leaves 7, and the message reports 3.
        Assert.Equal((3, 7), (Count(player.GetInventory(), "Wood"), byWeight.m_itemData.m_stack));
        Assert.Equal(3, MessageHud.instance.m_shown.Last().Amount);
        player.m_maxCarryWeight = 300;
        Engine.Step(10);
        // Raising the limit changes nothing, because the leftover drop no longer carries the
        // collector tag.
        Assert.Equal((3, 7), (Count(player.GetInventory(), "Wood"), byWeight.m_itemData.m_stack));
    }

    static Player Armed(Vector3 at, string tool, int coal)
    {
        var player = World.Player(at);
        World.Give(player, tool, 1);
        World.Give(player, "Coal", coal);
        player.EquipItem(player.GetInventory().GetAllItems().First(item => item.m_dropPrefab.name == tool));
        player.SetLookDir(Vector3.forward);
        return player;
    }

    static Vagon Tow(Player player, Vector3 at)
    {
        var hauler = World.Spawn<Vagon>("solrenia_surtling_hauler", at);
        // Use acts on the hovered object. Hovering is cleared afterwards so later presses don't
        // unhitch the hauler.
        player.m_hovering = hauler.gameObject;
        Press("Use");
        player.m_hovering = null;
        return hauler;
    }

    /// <summary>A ten-Wood drop tagged for the player as a tool's strike tags its drops.</summary>
    static ItemDrop Drop(Player player, Vector3 at)
    {
        var drop = ItemDrop.DropItem(World.Item("Wood").GetComponent<ItemDrop>().m_itemData, 10, at, Quaternion.identity);
        // This is the same ZDO key a strike writes, naming the player who collects the drop.
        drop.GetComponent<ZNetView>().GetZDO().Set("solrenia.fieldartillery.harvest.collector", player.GetZDOID());
        return drop;
    }

    /// <summary>
    /// Sums stack sizes over every slot whose drop prefab has the given name.
    /// </summary>
    static int Count(Inventory inventory, string prefab) =>
        inventory.GetAllItems().Where(item => item.m_dropPrefab.name == prefab).Sum(item => item.m_stack);

    static void Press(string button)
    {
        ZInput.SetButton(button, true);
        // The button is down for exactly one frame and released even if that frame throws. The
        // extra frame lets the release take effect.
        try { Engine.Step(); } finally { ZInput.SetButton(button, false); }
        Engine.Step();
    }

    static void Hold(Action during)
    {
        ZInput.SetButton("Attack", true);
        // `finally` releases Attack even when an assertion inside `during` fails, so later tests
        // don't start with it held.
        try { during(); } finally { ZInput.SetButton("Attack", false); }
    }
}
