// Stand-in for Unity's particle system and animation data (UnityEngine): ParticleSystem with module handles that
// write the system's settings, curves and gradients as plain data. Nothing is simulated.
using System;

namespace UnityEngine;

public enum ParticleSystemSimulationSpace { Local, World, Custom }
public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, SingleSidedEdge = 12 }
public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

public partial class ParticleSystem : Component
{
    [Serializable]
    internal sealed partial class Settings
    {
        public float duration = 5f, radius = 1f, angle = 25f, radiusThickness = 1f;
        public bool loop = true, playOnAwake = true, shapeEnabled = true, emissionEnabled = true, colorEnabled, sizeEnabled;
        public ParticleSystemSimulationSpace simulationSpace;
        public MinMaxCurve startSpeed = 5f, startLifetime = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f, rateOverTime = 10f, size = 1f;
        public MinMaxGradient startColor = Color.white, color = Color.white;
        public int maxParticles = 1000;
        public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        public Burst[] bursts = new Burst[0];
    }

    [SerializeField] internal Settings s = new Settings();
    [NonSerialized] private bool playing;
    [NonSerialized] private double started;

    public MainModule main => new(this);
    public ShapeModule shape => new(this);
    public EmissionModule emission => new(this);
    public ColorOverLifetimeModule colorOverLifetime => new(this);
    public SizeOverLifetimeModule sizeOverLifetime => new(this);

    /// <summary>
    /// Nothing is simulated, so for a non-looping system this stub estimates the end of playback:
    /// it stops at duration plus the constant maximum start lifetime after Play. For example, with
    /// duration 5 and startLifetime 5, isPlaying turns false 10 seconds after Play, whereas Unity
    /// reports false once its live particles have died.
    /// </summary>
    public bool isPlaying => playing && (s.loop || Time.timeAsDouble < started + s.duration + s.startLifetime.constantMax);
    public void Play(bool withChildren = true)
    {
        playing = true; started = Time.timeAsDouble;
        if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) p.Play(false);
    }
    /// <summary>
    /// This stub ignores stopBehavior and only clears the playing flag. There are no particles for
    /// StopEmittingAndClear to remove.
    /// </summary>
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
    {
        playing = false;
        if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) p.Stop(false, stopBehavior);
    }
    /// <summary>
    /// This stub does nothing, whereas Unity removes every live particle from the system, and from
    /// its children when withChildren is true.
    /// </summary>
    public void Clear(bool withChildren = true) { }
    private void OnEnable() { if (s.playOnAwake) Play(false); }
    private void OnDisable() => playing = false;

    public partial struct MainModule
    {
        private readonly ParticleSystem p;
        internal MainModule(ParticleSystem system) { p = system; }
        public float duration { get => p.s.duration; set => p.s.duration = value; }
        public bool loop { get => p.s.loop; set => p.s.loop = value; }
        public bool playOnAwake { get => p.s.playOnAwake; set => p.s.playOnAwake = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => p.s.simulationSpace; set => p.s.simulationSpace = value; }
        public MinMaxCurve startSpeed { get => p.s.startSpeed; set => p.s.startSpeed = value; }
        public MinMaxCurve startLifetime { get => p.s.startLifetime; set => p.s.startLifetime = value; }
        public MinMaxCurve startSize { get => p.s.startSize; set => p.s.startSize = value; }
        public MinMaxCurve startRotation { get => p.s.startRotation; set => p.s.startRotation = value; }
        public MinMaxCurve gravityModifier { get => p.s.gravityModifier; set => p.s.gravityModifier = value; }
        public MinMaxGradient startColor { get => p.s.startColor; set => p.s.startColor = value; }
        public int maxParticles { get => p.s.maxParticles; set => p.s.maxParticles = value; }
    }

    public partial struct ShapeModule
    {
        private readonly ParticleSystem p;
        internal ShapeModule(ParticleSystem system) { p = system; }
        public bool enabled { get => p.s.shapeEnabled; set => p.s.shapeEnabled = value; }
        public ParticleSystemShapeType shapeType { get => p.s.shapeType; set => p.s.shapeType = value; }
        public float radius { get => p.s.radius; set => p.s.radius = value; }
        public float angle { get => p.s.angle; set => p.s.angle = value; }
        public float radiusThickness { get => p.s.radiusThickness; set => p.s.radiusThickness = value; }
    }

    public partial struct EmissionModule
    {
        private readonly ParticleSystem p;
        internal EmissionModule(ParticleSystem system) { p = system; }
        public bool enabled { get => p.s.emissionEnabled; set => p.s.emissionEnabled = value; }
        public MinMaxCurve rateOverTime { get => p.s.rateOverTime; set => p.s.rateOverTime = value; }
        public void SetBursts(Burst[] bursts) => p.s.bursts = (Burst[])bursts.Clone();
    }

    public partial struct ColorOverLifetimeModule
    {
        private readonly ParticleSystem p;
        internal ColorOverLifetimeModule(ParticleSystem system) { p = system; }
        public bool enabled { get => p.s.colorEnabled; set => p.s.colorEnabled = value; }
        public MinMaxGradient color { get => p.s.color; set => p.s.color = value; }
    }

    public partial struct SizeOverLifetimeModule
    {
        private readonly ParticleSystem p;
        internal SizeOverLifetimeModule(ParticleSystem system) { p = system; }
        public bool enabled { get => p.s.sizeEnabled; set => p.s.sizeEnabled = value; }
        public MinMaxCurve size { get => p.s.size; set => p.s.size = value; }
    }

    [Serializable]
    public partial struct MinMaxCurve
    {
        public float constantMin, constantMax, curveMultiplier;
        public AnimationCurve curve;
        public MinMaxCurve(float constant) : this() { constantMin = constantMax = constant; }
        public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
        public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
        public float constant { get => constantMax; set => constantMin = constantMax = value; }
        public static implicit operator MinMaxCurve(float constant) => new(constant);
    }

    [Serializable]
    public partial struct MinMaxGradient
    {
        public Color colorMin, colorMax;
        public Gradient gradient;
        public MinMaxGradient(Color color) : this() { colorMin = colorMax = color; }
        public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
        public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
        public Color color { get => colorMax; set => colorMin = colorMax = value; }
        public static implicit operator MinMaxGradient(Color color) => new(color);
        public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
    }

    [Serializable]
    public partial struct Burst
    {
        public float time;
        public MinMaxCurve count;
        public Burst(float _time, short _count) { time = _time; count = _count; }
        public Burst(float _time, MinMaxCurve _count) { time = _time; count = _count; }
    }
}

public partial struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

public partial struct GradientAlphaKey
{
    public float alpha, time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

[Serializable]
public partial class Gradient
{
    public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
    public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
    /// <summary>
    /// This stub keeps the passed arrays themselves, so later edits to them change this gradient,
    /// whereas Unity copies the keys into the gradient.
    /// </summary>
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
}

public partial struct Keyframe
{
    public float time, value;
    public Keyframe(float time, float value) { this.time = time; this.value = value; }
}

[Serializable]
public partial class AnimationCurve
{
    public Keyframe[] keys;
    public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
    public int length => keys.Length;
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
}

public partial class AnimationEvent
{
    public string stringParameter = "";
    public Object objectReferenceParameter;
}
