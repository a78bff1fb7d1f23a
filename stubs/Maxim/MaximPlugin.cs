// Working replacement of the Maxim Gun plug-in (ralbevik.maxim 0.2.0): registers the towable bf_maxim machine
// gun and its ammunition belt with Gunworks, using its own art (meshes/maxim_belt.bfm, icons/maxim_belt.png).
using System.Collections.Generic;
using BepInEx;
using Gunworks;
using UnityEngine;

namespace Maxim
{
    [BepInPlugin("ralbevik.maxim", "Maxim Gun", "0.2.0")]
    [BepInDependency("ralbevik.gunworks")]
    public partial class MaximPlugin : BaseUnityPlugin
    {
        private const string Art = "maxim_belt";

        private void Awake()
        {
            var host = new FolderHost("ralbevik.maxim", Logger, System.IO.Path.GetDirectoryName(Info.Location));
            var belt = new AmmoSpec
            {
                Prefab = "bf_maxim_belt", Name = "Maxim Belt", Description = "A cloth belt of rifle cartridges for the Maxim.",
                Look = "BoltIron", Model = Art, Icon = Art, Weight = 1.5f, MaxStack = 20, Station = "forge", Cost = () => "Iron:2,Coal:4"
            };
            Guns.Register(host, new MountedGun
            {
                Prefab = "bf_maxim", Keys = "bf_maxim", Name = "Maxim Gun", Description = "A water-cooled machine gun on a wheeled carriage.",
                Icon = Art, Category = Piece.PieceCategory.Misc, Station = "forge", Cost = () => "Iron:30,Wood:12,LeatherScraps:6",
                Health = 600f,
                Tints = new Dictionary<string, Color>
                {
                    ["olive_steel"] = new Color32(92, 99, 70, 255), ["gunmetal"] = new Color32(60, 62, 64, 255),
                    ["brass"] = new Color32(181, 148, 72, 255)
                },
                Build = Build,
                Carriage = new CarriageSpec
                {
                    Mass = 70f, WheelMass = 6f, WheelRadius = 0.45f, Wheel = new Vector3(0.55f, 0.45f, -0.1f), WheelModel = Art,
                    Hitch = new Vector3(0f, 0.4f, -1.2f), CenterOfMass = new Vector3(0f, 0.4f, 0f)
                },
                Traverse = new TraverseSpec { Up = 20f, Down = 10f, Side = 45f, Speed = 90f },
                Fire = new FireSpec { RoundsPerMinute = () => 450f, InfiniteAmmo = () => false, Range = 80f, Spread = 0.8f, MovingSpread = 3f },
                Round = new RoundSpec
                {
                    Damage = () => 45f, Speed = 140f, Gravity = 9.8f, PushForce = 1f, DentChance = 0.05f, TracerLength = 2f,
                    TracerWidth = 0.06f, CoreWidth = 0.02f, Glow = new Color(1f, 0.6f, 0.3f), Core = new Color(1f, 0.9f, 0.6f)
                },
                Feed = new FeedSpec { Item = belt, RoundsPerItem = 50, Most = 250, Noun = "belt", Nouns = "belts", EmptyHint = "Empty. Feed a belt at the side." },
                Sounds = new SoundSpec { Shot = "maxim-shot", Tail = "maxim-tail", Voices = 3, MaxDistance = 70f }
            });
        }

        private static void Build(GunBuilder builder)
        {
            Transform root = builder.Root;
            builder.Part(root, Art, new Vector3(0f, 0.5f, 0f));
            builder.Swivel = builder.Point(root, "swivel", new Vector3(0f, 1.05f, 0f));
            builder.Barrel = builder.Point(builder.Swivel, "barrel", Vector3.zero);
            builder.Part(builder.Barrel, Art, new Vector3(0f, 0f, 0.4f), Quaternion.Euler(90f, 0f, 0f));
            builder.Muzzle = builder.Point(builder.Barrel, "muzzle", new Vector3(0f, 0f, 1.1f));
            builder.Flash = builder.Lamp(builder.Muzzle, new Color(1f, 0.7f, 0.3f), 5f, 2f);
            builder.Seat = builder.Point(root, "seat", new Vector3(0f, 0.05f, -0.9f));
            builder.Handle(root, new Vector3(0f, 0.4f, -1.2f), new Vector3(0.6f, 0.3f, 0.3f));
            builder.GripsAt(builder.Swivel, new Vector3(0f, 0f, -0.5f), new Vector3(0.5f, 0.35f, 0.35f));
            builder.SlotAt(root, new Vector3(0.45f, 0.9f, 0f), new Vector3(0.35f, 0.4f, 0.4f));
            builder.Solid(root, new Vector3(0f, 0.5f, 0f), new Vector3(0.8f, 0.3f, 1.4f));
            builder.Solid(root, new Vector3(0f, 0.2f, -1f), new Vector3(0.6f, 0.3f, 0.3f));
        }
    }
}
