/*
 * Turns supported Gunworks guns that also carry a Vagon into towable field carriages. Apply
 * installs Harmony hooks, and the Build postfix reshapes each new carriage and adds this
 * component. When the local player attaches, the static activeTow records the carriage and
 * BeginTow loosens its physics and collisions; FixedUpdate then drags and steers the body toward
 * the player, and brakes the wheels whenever the gun is parked or crewed. A Use press goes through
 * ReleaseInput and HandleUsePress, which release the tow, leave the seat or hand over the gun, and
 * stamp consumedUseFrame so the patched Interact skips that same press. Other hooks pick a clear
 * dismount spot, turn secondary attack into reloading, block towing while a gunner sits, and
 * rewrite hover prompts.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Solrenia.FieldArtillery;

public sealed class CarriageControls : MonoBehaviour
{
    private Gunworks.Gun gun;
    private ZNetView view;
    private Rigidbody body;
    private Vagon wagon;
    private float originalLinear;
    private float originalAngular;
    /// <summary>
    /// Time.time at which the post-tow parking damping lapses; it is only read while parked is
    /// true.
    /// </summary>
    private float parkingUntil;
    private bool parked;
    /// <summary>
    /// Collider pairs this component itself set to ignore each other, so restoring undoes only
    /// these and not pairs ignored elsewhere.
    /// </summary>
    private readonly List<(Collider player, Collider mount)> ignoredForTow = [];
    /// <summary>
    /// Low skid boxes disabled for the tow and re-enabled when it ends.
    /// </summary>
    private readonly List<Collider> raisedSkids = [];
    private HingeJoint[] wheelHinges;
    /// <summary>
    /// Index-aligned with wheelHinges, so releasing the brake gives each hinge back its own motor
    /// and useMotor flag.
    /// </summary>
    private JointMotor[] originalMotors;
    private bool[] originalMotorUse;
    private bool wheelsBraked;
    /// <summary>
    /// The one carriage the local player is towing; null when nothing is towed.
    /// </summary>
    private static Vagon activeTow;
    private static System.Action<Vagon> detach;
    private static AccessTools.FieldRef<Player, Vector3> detachOffset;
    /// <summary>
    /// Frame number of the last Use press handled here; -1 matches no frame, so nothing is
    /// suppressed before the first press.
    /// </summary>
    private static int consumedUseFrame = -1;
    private static int exitMask;

    /// <summary>
    /// Must run before any carriage is built, because it fills the static delegate, field accessor
    /// and layer mask that the hooks read later.
    /// </summary>
    internal static void Apply(string id)
    {
        var harmony = new Harmony(id);
        var prefab = typeof(Gunworks.Gun).Assembly.GetType("Gunworks.Prefab", true);
        detach = AccessTools.MethodDelegate<System.Action<Vagon>>(AccessTools.Method(typeof(Vagon), "Detach"));
        detachOffset = AccessTools.FieldRefAccess<Player, Vector3>("m_detachOffset");
        exitMask = LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small", "piece", "vehicle");
        harmony.Patch(AccessTools.Method(prefab, "Build"), postfix: Method(nameof(Configure)));
        harmony.Patch(AccessTools.Method(typeof(Vagon), "AttachTo"), postfix: Method(nameof(TrackTow)));
        harmony.Patch(AccessTools.Method(typeof(Vagon), "Detach"), postfix: Method(nameof(ClearTow)));
        harmony.Patch(AccessTools.Method(typeof(Player), "Update"), prefix: Method(nameof(ReleaseInput)));
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Interact)), prefix: Method(nameof(SuppressInteraction)));
        var controls = AccessTools.Method(typeof(Player), "SetControls");
        // The two-argument Patch installs this as a prefix; First priority places it ahead of
        // lower-priority prefixes on SetControls, so the secondary attack flags are cleared before
        // those run.
        var reload = Method(nameof(ReloadWhileMounted)); reload.priority = Priority.First;
        harmony.Patch(controls, reload);
        harmony.Patch(AccessTools.Method(typeof(Gunworks.Gun), "OnGrant"), postfix: Method(nameof(AimHint)));
        harmony.Patch(AccessTools.Method(typeof(Gunworks.Gun), "OnUseStop"), prefix: Method(nameof(PrepareDismount)));
        harmony.Patch(AccessTools.Method(typeof(Gunworks.Handle), nameof(Gunworks.Handle.Interact)), prefix: Method(nameof(CheckTowAccess)));
        harmony.Patch(AccessTools.Method(typeof(Gunworks.Handle), nameof(Gunworks.Handle.GetHoverText)), postfix: Method(nameof(TowHover)));
        harmony.Patch(AccessTools.Method(typeof(Gunworks.Grips), nameof(Gunworks.Grips.GetHoverText)), postfix: Method(nameof(AimHover)));
        harmony.Patch(AccessTools.Method(typeof(Gunworks.Slot), nameof(Gunworks.Slot.GetHoverText)), postfix: Method(nameof(LoadHover)));
    }

    internal static HarmonyMethod Method(string name) => new HarmonyMethod(typeof(CarriageControls), name);

    private static bool Supported(string prefab) => prefab is
        Plugin.Ballista or LateArsenal.Pak or Plugin.Polybolos or
        IronCannon.Prefab or LateArsenal.Puckle or LateArsenal.Gatling or LateArsenal.Maxim;

    /// <summary>
    /// Build postfix; only prefabs with a Gun, a Vagon and a supported prefab name are changed. The
    /// attach point moves 0.52 back and to height 0.68, and the seat is capped along local z at
    /// 0.86 past it, so an attach z of -0.3 after the shift caps the seat at z 0.56.
    /// </summary>
    private static void Configure(GameObject __result)
    {
        if (!__result) return;
        var gun = __result.GetComponent<Gunworks.Gun>();
        var wagon = __result.GetComponent<Vagon>();
        if (!gun || !wagon || !Supported(gun.m_prefab)) return;

        var root = __result.transform;
        var wheel = wagon.m_wheels[0].transform.localPosition;
        // Side controls sit 0.21 outside the first wheel on either side: a wheel at x -0.9 gives
        // sideX 1.11, putting aim at x -1.11 and load at x 1.11.
        var sideX = Mathf.Abs(wheel.x) + 0.21f;
        var attach = wagon.m_attachPoint.localPosition;
        attach.z -= 0.52f;
        attach.y = 0.68f;
        wagon.m_attachPoint.localPosition = attach;
        // Detach distance is only ever raised, to at least 3.45.
        wagon.m_detachDistance = Mathf.Max(wagon.m_detachDistance, 3.45f);
        if (gun.m_seat)
        {
            var seat = root.InverseTransformPoint(gun.m_seat.position);
            seat.z = Mathf.Min(seat.z, attach.z + 0.86f);
            gun.m_seat.position = root.TransformPoint(seat);
        }

        var tow = __result.GetComponentInChildren<Gunworks.Handle>(true);
        var aim = __result.GetComponentInChildren<Gunworks.Grips>(true);
        var load = __result.GetComponentInChildren<Gunworks.Slot>(true);
        __result.AddComponent<CarriageControls>();
        __result.AddComponent<CarriageLoading>();
        // The tow box sits 0.15 ahead of the moved attach point; aim and load heights are at least
        // 1.08 and 1.0 but rise with taller wheels.
        ConfigureControl(tow, root, new Vector3(0, 0.89f, attach.z + 0.15f), new Vector3(1.12f, 0.91f, 0.68f));
        ConfigureControl(aim, root, new Vector3(-sideX, Mathf.Max(1.08f, wheel.y + 0.58f), -0.51f), new Vector3(0.81f, 0.91f, 0.78f));
        ConfigureControl(load, root, new Vector3(sideX, Mathf.Max(1.0f, wheel.y + 0.57f), 0.35f), new Vector3(0.85f, 0.92f, 0.84f));
    }

    /// <summary>
    /// Reparents the control directly under the carriage root with worldPositionStays false, so
    /// center is in root space and any earlier parent offset is dropped. Controls without a
    /// BoxCollider are left untouched.
    /// </summary>
    private static void ConfigureControl(Component control, Transform root, Vector3 center, Vector3 size)
    {
        if (!control) return;
        var box = control.GetComponent<BoxCollider>();
        if (!box) return;
        control.transform.SetParent(root, false);
        control.transform.localPosition = center;
        control.transform.localRotation = Quaternion.identity;
        control.transform.localScale = Vector3.one;
        box.center = Vector3.zero;
        box.size = size;
        box.isTrigger = true;
    }

    /// <summary>
    /// Caches the pre-tow damping and each wheel's hinge motor so braking and towing can restore
    /// them later; wheels without a HingeJoint are dropped, so the brake only touches hinged
    /// wheels.
    /// </summary>
    private void Awake()
    {
        gun = GetComponent<Gunworks.Gun>();
        view = GetComponent<ZNetView>();
        body = GetComponent<Rigidbody>();
        wagon = GetComponent<Vagon>();
        originalLinear = body.linearDamping;
        originalAngular = body.angularDamping;
        wheelHinges = wagon.m_wheels.Select(wheel => wheel.GetComponent<HingeJoint>()).Where(hinge => hinge).ToArray();
        originalMotors = wheelHinges.Select(hinge => hinge.motor).ToArray();
        originalMotorUse = wheelHinges.Select(hinge => hinge.useMotor).ToArray();
    }

    /// <summary>
    /// Parking expiry is checked before ownership, so a park that has lapsed ends even on a
    /// non-owner. Only the owner brakes or steers, and the brake is released while this peer does
    /// not own the carriage.
    /// </summary>
    private void FixedUpdate()
    {
        if (parked && Time.time >= parkingUntil) { parked = false; ResetDamping(); }
        var player = Player.m_localPlayer;
        if (!view.IsValid() || !view.IsOwner()) { SetWheelBrake(false); return; }
        var towed = activeTow == wagon && player && wagon.IsAttached(player);
        // && binds tighter than ||, so the wheels lock while parked or while the gun has a nonzero
        // User, and never while towed.
        var manned = !towed && (parked || gun && gun.User != 0);
        SetWheelBrake(manned);
        if (!towed) return;

        // Uprighting torque: the cross of the body's up with world up lies along the axis that
        // tilts it back upright and grows with the tilt, while the horizontal spin term damps roll
        // and pitch.
        var spin = Vector3.ProjectOnPlane(body.angularVelocity, Vector3.up);
        var straight = Vector3.Cross(transform.up, Vector3.up);
        body.AddTorque(straight * 16.0f - spin * 4.6f, ForceMode.Acceleration);
        var direction = player.transform.position + wagon.m_attachOffset - wagon.m_attachPoint.position;
        direction.y = 0;
        var distance = direction.magnitude;
        // Inside 0.08 of the target the direction is zeroed, so the desired velocity is zero and
        // the body is slowed toward rest.
        var unit = distance > 0.08f ? direction / distance : Vector3.zero;
        var runningSpeed = Vector3.Dot(player.GetComponent<Rigidbody>().linearVelocity, unit);
        // Target speed is a spring on the gap plus a share of the player's forward run that fades
        // in between gaps of 0.10 and 0.38. At a gap of 0.30 with the player running 5 m/s along
        // the line: pull 5 × 0.32 × 0.714 ≈ 1.14, spring 0.22 × 13 = 2.86, about 4.0 m/s in all,
        // capped at 11.5.
        var pullDriveSpeed = Mathf.Max(0, runningSpeed) * 0.32f * Mathf.InverseLerp(0.10f, 0.38f, distance);
        var desired = unit * Mathf.Clamp((distance - 0.08f) * 13.0f + pullDriveSpeed, 0, 11.5f);
        var velocity = body.linearVelocity;
        // Horizontal velocity changes by at most 78 m/s² (1.56 per step at a 0.02 s fixed step),
        // and the vertical part is kept so gravity and ground contact still act.
        var horizontal = Vector3.MoveTowards(Vector3.ProjectOnPlane(velocity, Vector3.up), desired, 78.0f * Time.fixedDeltaTime);
        body.linearVelocity = horizontal + Vector3.up * velocity.y;
        // Yaw steering acts only once the gap exceeds 0.23. Gun carriages use -forward as the
        // nose; without a gun the line from the body to the attach point is used.
        if (distance > 0.23f)
        {
            var forward = Vector3.ProjectOnPlane(gun ? -transform.forward : wagon.m_attachPoint.position - transform.position, Vector3.up);
            var turn = Vector3.SignedAngle(forward, unit, Vector3.up) * Mathf.Deg2Rad;
            var angularSpeed = Vector3.Dot(body.angularVelocity, Vector3.up);
            // Proportional-damped yaw: a 0.5 rad error with no spin gives 7.5, and the result is
            // clamped to ±13.
            body.AddTorque(Vector3.up * Mathf.Clamp(turn * 15.0f - angularSpeed * 5.2f, -13.0f, 13.0f), ForceMode.Acceleration);
        }
    }

    private void OnDestroy() => RestoreTowCollisions();

    /// <summary>
    /// Called from TrackTow on attach. Clears parking and brake, keeps angular damping at least
    /// 0.70, and undoes any previous tow state before recording new ignores.
    /// </summary>
    private void BeginTow(Player player)
    {
        parked = false;
        SetWheelBrake(false);
        body.linearDamping = originalLinear;
        body.angularDamping = Mathf.Max(originalAngular, 0.70f);
        RestoreTowCollisions();
        // A ConfigurableJoint on the carriage gets free linear axes and infinite break force, so
        // it cannot snap during the tow.
        if (GetComponent<ConfigurableJoint>() is { } joint)
        {
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Free;
            joint.breakForce = float.PositiveInfinity;
        }
        // Only direct children named collider with local height at most 0.31 count as skids, and
        // only on gun carriages; they are disabled before the pair scan, so the enabled check
        // keeps them out of the ignored pairs.
        foreach (Transform child in transform)
            if (gun && child.name == "collider" && child.localPosition.y <= 0.31f &&
                child.GetComponent<BoxCollider>() is { } skid && skid.enabled)
            {
                skid.enabled = false;
                raisedSkids.Add(skid);
            }
        foreach (var playerCollider in player.GetComponentsInChildren<Collider>())
            foreach (var mountCollider in GetComponentsInChildren<Collider>())
            {
                // Pairs already ignored are skipped and not recorded, so ending the tow leaves
                // them ignored.
                if (playerCollider.isTrigger || mountCollider.isTrigger ||
                    !playerCollider.enabled || !mountCollider.enabled ||
                    Physics.GetIgnoreCollision(playerCollider, mountCollider)) continue;
                Physics.IgnoreCollision(playerCollider, mountCollider);
                ignoredForTow.Add((playerCollider, mountCollider));
            }
    }

    /// <summary>
    /// Called from ClearTow on detach. On the owner the carriage parks for 0.55 s with damping of
    /// at least 3 and 4 and braked wheels; FixedUpdate then restores the original damping, and the
    /// brake stays on only if a gunner is seated.
    /// </summary>
    private void EndTow()
    {
        RestoreTowCollisions();
        if (!body || !view || !view.IsValid() || !view.IsOwner()) { ResetDamping(); return; }
        parked = true;
        parkingUntil = Time.time + 0.55f;
        body.linearDamping = Mathf.Max(originalLinear, 3.0f);
        body.angularDamping = Mathf.Max(originalAngular, 4.0f);
        SetWheelBrake(true);
    }

    /// <summary>
    /// Acts only when the state changes. Braking gives each hinge a motor holding zero speed with
    /// force ten times the body mass, e.g. 2000 for mass 200.
    /// </summary>
    private void SetWheelBrake(bool enabled)
    {
        if (wheelsBraked == enabled) return;
        wheelsBraked = enabled;
        for (var i = 0; i < wheelHinges.Length; i++)
        {
            var hinge = wheelHinges[i];
            if (!hinge) continue;
            hinge.motor = enabled ? new JointMotor { targetVelocity = 0, force = body.mass * 10.0f } : originalMotors[i];
            hinge.useMotor = enabled || originalMotorUse[i];
        }
    }

    private void ResetDamping()
    {
        if (!body) return;
        body.linearDamping = originalLinear;
        body.angularDamping = originalAngular;
    }

    /// <summary>
    /// Destroyed colliders are skipped, and both lists are emptied so the next tow starts with no
    /// record.
    /// </summary>
    private void RestoreTowCollisions()
    {
        // Reinstate every pair we removed for the life of the tow.
        foreach (var pair in ignoredForTow)
            if (pair.player && pair.mount) Physics.IgnoreCollision(pair.player, pair.mount, false);
        ignoredForTow.Clear();
        foreach (var skid in raisedSkids) if (skid) skid.enabled = true;
        raisedSkids.Clear();
    }


    /// <summary>
    /// AttachTo postfix; acts only when the local player ends up attached to a wagon carrying this
    /// component, so other attaches are ignored.
    /// </summary>
    private static void TrackTow(Vagon __instance)
    {
        var player = Player.m_localPlayer;
        if (!player || !__instance.GetComponent<CarriageControls>() || !__instance.IsAttached(player)) return;
        activeTow = __instance;
        var controls = __instance.GetComponent<CarriageControls>();
        controls.BeginTow(player);
        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(controls.gun ?
            "Towing. $KEY_Use lets go. Use on the gunner controls to aim." : FarmWagons.TowHint(__instance)));
    }

    /// <summary>
    /// Detach postfix; only the tracked tow is ended, so detaching any other wagon leaves activeTow
    /// alone.
    /// </summary>
    private static void ClearTow(Vagon __instance)
    {
        if (activeTow != __instance) return;
        activeTow = null;
        var controls = __instance.GetComponent<CarriageControls>();
        if (controls) controls.EndTow();
    }

    /// <summary>
    /// Player.Update prefix; goes on only for the local player, on the frame Use or JoyUse goes
    /// down while a tow is active or a carriage gun is manned.
    /// </summary>
    private static void ReleaseInput(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        if ((!activeTow && !Gunworks.Gun.Manned?.GetComponent<CarriageControls>()) ||
            !(ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))) return;
        HandleUsePress(__instance);
    }

    /// <summary>
    /// True while the radial menu, inventory, menu, console, text input or focused chat is up.
    /// </summary>
    internal static bool InputBlocked()
    {
        var chat = Chat.instance;
        return Hud.InRadial() || InventoryGui.IsVisible() || Menu.IsVisible() ||
               Console.IsVisible() || TextInput.IsVisible() || (chat && chat.HasFocus());
    }

    /// <summary>
    /// A seated gunner is handled first and dismounts. A gunless wagon just lets go, consuming the
    /// press only if it released. A towed gun lets go and also takes the gun when a secondary place
    /// key is held or the player looks at its grips.
    /// </summary>
    private static void HandleUsePress(Player player)
    {
        if (InputBlocked()) return;
        if (Gunworks.Gun.Manned?.GetComponent<CarriageControls>())
        {
            // Consume this Use press so Interact skips it, and leave the gun-crew seat.
            consumedUseFrame = Time.frameCount;
            player.StopDoodadControl();
            return;
        }
        if (!activeTow) return;
        var towed = activeTow.GetComponent<CarriageControls>();
        if (!towed.gun)
        {
            if (TryReleaseTow(player)) consumedUseFrame = Time.frameCount;
            return;
        }
        var aiming = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace") ||
                     ZInput.GetButton("JoyAltKeys") || LookingAtOwnAim(towed, player);
        CompleteTowAction(player, aiming);
    }

    /// <summary>
    /// Requires the grips within 4 m (squared 16) of the player and the camera ray to hit the grips
    /// box within 8 m; Collider.Raycast tests only that box, so colliders in between do not block
    /// it.
    /// </summary>
    private static bool LookingAtOwnAim(CarriageControls carriage, Player player)
    {
        var camera = GameCamera.instance;
        var grips = carriage.gun.m_grips;
        if (!camera || !grips || (grips.position - player.transform.position).sqrMagnitude > 16.0f) return false;
        var collider = grips.GetComponent<BoxCollider>();
        return collider && collider.Raycast(
            new Ray(camera.transform.position, camera.transform.forward), out _, 8.0f);
    }

    /// <summary>
    /// Returns false and consumes nothing when the tow has no gun or the release fails; after
    /// release, aim hands the gun to the player through Take.
    /// </summary>
    internal static bool CompleteTowAction(Player player, bool aim)
    {
        var towed = activeTow?.GetComponent<CarriageControls>();
        if (!towed?.gun || !TryReleaseTow(player)) return false;
        consumedUseFrame = Time.frameCount;
        if (aim) towed.gun.Take(player);
        return true;
    }

    /// <summary>
    /// OnGrant postfix; shows the load and dismount keys only when the local player is now manning
    /// this supported gun.
    /// </summary>
    private static void AimHint(Gunworks.Gun __instance)
    {
        if (Gunworks.Gun.Manned != __instance || !Supported(__instance.m_prefab) || !Player.m_localPlayer) return;
        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
            Localization.instance.Localize("$KEY_SecondaryAttack to load. $KEY_Use to dismount."));
    }

    /// <summary>
    /// Handle.Interact prefix; returning false skips the original. A non-hold press is blocked only
    /// while the gun's User id resolves to a Player, so a stale id does not lock the handle.
    /// </summary>
    private static bool CheckTowAccess(Gunworks.Handle __instance, Humanoid user, bool hold)
    {
        var carriage = Controls(__instance);
        if (hold || !carriage || !carriage.gun || carriage.gun.User == 0 ||
            Player.GetPlayer(carriage.gun.User) == null) return true;
        user.Message(MessageHud.MessageType.Center, "The gunner must dismount before towing.");
        return false;
    }

    /// <summary>
    /// OnUseStop prefix; only for the local player seated on this gun's seat. The exit is written
    /// in seat-local space through the m_detachOffset accessor, and if no exit passes the offset is
    /// left unchanged.
    /// </summary>
    private static void PrepareDismount(Gunworks.Gun __instance, Player player)
    {
        var carriage = __instance.GetComponent<CarriageControls>();
        var seat = __instance.m_seat;
        if (!carriage || player != Player.m_localPlayer || !seat || player.GetAttachPoint() != seat) return;

        // Choose a local detach point above a ground contact and outside the mounted body.
        if (carriage.TryFindExit(player, seat, out var exit)) detachOffset(player) = seat.InverseTransformPoint(exit);
    }

    /// <summary>
    /// Tries left, right, then straight back, and the first passing spot wins. Side spots are 0.72
    /// beyond the wheel and 0.24 rearward; the rear spot is 1.15 back.
    /// </summary>
    private bool TryFindExit(Player player, Transform seat, out Vector3 exit)
    {
        var wheelX = Mathf.Abs(wagon.m_wheels[0].transform.localPosition.x);
        var side = Vector3.ProjectOnPlane(transform.right, Vector3.up).normalized;
        var rear = -Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        Vector3[] doorways = [-side * (wheelX + 0.72f) + rear * 0.24f, side * (wheelX + 0.72f) + rear * 0.24f, rear * 1.15f];
        foreach (var offset in doorways)
        {
            var top = seat.position + offset + Vector3.up;
            // Casts 2.1 m down from 1 m above the spot, reaching 1.1 m below seat height, and
            // keeps the nearest hit not on the carriage or player.
            var hit = Physics.RaycastAll(top, Vector3.down, 2.1f, exitMask, QueryTriggerInteraction.Ignore)
                .Where(hit => !hit.collider.transform.IsChildOf(transform) && !hit.collider.transform.IsChildOf(player.transform))
                .OrderBy(hit => hit.distance).FirstOrDefault();
            // Rejects no ground and slopes with normal y below 0.65, about steeper than 49
            // degrees.
            if (!hit.collider || hit.normal.y < 0.65f) continue;
            var point = hit.point + Vector3.up * 0.055f;
            var bottom = point + Vector3.up * 0.44f;
            // A 0.32 radius capsule from 0.44 to 1.42 above the raised point must touch nothing
            // but the player, so overlapping the carriage itself also rejects the spot.
            if (Physics.OverlapCapsule(bottom, point + Vector3.up * 1.42f, 0.32f,
                    exitMask, QueryTriggerInteraction.Ignore).Any(collider => !collider.transform.IsChildOf(player.transform))) continue;
            var seated = seat.position + Vector3.up * 0.44f;
            var path = bottom - seated;
            // bottom - path equals seated, so this casts from seated height to the exit and
            // rejects the spot if anything other than the carriage or player lies between.
            if (Physics.RaycastAll(bottom - path, path.normalized, path.magnitude, exitMask, QueryTriggerInteraction.Ignore)
                .Any(hit => !hit.collider.transform.IsChildOf(transform) && !hit.collider.transform.IsChildOf(player.transform))) continue;
            exit = point;
            return true;
        }
        exit = Vector3.zero;
        return false;
    }


    /// <summary>
    /// SetControls prefix; while the local player mans a supported gun the secondary attack flags
    /// are always cleared, so the original never sees them, and a press becomes LoadFrom unless the
    /// UI has the input.
    /// </summary>
    private static void ReloadWhileMounted(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
    {
        var gun = Gunworks.Gun.Manned;
        if (__instance != Player.m_localPlayer || !gun || !Supported(gun.m_prefab)) return;
        var use = secondaryAttack;
        secondaryAttack = secondaryAttackHold = false;
        if (!use || InputBlocked()) return;
        gun.LoadFrom(__instance);
    }

    /// <summary>
    /// activeTow is cleared here as well, so it is null after a release whether or not ClearTow has
    /// already run.
    /// </summary>
    internal static bool TryReleaseTow(Player player)
    {
        if (!activeTow || !activeTow.IsAttached(player)) return false;
        detach(activeTow);
        activeTow = null;
        return true;
    }

    /// <summary>
    /// Null when nothing is towed or the given player is not the one attached.
    /// </summary>
    internal static Vagon CurrentTow(Player player) =>
        activeTow && activeTow.IsAttached(player) ? activeTow : null;

    /// <summary>
    /// Interact prefix; false skips the original, which happens only for the local player on the
    /// exact frame a Use press was consumed.
    /// </summary>
    private static bool SuppressInteraction(Player __instance) =>
        __instance != Player.m_localPlayer || Time.frameCount != consumedUseFrame;

    private static CarriageControls Controls(Component control) =>
        control.GetComponentInParent<CarriageControls>();

    /// <summary>
    /// Only handles under a carriage get the new prompt; other handles keep their text.
    /// </summary>
    private static void TowHover(Gunworks.Handle __instance, ref string __result)
    {
        if (!Controls(__instance)) return;
        __result = Localization.instance.Localize("Tow handle\n[<color=yellow><b>$KEY_Use</b></color>] Pull or let go");
    }

    private static void AimHover(Gunworks.Grips __instance, ref string __result)
    {
        if (!Controls(__instance)) return;
        __result = Localization.instance.Localize("Gunner controls\n[<color=yellow><b>$KEY_Use</b></color>] Aim or dismount");
    }

    private static void LoadHover(Gunworks.Slot __instance, ref string __result)
    {
        var carriage = Controls(__instance);
        // Without a feed spec the original hover text is kept.
        if (!carriage || carriage.gun?.Spec?.Feed is not { } spec) return;
        // Ballista and Polybolos name two bolt types instead of the spec item.
        var round = carriage.gun.m_prefab is Plugin.Ballista or Plugin.Polybolos
            ? "Flint or Bronze Bolt" : spec.Item.Name;
        // Full means one more item would overflow: Most 10, RoundsPerItem 4 and 7 rounds gives 11
        // > 10, so it shows Full though 3 short.
        var state = carriage.gun.Busy ? "Reloading" : carriage.gun.Rounds + spec.RoundsPerItem > spec.Most ? "Full" : "Ready";
        __result = Localization.instance.Localize($"Loading point · {carriage.gun.Rounds}/{spec.Most} · {state}\n" + "[<color=yellow><b>$KEY_Use</b></color>] Load " + round);
    }
}
