/*
 * Tests the farm wagons (plow, seed wagon and combine), each hitched and driven by the local
 * player on its own 40 m terrain patch. A wagon is hitched by pressing Use while hovering it, its
 * implement is lowered with SecondaryAttack, and it is pulled by setting the player's velocity
 * every frame. The plow's work reaches the terrain compiler's view through the FA_CultivateRows
 * RPC, and a crop is harvested through FA_CombineCrop on its own view. Several tests send these
 * calls by hand to check which wagon, owner, distance and packet are accepted.
 */
using System.Collections.Generic;
using System.Linq;
using Solrenia.FieldArtillery;
using UnityEngine;
using Xunit;

/// <summary>Farm wagons in x 5000–5900: each test on its own terrain patch 40 m wide, top at y 40.</summary>
public class FarmTests
{
    /// <summary>
    /// The player spawns 2 m ahead of the wagon in +z and hovers it. Use hitches it, and
    /// SecondaryAttack lowers the implement unless lower is false.
    /// </summary>
    static (Player, Vagon) Tow(string prefab, Vector3 at, bool lower = true)
    {
        var player = World.Player(at + new Vector3(0f, 0f, 2f));
        var wagon = World.Spawn<Vagon>(prefab, at);
        player.m_hovering = wagon.gameObject;
        Press("Use");
        if (lower) Press("SecondaryAttack");
        return (player, wagon);
    }

    static void Press(string button)
    {
        ZInput.SetButton(button, true);
        // The button is released in finally, so a throwing step cannot leave it held for later
        // tests.
        try { Engine.Step(); } finally { ZInput.SetButton(button, false); }
    }

    /// <summary>
    /// Sets 3 m/s along +z before every step, so over 150 frames the pull keeps a steady heading.
    /// </summary>
    static void Walk(Player player, int frames)
    {
        var body = player.GetComponent<Rigidbody>();
        for (int i = 0; i < frames; i++) { body.linearVelocity = new Vector3(0f, 0f, 3f); Engine.Step(); }
    }

    static Vector3 Patch(float x, Heightmap.Biome biome = Heightmap.Biome.Meadows)
    {
        World.Started();
        var at = new Vector3(x, 40f, 0f);
        // The patch's top lies at y 40, the same height as the returned point.
        StockWorld.SpawnTerrain(at, 40f, biome);
        return at;
    }

    /// <summary>
    /// Samples a 39 × 39 grid at 1 m spacing (-19…19 on x and z) around the point, 1521 points in
    /// all, and counts the cultivated ones.
    /// </summary>
    static int Cultivated(Vector3 at) =>
        Enumerable.Range(-19, 39).SelectMany(x => Enumerable.Range(-19, 39).Select(z => at + new Vector3(x, 0f, z)))
            .Count(point => Heightmap.FindHeightmap(point).IsCultivated(point));

    static T Place<T>(Vector3 position) where T : Component
    {
        // A bare object named after T and carrying only that component, placed at the given
        // position.
        var go = new GameObject(typeof(T).Name);
        go.transform.position = position;
        return go.AddComponent<T>();
    }

    static ItemDrop.ItemData Stack(Inventory inventory, string prefab, int amount, int x, int y)
    {
        // Clones the prefab's item data and puts the copy straight into the inventory's list at
        // the given grid slot. Two stacks of the same seed therefore stay separate. The clone is
        // returned so a test can read its m_stack afterwards.
        var item = World.Item(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        (item.m_stack, item.m_dropPrefab, item.m_gridPos) = (amount, World.Item(prefab), new Vector2i { x = x, y = y });
        inventory.GetAllItems().Add(item);
        return item;
    }

    [Fact]
    public void WagonsAreForgePiecesThatTowAndRaiseOrLowerTheirImplement()
    {
        World.Started();
        // All three wagons must be Hammer pieces built at the forge. The plow has no container,
        // while the sower and the combine carry 8 × 3 and 8 × 6 holds.
        var pieces = World.Item("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
        var names = new[] { "solrenia_bronze_plow", "solrenia_bronze_sower", "solrenia_bronze_combine" };
        var wagons = names.Select(name => pieces.Find(piece => piece.name == name)).ToArray();
        Assert.Equal(new[] { "Bronze Plow", "Bronze Seed Wagon", "Bronze Combine Wagon" }, wagons.Select(w => w.GetComponent<Piece>().m_name));
        Assert.All(wagons, w => Assert.Equal("$forge", w.GetComponent<Piece>().m_craftingStation.m_name));
        Assert.Equal("Bronze,Wood,BronzeNails", string.Join(",", wagons[2].GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name)));
        Assert.Null(wagons[0].GetComponent<Vagon>().m_container);
        (string, int, int) Hold(GameObject wagon)
        {
            var hold = wagon.GetComponent<Container>();
            return (hold.m_name, hold.m_width, hold.m_height);
        }
        Assert.Equal(("Seed Hopper", 8, 3), Hold(wagons[1]));
        Assert.Equal(("Harvest Cargo", 8, 6), Hold(wagons[2]));

        var (player, combine) = Tow("solrenia_bronze_combine", Patch(5000f), lower: false);
        Assert.True(combine.IsAttached(player));
        Assert.Contains("Towing farm wagon.", World.LastMessage());
        Assert.Contains("Unhitch\nImplement raised", combine.GetHoverText());
        // The frame's rotation and the ZDO's DeployedKey bool show the lowered state, and the reel
        // turns only while the wagon is pulled.
        var frame = combine.transform.Find("Farming equipment/Lowering frame");
        var reel = frame.Find("Harvest reel");
        var raised = frame.localRotation;
        Press("SecondaryAttack");
        Assert.Equal("Implement lowered", World.LastMessage());
        Assert.True(combine.GetComponent<ZNetView>().GetZDO().GetBool(FarmWagons.DeployedKey));
        Assert.NotEqual(raised, frame.localRotation);
        var rest = reel.localRotation;
        Walk(player, 20);
        Assert.NotEqual(rest, reel.localRotation);
        Assert.Contains("Implement lowered", combine.GetHoverText());
    }

    [Fact]
    public void BuildProtectionStopsTheTow()
    {
        var at = Patch(5050f);
        // A ward at the patch centre with the plow 3 m away, so the hitch is refused. The finally
        // block removes the ward from the shared scene.
        var ward = Place<PrivateArea>(at);
        try
        {
            var (player, plow) = Tow("solrenia_bronze_plow", at + new Vector3(0f, 0f, 3f), lower: false);
            Assert.False(plow.IsAttached(player));
        }
        finally { Object.Destroy(ward.gameObject); }
    }

    [Fact]
    public void PlowCultivatesGroundAsItIsPulled()
    {
        var at = Patch(5100f);
        var compiler = Heightmap.FindHeightmap(at).GetAndCreateTerrainCompiler().GetComponent<ZNetView>().GetZDO();
        // The compiler's ZDO belongs to another peer (4242). Its TCData must still fill in, and
        // grass resets must rise.
        compiler.SetOwner(4242L);
        int resets = ClutterSystem.instance.m_grassResets.Count;
        var (player, _) = Tow("solrenia_bronze_plow", at);
        Walk(player, 150);
        // (4.5, 4) lies under the outermost row, which sits at x 4.5.
        Assert.True(Heightmap.FindHeightmap(at).IsCultivated(at + new Vector3(4.5f, 0f, 4f)));
        // More than 60 of the 1521 samples.
        Assert.True(Cultivated(at) > 60);
        Assert.NotEqual("", compiler.GetString("TCData"));
        Assert.True(ClutterSystem.instance.m_grassResets.Count > resets);
    }

    [Fact]
    public void SeedWagonSowsFromTheFirstSeedStackInTheHopper()
    {
        var at = Patch(5200f);
        // The plow goes first to cultivate the strip, then the sower is hitched at the same start.
        var (player, _) = Tow("solrenia_bronze_plow", at);
        Walk(player, 150);
        var (driver, sower) = Tow("solrenia_bronze_sower", at);
        var hopper = sower.m_container.GetInventory();
        // The list order is (3,1), (1,0), (5,0), (0,0), but the draw comes from (1,0). That is the
        // lowest seed slot by row and then by column; Wood at (0,0) is skipped as no seed. Only
        // that stack shrinks, by one per plant.
        var later = Stack(hopper, "TurnipSeeds", 5, 3, 1);
        var first = Stack(hopper, "TurnipSeeds", 40, 1, 0);
        var last = Stack(hopper, "TurnipSeeds", 5, 5, 0);
        Stack(hopper, "Wood", 1, 0, 0);
        int plants = Object.FindObjectsOfType<Plant>().Length;
        Walk(driver, 100);
        int sown = Object.FindObjectsOfType<Plant>().Length - plants;
        Assert.True(sown >= 12, $"sown {sown}");
        Assert.Equal((5, 40 - sown, 5), (later.m_stack, first.m_stack, last.m_stack));
    }

    [Fact]
    public void SeedWagonWithoutSeedsAsksForThemEveryFourSeconds()
    {
        var (driver, _) = Tow("solrenia_bronze_sower", Patch(5250f));
        Walk(driver, 200);
        // After 200 frames the last two messages are the lowering and a single reminder to add
        // seeds.
        Assert.Equal(new[] { "Implement lowered", "Add seeds to the hopper." }, MessageHud.instance.m_shown.TakeLast(2).Select(m => m.Text));
    }

    [Fact]
    public void CombineHarvestsRipeCropsIntoItsCargo()
    {
        var at = Patch(5300f);
        // Four turnips at x 0 or 2.7 and z 3…6. The last one belongs to another peer, so its pick
        // goes through its owner.
        var crops = Enumerable.Range(0, 4).Select(i => World.Spawn<Pickable>("Pickable_Turnip", at + new Vector3(2.7f * (i % 2), 0f, 3f + i))).ToList();
        crops[3].GetComponent<ZNetView>().GetZDO().SetOwner(4242L);
        var loose = World.Spawn<ItemDrop>("Turnip", at + new Vector3(-2f, 0f, 2f));
        var (player, combine) = Tow("solrenia_bronze_combine", at);
        var cargo = combine.m_container.GetInventory();
        Walk(player, 150);
        // A loose turnip drop beside the path is not picked up or destroyed. The cargo ends with
        // exactly the 4 harvested turnips.
        Assert.True(loose);
        Assert.Equal("True,True,True,True", string.Join(",", crops.Select(c => c.GetPicked())));
        Assert.Equal(4, cargo.CountItems("Turnip"));
    }

    static ZDOID Id(Component wagon) => wagon.GetComponent<ZNetView>().GetZDO().m_uid;

    [Fact]
    public void TerrainAndCropOwnersCheckTheWagonAndThePacket()
    {
        var at = Patch(5400f);
        var map = Heightmap.FindHeightmap(at);
        var rows = map.GetAndCreateTerrainCompiler().GetComponent<ZNetView>();
        var plow = World.Spawn<Vagon>("solrenia_bronze_plow", at);
        var other = World.Spawn<Vagon>("solrenia_bronze_plow", at + new Vector3(5f, 0f, 0f));
        other.GetComponent<ZNetView>().GetZDO().SetOwner(4242L);
        var sower = World.Spawn<Vagon>("solrenia_bronze_sower", at);
        var far = World.Spawn<Vagon>("solrenia_bronze_plow", at + new Vector3(-10f, 0f, -15f));
        // Sends the given wagon's id, a count, then the same point count times. The point's z
        // differs per case, so an earlier call cannot have cultivated it already.
        bool Plowed(Vagon wagon, float z, int count = 1)
        {
            var point = at + new Vector3(0f, 0f, z);
            var packet = new ZPackage();
            packet.Write(Id(wagon));
            packet.Write(count);
            for (int i = 0; i < count; i++) packet.Write(point);
            rows.InvokeRPC("FA_CultivateRows", packet);
            return map.IsCultivated(point);
        }
        // Refused in turn: a plow owned by another peer, a seed wagon, a packet of 7 points, and a
        // plow about 28.8 m from the point (dx 10, dz 27). Accepted: the local plow 8 m away with
        // one point.
        Assert.False(Plowed(other, -8f));
        Assert.False(Plowed(sower, -4f));
        Assert.False(Plowed(plow, 4f, 7));
        Assert.False(Plowed(far, 12f));
        Assert.True(Plowed(plow, 8f));

        var crop = World.Spawn<Pickable>("Pickable_Turnip", at + new Vector3(3f, 0f, 0f));
        var combine = World.Spawn<Vagon>("solrenia_bronze_combine", at + new Vector3(6f, 0f, 0f));
        // The crop is picked only when the call names a combine; naming the plow leaves it
        // standing.
        crop.GetComponent<ZNetView>().InvokeRPC("FA_CombineCrop", Id(plow));
        Assert.False(crop.GetPicked());
        crop.GetComponent<ZNetView>().InvokeRPC("FA_CombineCrop", Id(combine));
        Assert.True(crop.GetPicked());
    }

    [Fact]
    public void PlowLaysSixRowsEveryEightTenthsAndNothingAcrossJumpsOrSharpTurns()
    {
        var at = Patch(5500f);
        var packets = new List<Vector3[]>();
        // Register writes into the view's table by name hash, so this handler replaces the wagon's
        // one. It records each packet's points relative to the patch after skipping the ZDOID and
        // reading the count.
        Heightmap.FindHeightmap(at).GetAndCreateTerrainCompiler().GetComponent<ZNetView>().Register<ZPackage>("FA_CultivateRows", (_, packet) =>
        {
            packet.ReadZDOID();
            packets.Add(Enumerable.Range(0, packet.ReadInt()).Select(_ => packet.ReadVector3() - at).ToArray());
        });
        var (player, plow) = Tow("solrenia_bronze_plow", at);
        // Kinematic, so Drive sets the plow's pose exactly instead of pulling it.
        plow.GetComponent<Rigidbody>().isKinematic = true;
        // Puts the plow's centre 1.9 m ahead of (x, z) along the heading and the player where the
        // joint holds it. It then gives the player 3 m/s along the heading and runs one step.
        void Drive(float z, float yaw = 0f, float x = 0f)
        {
            var heading = Quaternion.Euler(0f, yaw, 0f);
            plow.transform.SetPositionAndRotation(at + new Vector3(x, 0f, z) + heading * Vector3.forward * 1.9f, heading);
            player.transform.position = plow.m_attachPoint.position - plow.m_attachOffset;
            player.GetComponent<Rigidbody>().linearVelocity = heading * Vector3.forward * 3f;
            Engine.Step();
        }
        // Steps of 0.25 m from 0 to 1.5 give one row set at 0.8. The 2.5 m jump to 4 restarts the
        // count, so the next set is at 4.8. The 5.6 set would fall in the 30° turn at 5.75, which
        // gives none.
        foreach (float z in new[] { 0f, 0.25f, 0.5f, 0.75f, 1f, 1.25f, 1.5f, 4f, 4.25f, 4.5f, 4.75f, 5f, 5.25f, 5.5f }) Drive(z);
        Drive(5.75f, 30f);
        Assert.Equal(new[] { 0.8f, 4.8f }, packets.Select(points => Mathf.Round(points.Average(p => p.z) * 100f) / 100f));
        // Six rows 1.8 m apart, at ±0.9, ±2.7 and ±4.5 across the plow.
        Assert.All(packets, points => Assert.Equal(new[] { -4.5f, -2.7f, -0.9f, 0.9f, 2.7f, 4.5f }, points.Select(p => Mathf.Round(p.x * 100f) / 100f)));

        // A gentle curve of 12 m radius, 0.25 m a step, turns 41 degrees in all: a row set still every 0.8 m.
        packets.Clear();
        // 35 poses with an arc of 8.5 m. Row sets at every 0.8 m give 10 packets and 9 gaps. Each
        // gap is a chord of 0.8 m of arc at radius 12, about 0.7998 m, which rounds to 0.80.
        for (int i = 0; i <= 34; i++)
        {
            float angle = i * 0.25f / 12f;
            Drive(6f + 12f * Mathf.Sin(angle), angle * Mathf.Rad2Deg, 12f - 12f * Mathf.Cos(angle));
        }
        var centers = packets.Select(points => points.Aggregate(Vector3.zero, (sum, p) => sum + p) / points.Length).ToArray();
        Assert.Equal(Enumerable.Repeat(0.8f, 9), centers.Skip(1).Select((c, i) => Mathf.Round(Vector3.Distance(c, centers[i]) * 100f) / 100f));
    }

    [Fact]
    public void SowingNeedsTheCropsBiomeOpenSkyAndSpace()
    {
        var meadow = Patch(5600f);
        var swamp = Patch(5650f, Heightmap.Biome.Swamp);
        var player = World.Player(meadow);
        var plant = ZNetScene.instance.GetPrefab("sapling_turnip").GetComponent<Plant>();
        var seed = World.Item("TurnipSeeds").GetComponent<ItemDrop>().m_itemData;
        bool Sown(Vector3 point, string neighbour = null, Vector3 offset = default)
        {
            // Cultivates the point directly under a fresh plow's id, spawns a neighbour prefab at
            // the offset if one is given, then tries to sow.
            FarmSoil.Cultivate(Id(World.Spawn<Vagon>("solrenia_bronze_plow", point)), new List<Vector3> { point });
            if (neighbour != null) World.Spawn<Transform>(neighbour, point + offset);
            return FarmCrops.Sow(point, player, seed, plant);
        }
        // Sowing fails in Swamp, under a workbench 3 m overhead, and beside a sapling 0.7 m away.
        // It succeeds on bare meadow. The meadow cases sit 6 m apart in z so they do not
        // interfere.
        Assert.False(Sown(swamp));
        Assert.False(Sown(meadow + new Vector3(0f, 0f, -6f), "piece_workbench", Vector3.up * 3f));
        Assert.False(Sown(meadow + new Vector3(0f, 0f, 6f), "sapling_turnip", Vector3.right * 0.7f));
        Assert.True(Sown(meadow));
    }

    [Fact]
    public void CombineLeavesCropsThatDoNotFitStanding()
    {
        var at = Patch(5700f);
        var crop = World.Spawn<Pickable>("Pickable_Turnip", at + new Vector3(0.9f, 0f, 3f));
        var (player, combine) = Tow("solrenia_bronze_combine", at);
        // 48 stacks of Wood, laid out by i % 8 and i / 8, fill every slot of the 8 × 6 cargo.
        for (int i = 0; i < 48; i++) Stack(combine.m_container.GetInventory(), "Wood", 50, i % 8, i / 8);
        Walk(player, 120);
        Assert.False(crop.GetPicked());
        Assert.Equal("Harvest cargo has no free slots.", World.LastMessage());
    }

    [Fact]
    public void CombineGathersItsDropsOnlyWithinReachAndWhileTheCargoIsClosed()
    {
        var at = Patch(5800f);
        var combine = World.Spawn<Vagon>("solrenia_bronze_combine", at);
        var cargo = combine.m_container.GetInventory();
        var crop = World.Spawn<Pickable>("Pickable_Turnip", at + new Vector3(0f, 0f, 10f));
        // The combine is not hitched; the call alone makes the crop's drop. Nothing reaches the
        // cargo while it is in use, nor while the combine stands 30 m from the crop. Once it is
        // back 10 m away and closed, exactly one turnip is gathered.
        combine.m_container.SetInUse(true);
        crop.GetComponent<ZNetView>().InvokeRPC("FA_CombineCrop", Id(combine));
        Engine.Step(10);
        combine.m_container.SetInUse(false);
        combine.transform.position = at - new Vector3(0f, 0f, 20f);
        Engine.Step(10);
        Assert.Equal(0, cargo.CountItems("Turnip"));
        combine.transform.position = at;
        Engine.Step(10);
        Assert.Equal(1, cargo.CountItems("Turnip"));
    }
}
