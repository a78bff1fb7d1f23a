/*
 * Tests for the seven mounted guns, checked through the hammer's build list, the prefab registry
 * and a running world. The first two tests read what registration produced: each gun's piece cost,
 * station, model parts, colliders and attached behaviours, and each ammunition's item and single
 * recipe. The remaining tests spawn a gun, a target and a player through Setup. Take seats the
 * player and aims, Press holds Attack for a number of frames, and Leave releases both. Every test
 * runs at its own x coordinate so spawned targets and blasts from one test never reach another.
 */
using System.Linq;
using Gunworks;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

public class GunTests
{
    [Fact]
    public void TheSevenGunsAreHammerPiecesEachBuiltByItsOwnBuild()
    {
        // Registration must have run before the hammer's piece list and the ObjectDB can be read.
        World.Started();
        var pieces = World.Item("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
        // Each row is prefab id, display name, crafting station, cost in "item:amount" order, icon
        // name, and the name of one child that must carry a mesh.
        foreach (var (prefab, name, station, cost, icon, part) in new[]
        {
            ("solrenia_flint_ballista", "Flint Ballista", "piece_workbench", "Wood:24,Flint:8,LeatherScraps:4", "flint-ballista", "launcher"),
            ("solrenia_bronze_polybolos", "Bronze Polybolos", "forge", "Bronze:8,RoundLog:16,LeatherScraps:6", "polybolos", "polybolos"),
            ("solrenia_iron_cannon", "Iron Cannon", "forge", "Iron:24,RoundLog:18,LeatherScraps:8", "cannon", "cannon-barrel"),
            ("solrenia_silver_puckle", "Silver Puckle Gun", "forge", "Silver:16,RoundLog:16,Crystal:2,LeatherScraps:6", "puckle", "puckle-rotor"),
            ("solrenia_blackmetal_gatling", "Black Metal Gatling", "forge", "BlackMetal:24,RoundLog:22,LinenThread:8", "gatling", "gatling-crank"),
            ("bf_maxim", "Mistlands Maxim", "blackforge", "BlackMetal:20,BlackMarble:12,Mandible:4,Softtissue:4", "maxim_belt", "maxim_belt"),
            ("solrenia_flametal_pak40", "Flametal Pak 40", "blackforge", "FlametalNew:24,BlackMetal:12,Blackwood:16,CharredBone:4", "pak40", "pak40-head"),
        })
        {
            // Single also proves that no gun is listed twice on the hammer.
            var gun = pieces.Single(p => p.name == prefab);
            var piece = gun.GetComponent<Piece>();
            // The cost is rebuilt as "item:amount" pairs in resource order, so a reordered or
            // changed requirement fails the comparison.
            Assert.Equal((name, station, cost, icon, Piece.PieceCategory.Crafting), (piece.m_name, piece.m_craftingStation.name,
                string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)), piece.m_icon.name, piece.m_category));
            Assert.False(string.IsNullOrEmpty(piece.m_description));
            // The build piece and the network prefab must be the same object, or a placed gun
            // would spawn from a different template.
            Assert.Same(gun, ZNetScene.instance.GetPrefab(prefab));
            var parts = gun.GetComponentsInChildren<Transform>(true);
            Assert.Contains(parts, t => t.name == part && t.GetComponent<MeshFilter>());
            // At least two box colliders named "collider" are needed on every gun.
            Assert.True(parts.Count(t => t.name == "collider" && t.GetComponent<BoxCollider>()) >= 2);
            var shooter = gun.GetComponent<Gun>();
            Assert.True(shooter.m_muzzle && shooter.m_seat && shooter.m_swivel && shooter.m_barrel && shooter.m_grips.GetComponent<Grips>());
            Assert.True(gun.GetComponentInChildren<Slot>(true) && gun.GetComponentInChildren<Handle>(true));
            // The flint ballista and bronze polybolos shoot bolts. Every prefab except the Maxim
            // is registered under this plug-in's prefix.
            bool ours = prefab.StartsWith("solrenia_"), bolts = part is "launcher" or "polybolos";
            // Only guns that do not shoot bolts carry a muzzle flash.
            Assert.Equal(!bolts, (bool)shooter.m_flash);
            // Bolt guns show a loaded bolt. Only this plug-in's non-bolt guns get a cannon reload,
            // which leaves out the Maxim. Only the puckle and gatling animate a repeater, and
            // every gun but the Maxim gets shot presentation.
            Assert.Equal((bolts, ours && !bolts && prefab != "bf_maxim", part is "puckle-rotor" or "gatling-crank", ours),
                ((bool)gun.GetComponent<LoadedBoltVisual>(), (bool)gun.GetComponent<CannonReload>(), (bool)gun.GetComponent<RepeaterAnimation>(), (bool)gun.GetComponent<ShotPresentation>()));
            // TowableArt: this plug-in's parts get their surfaces; the Maxim's are left as they are.
            Assert.Equal(ours, gun.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).All(m => m.mainTexture));
        }
        // The Maxim's firing spec is read back from the live prefab, so its rate, damage and feed
        // are those of the registered gun.
        var maxim = ZNetScene.instance.GetPrefab("bf_maxim").GetComponent<Gun>().Spec;
        Assert.Equal((300f, 80f, "Light Ammo", "pack"), (maxim.Fire.RoundsPerMinute(), maxim.Round.Damage(), maxim.Feed.Item.Name, maxim.Feed.Noun));
    }

    [Fact]
    public void EachAmmunitionIsOneItemWithOneRecipeHoweverManyGunsFeedIt()
    {
        World.Started();
        var db = ObjectDB.instance;
        // Each row is prefab id, display name, station, crafted amount, cost, weight and stack
        // size.
        foreach (var (prefab, name, station, amount, cost, weight, stack) in new[]
        {
            ("solrenia_light_ammo", "Flint Bolt", "piece_workbench", 10, "Wood:10,Flint:10", 0.1f, 100),
            ("solrenia_bronze_bolt", "Bronze Bolt", "forge", 10, "Wood:10,Bronze:10", 0.1f, 100),
            ("solrenia_heavy_ammo", "Heavy Ammo", "forge", 1, "Stone:1,Coal:1", 0.65f, 40),
            ("bf_maxim_belt", "Light Ammo", "forge", 1, "Stone:3,Coal:2", 2f, 50),
        })
        {
            var item = db.m_items.Single(i => i.name == prefab);
            var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal((name, weight, stack, ItemDrop.ItemData.ItemType.Ammo), (shared.m_name, shared.m_weight, shared.m_maxStackSize, shared.m_itemType));
            // Single fails if one ammunition has no recipe or has several, however many guns use
            // it.
            var recipe = db.m_recipes.Single(r => r.m_item.gameObject == item);
            Assert.Equal((station, amount, cost), (recipe.m_craftingStation.name, recipe.m_amount,
                string.Join(",", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount))));
            Assert.Same(item, ZNetScene.instance.GetPrefab(prefab));
        }
        // The Light Ammo keeps the Maxim's belt art, read through the Maxim's host.
        var belt = World.Item("bf_maxim_belt");
        // The first icon and the first mesh found under the item must both be named after the belt
        // art.
        Assert.Equal(("maxim_belt", "maxim_belt"), (belt.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].name,
            belt.GetComponentInChildren<MeshFilter>(true).sharedMesh.name));
    }

    [Fact]
    public void TheBallistaIsLoadedTakenAndFiredThroughTheAttackInput()
    {
        // The ballista stands at x = 1000 with two flint bolts in the player's inventory.
        var (gun, player, target) = Setup("solrenia_flint_ballista", 1000, "solrenia_light_ammo", 2);
        try
        {
            var bolt = gun.transform.Find("barrel/loaded-bolt").gameObject;
            Assert.False(bolt.activeSelf);
            Assert.True(gun.LoadFrom(player));
            Engine.Step();
            // Loading shows the bolt at once, pulled back behind the barrel (negative local z).
            Assert.True(bolt.activeSelf && bolt.transform.localPosition.z < 0f);
            Take(gun, player, target);
            // Once the gun is manned, the bolt sits 0.08 below the barrel's origin.
            Assert.Equal(Vector3.down * 0.08f, bolt.transform.localPosition);
            float health = target.GetHealth();
            ZInput.SetButton("Attack", true);
            Engine.Step();
            Assert.Equal(0, gun.Rounds);
            // The shot is a line renderer named "round" that starts within 3 units of the muzzle.
            var round = Object.FindObjectsOfType<LineRenderer>().Single(line => line.name == "round" && Vector3.Distance(line.transform.position, gun.m_muzzle.position) < 3f);
            Assert.True(round.transform.Find("Field Artillery projectile").gameObject.activeSelf);
            Engine.Step(30);
            // Unity's overloaded bool is false once the round has been destroyed, so after 30
            // frames the shot has landed and cleaned itself up.
            Assert.False(round);
            // A single ballista hit takes exactly 500 health.
            Assert.Equal(health - 500f, target.GetHealth());
            Assert.False(bolt.activeSelf);
            Assert.Equal("sfx_arbalest_fire_1", gun.m_voices[0].clip.name);
            // The ballista plays the arbalest fire clip with its tail voice silent.
            Assert.Equal(0f, gun.m_tail.volume);
        }
        finally { Leave(player); }
    }

    [Fact]
    public void TheIronCannonWaitsOutItsReloadThenHitsItsTargetOnceWithABurst()
    {
        var (gun, player, target) = Setup("solrenia_iron_cannon", 1150, "solrenia_heavy_ammo", 1);
        // A second greyling 2 units to the side of the target sits inside the blast radius.
        var near = World.Spawn<Character>("Greyling", target.transform.position + Vector3.right * 2f);
        near.m_health = 1000f;
        try
        {
            Assert.True(gun.LoadFrom(player));
            Take(gun, player, target);
            // 240 frames after being manned, the cannon is still reloading.
            Engine.Step(240);
            Assert.True(gun.Busy);
            // A one-frame press during the reload fires nothing, so the loaded round stays in the
            // gun.
            Press(1);
            Assert.Equal(1, gun.Rounds);
            Engine.Step(4);
            // Four more frames end the reload.
            Assert.False(gun.Busy);
            float health = target.GetHealth();
            Press(20);
            Assert.Equal(health - 1000f, target.GetHealth());
            // The bystander takes some blast damage, but never more than the 120 blast maximum.
            Assert.InRange(near.GetHealth(), 1000f - 120f, 999f);
            Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "Field Artillery cannon impact");
        }
        finally { Leave(player); }
    }

    [Fact]
    public void TheCannonBlastFallsOffLinearlyAndHitsPlayersOnlyWhenBothHavePvp()
    {
        // No ammunition is given. Damage.Strike is called directly with the cannon's round, so no
        // firing takes place.
        var (gun, player, target) = Setup("solrenia_iron_cannon", 1300, "solrenia_heavy_ammo", 0);
        var at = target.GetCenterPoint();
        var side = World.Spawn<Character>("Greyling", target.transform.position + Vector3.right * 2.05f);
        var far = World.Spawn<Character>("Greyling", target.transform.position + Vector3.back * 4.3f);
        var other = World.Spawn<Player>("Player", target.transform.position + Vector3.left);
        foreach (var c in new Character[] { side, far, other }) c.m_health = 1000f;
        // Each strike lands on the target's collider at its centre point, as if the player had
        // fired.
        void Strike() => Damage.Strike(player, target.m_collider, at, Vector3.forward, gun.Spec.Round);
        float Lost(Character c) => c.GetMaxHealth() - c.GetHealth();
        Strike();
        Assert.Equal(1000f, Lost(target));
        // Blast loss is 120 × (1 − distance / 4.1). The side greyling is 2.05 away, so it loses
        // 120 × 0.5 = 60.
        Assert.Equal(60f, Lost(side), 2);
        // 4.3 is beyond the 4.1 radius, so the far greyling takes nothing.
        Assert.Equal(0f, Lost(far));
        Assert.Equal(0f, Lost(other));
        other.SetPVP(true);
        Strike();
        // PvP on the victim alone is not enough to hurt another player.
        Assert.Equal(0f, Lost(other));
        player.SetPVP(true);
        Strike();
        // With both players flagged for PvP, the other player takes the same linear falloff,
        // measured from its own centre point.
        Assert.Equal(120f * (1f - Vector3.Distance(other.GetCenterPoint(), at) / 4.1f), Lost(other), 2);
        // This test never seats the player, so only the extra Player object needs removing.
        Object.Destroy(other.gameObject);
    }

    [Fact]
    public void PolybolosAndPuckleFireOnceAPressAndNoFasterThanTheirRate()
    {
        var (gun, player, target) = Setup("solrenia_bronze_polybolos", 1450, "solrenia_light_ammo", 5);
        try
        {
            for (int i = 0; i < 5; i++) gun.LoadFrom(player);
            Take(gun, player, target);
            // A 50-frame hold fires once, not continuously, leaving four of the five loaded bolts.
            Press(50);
            Assert.Equal(4, gun.Rounds);
            Press(3);
            Assert.Equal(3, gun.Rounds);
            // A new press straight after the last shot is held back by the fire rate.
            Press(3);
            Assert.Equal(3, gun.Rounds);
            // After 25 frames the rate allows the next press to fire.
            Engine.Step(25);
            Press(3);
            Assert.Equal(2, gun.Rounds);
        }
        finally { Leave(player); }
        (gun, player, target) = Setup("solrenia_silver_puckle", 1600, "bf_maxim_belt", 1);
        try
        {
            gun.LoadFrom(player);
            Take(gun, player, target);
            // 160 frames let the puckle finish loading from the one belt.
            Engine.Step(160);
            var cylinder = gun.transform.Find("barrel/puckle-rotor");
            Press(80);
            Assert.Equal(7, gun.Rounds);
            // One press fires one round and turns the rotor to 45 degrees about z.
            Assert.Equal(45f, cylinder.localEulerAngles.z, 1);
        }
        finally { Leave(player); }
    }

    [Fact]
    public void TheGatlingWaitsOutItsReloadAndTurnsBarrelsAndCrankOnlyWhileFiring()
    {
        var (gun, player, target) = Setup("solrenia_blackmetal_gatling", 1750, "bf_maxim_belt", 1);
        try
        {
            gun.LoadFrom(player);
            Take(gun, player, target);
            // After 50 frames the gatling is still reloading, and three frames later it is ready.
            Engine.Step(50);
            Assert.True(gun.Busy);
            Engine.Step(3);
            Assert.False(gun.Busy);
            Transform barrels = gun.transform.Find("barrel/gatling-rotor"), crank = gun.transform.Find("barrel/gatling-crank");
            var (b, c) = (barrels.localRotation, crank.localRotation);
            Press(25);
            // A 25-frame hold fires several rounds from one belt, so the remaining count falls in
            // a range instead of by exactly one.
            Assert.InRange(gun.Rounds, 95, 97);
            Assert.NotEqual(b, barrels.localRotation);
            Assert.NotEqual(c, crank.localRotation);
            // 100 idle frames let any spin-down finish. The next 10 frames must then leave the
            // rotor and crank still.
            Engine.Step(100);
            (b, c) = (barrels.localRotation, crank.localRotation);
            Engine.Step(10);
            Assert.Equal((b, c), (barrels.localRotation, crank.localRotation));
        }
        finally { Leave(player); }
    }

    private static (Gun, Player, Character) Setup(string prefab, float x, string ammo, int n)
    {
        // Height 50 keeps the scene clear of terrain, and x separates one test's layout from
        // another's.
        var at = new Vector3(x, 50f, 0f);
        var gun = World.Spawn<Gun>(prefab, at);
        // The target stands 15 units ahead with 10000 health, so no test can kill it.
        var target = World.Spawn<Character>("Greyling", at + Vector3.forward * 15f);
        target.m_health = 10000f;
        var player = World.Player(at + Vector3.right * 2f);
        // A count of zero gives the player no ammunition at all.
        if (n > 0) World.Give(player, ammo, n);
        return (gun, player, target);
    }

    private static void Take(Gun gun, Player player, Character target)
    {
        // Interacting with the gun's Grips seats the player, and the look direction is then
        // pointed from the muzzle to the target's centre.
        gun.GetComponentInChildren<Grips>().Interact(player, false, false);
        player.SetLookDir(target.GetCenterPoint() - gun.m_muzzle.position);
        // Thirty frames let the seat and aim settle before the gun is checked as the manned one.
        Engine.Step(30);
        Assert.Same(gun, Gun.Manned);
    }

    private static void Press(int frames)
    {
        ZInput.SetButton("Attack", true);
        Engine.Step(frames);
        ZInput.SetButton("Attack", false);
        // The extra frame lets the gun see Attack released, so the next Press counts as a new
        // press.
        Engine.Step();
    }

    private static void Leave(Player player)
    {
        // Leave releases the button and the seat, so a failing test never leaves a gun manned or
        // Attack held for the next test.
        ZInput.SetButton("Attack", false);
        player.StopDoodadControl();
    }
}
