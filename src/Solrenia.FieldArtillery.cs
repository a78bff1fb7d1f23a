/*
 * Registers four towable mounted guns with the Gunworks framework: an iron cannon with its own
 * heavy ammo, and, in LateArsenal, three late guns built from the already registered Maxim gun's
 * spec. The cannon's round gets a custom impact handler that adds a direct blunt hit and a falloff
 * blast. Each gun's Build delegate assembles its model, attach points and colliders on a
 * GunBuilder and adds IGunExtra components. CannonReload holds a reload deadline, kept locally and
 * mirrored into the ZDO by the owner. RepeaterAnimation spins barrels or a cylinder from the gun's
 * round count or firing flag.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Gunworks;

namespace Solrenia.FieldArtillery
{
	internal static class IronCannon
	{
		public const string Prefab = "solrenia_iron_cannon";
		private const float BlastRadius = 4.1f;

		/// <summary>
		/// Also fed to the Pak 40 in LateArsenal, so both guns share one ammo item.
		/// </summary>
		internal static readonly AmmoSpec HeavyAmmo = new AmmoSpec {
			Prefab = "solrenia_heavy_ammo", Name = "Heavy Ammo",
			Description = "Heavy shot for crew-served cannons.", Look = "BoltIron",
			Model = "heavy-ammo", Icon = "heavy-ammo", Weight = 0.65f, MaxStack = 40,
			Station = "forge", Cost = () => "Stone:1,Coal:1" };

		/// <summary>
		/// Set in Register before the impact patch is installed; Strike tells cannon shots apart by
		/// reference identity, not by equal values.
		/// </summary>
		private static RoundSpec cannonRound;

		/// <summary>
		/// The category and tints passed in are applied to the cannon's piece; the carriage holds
		/// one round at a time.
		/// </summary>
		public static void Register(IModHost host, Dictionary<string,Color> tints, Piece.PieceCategory category)
		{
			cannonRound = new RoundSpec {
				Damage = () => 1000f, Speed = 71f, Gravity = 12f, PushForce = 24f,
				DentChance = 0f, TracerLength = 3.8f, TracerWidth = .15f, CoreWidth = .05f,
				Glow = new Color(.58f,.34f,.14f), Core = new Color(.88f,.65f,.33f) };
			GunworksIntegration.Share(HeavyAmmo);
			GunworksIntegration.PatchImpact(new HarmonyMethod(typeof(IronCannon),nameof(Strike)));
			Guns.Register(host, new MountedGun {
				Prefab = Prefab, Keys = Prefab, Name = "Iron Cannon",
				Description = "Towable heavy cannon. Its single shot deals blunt damage and blasts enemies outward.",
				Icon = "cannon", Station = "forge", Category = category, Cost = () => "Iron:24,RoundLog:18,LeatherScraps:8",
				Health = 770f, Tints = tints, Build = Build,
				Carriage = new CarriageSpec { Mass = 89f, WheelMass = 7f,
					Wheel = new Vector3(.52f,.52f,.48f), WheelRadius = .52f, WheelModel = "cannon-wheel",
					CenterOfMass = new Vector3(0f,.46f,.04f), Hitch = new Vector3(0f,.31f,-.96f) },
				Traverse = new TraverseSpec { Up = 19, Down = 8, Side = 24, Speed = 51 },
				Fire = new FireSpec { RoundsPerMinute = () => 9f, Range = 63f, Spread = .7f },
				Round = cannonRound,
				Feed = new FeedSpec { Item = HeavyAmmo, RoundsPerItem = 1, Most = 1,
					Noun = "shell", Nouns = "shells", EmptyHint = "Empty. Load a shell at the side of the carriage." },
				Sounds = new SoundSpec { Shot = "maxim-shot", Tail = "cannon-tail", Voices = 2, MaxDistance = 85f } });
		}

		/// <summary>
		/// Swivel and Barrel sit on the same pivot. Parts parented to Barrel, such as the muzzle,
		/// move with it when the barrel traverses.
		/// </summary>
		private static void Build(GunBuilder builder)
		{
			Transform root = builder.Root;
			builder.Part(root, "cannon-carriage", Vector3.zero, Quaternion.identity);
			Vector3 pivot = new Vector3(0f, 1f, -.23f);
			builder.Swivel = builder.Point(root, "swivel", pivot);
			builder.Barrel = builder.Point(root, "barrel", pivot);
			builder.Part(builder.Barrel, "cannon-barrel", Vector3.zero, Quaternion.identity);
			// The bolt mesh is built once, given materials and registered as the shot model, then
			// hidden so it shows only when the presentation code uses it.
			var bolt = builder.Part(root, "heavy-ammo", Vector3.zero, Quaternion.identity);
			ArtMaterials.Apply(builder.Host, new Transform[] { bolt });
			ShotPresentation.SetModel(root, bolt, true);
			bolt.gameObject.SetActive(false);
			builder.Muzzle = builder.Point(builder.Barrel, "muzzle", new Vector3(0f,.11f,1.14f));
			builder.Seat = builder.Point(root, "seat", new Vector3(0f,.04f,-1.07f));
			builder.Handle(root, new Vector3(0f,.31f,-.91f), new Vector3(.41f,.31f,.27f));
			builder.GripsAt(builder.Swivel, new Vector3(0f,-.04f,-.53f), new Vector3(.57f,.34f,.34f));
			builder.SlotAt(root, new Vector3(.47f,.8f,-.37f), new Vector3(.34f,.4f,.35f));
			builder.Solid(root, new Vector3(0f,.42f,-.12f), new Vector3(.58f,.55f,1.64f), Quaternion.identity);
			builder.Solid(root, new Vector3(0f,.19f,-.81f), new Vector3(.49f,.33f,.27f), Quaternion.identity);
			builder.Flash = builder.Lamp(builder.Muzzle, new Color(1f,.68f,.23f), 7f, 3f);
			// Not configured, so the reload keeps the component's default of 5.5 seconds.
			root.gameObject.AddComponent<CannonReload>();
		}

		/// <summary>
		/// Returns true for any round other than the cannon's or when there is no gunner. Otherwise
		/// it returns false only when the struck collider belongs to a Character, which has already
		/// taken the direct hit.
		/// </summary>
		static bool Strike(Player gunner, Collider collider, Vector3 point, Vector3 dir, RoundSpec spec)
		{
			if (!ReferenceEquals(spec,cannonRound) || gunner == null) return true;
			var direct = collider.GetComponentInParent<IDestructible>();
			if (direct is Character target && CanHit(gunner,target)) ApplyHit(gunner,target,collider,point,dir,spec.Damage(),spec.PushForce);
			// Tracks characters already hit, since one character can own several colliders inside
			// the sphere. The direct target is skipped by reference, even when CanHit refused it.
			var hit = new HashSet<Character>();
			foreach (var other in Physics.OverlapSphere(point,BlastRadius,Gun.Mask,QueryTriggerInteraction.Collide)) {
				Character victim = other.GetComponentInParent<Character>();
				if (victim == null || ReferenceEquals(victim,direct) || !CanHit(gunner,victim) || !hit.Add(victim)) continue;
				// Linear falloff: a victim whose center is 2.05 from the impact gets fall = 1 -
				// 2.05/4.1 = 0.5, so 60 blunt and push 17. Colliders that overlap the sphere while
				// the center lies 4.1 or more away give fall 0 and are skipped.
				Vector3 delta = victim.GetCenterPoint()-point; float fall = 1f-Mathf.Clamp01(delta.magnitude/BlastRadius);
				if (fall > 0f) ApplyHit(gunner,victim,other,point,delta.normalized,120f*fall,34f*fall);
			}
			return !(direct is Character);
		}

		/// <summary>
		/// The gunner and dead characters are never hit. Other players count only when both sides
		/// have PVP enabled.
		/// </summary>
		static bool CanHit(Player gunner, Character character)
		{
			if (character == gunner || character.IsDead()) return false;
			if (BaseAI.IsEnemy(gunner,character)) return true;
			return character is Player player && player.IsPVPEnabled() && gunner.IsPVPEnabled();
		}

		/// <summary>
		/// All damage is blunt and marked ranged, with the gunner as attacker.
		/// </summary>
		static void ApplyHit(Player gunner, Character target, Collider collider, Vector3 point, Vector3 direction, float damage, float push)
		{
			var hit = new HitData{ m_point=point, m_dir=direction, m_pushForce=push, m_ranged=true, m_hitCollider=collider };
			hit.m_damage.m_blunt=damage; hit.SetAttacker(gunner); target.Damage(hit);
		}
	}

	public sealed class CannonReload : MonoBehaviour, IGunExtra
	{
		const string ReloadUntilKey="solrenia_artillery_reload_until";
		[SerializeField] float seconds=5.5f;
		ZNetView view; long localDeadline;
		/// <summary>
		/// Milliseconds, from network time when ZNet exists and from local Unity time otherwise.
		/// </summary>
		static long Now=>(long)((ZNet.instance==null ? Time.timeAsDouble : ZNet.instance.GetTimeSeconds())*1000d);
		/// <summary>
		/// The later of the synced and local deadlines wins, so the loader is held up at once and
		/// other clients follow the owner's value.
		/// </summary>
		public bool Busy=>Math.Max(view!=null && view.IsValid() ? view.GetZDO().GetLong(ReloadUntilKey,0L) : 0L,localDeadline)>Now;
		void Awake()=>view=GetComponent<ZNetView>();
		public void Configure(float duration)=>seconds=duration;
		/// <summary>
		/// With the default 5.5 seconds the deadline is Now + 5500. Only the owner writes it to the
		/// ZDO.
		/// </summary>
		public void OnLoadShow(){ localDeadline=Now+(long)(seconds*1000f); if(view!=null&&view.IsValid()&&view.IsOwner()) view.GetZDO().Set(ReloadUntilKey,localDeadline); }
		public void Tick(bool loaded){}
	}

	internal static class LateArsenal
	{
		internal const string Puckle="solrenia_silver_puckle", Gatling="solrenia_blackmetal_gatling", Maxim="bf_maxim", Pak="solrenia_flametal_pak40";
		/// <summary>
		/// The Maxim must already be registered. Its spec is looked up by reflection and edited in
		/// place, so the renamed Maxim and its ammo change wherever that spec object is used.
		/// </summary>
		public static void Register(IModHost host, Dictionary<string,Color> earlierTints, Piece.PieceCategory category)
		{
			// Guns.Find is called through AccessTools, and the private fields gun and host are
			// read from the object it returns.
			object maxim=AccessTools.Method(typeof(Guns),nameof(Guns.Find)).Invoke(null,new object[]{Maxim});
			if(maxim==null) throw new InvalidOperationException("Install the original Maxim Gun 0.2.0 to supply the Mistlands weapon.");
			Type type=maxim.GetType();
			MountedGun source=(MountedGun)AccessTools.Field(type,"gun").GetValue(maxim);
			IModHost maximHost=(IModHost)AccessTools.Field(type,"host").GetValue(maxim);
			AmmoSpec ammo=source.Feed.Item;
			ammo.Name="Light Ammo"; ammo.Description="A pack of rounds for the Puckle Gun, Gatling, and Maxim.";
			ammo.Cost=()=>"Stone:3,Coal:2"; ammo.Weight=2f; ammo.MaxStack=50;
			GunworksIntegration.Share(ammo);
			source.Name="Mistlands Maxim"; source.Category=category; source.Station="blackforge";
			source.Cost=()=>"BlackMetal:20,BlackMarble:12,Mandible:4,Softtissue:4";
			source.Fire.RoundsPerMinute=()=>300f; source.Fire.InfiniteAmmo=()=>false; source.Round.Damage=()=>80f;
			source.Feed.Noun="pack"; source.Feed.Nouns="packs"; source.Feed.EmptyHint="Empty. Load a Light Ammo pack at the side.";
			// The six listed colors overwrite the same keys from earlierTints. TryAdd then fills
			// in the Maxim's own tints only for keys still missing.
			var paints=new Dictionary<string,Color>(earlierTints){
				["olive_steel"]=new Color32(83,91,67,255),["worn_steel"]=new Color32(126,128,115,255),
				["rubber"]=new Color32(51,48,45,255),["blackmetal"]=new Color32(100,113,102,255),
				["blackwood"]=new Color32(79,66,61,255),["flametal"]=new Color32(156,110,73,255)};
			foreach(var pair in source.Tints) paints.TryAdd(pair.Key,pair.Value);
			// The Puckle and the Gatling read assets through this wrapper, while the Pak uses the
			// plain host.
			var beltHost=new MaximAmmoHost(host,maximHost);
			Guns.Register(beltHost,Make(Puckle,"puckle","Silver Puckle Gun",
				"A towable revolving flintlock. One deliberate shot per press.","forge",
				"Silver:16,RoundLog:16,Crystal:2,LeatherScraps:6",paints,category,
				new Vector3(.69f,.47f,.14f),1.19f,-1.25f,1.0f,92f,37f,Round(240,110f,1.9f,5f),ammo,8,8,3.2f,true,false,false));
			Guns.Register(beltHost,Make(Gatling,"gatling","Black Metal Gatling",
				"A hand-cranked repeating gun. Hold fire to turn the crank and keep the barrels moving.", "forge","BlackMetal:24,RoundLog:22,LinenThread:8",paints,category,
				new Vector3(.84f,.58f,.03f),1.31f,-1.25f,1.17f,115f,62f,Round(64f,148f,2.6f,1.5f),ammo,300,100,1.65f,true,true,false));
			Guns.Register(host,Make(Pak,"pak40","Flametal Pak 40",
				"A heavy, shielded direct-fire piece for precision hits. Its crew loads one shell at a time.",
				"blackforge","FlametalNew:24,BlackMetal:12,Blackwood:16,CharredBone:4",paints,category,
				new Vector3(.97f,.52f,.28f),1.13f,-1.85f,2.19f,176f,23f,Round(1650f,117f,4.4f,12f),IronCannon.HeavyAmmo,1,1,7.5f,false,false,true));
		}

		/// <summary>
		/// Derived values: wheel radius is wheel.y (Puckle .47). Rate is 525 with a crank, 8 for
		/// heavy, else 48. Spread is .2 for heavy, 1.2 with a crank, else .37. Only cranked guns
		/// get a heat spec.
		/// </summary>
		static MountedGun Make(string id,string art,string name,string description,string station,string cost,Dictionary<string,Color> paints,
			Piece.PieceCategory category,Vector3 wheel,float height,float hitch,float muzzle,float mass,float side,RoundSpec round,AmmoSpec ammo,
			int capacity,int load,float reload,bool rotating,bool crank,bool heavy)
		{
			var gun=new MountedGun {
				Prefab=id,Keys=id,Name=name,Description=description,Icon=art,Station=station,Category=category,Cost=()=>cost,Tints=paints,
				Health=heavy ? 1400f : 790f,
				Carriage=new CarriageSpec{Mass=mass,WheelMass=heavy?11f:6f,Wheel=wheel,WheelRadius=wheel.y,WheelModel=art+"-wheel",
					Hitch=new Vector3(0f,.32f,hitch),CenterOfMass=new Vector3(0f,.46f,0f)},
				Traverse=new TraverseSpec{Up=heavy?15:24,Down=10f,Side=side,Speed=heavy?36:86},
				Fire=new FireSpec{RoundsPerMinute=()=>crank?525f:heavy?8f:48f,Range=heavy?115f:88f,Spread=heavy?.2f:(crank?1.2f:.37f),MovingSpread=heavy?1.1f:3.6f},
				Round=round, Heat=crank?new HeatSpec{SteamFrom=145f,BurnFrom=215f,JamAt=260f,CoolAfter=2f}:null,
				Feed=new FeedSpec{Item=ammo,Most=capacity,RoundsPerItem=load,Noun=heavy?"shell":"pack",Nouns=heavy?"shells":"packs",
					EmptyHint=heavy?"Empty. Load Heavy Ammo at the right side.":"Empty. Load Light Ammo at the right side."},
				Sounds=new SoundSpec{Shot="maxim-shot",Tail="cannon-tail",Voices=crank?4:2,MaxDistance=heavy?105f:66f},
			};
			// The lambda captures the layout values, so each gun builds with its own art prefix,
			// sizes and reload time.
			gun.Build=builder=>Build(builder,art,height,hitch,muzzle,reload,rotating,crank,heavy);
			return gun;
		}
		/// <summary>
		/// Tracer width narrows to .075 above speed 125 (Gatling 148), otherwise .115 (Puckle 110,
		/// Pak 117). Colors above 1 give an over-bright glow.
		/// </summary>
		static RoundSpec Round(float damage,float speed,float trace,float push)=>new RoundSpec{
			Damage=()=>damage,Speed=speed,Gravity=9.8f,PushForce=push,DentChance=0f,TracerLength=trace,
			TracerWidth=speed>125f ? .075f : .115f,CoreWidth=.025f,Glow=new Color(2.7f,1.3f,.43f),Core=new Color(4.5f,3.4f,1.5f)};
		static void Build(GunBuilder builder,string art,float height,float hitch,float muzzle,float reload,bool rotating,bool crank,bool heavy)
		{
			Transform root=builder.Root; builder.Part(root,art+"-frame",Vector3.zero,Quaternion.identity);
			Vector3 pivot=new Vector3(0f,height,0f); builder.Swivel=builder.Point(root,"swivel",pivot); builder.Barrel=builder.Point(root,"barrel",pivot);
			builder.Part(builder.Barrel,art+"-head",Vector3.zero,Quaternion.identity);
			Transform rotor=null,handle=null;
			// A rotor is added only for rotating guns, and a crank handle only when crank is also
			// set. The Puckle gets a cylinder alone, the Gatling gets both.
			if(rotating) { rotor=builder.Part(builder.Barrel,art+"-rotor",Vector3.zero,Quaternion.identity); if(crank) handle=builder.Part(builder.Barrel,art+"-crank",new Vector3(.36f,0f,-.28f),Quaternion.identity); root.gameObject.AddComponent<RepeaterAnimation>().Configure(rotor,handle); }
			// The shared heavy-ammo mesh is scaled up for the heavy gun and shrunk for the others.
			var bolt=builder.Part(root,"heavy-ammo",Vector3.zero,Quaternion.identity); bolt.localScale*=heavy?1.1f:.33f;
			ArtMaterials.Apply(builder.Host,new Transform[]{bolt}); ShotPresentation.SetModel(root,bolt,heavy); bolt.gameObject.SetActive(false);
			builder.Muzzle=builder.Point(builder.Barrel,"muzzle",new Vector3(0f,0f,muzzle));
			builder.Flash=builder.Lamp(builder.Muzzle,new Color(1f,.59f,.27f),heavy?8f:5f,heavy?4f:2f);
			builder.Seat=builder.Point(root,"seat",new Vector3(0f,.06f,heavy?-1.14f:-.72f));
			builder.Handle(root,new Vector3(0f,.32f,hitch),new Vector3(heavy?1.32f:.69f,.33f,.30f));
			builder.GripsAt(builder.Swivel,new Vector3(0f,-.06f,-.62f),new Vector3(.48f,.38f,.38f));
			builder.SlotAt(root,new Vector3(heavy?.64f:.51f,height-.14f,-.18f),new Vector3(.35f,.43f,.47f));
			builder.Solid(root,new Vector3(0f,.47f,-.2f),new Vector3(heavy?1.18f:.87f,.34f,1.62f),Quaternion.identity);
			builder.Solid(root,new Vector3(0f,.17f,hitch+.18f),new Vector3(heavy?1.28f:.76f,.31f,.31f),Quaternion.identity);
			// Unlike the iron cannon, the reload time comes from Make's reload argument (3.2, 1.65
			// or 7.5 seconds).
			root.gameObject.AddComponent<CannonReload>().Configure(reload);
		}
		/// <summary>
		/// Forwards everything to this mod's host except two belt assets, which are read from the
		/// Maxim's host.
		/// </summary>
		sealed class MaximAmmoHost : IModHost
		{
			readonly IModHost ours,maxim;
			public MaximAmmoHost(IModHost ours,IModHost maxim){this.ours=ours;this.maxim=maxim;}
			public string Name=>ours.Name; public BepInEx.Logging.ManualLogSource Log=>ours.Log;
			public byte[] ReadAsset(string relative)=>relative=="meshes/maxim_belt.bfm" || relative=="icons/maxim_belt.png" ? maxim.ReadAsset(relative) : ours.ReadAsset(relative);
			public void AddPrefabs(ZNetScene scene,IEnumerable<GameObject> prefabs)=>ours.AddPrefabs(scene,prefabs);
		}
	}

	/// <summary>
	/// Drives the rotor either from the synced firing flag, when there is a crank, or from drops in
	/// the gun's round count.
	/// </summary>
	public sealed class RepeaterAnimation : MonoBehaviour, IGunExtra
	{
		[SerializeField] Transform rotor,handle;
		Gun gun;ZNetView view;float spin,angle;int previous=-1;
		public bool Busy=>false;
		internal void Configure(Transform cylinderOrBarrels,Transform crank){rotor=cylinderOrBarrels;handle=crank;}
		void Awake(){gun=GetComponent<Gun>();view=GetComponent<ZNetView>();}
		/// <summary>
		/// Resetting the angle lets the cylinder swing back to zero after a reload. Crank guns keep
		/// their angle.
		/// </summary>
		public void OnLoadShow(){if(handle==null) angle=0f;}
		/// <summary>
		/// With a crank, spin ramps toward 1 at 2.6 per second while loaded and firing, and toward
		/// 0 at 1.5 per second otherwise. The angle advances spin times 960 degrees per second,
		/// wrapped to 360, and the handle turns at -0.52 times that angle. Without a crank, each
		/// round spent since the last tick adds 45 degrees, so 8 to 6 rounds adds 90. The initial
		/// -1 keeps the first tick from turning.
		/// </summary>
		public void Tick(bool loaded)
		{
			if(rotor==null||gun==null||!view.IsValid()) return;
			int rounds=gun.Rounds;
			if(handle!=null){bool firing=loaded&&view.GetZDO().GetBool(gun.Spec.Keys+"_firing",false);spin=Mathf.MoveTowards(spin,firing?1f:0f,Time.deltaTime*(firing?2.6f:1.5f));angle=Mathf.Repeat(angle+spin*Time.deltaTime*960f,360f);handle.localRotation=Quaternion.AngleAxis(angle*-.52f,Vector3.right);}
			else if(previous>rounds) angle+=(previous-rounds)*45f;
			// The cylinder eases toward its target at up to 500 degrees per second. A cranked
			// rotor snaps to the angle each frame.
			previous=rounds; rotor.localRotation=handle==null ? Quaternion.RotateTowards(rotor.localRotation,Quaternion.AngleAxis(angle,Vector3.forward),Time.deltaTime*500f) : Quaternion.AngleAxis(angle,Vector3.forward);
		}
	}

	/// <summary>
	/// Shows the display bolt while loaded and slides it forward into place after a load.
	/// </summary>
	public sealed class LoadedBoltVisual : MonoBehaviour, IGunExtra
	{
		[SerializeField] GameObject bolt;
		[SerializeField] Transform boltTransform;
		[SerializeField] Vector3 rest;
		float loadShownUntil;
		public bool Busy=>false;
		public void Initialize(GameObject display)
		{
			bolt=display; boltTransform=display.transform; rest=boltTransform.localPosition; display.SetActive(false);
		}
		/// <summary>
		/// At load the bolt starts .5 × .23 = .115 behind its rest position and reaches rest .23
		/// seconds later.
		/// </summary>
		public void OnLoadShow()=>loadShownUntil=Time.time+.23f;
		public void Tick(bool loaded)
		{
			if(bolt==null) return;
			if(bolt.activeSelf!=loaded) bolt.SetActive(loaded);
			if(loaded) boltTransform.localPosition=rest+Vector3.back*(.5f*Mathf.Max(0f,loadShownUntil-Time.time));
		}
	}
}
