/*
 * Tests for the hand-held crossbows and firearms and for the bolt magazine: their registered items
 * and recipes, how each loads and spends rounds, and the effects they spawn. The repeater keeps
 * its loaded count as a string in the item's custom data under one key, and several tests set that
 * string directly to check clamping and when a magazine is used up. Each test places its player at
 * its own offset from x = 3000 through At. Hold adds and equips a weapon, Shoot presses Attack for
 * exactly one frame, and Live and Fresh locate spawned effects and projectiles near the player.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class HandheldTests
{
    const string Magazine = "solrenia_flint_bolt_magazine", Repeater = "solrenia_flint_light_repeater";
    /// <summary>
    /// This custom-data key holds the repeater's stored chamber count, read back as a decimal
    /// string.
    /// </summary>
    const string Rounds = "solrenia.fieldartillery.magazine.rounds";

    /// <summary>
    /// The +3000 offset keeps these players well away from the mounted gun tests, which use x from
    /// 1000 to 1750.
    /// </summary>
    static Vector3 At(float x) => new Vector3(3000 + x, 50, 0);

    static ItemDrop.ItemData Hold(Player player, string id)
    {
        var weapon = player.GetInventory().AddItem(World.Item(id), 1);
        player.EquipItem(weapon);
        return weapon;
    }

    static void Shoot()
    {
        ZInput.SetButton("Attack", true);
        // The button is released in finally, so a throwing step never leaves Attack held for the
        // next shot or test.
        try { Engine.Step(); } finally { ZInput.SetButton("Attack", false); }
    }

    static int Count(Player player, string name) => player.GetInventory().CountItems(name);
    static string Tooltip(ItemDrop.ItemData item) => ItemDrop.ItemData.GetTooltip(item, 1, false, 0);

    /// <summary>
    /// Spawned effects are found by the Unity "(Clone)" suffix on their TimedDestruction object.
    /// The 30-unit radius ignores copies left behind by other tests.
    /// </summary>
    static GameObject[] Live(string name, Player near) => Object.FindObjectsOfType<TimedDestruction>()
        .Where(t => t.name == name + "(Clone)" && Vector3.Distance(t.transform.position, near.transform.position) < 30).Select(t => t.gameObject).ToArray();

    /// <summary>
    /// A projectile still within 0.01 of the eye point was spawned this frame and has not moved
    /// yet.
    /// </summary>
    static Projectile[] Fresh(Player player) => Object.FindObjectsOfType<Projectile>()
        .Where(p => Vector3.Distance(p.transform.position, player.GetEyePoint()) < 0.01f).ToArray();

    [Fact]
    public void TheEightWeaponsAndTheMagazineAreItemsWithRecipesAmmoAndModels()
    {
        World.Started();
        var bolt = World.Item("BoltIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile;
        // Each row is item id, art name, display name, station, ammo type and projectile name. An
        // empty ammo type marks the magazine-fed repeaters, and a null shot leaves the projectile
        // unchecked.
        var weapons = new (string Id, string Art, string Name, string Station, string Ammo, string Shot)[]
        {
            ("solrenia_flint_hunting_crossbow", "hunting-crossbow", "Flint Hunting Crossbow", "piece_workbench", "FieldArtillery bolts", null),
            (Repeater, "flint-light-repeater", "Flint Light Repeating Crossbow", "piece_workbench", "", bolt.name),
            ("solrenia_bronze_handcannon", "bronze-handcannon", "Bronze Hand Cannon", "forge", "FieldArtillery heavy ammo", "solrenia_handheld_ball_projectile"),
            ("solrenia_bronze_repeating_crossbow", "bronze-repeating-crossbow", "Bronze Repeating Crossbow", "forge", "", bolt.name),
            ("solrenia_iron_flintlock", "iron-flintlock", "Iron Flintlock Musket", "forge", "FieldArtillery light ammo", "solrenia_handheld_ball_projectile"),
            ("solrenia_iron_blunderbuss", "iron-blunderbuss", "Iron Blunderbuss", "forge", "FieldArtillery heavy ammo", "solrenia_handheld_pellet_projectile"),
            ("solrenia_silver_revolver", "silver-revolver", "Silver Percussion Revolver", "forge", "FieldArtillery light ammo", "solrenia_handheld_ball_projectile"),
            ("solrenia_silver_breechloading_rifle", "silver-breechloading-rifle", "Silver Breechloading Rifle", "forge", "FieldArtillery light ammo", "solrenia_handheld_ball_projectile"),
        };
        foreach (var w in weapons)
        {
            var item = World.Item(w.Id);
            var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal((w.Name, w.Ammo, w.Art), (shared.m_name, shared.m_ammoType, shared.m_icons[0].name));
            Assert.NotEqual("", shared.m_description);
            Assert.True(shared.m_damages.GetTotalDamage() > 0 && shared.m_attack.m_requiresReload);
            if (w.Shot != null) Assert.Equal(w.Shot, shared.m_attack.m_attackProjectile.name);
            Assert.Equal(w.Station, ObjectDB.instance.m_recipes.Single(r => r.m_item.gameObject == item).m_craftingStation.name);
            Assert.Same(item, ZNetScene.instance.GetPrefab(w.Id));
            var frame = item.transform.Find("attach/Field Artillery " + w.Art + "-frame");
            // Weapons firing this plug-in's own projectiles need a muzzle child on their frame,
            // while the others need a "Loaded bolt" child instead.
            Assert.NotNull(frame.Find(w.Shot?.StartsWith("solrenia") == true ? "Field Artillery muzzle" : "Loaded bolt"));
        }
        // A blunderbuss shot fires six pellets.
        Assert.Equal(6, World.Item("solrenia_iron_blunderbuss").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_projectiles);

        var magazine = World.Item(Magazine).GetComponent<ItemDrop>();
        Assert.Equal(("Flint Bolt Magazine", 20), (magazine.m_itemData.m_shared.m_name, magazine.m_itemData.m_shared.m_maxStackSize));
        Assert.Equal("piece_workbench", ObjectDB.instance.m_recipes.Single(r => r.m_item == magazine).m_craftingStation.name);
        Assert.Same(magazine.gameObject, ZNetScene.instance.GetPrefab(Magazine));
        // Each ammunition's type string is what ties it to the weapons whose ammo type matches.
        foreach (var (ammo, category) in new[] { ("solrenia_light_ammo", "bolts"), ("solrenia_bronze_bolt", "bolts"), ("bf_maxim_belt", "light ammo"), ("solrenia_heavy_ammo", "heavy ammo") })
            Assert.Equal("FieldArtillery " + category, World.Item(ammo).GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType);
    }

    [Fact]
    public void RepeaterRevolverAndBlunderbussChamberTheirRounds()
    {
        var player = World.Player(At(100));
        World.Give(player, Magazine, 2);
        var repeater = Hold(player, Repeater);
        // 200 frames let the equipped repeater load, which uses one of the two magazines and
        // stores 20 rounds.
        Engine.Step(200);
        Assert.Equal((1, "20"), (Count(player, "Flint Bolt Magazine"), repeater.m_customData[Rounds]));
        Assert.Contains("Bolts loaded <color=orange>20/20</color>", Tooltip(repeater));
        for (int shot = 1; shot <= 20; shot++)
        {
            Shoot();
            // The repeater stays loaded through 19 shots and is empty only after the 20th.
            Assert.Equal(shot < 20, player.IsWeaponLoaded());
        }
        // Repeater bolts live 3 seconds.
        Assert.Equal(3f, Fresh(player).Single().m_ttl);

        World.Give(player, "bf_maxim_belt", 7);
        Hold(player, "solrenia_silver_revolver");
        Engine.Step(200);
        for (int shot = 1; shot <= 6; shot++)
        {
            Shoot();
            // Each revolver shot takes one Light Ammo from the seven given, and the sixth shot
            // leaves it unloaded.
            Assert.Equal((shot < 6, 7 - shot), (player.IsWeaponLoaded(), Count(player, "Light Ammo")));
        }
        Assert.Equal(1.1f, Fresh(player).Single().m_ttl);

        World.Give(player, "solrenia_heavy_ammo", 1);
        Hold(player, "solrenia_iron_blunderbuss");
        Engine.Step(200);
        Shoot();
        var pellets = Fresh(player);
        Assert.Equal(6, pellets.Length);
        // All six blunderbuss pellets share the same 0.31-second lifetime.
        Assert.All(pellets, pellet => Assert.Equal(0.31f, pellet.m_ttl));
        Assert.Equal((false, 0), (player.IsWeaponLoaded(), Count(player, "Heavy Ammo")));
    }

    [Fact]
    public void ShotsReportAtTheMuzzleReloadsSoundTheirOwnAndHitsBurst()
    {
        var player = World.Player(At(200));
        var wall = new GameObject("handheld wall");
        wall.transform.position = At(200) + Vector3.forward * 8;
        // A 20 × 20 wall 8 units ahead gives the shots something to hit, so impact effects appear.
        wall.AddComponent<BoxCollider>().size = new Vector3(20, 20, 1);
        var zdo = player.GetComponent<ZNetView>().GetZDO();
        try
        {
            World.Give(player, "bf_maxim_belt", 1);
            World.Give(player, "solrenia_heavy_ammo", 1);
            Hold(player, "solrenia_silver_breechloading_rifle");
            Engine.Step();
            // Equipping the rifle starts its own reload effect and not the shared reload-start
            // sound.
            Assert.Equal((1, 0), (Live("solrenia_silver_breechloading_rifle_reload_start", player).Length, Live("sfx_reload_start", player).Length));
            Engine.Step(115);
            // After 115 more frames the reload ends with the rifle's own finish effect, again
            // without the shared sound.
            Assert.Equal((1, 0), (Live("solrenia_silver_breechloading_rifle_reload_finish", player).Length, Live("sfx_reload_done", player).Length));

            Shoot();
            var muzzle = Utils.FindChild(player.GetVisual().transform, "Field Artillery muzzle");
            // The report is spawned exactly at the muzzle found on the player's visual.
            Assert.Equal(muzzle.position, Live("solrenia_silver_breechloading_rifle_report", player).Single().transform.position);
            Engine.Step(10);
            Assert.NotEmpty(Live("solrenia_handheld_ball_impact", player));

            Hold(player, "solrenia_iron_blunderbuss");
            // The player's ZDO is given to another session before the reload-done event is fed in
            // by hand, and the blunderbuss's own finish effect still replaces the shared sound.
            zdo.SetOwner(ZDOMan.GetSessionID() + 1);
            player.GetVisual().GetComponent<AnimationEffect>().Effect(new AnimationEvent { objectReferenceParameter = ZNetScene.instance.GetPrefab("sfx_reload_done") });
            Assert.Equal((1, 0), (Live("solrenia_iron_blunderbuss_reload_finish", player).Length, Live("sfx_reload_done", player).Length));
            zdo.SetOwner(ZDOMan.GetSessionID());

            Engine.Step(200);
            Shoot();
            Engine.Step(10);
            Assert.NotEmpty(Live("solrenia_handheld_pellet_impact", player));
        }
        finally
        {
            // Ownership is given back here as well, so a failure above does not leave the player
            // owned by another session.
            zdo.SetOwner(ZDOMan.GetSessionID());
            Object.Destroy(wall);
        }
    }

    [Fact]
    public void AMagazineIsSpentOnlyWhenTheChambersAreEmpty()
    {
        var player = World.Player(At(300));
        var repeater = Hold(player, Repeater);
        Engine.Step(200);
        // With no magazine in the inventory, the repeater cannot load.
        Assert.False(player.IsWeaponLoaded());

        World.Give(player, Magazine, 1);
        // Two stored rounds are enough to count as loaded, so the new magazine is left unopened.
        repeater.m_customData[Rounds] = "2";
        Engine.Step();
        Assert.Equal((true, 1), (player.IsWeaponLoaded(), Count(player, "Flint Bolt Magazine")));
        Shoot();
        Shoot();
        Assert.False(player.IsWeaponLoaded());
        Engine.Step(200);
        // A magazine is opened only once both stored rounds are spent, refilling the count to 20.
        Assert.Equal((true, 0, "20"), (player.IsWeaponLoaded(), Count(player, "Flint Bolt Magazine"), repeater.m_customData[Rounds]));
    }

    [Fact]
    public void StoredChamberCountsAreClampedToTheCapacity()
    {
        var player = World.Player(At(400));
        var repeater = Hold(player, Repeater);
        repeater.m_customData[Rounds] = "-3";
        // The tooltip clamps a negative count to 0 and one above capacity to 20.
        Assert.Contains("0/20", Tooltip(repeater));
        repeater.m_customData[Rounds] = "25";
        Assert.Contains("20/20", Tooltip(repeater));
        Engine.Step();
        Shoot();
        // The clamp also applies when firing: 25 stored rounds behave as 20, and one shot leaves
        // 19.
        Assert.Equal((true, "19"), (player.IsWeaponLoaded(), repeater.m_customData[Rounds]));
    }

    [Fact]
    public void TheResetIsKeptOnlyInTheShotsFrame()
    {
        var player = World.Player(At(500));
        var repeater = Hold(player, Repeater);
        repeater.m_customData[Rounds] = "5";
        Engine.Step();
        Shoot();
        Assert.True(player.IsWeaponLoaded());
        // The extra step moves past the frame of the shot. Only after that does ResetLoadedWeapon
        // unload the repeater, even though four rounds remain stored.
        Engine.Step();
        player.ResetLoadedWeapon();
        Assert.False(player.IsWeaponLoaded());
    }

    [Fact]
    public void RegistrationRunTwiceAddsNothingTwice()
    {
        World.Started();
        // Copying the DB onto itself and waking the scene again make registration run a second
        // time on the same instances.
        ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        ZNetScene.instance.Awake();
        var ids = new[] { Magazine, Repeater, "solrenia_iron_blunderbuss", "solrenia_silver_revolver", "solrenia_handheld_ball_projectile",
            "solrenia_handheld_pellet_projectile", "solrenia_iron_flintlock_report", "solrenia_handheld_ball_impact" };
        foreach (var id in ids)
            Assert.Single(ZNetScene.instance.m_prefabs, prefab => prefab.name == id);
        // Only the first four ids are items with recipes. The rest are projectiles and effects
        // that exist only as prefabs.
        foreach (var id in ids.Take(4))
        {
            Assert.Single(ObjectDB.instance.m_items, item => item.name == id);
            Assert.Single(ObjectDB.instance.m_recipes, recipe => recipe.m_item.name == id);
        }
    }
}
