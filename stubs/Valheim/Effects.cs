// Stand-in for Valheim's effect pieces: EffectList (instantiates its enabled prefabs), ZSFX (plays a random clip
// of its list through its AudioSource on Awake, capped per hash), TimedDestruction and AnimationEffect.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Serializable]
public partial class EffectList
{
    [System.Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// baseParent, scale and variant are ignored, so every enabled prefab spawns unparented at
    /// basePos and baseRot, whereas Valheim's EffectList can attach, scale or pick entries by
    /// variant.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
            if (effect != null && effect.m_enabled && effect.m_prefab)
                made.Add(Object.Instantiate(effect.m_prefab, basePos, baseRot));
        return made.ToArray();
    }
}

public partial class ZSFX : MonoBehaviour
{
    private static readonly List<ZSFX> s_playing = new List<ZSFX>();
    public bool m_playOnAwake = true;
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f;
    public int m_hash;
    public int m_maxConcurrentSources;
    private AudioSource m_audioSource;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_playOnAwake) Play();
    }

    private void OnDestroy() => s_playing.Remove(this);

    // A sound whose hash already has m_maxConcurrentSources live players stays silent.
    public void Play()
    {
        if (!m_audioSource || m_audioClips == null || m_audioClips.Length == 0) return;
        if (m_maxConcurrentSources > 0 && s_playing.Count(other => other && other.m_hash == m_hash) >= m_maxConcurrentSources) return;
        m_audioSource.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
        m_audioSource.pitch = Random.Range(m_minPitch, m_maxPitch);
        m_audioSource.volume = Random.Range(m_minVol, m_maxVol);
        m_audioSource.Play();
        s_playing.Add(this);
    }
}

public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    public bool m_forceTakeOwnershipAndDestroy;
    private ZNetView m_nview;
    private float m_left = -1f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger() => m_left = m_timeout;

    private void Update()
    {
        if (m_left < 0f || (m_left -= Time.deltaTime) > 0f) return;
        m_left = -1f;
        if (m_nview == null || !m_nview.IsValid()) { Destroy(gameObject); return; }
        if (!m_nview.IsOwner() && m_forceTakeOwnershipAndDestroy) m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
        if (m_nview.IsOwner()) m_nview.Destroy();
    }
}

public partial class AnimationEffect : MonoBehaviour
{
    public Transform m_effectRoot;

    // Spawns the event's prefab at the child it names, else at the effect root, else here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Effect(AnimationEvent e)
    {
        GameObject prefab = e.objectReferenceParameter as GameObject;
        if (!prefab) return;
        Transform point = string.IsNullOrEmpty(e.stringParameter) ? null : Utils.FindChild(transform, e.stringParameter);
        if (!point) point = m_effectRoot ? m_effectRoot : transform;
        Instantiate(prefab, point.position, point.rotation);
    }
}
