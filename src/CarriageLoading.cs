/*
 * Lets the local player load one ammunition item into a gun through patched feed and slot calls,
 * and settles the load on the carriage's owner by RPC. Request removes one item from the
 * inventory, holds it as pending and sends a numbered request, which Update resends until a reply
 * arrives. The owner records each sender's outcome in the ZDO and raises the round count. A
 * rejected reply gives the held item back.
 */
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    // An idle carriage can take its common ammunition directly from the holder's hands or inventory.
    // The carriage's owner verifies its current ammunition store before accepting. If both clients attempt it
    // at the same instant, the ZDO records the winner; contention can return the loser's
    // unused copy of the ammunition item, but it can never duplicate or lose the shared round count.
    internal sealed class CarriageLoading : MonoBehaviour
    {
        private const string RequestRpc = "solrenia_fieldartillery_load_request";
        private const string ReplyRpc = "solrenia_fieldartillery_load_reply";
        /// <summary>
        /// Seeded from the clock and only incremented, so each request id from this process is
        /// larger than the last. The owner relies on that order to tell resends and stale requests
        /// from new ones.
        /// </summary>
        private static long nextRequest = System.DateTime.UtcNow.Ticks;
        private Gunworks.Gun gun;
        private Gunworks.Feed feed;
        private ZNetView view;
        private Player loader;
        /// <summary>
        /// While pending is set, the item is already out of the inventory, new requests are refused
        /// and Update keeps resending pendingId.
        /// </summary>
        private ItemDrop.ItemData pending;
        private long pendingId;
        private double retryAt;

        /// <summary>
        /// Each prefix is the static method of the same name in this class.
        /// </summary>
        internal static void Apply(string id)
        {
            var harmony = new Harmony(id);
            Patch(typeof(Gunworks.Feed), "Load", nameof(Load));
            Patch(typeof(Gunworks.Slot), "Interact", nameof(Interact));
            Patch(typeof(Gunworks.Slot), "UseItem", nameof(UseItem));
            void Patch(System.Type owner, string method, string prefix) =>
                harmony.Patch(AccessTools.Method(owner, method), prefix: new HarmonyMethod(typeof(CarriageLoading), prefix));
        }

        private void Awake()
        {
            gun = GetComponent<Gunworks.Gun>();
            feed = GetComponent<Gunworks.Feed>();
            view = GetComponent<ZNetView>();
            if (!view.IsValid())
            {
                return;
            }

            view.Register<long>(RequestRpc, OnLoadRequest);
            view.Register<long, bool>(ReplyRpc, OnLoadReply);
        }

        private void Update()
        {
            // Send moves retryAt one second ahead, so an unanswered request repeats about once a
            // second until OnLoadReply clears pending.
            if (pending != null && view.IsValid() && Time.unscaledTimeAsDouble >= retryAt)
            {
                Send();
            }
        }

        /// <summary>
        /// Returning false skips the original method, and __result carries Request's answer. Guns
        /// without this component keep the original behaviour.
        /// </summary>
        private static bool Load(Humanoid user, Gunworks.Gun gun, ref bool __result)
        {
            var data = gun.GetComponent<CarriageLoading>();
            if (data == null)
            {
                return true;
            }

            __result = data.Request(user);
            return false;
        }

        private static bool Interact(Gunworks.Slot __instance, Humanoid user, bool hold, ref bool __result)
        {
            var data = __instance.GetComponentInParent<CarriageLoading>();
            if (data == null)
            {
                return true;
            }

            __result = !hold && data.Request(user);
            return false;
        }

        private static bool UseItem(Gunworks.Slot __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            var data = __instance.GetComponentInParent<CarriageLoading>();
            if (data == null)
            {
                return true;
            }

            __result = item != null && data.Request(user, item);
            return false;
        }

        private bool Request(Humanoid user, ItemDrop.ItemData selected = null)
        {
            if (user is not Player player || player != Player.m_localPlayer || !view.IsValid() || feed.Spec == null)
            {
                return false;
            }

            // Guns whose prefab is Plugin.Ballista or Plugin.Polybolos also take a Bronze Bolt. An
            // item chosen through UseItem must match one of the accepted names.
            bool backed = gun.m_prefab is Plugin.Ballista or Plugin.Polybolos;
            string ammo = feed.Spec.Item.Name;
            var inventory = player.GetInventory();
            if (selected != null && selected.m_shared.m_name != ammo && !(backed && selected.m_shared.m_name == "Bronze Bolt"))
            {
                return false;
            }

            selected ??= inventory.GetItem(ammo) ?? (backed ? inventory.GetItem("Bronze Bolt") : null);
            if (pending != null)
            {
                return Message(player, "Waiting for the carriage to confirm the load.");
            }

            if (gun.Busy)
            {
                return Message(player, "Reloading.");
            }

            if (!HasRoom())
            {
                return Message(player, "Ammunition is full.");
            }

            if (selected == null || !inventory.ContainsItem(selected))
            {
                return Message(player, backed ? "You need Flint Bolts or Bronze Bolts." : $"You need {ammo}.");
            }

            // A one-unit copy is kept so that a rejected load returns exactly one unit. If the
            // removal fails, nothing is sent.
            var one = selected.Clone();
            one.m_stack = 1;
            one.m_equipped = false;
            if (!inventory.RemoveItem(selected, 1))
            {
                return false;
            }

            loader = player;
            pending = one;
            pendingId = Interlocked.Increment(ref nextRequest);
            Send();
            return true;
        }

        private void Send()
        {
            retryAt = Time.unscaledTimeAsDouble + 1.0d;
            view.InvokeRPC(RequestRpc, pendingId);
        }

        /// <summary>
        /// One more item must fit. With Loaded 8, RoundsPerItem 2 and Most 10, 10 ≤ 10 passes; with
        /// Loaded 9 it fails.
        /// </summary>
        private bool HasRoom() =>
            feed.Loaded + feed.Spec.RoundsPerItem <= feed.Spec.Most;

        private void OnLoadRequest(long sender, long request)
        {
            if (!view.IsOwner() || request <= 0 || feed.Spec == null)
            {
                return;
            }

            var zdo = view.GetZDO();
            // Per sender, the last answer is stored as the id when accepted and the negated id
            // when rejected. A repeated or older id is answered from this record without changing
            // state: a stored -500 answers request 500 with false.
            var replyKey = $"solrenia_fieldartillery_load_{sender}";
            long previous = zdo.GetLong(replyKey);
            if (System.Math.Abs(previous) >= request)
            {
                view.InvokeRPC(sender, ReplyRpc, request, previous == request);
                return;
            }

            bool accepted = !gun.Busy && HasRoom();
            zdo.Set(replyKey, accepted ? request : -request);
            if (accepted)
            {
                zdo.Set(gun.Spec.Keys + "_rounds", feed.Loaded + feed.Spec.RoundsPerItem);
                view.InvokeRPC(ZNetView.Everybody, gun.LoadShowRpc);
            }

            view.InvokeRPC(sender, ReplyRpc, request, accepted);
        }

        private void OnLoadReply(long sender, long request, bool accepted)
        {
            // A reply for another request, one arriving after pending was cleared, or one not sent
            // by the current owner is ignored, so a retried request settles only once.
            if (request != pendingId || pending == null || sender != view.GetZDO().GetOwner())
            {
                return;
            }

            var item = pending;
            var player = loader;
            pending = null;
            loader = null;
            if (player == null)
            {
                return;
            }

            if (accepted)
            {
                Message(player, $"Loaded {item.m_shared.m_name}.");
                return;
            }

            // A rejected item goes back to the inventory, or is dropped just above the player if
            // it doesn't fit.
            if (!player.GetInventory().AddItem(item))
            {
                ItemDrop.DropItem(item, 1, player.transform.position + Vector3.up, Quaternion.identity);
            }

            Message(player, "The carriage is already loaded or reloading. Ammunition returned.");
        }

        private static bool Message(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
            return false;
        }
    }
}
