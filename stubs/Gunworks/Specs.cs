// Working replacement of the Gunworks gun framework (ralbevik.gunworks 0.1.0): the spec classes a gun plug-in
// fills in, the mod host that reads its assets and adds its prefabs, and the asset readers (icons, .bfm meshes).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace Gunworks
{
    public partial interface IModHost
    {
        string Name { get; }
        ManualLogSource Log { get; }
        byte[] ReadAsset(string relative);
        void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs);
    }

    /// <summary>A plug-in's host: assets are files relative to its folder.</summary>
    public partial class FolderHost : IModHost
    {
        private static readonly System.Reflection.FieldInfo NamedPrefabs = HarmonyLib.AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private readonly string folder;

        public FolderHost(string id, ManualLogSource logger, string folder)
        {
            Name = id;
            Log = logger;
            this.folder = folder;
        }

        public string Name { get; }
        public ManualLogSource Log { get; }
        public byte[] ReadAsset(string relative) => File.ReadAllBytes(Path.Combine(folder, relative));

        public void AddPrefabs(ZNetScene scene, IEnumerable<GameObject> prefabs)
        {
            var named = (Dictionary<int, GameObject>)NamedPrefabs.GetValue(scene);
            foreach (var prefab in prefabs.ToList())
            {
                if (!prefab || scene.GetPrefab(prefab.name) == prefab) continue;
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                named[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    public partial interface IGunExtra
    {
        bool Busy { get; }
        void OnLoadShow();
        void Tick(bool loaded);
    }

    public partial class MountedGun
    {
        public string Prefab, Keys, Name, Description, Icon, Station;
        public Piece.PieceCategory Category;
        public Func<string> Cost;
        public float Health = 500f;
        public Dictionary<string, Color> Tints = new Dictionary<string, Color>();
        public Action<GunBuilder> Build;
        public CarriageSpec Carriage;
        public TraverseSpec Traverse;
        public FireSpec Fire;
        public RoundSpec Round;
        public FeedSpec Feed;
        public SoundSpec Sounds;
        public HeatSpec Heat;
    }

    public partial class AmmoSpec
    {
        public string Prefab, Name, Description, Look, Model, Icon, Station;
        public float Weight = 0.1f;
        public int MaxStack = 100;
        public Func<string> Cost;
    }

    public partial class CarriageSpec
    {
        public float Mass = 60f, WheelMass = 5f, WheelRadius = 0.5f;
        public Vector3 Wheel, Hitch, CenterOfMass;
        public string WheelModel;
    }

    public partial class TraverseSpec
    {
        /// <summary>Degrees up, down and to either side; Speed in degrees a second.</summary>
        public float Up, Down, Side, Speed;
    }

    public partial class FireSpec
    {
        public Func<float> RoundsPerMinute;
        public Func<bool> InfiniteAmmo;
        /// <summary>Range in metres; spreads in degrees (MovingSpread while the carriage rolls).</summary>
        public float Range = 50f, Spread, MovingSpread;
    }

    public partial class RoundSpec
    {
        public Func<float> Damage;
        public float Speed = 40f, Gravity, PushForce, DentChance, TracerLength = 1f, TracerWidth = 0.05f, CoreWidth = 0.02f;
        public Color Glow = Color.white, Core = Color.white;
    }

    public partial class FeedSpec
    {
        public AmmoSpec Item;
        public int RoundsPerItem = 1, Most = 1;
        public string Noun = "round", Nouns = "rounds", EmptyHint = "Empty.";
    }

    public partial class SoundSpec
    {
        public string Shot, Tail;
        public int Voices = 1;
        public float MaxDistance = 50f;
    }

    public partial class HeatSpec
    {
        /// <summary>Heat is one a shot; it jams at JamAt until it falls below SteamFrom, and cools after CoolAfter idle seconds.</summary>
        public float SteamFrom, BurnFrom, JamAt, CoolAfter;
    }

    public static partial class Files
    {
        private static readonly Dictionary<(IModHost, string), (Mesh, string[])> Meshes = new Dictionary<(IModHost, string), (Mesh, string[])>();

        public static Sprite Icon(IModHost host, string name)
        {
            var texture = new Texture2D(2, 2);
            ImageConversion.LoadImage(texture, host.ReadAsset("icons/" + name + ".png"));
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>Reads meshes/NAME.bfm: "v x y z u v" vertices, "s slot" starts a submesh, "t a b c" triangles.</summary>
        public static (Mesh mesh, string[] slots) Mesh(IModHost host, string name)
        {
            if (Meshes.TryGetValue((host, name), out var known)) return known;
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var slots = new List<string>();
            var triangles = new List<List<int>>();
            using (var reader = new StringReader(System.Text.Encoding.UTF8.GetString(host.ReadAsset("meshes/" + name + ".bfm"))))
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    var word = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    float F(int i) => float.Parse(word[i], CultureInfo.InvariantCulture);
                    switch (word.FirstOrDefault())
                    {
                        case "v": vertices.Add(new Vector3(F(1), F(2), F(3))); uv.Add(new Vector2(F(4), F(5))); break;
                        case "s": slots.Add(word[1]); triangles.Add(new List<int>()); break;
                        case "t": triangles.Last().AddRange(word.Skip(1).Take(3).Select(int.Parse)); break;
                    }
                }
            var mesh = new Mesh { name = name, vertices = vertices.ToArray(), uv = uv.ToArray(), subMeshCount = slots.Count };
            for (int i = 0; i < slots.Count; i++) mesh.SetTriangles(triangles[i].ToArray(), i);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return Meshes[(host, name)] = (mesh, slots.ToArray());
        }
    }
}
