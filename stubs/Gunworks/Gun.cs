// Working replacement of the Gunworks gun framework (ralbevik.gunworks 0.1.0): the gun on a spawned carriage
// (manning, aiming, firing, rounds in the ZDO), its feed, and the handle, grips and loading slot players use.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gunworks
{
    public partial class Gun : MonoBehaviour, IDoodadController
    {
        private const string TakeRpc = "gunworks_take", GrantRpc = "gunworks_grant", ReleaseRpc = "gunworks_release";
        private static int mask;
        public string m_prefab;
        public Transform m_seat, m_grips, m_swivel, m_barrel, m_muzzle;
        public Light m_flash;
        public AudioSource[] m_voices = new AudioSource[0];
        public AudioSource m_tail;
        private ZNetView m_nview;
        private Rigidbody m_body;
        private MountedGun spec;
        private IGunExtra[] extras;
        private bool trigger, firing, hinted, jammed;
        private float yaw, pitch, nextShot, flashUntil, heat, lastShot;
        private int voice;
        private Vector3 look;

        /// <summary>The gun the local player mans, or null.</summary>
        public static Gun Manned { get; private set; }

        /// <summary>Layers rounds strike.</summary>
        public static int Mask => mask != 0 ? mask : mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
            "vehicle", "character", "character_net", "hitbox");

        public MountedGun Spec => spec ?? (spec = Guns.Spec(m_prefab));
        public string LoadShowRpc => "gunworks_loadshow";
        public long User => Valid ? m_nview.GetZDO().GetLong(Spec.Keys + "_user", 0L) : 0L;
        public int Rounds => Valid ? m_nview.GetZDO().GetInt(Spec.Keys + "_rounds", 0) : 0;
        public bool Busy => Extras.Any(extra => extra.Busy);
        private bool Valid => m_nview && m_nview.IsValid() && Spec != null;
        private IGunExtra[] Extras => extras ?? (extras = GetComponents<IGunExtra>());
        private bool Infinite => Spec.Fire.InfiniteAmmo?.Invoke() == true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_body = GetComponent<Rigidbody>();
            var sounds = Spec?.Sounds;
            m_voices = Enumerable.Range(0, sounds?.Voices ?? 1).Select(_ => Voice(sounds)).ToArray();
            m_tail = Voice(sounds);
            if (!m_nview || !m_nview.IsValid()) return;
            m_nview.Register<long>(TakeRpc, RPC_Take);
            m_nview.Register<bool>(GrantRpc, RPC_Grant);
            m_nview.Register<long>(ReleaseRpc, RPC_Release);
            m_nview.Register(LoadShowRpc, sender => { foreach (var extra in Extras) extra.OnLoadShow(); });
        }

        private AudioSource Voice(SoundSpec sounds)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.maxDistance = sounds?.MaxDistance ?? 50f;
            return source;
        }

        private void OnDestroy()
        {
            if (Manned == this) Manned = null;
        }

        /// <summary>Asks the owner for the gun; the owner grants it when nobody present mans it.</summary>
        public void Take(Player player)
        {
            if (Valid) m_nview.InvokeRPC(TakeRpc, player.GetPlayerID());
        }

        public bool LoadFrom(Player player) => GetComponent<Feed>().Load(player, this);

        private void RPC_Take(long sender, long player)
        {
            if (!Valid || !m_nview.IsOwner()) return;
            long user = User;
            bool free = user == 0 || user == player || !Player.GetPlayer(user);
            if (free)
            {
                m_nview.GetZDO().Set(Spec.Keys + "_user", player);
                m_nview.GetZDO().SetOwner(sender);
            }
            m_nview.InvokeRPC(sender, GrantRpc, free);
        }

        private void RPC_Grant(long sender, bool granted)
        {
            if (granted) OnGrant();
            else if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Someone is already on the gun.");
        }

        private void RPC_Release(long sender, long player)
        {
            if (Valid && m_nview.IsOwner() && User == player) m_nview.GetZDO().Set(Spec.Keys + "_user", 0L);
        }

        /// <summary>The local player sits at the seat and controls the gun.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGrant()
        {
            var player = Player.m_localPlayer;
            if (!player) return;
            Manned = this;
            player.AttachStart(m_seat ? m_seat : transform, gameObject, false, false, false, "attach_chair", new Vector3(0f, 0.5f, -0.8f));
            player.StartDoodadControl(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUseStop(Player player)
        {
            if (Valid) m_nview.InvokeRPC(ReleaseRpc, player.GetPlayerID());
            if (Manned == this) Manned = null;
            SetTrigger(false);
            player.AttachStop();
        }

        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) => look = lookDir;

        public bool IsValid() => this && Valid;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTrigger(bool down) => trigger = down;

        /// <summary>Fires one round from the muzzle, spending it unless ammunition is infinite.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Shot()
        {
            var gun = Spec;
            if (!Infinite)
            {
                int rounds = Rounds;
                if (rounds <= 0) return;
                m_nview.GetZDO().Set(gun.Keys + "_rounds", rounds - 1);
            }
            var fire = gun.Fire;
            float spread = m_body && m_body.linearVelocity.sqrMagnitude > 0.25f ? Mathf.Max(fire.Spread, fire.MovingSpread) : fire.Spread;
            var muzzle = m_muzzle ? m_muzzle : transform;
            var dir = muzzle.rotation * Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) * Vector3.forward;
            GetComponent<Flight>().Launch(Player.GetPlayer(User), gun, muzzle.position, dir);
            if (m_flash)
            {
                m_flash.enabled = true;
                flashUntil = Time.time + 0.06f;
            }
            if (m_voices.Length > 0)
            {
                var source = m_voices[voice++ % m_voices.Length];
                if (source && source.clip) source.Play();
            }
            heat += 1f;
            lastShot = Time.time;
        }

        private void Update()
        {
            if (!Valid) return;
            var gun = Spec;
            var player = Player.m_localPlayer;
            if (Manned == this && player)
            {
                SetTrigger(ZInput.GetButton("Attack"));
                Aim(look.sqrMagnitude > 0f ? look : player.GetAimDir(player.GetEyePoint()));
                look = Vector3.zero;
            }
            bool loaded = Infinite || Rounds > 0;
            bool shooting = trigger && loaded && !jammed && !Busy;
            if (shooting)
            {
                float gap = 60f / Mathf.Max(1f, gun.Fire.RoundsPerMinute());
                if (nextShot < Time.time - gap) nextShot = Time.time;
                while (trigger && nextShot <= Time.time && (Infinite || Rounds > 0))
                {
                    nextShot += gap;
                    Shot();
                }
            }
            if (trigger && !loaded && !hinted && Manned == this && player) player.Message(MessageHud.MessageType.Center, gun.Feed.EmptyHint);
            hinted = trigger && !loaded;
            if (firing && !shooting && m_tail && m_tail.clip) m_tail.Play();
            firing = shooting;
            if (m_nview.IsOwner() && m_nview.GetZDO().GetBool(gun.Keys + "_firing", false) != shooting) m_nview.GetZDO().Set(gun.Keys + "_firing", shooting);
            if (gun.Heat is HeatSpec h)
            {
                if (Time.time - lastShot > h.CoolAfter) heat = Mathf.Max(0f, heat - h.JamAt * 0.1f * Time.deltaTime);
                if (heat >= h.JamAt && !jammed && Manned == this && player) player.Message(MessageHud.MessageType.Center, "The gun is jammed by heat.");
                jammed = heat >= h.JamAt || (jammed && heat >= h.SteamFrom);
            }
            if (m_flash && m_flash.enabled && Time.time >= flashUntil) m_flash.enabled = false;
            bool any = Rounds > 0;
            foreach (var extra in Extras) extra.Tick(any);
        }

        /// <summary>Turns swivel (yaw) and barrel (pitch) toward the look direction within the traverse limits.</summary>
        private void Aim(Vector3 direction)
        {
            var traverse = Spec.Traverse;
            if (traverse == null || !m_swivel || direction.sqrMagnitude <= 0f) return;
            var local = transform.InverseTransformDirection(direction).normalized;
            float wantYaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -traverse.Side, traverse.Side);
            float wantPitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, -traverse.Up, traverse.Down);
            float step = traverse.Speed * Time.deltaTime;
            yaw = Mathf.MoveTowards(yaw, wantYaw, step);
            pitch = Mathf.MoveTowards(pitch, wantPitch, step);
            m_swivel.localRotation = Quaternion.Euler(0f, yaw, 0f);
            if (m_barrel && m_barrel != m_swivel) m_barrel.localRotation = Quaternion.Euler(pitch, m_barrel.parent == m_swivel ? 0f : yaw, 0f);
        }
    }

    /// <summary>Loads the gun from a user's inventory, one item at a time.</summary>
    public partial class Feed : MonoBehaviour
    {
        public FeedSpec Spec => GetComponent<Gun>().Spec?.Feed;
        public int Loaded => GetComponent<Gun>().Rounds;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Load(Humanoid user, Gun gun)
        {
            var feed = Spec;
            var view = GetComponent<ZNetView>();
            if (feed == null || !view || !view.IsValid()) return false;
            if (gun.Busy) return Say(user, "Reloading.");
            if (Loaded + feed.RoundsPerItem > feed.Most) return Say(user, $"The {gun.Spec.Name} is full.");
            var inventory = user.GetInventory();
            var item = inventory.GetItem(feed.Item.Name);
            if (item == null) return Say(user, $"You need {feed.Item.Name}.");
            inventory.RemoveItem(item, 1);
            view.GetZDO().Set(gun.Spec.Keys + "_rounds", Loaded + feed.RoundsPerItem);
            view.InvokeRPC(ZNetView.Everybody, gun.LoadShowRpc);
            Say(user, $"Loaded {feed.RoundsPerItem} {(feed.RoundsPerItem == 1 ? feed.Noun : feed.Nouns)}.");
            return true;
        }

        private static bool Say(Humanoid user, string text)
        {
            user.Message(MessageHud.MessageType.Center, text);
            return false;
        }
    }

    /// <summary>The tow handle: using it hitches the carriage to the user.</summary>
    public partial class Handle : MonoBehaviour, Interactable, Hoverable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var vagon = GetComponentInParent<Vagon>();
            return !hold && vagon && vagon.Interact(user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Tow");

        public string GetHoverName() => GetComponentInParent<Gun>()?.Spec?.Name ?? "";
    }

    /// <summary>The gunner's grips: using them takes the gun.</summary>
    public partial class Grips : MonoBehaviour, Interactable, Hoverable
    {
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player)) return false;
            GetComponentInParent<Gun>().Take(player);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Take the grips");

        public string GetHoverName() => GetComponentInParent<Gun>()?.Spec?.Name ?? "";
    }

    /// <summary>The loading point: using it, or using the ammunition on it, loads the gun.</summary>
    public partial class Slot : MonoBehaviour, Interactable, Hoverable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt) => !hold && GetComponentInParent<Feed>().Load(user, GetComponentInParent<Gun>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            var feed = GetComponentInParent<Feed>();
            return item != null && item.m_shared.m_name == feed.Spec?.Item.Name && feed.Load(user, GetComponentInParent<Gun>());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetHoverText()
        {
            var feed = GetComponentInParent<Feed>();
            var spec = feed.Spec;
            if (spec == null) return "";
            return Localization.instance.Localize($"{GetHoverName()} {feed.Loaded}/{spec.Most} {spec.Nouns}\n[<color=yellow><b>$KEY_Use</b></color>] Load {spec.Item.Name}");
        }

        public string GetHoverName() => GetComponentInParent<Gun>()?.Spec?.Name ?? "";
    }
}
