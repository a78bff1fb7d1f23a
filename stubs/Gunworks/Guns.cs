// Working replacement of the Gunworks gun framework (ralbevik.gunworks 0.1.0): the registry, the BepInEx plug-in
// that builds every registered gun when ObjectDB and ZNetScene wake, the ammunition items and the gun prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Gunworks
{
    public static partial class Guns
    {
        private static readonly List<Registration> All = new List<Registration>();

        /// <summary>Keeps the gun; it is built when ObjectDB and ZNetScene wake. A prefab registered again replaces the earlier one.</summary>
        public static void Register(IModHost host, MountedGun gun)
        {
            int at = All.FindIndex(known => known.Prefab == gun.Prefab);
            if (at >= 0) All[at] = new Registration(host, gun);
            else All.Add(new Registration(host, gun));
        }

        public static object Find(string prefab) => All.LastOrDefault(known => known.Prefab == prefab);

        internal static MountedGun Spec(string prefab) => All.LastOrDefault(known => known.Prefab == prefab)?.Gun;

        internal static void BuildAll(ObjectDB db, ZNetScene scene)
        {
            var holder = new GameObject("Gunworks prefabs");
            holder.SetActive(false);
            var vanilla = db.m_items.ToArray();
            var materials = new Dictionary<string, Material>();
            foreach (var registration in All.ToList()) registration.Build(db, scene, vanilla, holder.transform, materials);
        }

        internal static PieceTable Hammer(ObjectDB db) =>
            db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        internal static CraftingStation Station(ObjectDB db, string name) =>
            Hammer(db).m_pieces.Select(piece => piece ? piece.GetComponent<CraftingStation>() : null).FirstOrDefault(station => station && station.name == name);

        /// <summary>Parses "Item:N,Item:N"; unknown items are logged and left out.</summary>
        internal static Piece.Requirement[] Requirements(ObjectDB db, IModHost host, string cost) =>
            (cost ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(part => part.Split(':')).Select(pair =>
            {
                var item = db.GetItemPrefab(pair[0].Trim());
                if (item) return new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = int.Parse(pair[1]), m_recover = true };
                host.Log.LogWarning($"Unknown cost item {pair[0]}.");
                return null;
            }).Where(requirement => requirement != null).ToArray();

        internal sealed partial class Registration
        {
            private readonly IModHost host;
            private readonly MountedGun gun;

            internal Registration(IModHost host, MountedGun gun)
            {
                this.host = host;
                this.gun = gun;
            }

            internal string Prefab => gun.Prefab;
            internal MountedGun Gun => gun;

            internal void Build(ObjectDB db, ZNetScene scene, GameObject[] vanilla, Transform holder, Dictionary<string, Material> materials)
            {
                var ammo = new Ammo(host, gun.Feed.Item, 1f);
                ammo.Ensure(vanilla, holder, materials);
                ammo.Register(db, Station(db, gun.Feed.Item.Station));
                var prefab = Gunworks.Prefab.Build(host, gun, db, holder);
                var pieces = Hammer(db).m_pieces;
                pieces.RemoveAll(piece => piece && piece.name == prefab.name);
                pieces.Add(prefab);
                host.AddPrefabs(scene, new[] { prefab });
                host.Log.LogInfo($"Gunworks built {gun.Prefab}.");
            }
        }
    }

    [BepInEx.BepInPlugin("ralbevik.gunworks", "Gunworks", "0.1.0")]
    public partial class GunworksPlugin : BepInEx.BaseUnityPlugin
    {
        private static ObjectDB builtDb;
        private static ZNetScene builtScene;

        private void Awake()
        {
            var harmony = new Harmony("ralbevik.gunworks");
            var woke = new HarmonyMethod(typeof(GunworksPlugin), nameof(Woke));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"), postfix: woke);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"), postfix: woke);
        }

        /// <summary>Builds once both exist, in either order, and again for a new ObjectDB or ZNetScene.</summary>
        private static void Woke()
        {
            var db = ObjectDB.instance;
            var scene = ZNetScene.instance;
            if (!db || !scene || (db == builtDb && scene == builtScene)) return;
            builtDb = db;
            builtScene = scene;
            Guns.BuildAll(db, scene);
        }
    }

    /// <summary>One gun's ammunition item and its recipe.</summary>
    public partial class Ammo
    {
        private static readonly System.Reflection.MethodInfo Clone = AccessTools.Method(typeof(object), "MemberwiseClone");
        private static readonly System.Reflection.MethodInfo UpdateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        private readonly IModHost host;
        private readonly float scale;
        private ObjectDB registered;

        public Ammo(IModHost host, AmmoSpec spec, float scale)
        {
            this.host = host;
            this.scale = scale;
            Spec = spec;
        }

        public AmmoSpec Spec { get; }
        public GameObject Item { get; set; }

        /// <summary>Clones the spec's Look item from the vanilla items into this ammo item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject Ensure(IEnumerable<GameObject> vanilla, Transform holder, Dictionary<string, Material> materials)
        {
            if (Item) return Item;
            var look = vanilla.FirstOrDefault(item => item && item.name == Spec.Look);
            if (!look)
            {
                host.Log.LogError($"No item {Spec.Look} to make {Spec.Prefab} from.");
                return null;
            }
            var made = Object.Instantiate(look, holder);
            made.name = Spec.Prefab;
            var data = made.GetComponent<ItemDrop>().m_itemData;
            var shared = data.m_shared = (ItemDrop.ItemData.SharedData)Clone.Invoke(data.m_shared, null);
            shared.m_name = Spec.Name;
            shared.m_description = Spec.Description;
            shared.m_weight = Spec.Weight;
            shared.m_maxStackSize = Spec.MaxStack;
            shared.m_icons = new[] { Files.Icon(host, Spec.Icon) };
            shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            data.m_dropPrefab = made;
            var (mesh, slots) = Files.Mesh(host, Spec.Model);
            var filter = made.GetComponentInChildren<MeshFilter>(true);
            if (!filter)
            {
                var model = new GameObject("model");
                model.transform.SetParent(made.transform, false);
                filter = model.AddComponent<MeshFilter>();
            }
            filter.sharedMesh = mesh;
            filter.transform.localScale *= scale;
            var renderer = filter.GetComponent<MeshRenderer>();
            if (!renderer) renderer = filter.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = slots.Select(slot => materials.TryGetValue(slot, out var known) ? known
                : materials[slot] = new Material(Shader.Find("Standard")) { name = slot }).ToArray();
            return Item = made;
        }

        /// <summary>Adds the item and its recipe (one item a craft) at the station, and the item to ZNetScene; once an ObjectDB.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Register(ObjectDB db, CraftingStation station)
        {
            if (!Item || registered == db) return;
            registered = db;
            if (!db.m_items.Contains(Item)) db.m_items.Add(Item);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + Spec.Prefab;
            recipe.m_item = Item.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_craftingStation = station;
            recipe.m_resources = Guns.Requirements(db, host, Spec.Cost?.Invoke());
            db.m_recipes.Add(recipe);
            UpdateRegisters.Invoke(db, null);
            if (ZNetScene.instance) host.AddPrefabs(ZNetScene.instance, new[] { Item });
        }
    }

    public static partial class Prefab
    {
        /// <summary>Builds the gun's prefab under the inactive holder: a towable carriage piece carrying Gun, Feed and Flight.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Build(IModHost host, MountedGun gun, ObjectDB db, Transform holder)
        {
            var root = new GameObject(gun.Prefab);
            root.transform.SetParent(holder, false);
            root.AddComponent<ZNetView>();
            var piece = root.AddComponent<Piece>();
            piece.m_name = gun.Name;
            piece.m_description = gun.Description;
            piece.m_icon = Files.Icon(host, gun.Icon);
            piece.m_category = gun.Category;
            piece.m_craftingStation = Guns.Station(db, gun.Station);
            piece.m_resources = Guns.Requirements(db, host, gun.Cost?.Invoke());
            root.AddComponent<WearNTear>().m_health = gun.Health;
            var carriage = gun.Carriage;
            var body = root.AddComponent<Rigidbody>();
            body.mass = carriage.Mass;
            body.centerOfMass = carriage.CenterOfMass;
            var builder = new GunBuilder(host, gun, root.transform);
            var vagon = root.AddComponent<Vagon>();
            vagon.m_name = gun.Name;
            vagon.m_attachPoint = builder.Point(root.transform, "attach", carriage.Hitch);
            vagon.m_detachDistance = 2f;
            vagon.m_wheels = new[] { -1f, 1f }.Select(side =>
            {
                var wheel = builder.Point(root.transform, side < 0 ? "wheel_left" : "wheel_right",
                    new Vector3(side * carriage.Wheel.x, carriage.Wheel.y, carriage.Wheel.z));
                var wheelBody = wheel.gameObject.AddComponent<Rigidbody>();
                wheelBody.mass = carriage.WheelMass;
                var hinge = wheel.gameObject.AddComponent<HingeJoint>();
                hinge.connectedBody = body;
                hinge.axis = Vector3.right;
                builder.Part(wheel, carriage.WheelModel, Vector3.zero, Quaternion.Euler(0, side < 0 ? 180f : 0f, 0));
                return wheelBody;
            }).ToArray();
            var shooter = root.AddComponent<Gun>();
            shooter.m_prefab = gun.Prefab;
            root.AddComponent<Feed>();
            root.AddComponent<Flight>().gun = root.transform;
            gun.Build?.Invoke(builder);
            shooter.m_seat = builder.Seat;
            shooter.m_grips = builder.Grips;
            shooter.m_swivel = builder.Swivel;
            shooter.m_barrel = builder.Barrel;
            shooter.m_muzzle = builder.Muzzle;
            shooter.m_flash = builder.Flash;
            return root;
        }
    }

    /// <summary>What a gun's Build gets: makes parts, points and controls under the prefab root.</summary>
    public partial class GunBuilder
    {
        private readonly MountedGun gun;
        private readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        public GunBuilder(IModHost host, MountedGun gun, Transform root)
        {
            Host = host;
            Root = root;
            this.gun = gun;
        }

        public Transform Root { get; }
        public IModHost Host { get; }
        public Transform Swivel { get; set; }
        public Transform Barrel { get; set; }
        public Transform Muzzle { get; set; }
        public Transform Seat { get; set; }
        public Light Flash { get; set; }
        public Transform Grips { get; private set; }

        public Transform Part(Transform parent, string model, Vector3 position, Quaternion rotation = default)
        {
            var (mesh, slots) = Files.Mesh(Host, model);
            var part = Point(parent, model, position);
            part.localRotation = Turn(rotation);
            part.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.gameObject.AddComponent<MeshRenderer>().sharedMaterials = slots.Select(Material).ToArray();
            return part;
        }

        public Transform Point(Transform parent, string name, Vector3 position)
        {
            var point = new GameObject(name).transform;
            point.SetParent(parent, false);
            point.localPosition = position;
            return point;
        }

        /// <summary>A muzzle lamp, off until a shot flashes it.</summary>
        public Light Lamp(Transform parent, Color color, float range, float intensity)
        {
            var light = Point(parent, "flash", Vector3.zero).gameObject.AddComponent<Light>();
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.enabled = false;
            return light;
        }

        public Transform Handle(Transform parent, Vector3 center, Vector3 size) => Control<Handle>(parent, "handle", center, size);
        public Transform GripsAt(Transform parent, Vector3 center, Vector3 size) => Grips = Control<Grips>(parent, "grips", center, size);
        public Transform SlotAt(Transform parent, Vector3 center, Vector3 size) => Control<Slot>(parent, "slot", center, size);

        public Transform Solid(Transform parent, Vector3 center, Vector3 size, Quaternion rotation = default)
        {
            var solid = Point(parent, "collider", center);
            solid.localRotation = Turn(rotation);
            solid.gameObject.AddComponent<BoxCollider>().size = size;
            return solid;
        }

        private Transform Control<T>(Transform parent, string name, Vector3 center, Vector3 size) where T : Component
        {
            var control = Point(parent, name, center);
            var box = control.gameObject.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = true;
            control.gameObject.AddComponent<T>();
            return control;
        }

        private static Quaternion Turn(Quaternion rotation) => rotation.Equals(default(Quaternion)) ? Quaternion.identity : rotation;

        private Material Material(string slot)
        {
            if (materials.TryGetValue(slot, out var known)) return known;
            var material = materials[slot] = new Material(Shader.Find("Standard")) { name = slot };
            if (gun.Tints != null && gun.Tints.TryGetValue(slot, out var tint)) material.color = tint;
            return material;
        }
    }
}
