// Stand-in for Valheim's Player: reads ZInput each frame (Use interacts with m_hovering, the attack buttons go
// through SetControls), attaches to points and doodad controllers, and reloads a weapon that needs it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_lastPlayerID;
    public long m_playerID;
    public float m_maxCarryWeight = 300f;
    public GameObject m_hovering;
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold;
    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private IDoodadController m_doodadController;
    private ItemDrop.ItemData m_weaponLoaded;
    private float m_reloadTimer;
    private float m_lastHoverInteractTime = -1f;

    protected override void Awake()
    {
        base.Awake();
        if (m_playerID == 0) m_playerID = ++s_lastPlayerID;
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>
    /// Empty here, so a dead player's object stays as it is, unlike Valheim's Player, which leaves
    /// a tombstone.
    /// </summary>
    protected override void OnDeath() { }

    public static Player GetPlayer(long playerID) => s_players.Find(player => player.m_playerID == playerID);
    public long GetPlayerID() => m_playerID;
    public override bool IsPlayer() => true;
    /// <summary>
    /// Always false in this stub, while Valheim's Player reports true during the intro.
    /// </summary>
    public bool InIntro() => false;
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    private static bool TakeInput() => !(Chat.instance && Chat.instance.HasFocus()) && !Menu.IsVisible() && !Console.IsVisible() &&
                                       !TextInput.IsVisible() && !InventoryGui.IsVisible() && !Hud.InRadial();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (this != m_localPlayer || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        bool take = TakeInput(), alt = ZInput.GetButton("AltPlace");
        if (take && m_hovering)
        {
            if (ZInput.GetButtonDown("Use")) Interact(m_hovering, false, alt);
            else if (ZInput.GetButton("Use")) Interact(m_hovering, true, alt);
        }
        SetControls(Vector3.zero, take && ZInput.GetButtonDown("Attack"), take && ZInput.GetButton("Attack"),
            take && ZInput.GetButtonDown("SecondaryAttack"), take && ZInput.GetButton("SecondaryAttack"),
            take && ZInput.GetButtonDown("Block"), take && ZInput.GetButton("Block"), take && ZInput.GetButtonDown("Jump"),
            false, take && ZInput.GetButton("Run"), false);
        UpdateWeaponLoading(GetCurrentWeapon(), Time.deltaTime);
    }

    private void FixedUpdate()
    {
        if (!m_attached) return;
        if (!m_attachPoint) { AttachStop(); return; }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
        if (m_body) m_body.linearVelocity = Vector3.zero;
    }

    // A doodad controller takes the controls while one is set; otherwise a press starts the weapon's attack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold,
        bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = blockHold;
        if (m_doodadController != null)
        {
            if (m_doodadController.IsValid()) m_doodadController.ApplyControlls(movedir, GetAimDir(GetEyePoint()), run, autoRun, blockHold);
            else m_doodadController = null;
            return;
        }
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || (hold && Time.time - m_lastHoverInteractTime < 0.2f)) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return;
        m_lastHoverInteractTime = Time.time;
        interactable.Interact(this, hold, alt);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_nview != null && m_nview.IsOwner() && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) =>
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());

    /// <summary>
    /// Only attachPoint and detachOffset are used, while colliderRoot, hideWeapons, isBed, onShip,
    /// attachAnimation and cameraPos are ignored, though Valheim's Player acts on them.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation,
        Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        FixedUpdate();
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
        if (m_body) m_body.linearVelocity = Vector3.zero;
    }

    public override bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;

    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        if (controller == null) return;
        if (controller.IsValid()) controller.OnUseStop(this);
        m_doodadController = null;
    }

    public bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();

    // Counts up to the attack's reload time while a weapon that needs reloading is held unloaded and has its
    // ammo; the reload start and done events go to the visual's AnimationEffect as the animation would send them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded == weapon || !Attack.HaveAmmo(this, weapon))
        {
            m_reloadTimer = 0f;
            return;
        }
        if (m_reloadTimer == 0f) SendReloadEvent("sfx_reload_start");
        m_reloadTimer += dt;
        if (m_reloadTimer < weapon.m_shared.m_attack.m_reloadTime) return;
        m_reloadTimer = 0f;
        SetWeaponLoaded(weapon);
        if (m_weaponLoaded == weapon) SendReloadEvent("sfx_reload_done");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWeaponLoaded(ItemDrop.ItemData weapon) => m_weaponLoaded = weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetLoadedWeapon() => m_weaponLoaded = null;

    private void SendReloadEvent(string effect)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(effect) : null;
        AnimationEffect animation = m_visual ? m_visual.GetComponentInChildren<AnimationEffect>() : null;
        if (prefab && animation) animation.Effect(new AnimationEvent { objectReferenceParameter = prefab });
    }
}
