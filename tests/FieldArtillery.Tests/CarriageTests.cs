/*
 * Drives gun carriages through the local player with simulated button presses and engine frames.
 * Each test then checks hitching and towing physics, manning and dismounting, input blocked by
 * open menus, and loading at the side slot. Every test places its gun at its own x along y 50, so
 * the tests do not share ground. They share static state: Player.m_localPlayer, ZInput buttons,
 * Gun.Manned and ZRoutedRpc.instance. ZRoutedRpc.instance.m_hold queues routed calls until Deliver
 * is called, and each such test clears it in a finally block.
 */
using System;
using System.Linq;
using Gunworks;
using UnityEngine;
using Xunit;

/// <summary>Towing gun carriages and loading them at the side (x 2000–2900, y 50).</summary>
public class CarriageTests
{
    /// <summary>
    /// Spawns a 40 m Meadows terrain patch centred on (x, 50, 0) unless ground is false, then
    /// spawns the gun prefab at that same point.
    /// </summary>
    static Gun Place(string prefab, float x, bool ground = true)
    {
        if (ground) StockWorld.SpawnTerrain(new Vector3(x, 50, 0), 40, Heightmap.Biome.Meadows);
        return World.Spawn<Gun>(prefab, new Vector3(x, 50, 0));
    }

    /// <summary>
    /// Sets the hover target, or clears it when hover is null or a destroyed component, because
    /// Unity's bool conversion treats both as false. Then holds the modifiers and the button
    /// together for exactly one Engine.Step and releases them all. Pressing Use with AltPlace
    /// therefore lands in a single frame.
    /// </summary>
    static void Press(string button, Component hover = null, params string[] held)
    {
        Player.m_localPlayer.m_hovering = hover ? hover.gameObject : null;
        foreach (var name in held.Append(button)) ZInput.SetButton(name, true);
        Engine.Step();
        foreach (var name in held.Append(button)) ZInput.SetButton(name, false);
    }

    /// <summary>
    /// Takes the first active component of type T on the gun or its children;
    /// GetComponentInChildren also checks the gun's own object.
    /// </summary>
    static T Part<T>(Gun gun) where T : Component => gun.GetComponentInChildren<T>();
    /// <summary>
    /// True when every hinge runs its motor. All over an empty set gives true, so a gun with no
    /// hinge joints counts as braked.
    /// </summary>
    static bool Braked(Gun gun) => gun.GetComponentsInChildren<HingeJoint>().All(hinge => hinge.useMotor);
    /// <summary>
    /// Counts by the item's display name (such as "Flint Bolt"), not by its prefab name.
    /// </summary>
    static int Count(Player player, string name) => player.GetInventory().CountItems(name);

    [Fact]
    public void TowingHitchesPullsAndLetsGo()
    {
        var gun = Place("solrenia_flint_ballista", 2000);
        var wagon = gun.GetComponent<Vagon>();
        var body = gun.GetComponent<Rigidbody>();
        // The grips and the loading slot sit 0.21 m outboard of the first wheel, grips on the left
        // and slot on the right. A wheel at x ±0.9, for example, puts them at -1.11 and 1.11,
        // checked to 3 decimals.
        float side = Mathf.Abs(wagon.m_wheels[0].transform.localPosition.x) + 0.21f;
        Assert.Equal(-side, Part<Grips>(gun).transform.localPosition.x, 3);
        Assert.Equal(side, Part<Slot>(gun).transform.localPosition.x, 3);
        Assert.True(wagon.m_attachPoint.localPosition == new Vector3(0, 0.68f, -2.18f));
        Assert.Equal(-1.32f, gun.m_seat.localPosition.z, 3);
        Assert.StartsWith("Tow handle", Part<Handle>(gun).GetHoverText());
        Assert.StartsWith("Gunner controls", Part<Grips>(gun).GetHoverText());
        Assert.StartsWith("Loading point · 0/1 · Ready", Part<Slot>(gun).GetHoverText());

        // The player stands 2.9 m behind the centre, just behind the attach point at z -2.18.
        var player = World.Player(new Vector3(2000, 50, -2.9f));
        Press("Use", Part<Handle>(gun));
        Assert.True(wagon.IsAttached(player));
        Assert.Equal("Towing. E lets go. Use on the gunner controls to aim.", World.LastMessage());
        // Includes inactive colliders. Low "collider" boxes below y 0.31 must be off while towing,
        // and the player's capsule must ignore the first enabled deck box.
        var skids = gun.GetComponentsInChildren<BoxCollider>(true).Where(box => box.name == "collider" && box.transform.localPosition.y < 0.31f).ToArray();
        var capsule = player.GetComponent<CapsuleCollider>();
        var deck = gun.GetComponentsInChildren<BoxCollider>().First(box => box.name == "collider" && box.enabled);
        Assert.True(skids.Length == 2 && skids.All(skid => !skid.enabled) && Physics.GetIgnoreCollision(capsule, deck));
        // The velocity is set again before every step because physics changes it between frames.
        // After 25 steps the carriage must follow at 5 m/s within ±0.5.
        for (int i = 0; i < 25; i++)
        {
            player.GetComponent<Rigidbody>().linearVelocity = new Vector3(0, 0, -5);
            Engine.Step();
        }
        Assert.InRange(body.linearVelocity.z, -5.5f, -4.5f);
        Assert.False(Braked(gun));

        // Use while hovering the grips during a tow unhitches without manning. The carriage then
        // brakes, gets a linear damping of at least 3 and turns its skids back on; 30 steps later
        // the brake and the damping are gone again.
        Press("Use", Part<Grips>(gun));
        Assert.False(wagon.IsAttached(player));
        Assert.Null(Gun.Manned);
        Assert.True(Braked(gun) && body.linearDamping >= 3f && skids.All(skid => skid.enabled) && !Physics.GetIgnoreCollision(capsule, deck));
        Engine.Step(30);
        Assert.False(Braked(gun) || body.linearDamping >= 3f);
    }

    [Fact]
    public void TowPullIsCappedRightsTheCarriageAndTurnsItsBackToThePlayer()
    {
        var gun = Place("solrenia_flint_ballista", 2060);
        var body = gun.GetComponent<Rigidbody>();
        // Rolled 20° onto one side, so the tow has to right it.
        gun.transform.rotation = Quaternion.Euler(0, 0, 20);
        var player = World.Player(new Vector3(2060, 50, -2.9f));
        Press("Use", Part<Handle>(gun));
        // Moved 2.5 m to the side, so the pull must swing the carriage round towards the player.
        player.transform.position = new Vector3(2062.5f, 50, -2.5f);
        var last = body.linearVelocity;
        for (int i = 0; i < 150; i++)
        {
            Engine.Step();
            // Checked on every step: a speed change of at most 78 × 0.02 = 1.56 m/s and a speed of
            // at most 11.5 m/s, each with a 1e-3 tolerance.
            Assert.True((body.linearVelocity - last).magnitude <= 78f * 0.02f + 1e-3f && body.linearVelocity.magnitude <= 11.5f + 1e-3f);
            last = body.linearVelocity;
        }
        // After 150 steps it is upright within 3°, and its back (-forward), flattened onto the
        // ground plane, points at the player within 10°.
        Assert.True(Vector3.Angle(gun.transform.up, Vector3.up) < 3f);
        var toPlayer = Vector3.ProjectOnPlane(player.transform.position - gun.transform.position, Vector3.up);
        Assert.True(Vector3.Angle(-gun.transform.forward, toPlayer) < 10f);
    }

    [Fact]
    public void LookingAtTheGripsWhileTowingTakesTheGunAndSecondaryAttackLoads()
    {
        var gun = Place("solrenia_flint_ballista", 2120);
        var player = World.Player(new Vector3(2120, 50, -2.9f));
        Press("Use", Part<Handle>(gun));
        player.SetLookDir(Part<Grips>(gun).transform.position - player.GetEyePoint());
        Engine.Step();
        Press("Use");
        Assert.Equal(gun, Gun.Manned);
        Assert.False(gun.GetComponent<Vagon>().IsAttached(player));
        Assert.Equal("Mouse 3 to load. E to dismount.", World.LastMessage());
        // Manning drops the hitch, and within 30 steps the carriage is braked.
        Engine.Step(30);
        Assert.True(Braked(gun));
        // Two light ammo show up as "Flint Bolt". One SecondaryAttack loads exactly one round and
        // leaves one bolt.
        World.Give(player, "solrenia_light_ammo", 2);
        Press("SecondaryAttack");
        Assert.Equal(1, gun.Rounds);
        Assert.Equal(1, Count(player, "Flint Bolt"));
    }

    [Fact]
    public void GunnerMustDismountBeforeTowingAndDismountFindsAClearExit()
    {
        var gun = Place("solrenia_flint_ballista", 2180);
        var wagon = gun.GetComponent<Vagon>();
        var player = World.Player(new Vector3(2180, 50, -2.9f));
        Press("Use", Part<Handle>(gun));
        // AltPlace held with Use mans the towed gun with no hover target at all.
        Press("Use", null, "AltPlace");
        Assert.Equal(gun, Gun.Manned);
        // While the local player mans the gun, the handle refuses with a message and leaves no
        // hitch of any kind.
        Assert.False(Part<Handle>(gun).Interact(player, false, false));
        Assert.Equal("The gunner must dismount before towing.", World.LastMessage());
        Assert.False(wagon.IsAttached());

        // A 0.5 × 3 × 1.5 m wall 1.6 m to the seat's left. Dismounting must pick the right side:
        // more than 1.5 m along transform.right, with the feet at y 50.055 within 0.01.
        var wall = new GameObject("wall").AddComponent<BoxCollider>();
        wall.transform.position = gun.m_seat.position - gun.transform.right * 1.6f;
        wall.size = new Vector3(0.5f, 3, 1.5f);
        Press("Use", Part<Grips>(gun));
        UnityEngine.Object.Destroy(wall.gameObject);
        Assert.Null(Gun.Manned);
        var exit = player.transform.position - gun.m_seat.position;
        Assert.True(Vector3.Dot(exit, gun.transform.right) > 1.5f && Mathf.Abs(player.transform.position.y - 50.055f) < 0.01f);

        // A user id written to the ZDO for another peer (999999) does not stop the player from
        // hitching once they have dismounted.
        gun.GetComponent<ZNetView>().GetZDO().Set("solrenia_flint_ballista_user", 999999L);
        Assert.True(Part<Handle>(gun).Interact(player, false, false));
        Assert.True(wagon.IsAttached(player));
    }

    [Fact]
    public void WithoutGroundTheGunnerLeavesByTheSeatsOwnOffset()
    {
        // No terrain is spawned, so the dismount point is the seat's own offset (0, 0.5, -0.8) in
        // seat space, within 0.01 m.
        var gun = Place("solrenia_flint_ballista", 2240, ground: false);
        var player = World.Player(new Vector3(2240, 50, -2.9f));
        Press("Use", Part<Grips>(gun));
        Assert.Equal(gun, Gun.Manned);
        Press("Use");
        Assert.True(Vector3.Distance(gun.m_seat.TransformPoint(new Vector3(0, 0.5f, -0.8f)), player.transform.position) < 0.01f);
    }

    [Fact]
    public void NothingActsWhileChatMenuConsoleTextInputInventoryOrRadialIsOpen()
    {
        var gun = Place("solrenia_flint_ballista", 2300);
        var wagon = gun.GetComponent<Vagon>();
        var player = World.Player(new Vector3(2300, 50, -2.9f));
        World.Give(player, "solrenia_light_ammo", 1);
        Press("Use", Part<Handle>(gun));
        // Each setter raises or lowers one open-UI flag. The finally block lowers it even when an
        // assert throws, because these flags are static and would leak into later tests.
        Action<bool>[] open = [on => Chat.instance.m_focused = on, on => Menu.s_visible = on, on => Console.s_visible = on,
            on => TextInput.s_visible = on, on => InventoryGui.s_visible = on, on => Hud.s_inRadial = on];
        foreach (var set in open)
            try
            {
                set(true);
                // With any of these open, AltPlace with Use neither mans the gun nor drops the
                // hitch.
                Press("Use", null, "AltPlace");
                Assert.True(wagon.IsAttached(player));
            }
            finally { set(false); }
        // With every flag cleared, the same input mans the gun.
        Press("Use", null, "AltPlace");
        foreach (var set in open)
            try
            {
                set(true);
                // While manned with one light ammo, an open UI blocks both loading (rounds stay 0)
                // and dismounting (the gun stays manned).
                Press("SecondaryAttack");
                Press("Use");
                Assert.Equal(gun, Gun.Manned);
                Assert.Equal(0, gun.Rounds);
            }
            finally { set(false); }
    }

    [Fact]
    public void LoadingAtTheSideAsksTheOwnerAndShowsTheLoad()
    {
        var gun = Place("solrenia_bronze_polybolos", 2360);
        var zdo = gun.GetComponent<ZNetView>().GetZDO();
        var player = World.Player(new Vector3(2361.5f, 50, 0));
        World.Give(player, "solrenia_light_ammo", 3);
        // Another peer (4242) owns the carriage, so the load becomes a routed request, and m_hold
        // keeps it queued.
        zdo.SetOwner(4242);
        ZRoutedRpc.instance.m_hold = true;
        try
        {
            // The bolt is taken from the player at once (3 → 2). A second try is refused while the
            // first request waits, with the waiting message.
            Press("Use", Part<Slot>(gun));
            Assert.Equal(2, Count(player, "Flint Bolt"));
            Assert.False(Part<Slot>(gun).Interact(player, false, false));
            Assert.Equal("Waiting for the carriage to confirm the load.", World.LastMessage());
            // The load shows only after the queued calls have been delivered twice.
            ZRoutedRpc.instance.Deliver();
            ZRoutedRpc.instance.Deliver();
        }
        finally { ZRoutedRpc.instance.m_hold = false; }
        Assert.Equal(1, gun.Rounds);
        Assert.Equal("Loaded Flint Bolt.", World.LastMessage());
        // The polybolos holds 6, so one round leaves it Ready.
        Assert.StartsWith("Loading point · 1/6 · Ready", Part<Slot>(gun).GetHoverText());
        // Interact with hold set is refused. Feed.Load, called directly with m_hold off, loads
        // immediately: 2 rounds, 1 bolt left.
        Assert.False(Part<Slot>(gun).Interact(player, true, false));
        Assert.True(gun.GetComponent<Feed>().Load(player, gun));
        Assert.Equal(2, gun.Rounds);
        Assert.Equal(1, Count(player, "Flint Bolt"));
    }

    [Fact]
    public void FullBusyAndMissingAmmoAreRefusedAndBronzeBoltsStandIn()
    {
        var ballista = Place("solrenia_flint_ballista", 2420);
        var player = World.Player(new Vector3(2421.5f, 50, 0));
        var slot = Part<Slot>(ballista);
        // With no ammo at all, the refusal names both accepted kinds.
        Assert.False(slot.Interact(player, false, false));
        Assert.Equal("You need Flint Bolts or Bronze Bolts.", World.LastMessage());
        // UseItem with a Bronze Bolt loads it in place of a Flint Bolt. The ballista holds 1, so
        // the next Interact is refused as full.
        World.Give(player, "solrenia_bronze_bolt", 2);
        Assert.True(slot.UseItem(player, player.GetInventory().GetItem("Bronze Bolt")));
        Assert.Equal("Loaded Bronze Bolt.", World.LastMessage());
        Assert.False(slot.Interact(player, false, false));
        Assert.Equal("Ammunition is full.", World.LastMessage());
        Assert.StartsWith("Loading point · 1/1 · Full", slot.GetHoverText());

        var cannon = Place("solrenia_iron_cannon", 2480);
        player.transform.position = new Vector3(2481.5f, 50, 0);
        slot = Part<Slot>(cannon);
        // The cannon takes only Heavy Ammo.
        Assert.False(slot.Interact(player, false, false));
        Assert.Equal("You need Heavy Ammo.", World.LastMessage());
        World.Give(player, "solrenia_heavy_ammo", 2);
        Assert.True(slot.Interact(player, false, false));
        // Zeroing the "<prefab>_rounds" ZDO value after a load makes the slot report Reloading.
        // The refused load takes nothing, so 1 of the 2 Heavy Ammo stays.
        cannon.GetComponent<ZNetView>().GetZDO().Set("solrenia_iron_cannon_rounds", 0);
        Assert.StartsWith("Loading point · 0/1 · Reloading", slot.GetHoverText());
        Assert.False(slot.Interact(player, false, false));
        Assert.Equal("Reloading.", World.LastMessage());
        Assert.Equal(1, Count(player, "Heavy Ammo"));
    }

    [Fact]
    public void RefusedLoadIsReturnedOrDroppedAboveAFullInventory()
    {
        var gun = Place("solrenia_flint_ballista", 2540);
        var zdo = gun.GetComponent<ZNetView>().GetZDO();
        var player = World.Player(new Vector3(2541.5f, 50, 0));
        var slot = Part<Slot>(gun);
        World.Give(player, "solrenia_light_ammo", 1);
        for (int i = 0; i < 31; i++) World.Give(player, "Wood", 50);
        // In the first pass the refused bolt goes back into the inventory. In the second the
        // inventory is full, so the same bolt is dropped instead.
        foreach (bool full in new[] { false, true })
        {
            ZRoutedRpc.instance.m_hold = true;
            try
            {
                Assert.True(slot.Interact(player, false, false));
                if (full) World.Give(player, "Wood", 50);
                // The rounds value is set to 1 before delivery, so the owner finds the carriage
                // loaded and refuses.
                zdo.Set("solrenia_flint_ballista_rounds", 1);
                ZRoutedRpc.instance.Deliver();
                ZRoutedRpc.instance.Deliver();
            }
            finally { ZRoutedRpc.instance.m_hold = false; }
            Assert.Equal("The carriage is already loaded or reloading. Ammunition returned.", World.LastMessage());
            // The rounds value goes back to 0 so the second pass's Interact is accepted again.
            zdo.Set("solrenia_flint_ballista_rounds", 0);
        }
        // After both passes no bolt is left in the inventory, and exactly one drop of stack 1 lies
        // 1 m above the player.
        Assert.Equal(0, Count(player, "Flint Bolt"));
        var drop = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single(item =>
            item.m_itemData.m_shared.m_name == "Flint Bolt" && Vector3.Distance(item.transform.position, player.transform.position + Vector3.up) < 0.01f);
        Assert.Equal(1, drop.m_itemData.m_stack);
    }

    [Fact]
    public void AnUnansweredRequestIsResentAndARepeatLoadsOnce()
    {
        var gun = Place("solrenia_bronze_polybolos", 2600);
        var zdo = gun.GetComponent<ZNetView>().GetZDO();
        var player = World.Player(new Vector3(2601.5f, 50, 0));
        World.Give(player, "solrenia_light_ammo", 2);
        // The request is sent to owner 4343, but ownership moves to 4444 before delivery.
        // Engine.Step(102) lets the unanswered request go out again.
        zdo.SetOwner(4343);
        // Cleared so that Assert.Single counts only this test's messages.
        MessageHud.instance.m_shown.Clear();
        ZRoutedRpc.instance.m_hold = true;
        try
        {
            Assert.True(Part<Slot>(gun).Interact(player, false, false));
            zdo.SetOwner(4444);
            ZRoutedRpc.instance.Deliver();
            Engine.Step(102);
            ZRoutedRpc.instance.Deliver();
            ZRoutedRpc.instance.Deliver();
        }
        finally { ZRoutedRpc.instance.m_hold = false; }
        // The resend loads exactly once: one round, one bolt used and a single "Loaded" message.
        Assert.Equal(1, gun.Rounds);
        Assert.Equal(1, Count(player, "Flint Bolt"));
        Assert.Single(MessageHud.instance.m_shown, shown => shown.Text == "Loaded Flint Bolt.");
    }
}
