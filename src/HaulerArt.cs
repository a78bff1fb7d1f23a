/*
 * Builds a furnace model on a wagon. A furnace root is turned against the wagon's attach point and
 * carries bronze supports, then a riveted firebox drum with a door, a feed tube and handles, then
 * a point light and chimney smoke. Each WagonModel gathers its boxes, cylinders and bearings and
 * is committed after its last part. AddSmoke borrows a smoke material from vanilla crafting
 * stations, and SurtlingFurnaceGlow makes the light flicker.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class HaulerArt
    {
        internal static void Build(ObjectDB db, Vagon wagon)
        {
            Transform furnace = WagonModel.Child(wagon.transform, "Surtling furnace", Vector3.zero);
            // The attach point's offset is flattened to the horizontal plane. The furnace's
            // forward axis then points opposite it, unless the offset is shorter than .1 units,
            // where identity is used.
            Vector3 outward = Vector3.ProjectOnPlane(wagon.m_attachPoint.localPosition, Vector3.up);
            furnace.localRotation = outward.sqrMagnitude > .01f ? Quaternion.LookRotation(-outward) : Quaternion.identity;

            WagonModel support = new WagonModel(db, furnace);
            // side takes only -1 and 1, mirroring each support pair across the X axis.
            for (int side = -1; side <= 1; side += 2)
            {
                support.Box("bronze", side * .65f, .74f, -.62f, .063f, .2f, .21f, Vector3.zero);
                support.Box("bronze", side * .64f, .74f, .6f, .054f, .18f, .17f, Vector3.zero);
                support.Bearing(side * .689f, .746f, -.63f, .035f, .025f, "iron");
                support.Bearing(side * .681f, .746f, .6f, .03f, .017f, "iron");
            }
            support.Commit();

            Transform firebox = WagonModel.Child(furnace, "Riveted firebox", new Vector3(.08f, .805f, -.49f));
            WagonModel drum = new WagonModel(db, firebox);
            drum.Box("iron", 0f, -.064f, 0f, .68f, .125f, .67f, Vector3.zero);
            for (int side = -1; side <= 1; side += 2)
            {
                drum.Box("bronze", side * .252f, -.056f, 0f, .076f, .136f, .681f, Vector3.zero);
                drum.Cylinder("iron", side * .252f, .024f, -.274f, .026f, .020f, Vector3.zero);
                drum.Cylinder("iron", side * .252f, .024f, .274f, .026f, .020f, Vector3.zero);
            }
            drum.Cylinder("dark", 0f, .249f, 0f, .293f, .474f, Vector3.zero);
            drum.Cylinder("iron", 0f, .062f, 0f, .307f, .099f, Vector3.zero);
            drum.Cylinder("iron", 0f, .466f, 0f, .307f, .092f, Vector3.zero);
            drum.Cylinder("bronze", 0f, .092f, 0f, .313f, .032f, Vector3.zero);
            drum.Cylinder("bronze", 0f, .438f, 0f, .313f, .033f, Vector3.zero);
            drum.Cylinder("iron", 0f, .533f, 0f, .224f, .061f, Vector3.zero);
            // Eight rivets are spaced 45° apart, starting at 22.5°, on a ring of radius .31. Each
            // is yawed by the same angle so it lies along its own radius.
            for (int link = 0; link < 8; link++)
            {
                Vector3 offset = Quaternion.Euler(0f, link * 45f + 22.5f, 0f) * Vector3.forward * .31f;
                drum.Cylinder("iron", offset.x, .439f, offset.z, .019f, .028f, new Vector3(90f, link * 45f + 22.5f, 0f));
            }

            drum.Bearing(.276f, .249f, 0f, .197f, .104f, "iron");
            drum.Bearing(.329f, .249f, 0f, .158f, .044f, "bronze");
            drum.Bearing(.352f, .249f, 0f, .125f, .027f, "dark");
            drum.Box("ember", .368f, .222f, 0f, .011f, .091f, .177f, Vector3.zero);
            drum.Box("ember", .367f, .274f, -.008f, .008f, .036f, .124f, new Vector3(8f, 0f, 0f));
            // This loop steps by 1, not 2, so it makes three bars at z -.047, 0 and .047.
            for (int side = -1; side <= 1; side++)
                drum.Box("iron", .383f, .242f, side * .047f, .021f, .124f, .017f, Vector3.zero);
            drum.Box("bronze", .355f, .248f, .176f, .091f, .084f, .041f, Vector3.zero);
            drum.Box("iron", .388f, .262f, -.142f, .040f, .043f, .082f, Vector3.zero);
            drum.Box("bronze", .404f, .248f, -.191f, .027f, .085f, .025f, Vector3.zero);

            // Feed tube with its lower collar and handled cross-arms.
            drum.Cylinder("iron", -.077f, .691f, -.051f, .094f, .343f, new Vector3(-8f, 0f, -8f));
            drum.Cylinder("bronze", -.077f, .547f, -.051f, .107f, .051f, Vector3.zero);
            drum.Cylinder("dark", -.054f, .862f, -.076f, .108f, .056f, Vector3.zero);
            // handle is -1 or 1, giving two handle boxes .075 either side of the tube's axis.
            for (int handle = -1; handle <= 1; handle += 2)
                drum.Box("iron", -.054f + handle * .075f, .901f, -.076f, .025f, .080f, .034f, Vector3.zero);
            drum.Cylinder("iron", -.054f, .950f, -.076f, .133f, .035f, Vector3.zero);
            drum.Cylinder("bronze", -.054f, .973f, -.076f, .068f, .024f, Vector3.zero);
            drum.Commit();

            // The light sits just outside the ember boxes at x .368. It uses vertex lighting and
            // no shadows.
            Light glow = WagonModel.Child(firebox, "Furnace glow", new Vector3(.43f, .258f, 0f)).gameObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.shadows = LightShadows.None;
            glow.color = new Color(1f, .43f, .13f);
            glow.range = 1.38f;
            glow.intensity = .66f;
            glow.renderMode = LightRenderMode.ForceVertex;
            glow.gameObject.AddComponent<SurtlingFurnaceGlow>();
            // The smoke starts just above the top collar (y .973), at the tube's x and z.
            AddSmoke(firebox, new Vector3(-.054f, .989f, -.076f));
        }

        /// <summary>
        /// Tries the listed station prefabs in order and takes the first particle renderer whose
        /// name contains "smoke", ignoring case, and that has a material. If none is found, no
        /// smoke is added.
        /// </summary>
        private static void AddSmoke(Transform furnace, Vector3 point)
        {
            ZNetScene scene = ZNetScene.instance;
            ParticleSystemRenderer source = new[] { "smelter", "blastfurnace", "charcoal_kiln", "forge" }
                .Select(id => scene.GetPrefab(id)).Where(prefab => prefab != null)
                .SelectMany(prefab => prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                .FirstOrDefault(part => part.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0 && part.sharedMaterial != null);
            if (source == null) return;

            Transform child = WagonModel.Child(furnace, "Chimney smoke", point);
            ParticleSystem smoke = child.gameObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = smoke.main;
            main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.World; main.startSize = new ParticleSystem.MinMaxCurve(.095f, .15f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.25f, 2.15f); main.startSpeed = new ParticleSystem.MinMaxCurve(.34f, .52f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(.34f, .30f, .26f, .29f), new Color(.48f, .45f, .40f, .37f));
            // At 4 particles per second with lifetimes up to 2.15 s, about 9 are alive at most,
            // under this cap of 14.
            main.maxParticles = 14;
            ParticleSystem.ShapeModule shape = smoke.shape;
            shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone; shape.radius = .028f; shape.angle = 14f;
            // The cone emits along local +Z, and turning -90° about X points it straight up.
            child.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem.EmissionModule emit = smoke.emission; emit.rateOverTime = new ParticleSystem.MinMaxCurve(4f);
            ParticleSystem.ColorOverLifetimeModule colour = smoke.colorOverLifetime; colour.enabled = true;
            // Alpha starts at 0, so puffs fade in to .75 by 24% of life, then fade out.
            colour.color = new ParticleSystem.MinMaxGradient(new Gradient { colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, alphaKeys = new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.75f, .24f), new GradientAlphaKey(0, 1) } });
            ParticleSystem.SizeOverLifetimeModule enlarge = smoke.sizeOverLifetime; enlarge.enabled = true;
            enlarge.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, .64f, 1f, 2.8f));
            child.GetComponent<ParticleSystemRenderer>().sharedMaterial = source.sharedMaterial;
        }
    }

    /// <summary>Gentle visible flicker; it deliberately has no local or networked gameplay effect.</summary>
    public sealed class SurtlingFurnaceGlow : MonoBehaviour
    {
        private Light glow;
        private float phase;
        /// <summary>
        /// phase takes the low 8 bits of the instance ID times 1/32, giving 0 to about 7.97
        /// radians, so separate furnaces flicker out of step. For example, bits of 64 give 2.0.
        /// </summary>
        private void Awake() { glow = GetComponent<Light>(); phase = (GetInstanceID() & 255) * .03125f; }
        /// <summary>
        /// The two sine terms keep intensity between .66-.195 = .465 and .66+.195 = .855.
        /// </summary>
        private void Update() { glow.intensity = .66f + Mathf.Sin(phase + Time.time * 7.1f) * .13f + Mathf.Sin(phase + Time.time * 13.8f) * .065f; }
    }
}
