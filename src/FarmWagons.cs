/*
 * Adds three towable farm wagons built from the stock cart and runs their field work. Apply
 * installs Harmony patches. Register runs once both the object database and the scene are up; it
 * builds each prefab a single time into an inactive holder, then adds it to the hammer's build
 * menu and to the scene. Other patches rewrite the hover text, gate towing on build access, and
 * turn a towing player's secondary attack into a raise/lower toggle. Each placed wagon carries a
 * FarmWagon. It keeps the lowered state in a shared ZDO bool and shows that state on every client.
 * On the owner it turns forward travel into evenly spaced rows of plowing, sowing or harvesting.
 */
using System;
using System.Collections.Generic;
using Gunworks;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
	internal static class FarmWagons
	{
		/// <summary>
		/// Row count and spacing are shared with FarmWagonArt, so the modelled row parts and the
		/// worked points line up.
		/// </summary>
		internal const int Rows = 6;
		internal const float RowSpacing = 1.8f;
		internal const string DeployedKey = "solrenia.fieldartillery.farm.deployed";
		/// <summary>
		/// Order matters: Register casts each index to FarmImplement and VerifyWorkingWagon indexes
		/// back by implement. Capacity must be 0 or a multiple of 8, because the container is made
		/// 8 wide.
		/// </summary>
		private static readonly Design[] Designs =
		{
			new Design("solrenia_bronze_plow", "Bronze Plow",
				"Cuts six parallel rows of cultivated soil.", 8, 28, 12, 0),
			new Design("solrenia_bronze_sower", "Bronze Seed Wagon",
				"Plants six rows from the first seed stack in its hopper.", 10, 32, 16, 24),
			new Design("solrenia_bronze_combine", "Bronze Combine Wagon",
				"Harvests mature field crops directly into its cargo.", 14, 38, 20, 48)
		};
		private static Transform prefabs;
		private static IModHost host;

		internal static void Apply(string id, IModHost modHost)
		{
			host = modHost;
			Harmony harmony = new Harmony(id);
			// Each postfix added through this helper runs with Priority.Last, after other
			// postfixes on the same method.
			void Patch(Type type, string target, string method) =>
				harmony.Patch(AccessTools.Method(type, target),
					postfix: new HarmonyMethod(typeof(FarmWagons), method) { priority = Priority.Last });
			Patch(typeof(ObjectDB), "CopyOtherDB", nameof(Register));
			Patch(typeof(ObjectDB), "Awake", nameof(Register));
			// Register is hooked from both sides because it needs ZNetScene and ObjectDB together
			// and returns early until both exist, whichever wakes last.
			Patch(typeof(ZNetScene), "Awake", nameof(RegisterScene));
			Patch(typeof(Vagon), "GetHoverText", nameof(HitchPrompt));
			// A prefix with very high priority, so the secondary-attack input can be consumed
			// before SetControls acts on it.
			harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)),
				prefix: new HarmonyMethod(typeof(FarmWagons), nameof(ToggleWork)) { priority = Priority.VeryHigh });
			// A Harmony prefix that returns false skips Vagon.Interact, which is how towing gets
			// refused.
			harmony.Patch(AccessTools.Method(typeof(Vagon), nameof(Vagon.Interact)),
				prefix: new HarmonyMethod(typeof(FarmWagons), nameof(CheckTowAccess)));
			FarmCrops.Apply(harmony);
			FarmSoil.Apply(harmony);
		}

		private static void RegisterScene()
		{
			if (ObjectDB.instance != null)
			{
				Register(ObjectDB.instance);
			}
		}

		private static void Register(ObjectDB __instance)
		{
			ZNetScene scene = ZNetScene.instance;
			ItemDrop hammer = __instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>();
			List<GameObject> menu = hammer?.m_itemData.m_shared.m_buildPieces?.m_pieces;
			GameObject stock = scene == null ? null : scene.GetPrefab("Cart");
			if (stock == null || menu == null)
			{
				return;
			}
			// Wagons use the forge from the hammer menu as their crafting station; without it
			// nothing is registered.
			CraftingStation forge = menu.Find(piece => piece.name == "forge")?.GetComponent<CraftingStation>();
			if (forge == null)
			{
				return;
			}
			FarmCrops.ReadCultivator(__instance);
			FarmSoil.ReadCultivator(__instance);
			// Unity's null check also catches a destroyed holder. Because the holder is inactive,
			// clones under it stay inactive and their Awake waits until a placed copy is
			// instantiated. DontDestroyOnLoad keeps the prefabs across scene loads.
			if (!prefabs)
			{
				GameObject holder = new GameObject("Bronze farming wagon prefabs");
				holder.SetActive(false);
				UnityEngine.Object.DontDestroyOnLoad(holder);
				prefabs = holder.transform;
			}
			for (int i = 0; i < Designs.Length; i++)
			{
				Design design = Designs[i];
				// Each step is guarded, so repeated calls build a prefab once and never add it
				// twice to the menu or the scene.
				if (design.Prefab == null)
				{
					design.Prefab = Build(__instance, stock, forge, (FarmImplement)i, design);
				}
				if (!menu.Contains(design.Prefab))
				{
					menu.Add(design.Prefab);
				}
				if (scene.GetPrefab(design.Id) != design.Prefab)
				{
					host.AddPrefabs(scene, new[] { design.Prefab });
				}
			}
		}

		private static GameObject Build(ObjectDB db, GameObject stock, CraftingStation station,
			FarmImplement implement, Design design)
		{
			// Costs are refunded on deconstruction through m_recover.
			Piece.Requirement Cost(string item, int count) =>
				new Piece.Requirement { m_resItem = db.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = count, m_recover = true };
			GameObject clone = UnityEngine.Object.Instantiate(stock, prefabs, false);
			clone.name = design.Id;
			Piece piece = clone.GetComponent<Piece>();
			piece.m_name = design.Name;
			piece.m_description = design.Description;
			piece.m_category = Piece.PieceCategory.Crafting;
			piece.m_craftingStation = station;
			piece.m_resources = new[] { Cost("Bronze", design.Bronze), Cost("Wood", design.Wood), Cost("BronzeNails", design.Nails) };

			Vagon vagon = clone.GetComponent<Vagon>();
			vagon.m_name = design.Name;
			vagon.m_baseMass = 14f;
			vagon.m_itemWeightMassFactor = 0.065f;
			vagon.m_playerExtraPullMass = 0f;
			vagon.m_detachDistance = 3.7f;
			vagon.m_attachPoint.localPosition = new Vector3(vagon.m_attachPoint.localPosition.x, 0.68f, vagon.m_attachPoint.localPosition.z);
			// Stock load visuals are hidden and dropped from the list so they don't show inside
			// the new model.
			foreach (Vagon.LoadData load in vagon.m_loadVis)
			{
				if (load.m_gameobject != null)
				{
					load.m_gameobject.SetActive(false);
				}
			}
			vagon.m_loadVis.Clear();
			// The plow has no storage, so its container is destroyed and cleared. The others get
			// grids 8 wide: 24 / 8 = 3 rows for the sower and 48 / 8 = 6 for the combine.
			if (design.Capacity == 0)
			{
				UnityEngine.Object.Destroy(vagon.m_container);
				vagon.m_container = null;
			}
			else
			{
				vagon.m_container.m_width = 8;
				vagon.m_container.m_height = design.Capacity / 8;
				vagon.m_container.m_name = implement == FarmImplement.Sower ? "Seed Hopper" : "Harvest Cargo";
			}
			FarmWagonArt.Build(db, vagon, implement, out Transform fixture, out Transform reel);
			clone.AddComponent<CarriageControls>();
			clone.AddComponent<FarmWagon>().Configure(implement, fixture, reel);
			return clone;
		}

		internal static bool VerifyWorkingWagon(long sender, ZDOID id, FarmImplement implement, Vector3 target)
		{
			ZDO zdo = ZDOMan.instance.GetZDO(id);
			// Accepts a wagon only if its ZDO exists, is owned by sender, has the implement's
			// design prefab and lies within 20 m of target, compared squared as 400.
			return zdo != null && zdo.GetOwner() == sender &&
				zdo.GetPrefab() == Designs[(int)implement].Id.GetStableHashCode() &&
				(zdo.GetPosition() - target).sqrMagnitude <= 20f * 20f;
		}

		/// <summary>
		/// True only outside no-build locations and where the ward check passes for the given
		/// radius.
		/// </summary>
		internal static bool Access(Vector3 position, float radius = 0f) =>
			!Location.IsInsideNoBuildLocation(position) && PrivateArea.CheckAccess(position, radius, false, false);

		private static bool CheckTowAccess(Vagon __instance, Humanoid character, bool hold)
		{
			// Checks only a plain, non-hold interaction by the local player with a farm wagon; in
			// every other case Interact runs.
			return hold || __instance.GetComponent<FarmWagon>() == null || character != Player.m_localPlayer
				|| Access(__instance.transform.position);
		}

		private static void HitchPrompt(Vagon __instance, ref string __result)
		{
			FarmWagon wagon = __instance.GetComponent<FarmWagon>();
			if (wagon == null)
			{
				return;
			}
			bool attached = Player.m_localPlayer != null && CarriageControls.CurrentTow(Player.m_localPlayer) == __instance;
			// Replaces the whole hover text with the name, the tow or unhitch key and the
			// implement state. The raise/lower key is added only while this player tows the wagon.
			__result = Localization.instance.Localize(__instance.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " +
				(attached ? "Unhitch" : "Tow wagon") + "\n" + (wagon.Deployed ? "Implement lowered" : "Implement raised") +
				(attached ? "\n[<color=yellow><b>$KEY_SecondaryAttack</b></color>] Raise or lower" : ""));
		}

		private static void ToggleWork(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
		{
			if (__instance != Player.m_localPlayer || (!secondaryAttack && !secondaryAttackHold))
			{
				return;
			}
			Vagon wagon = CarriageControls.CurrentTow(__instance);
			FarmWagon implement = wagon == null ? null : wagon.GetComponent<FarmWagon>();
			if (implement == null || CarriageControls.InputBlocked())
			{
				return;
			}
			// Only the press toggles; a hold is just swallowed.
			if (secondaryAttack)
			{
				implement.Toggle(__instance);
			}
			// Both flags are cleared even when only the hold was set, so a player towing a farm
			// wagon never attacks with secondary.
			secondaryAttack = secondaryAttackHold = false;
		}

		internal static string TowHint(Vagon wagon)
		{
			// Returns raw $KEY tokens and leaves localizing to the caller.
			return wagon.GetComponent<FarmWagon>() == null
				? "Towing hauler. $KEY_Use lets go."
				: "Towing farm wagon. $KEY_SecondaryAttack raises or lowers the implement. $KEY_Use lets go.";
		}

		private sealed class Design
		{
			internal readonly string Id;
			internal readonly string Name;
			internal readonly string Description;
			internal readonly int Bronze;
			internal readonly int Wood;
			internal readonly int Nails;
			internal readonly int Capacity;
			internal GameObject Prefab;

			public Design(string id, string name, string description, int bronze, int wood, int nails, int capacity)
			{
				Id = id; Name = name; Description = description; Bronze = bronze;
				Wood = wood; Nails = nails; Capacity = capacity;
			}
		}
	}

	public sealed class FarmWagon : MonoBehaviour
	{
		/// <summary>
		/// These fields are serialized so the values Configure sets on the prefab carry into every
		/// instantiated wagon.
		/// </summary>
		[SerializeField] private FarmImplement implement;
		[SerializeField] private Transform fixture;
		[SerializeField] private Transform reel;
		private Vagon wagon;
		private ZNetView view;
		private Quaternion reelRest;
		private Vector3 lastPosition;
		private readonly Vector3[] row = new Vector3[FarmWagons.Rows];
		private readonly List<Vector3> soil = new List<Vector3>(FarmWagons.Rows);
		private float advance;
		private float spin;
		private float nextCollect;
		private float nextNotice;
		private float lastHeading;
		private bool tracking;
		private bool visibleLowered;

		/// <summary>
		/// Read from the ZDO each time, so every client sees the owner's setting; false while the
		/// view is not valid.
		/// </summary>
		internal bool Deployed => view != null && view.IsValid() && view.GetZDO().GetBool(FarmWagons.DeployedKey);

		internal void Configure(FarmImplement kind, Transform part, Transform rotating)
		{
			implement = kind;
			fixture = part;
			reel = rotating;
		}

		private void Awake()
		{
			view = GetComponent<ZNetView>();
			wagon = GetComponent<Vagon>();
			if (reel != null)
			{
				reelRest = reel.localRotation;
			}
			// Starts raised; Update then lowers the fixture if the ZDO says so.
			MoveFixture(false);
		}

		private void Update()
		{
			if (fixture == null || view == null || !view.IsValid())
			{
				return;
			}
			// Runs on every client, so remote wagons follow the shared state.
			if (visibleLowered != Deployed)
			{
				MoveFixture(Deployed);
			}
			if (reel != null && visibleLowered)
			{
				float speed = GetComponent<Rigidbody>().linearVelocity.magnitude;
				// Spins 130 degrees per metre travelled, so at 2 m/s the reel turns 260 degrees a
				// second, wrapped into 0 to 360.
				spin = Mathf.Repeat(spin + speed * 130f * Time.deltaTime, 360f);
				reel.localRotation = reelRest * Quaternion.Euler(spin, 0f, 0f);
			}
		}

		private void MoveFixture(bool down)
		{
			visibleLowered = down;
			// Raised is a 23-degree pitch about x; lowered is level.
			fixture.localRotation = Quaternion.Euler(down ? 0f : -23f, 0f, 0f);
		}

		internal void Toggle(Player driver)
		{
			if (!view.IsValid() || !view.IsOwner() || !wagon.IsAttached(driver))
			{
				return;
			}
			bool next = !Deployed;
			view.GetZDO().Set(FarmWagons.DeployedKey, next);
			// Clearing tracking makes the next FixedUpdate reseed, so distance driven before the
			// toggle is not counted.
			tracking = false;
			driver.Message(MessageHud.MessageType.Center, next ? "Implement lowered" : "Implement raised");
		}

		private void FixedUpdate()
		{
			// All field work runs only on the owner of the wagon's ZDO.
			if (!view.IsValid() || !view.IsOwner())
			{
				tracking = false;
				return;
			}
			Inventory cargo = wagon.m_container == null ? null : wagon.m_container.GetInventory();
			// The combine collects every 0.16 s whether it is lowered or towed, but not while its
			// container is in use.
			if (implement == FarmImplement.Combine && Time.time >= nextCollect && !wagon.m_container.IsInUse())
			{
				nextCollect = Time.time + 0.16f;
				FarmCrops.Collect(view.GetZDO().m_uid, transform.position, cargo);
			}
			Player driver = Player.m_localPlayer;
			if (!Deployed || driver == null || !wagon.IsAttached(driver) || (wagon.m_container != null && wagon.m_container.IsInUse()))
			{
				tracking = false;
				return;
			}
			// forward points from the wagon to the hitch; body is a point 1.9 m behind the wagon
			// centre along that line, where the work is sampled.
			Vector3 forward = Vector3.ProjectOnPlane(wagon.m_attachPoint.position - transform.position, Vector3.up).normalized;
			Vector3 body = transform.position - forward * 1.9f;
			float heading = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
			// The first tracked step only seeds position and heading.
			if (!tracking)
			{
				tracking = true;
				lastPosition = body;
				advance = 0f;
				lastHeading = heading;
				return;
			}
			Vector3 step = Vector3.ProjectOnPlane(body - lastPosition, Vector3.up);
			Vector3 sample = lastPosition;
			lastPosition = body;
			float traveled = Vector3.Dot(step, forward);
			float turned = Mathf.Abs(Mathf.DeltaAngle(lastHeading, heading));
			lastHeading = heading;
			// A turn of over 18 degrees or a jump of over 2 m in one step drops any partial
			// distance.
			if (turned > 18f || step.sqrMagnitude > 4f)
			{
				advance = 0f;
				return;
			}
			// Only forward travel counts: at least 0.002 m, at least 75% of the step along
			// forward, and the driver moving forward at 0.16 m/s or more. lastPosition has already
			// moved, so skipped steps are never counted later.
			if (traveled < 0.002f || traveled < step.magnitude * 0.75f ||
				Vector3.Dot(driver.GetVelocity(), forward) < 0.16f)
			{
				return;
			}
			// The plow cuts a row every 0.8 m; the sower and combine work every 1.8 m.
			float spacing = implement == FarmImplement.Plow ? 0.8f : 1.8f;
			advance += traveled;
			if (advance < spacing)
			{
				return;
			}
			// Places the row line where spacing was reached, between sample and body. With advance
			// at 0.85 after a 0.15 step and spacing 0.8, the overshoot of 0.05 gives t = 1/3 back
			// toward sample. The remainder carries over to the next row.
			Vector3 center = Vector3.Lerp(body, sample, (advance - spacing) / traveled);
			advance -= spacing;
			// across is the wagon's right, and offsets of (i - 2.5) * 1.8 give -4.5 to 4.5 m,
			// matching the model.
			Vector3 across = Vector3.Cross(Vector3.up, forward);
			for (int i = 0; i < row.Length; i++)
			{
				row[i] = center + across * ((i - (row.Length - 1) * 0.5f) * FarmWagons.RowSpacing);
			}
			switch (implement)
			{
				case FarmImplement.Plow:
					soil.Clear();
					foreach (Vector3 target in row)
					{
						// Only grounded, uncultivated points the player may build at within 0.7 m
						// are kept, and they go out together in one Cultivate call for this wagon.
						if (FarmSoil.TryGround(target, out Vector3 point, out Heightmap heightmap) &&
							!heightmap.IsCultivated(point) && FarmWagons.Access(point, 0.7f))
						{
							soil.Add(point);
						}
					}
					FarmSoil.Cultivate(view.GetZDO().m_uid, soil);
					break;
				case FarmImplement.Sower:
					// One seed item serves the whole row. Each row point needs stack left and the
					// item still in the cargo, and one seed is taken for each successful sow.
					ItemDrop.ItemData seed = FarmCrops.FirstSeed(cargo, out Plant crop);
					if (seed == null)
					{
						Notice(driver, "Add seeds to the hopper.");
						break;
					}
					foreach (Vector3 target in row)
					{
						if (seed.m_stack > 0 && cargo.ContainsItem(seed) && FarmCrops.Sow(target, driver, seed, crop))
						{
							cargo.RemoveItem(seed, 1);
						}
					}
					break;
				case FarmImplement.Combine:
					FarmCrops.Harvest(view.GetZDO().m_uid, center, forward, cargo);
					if (cargo.GetEmptySlots() == 0)
						Notice(driver, "Harvest cargo has no free slots.");
					break;
			}
		}

		private void Notice(Player driver, string message)
		{
			// One four-second cooldown is shared by every message.
			if (Time.time < nextNotice)
				return;
			nextNotice = Time.time + 4f;
			driver.Message(MessageHud.MessageType.Center, message);
		}
	}
}
