/*
 * Runs a PvP bounty feature for the game, along with a player-versus-player armor bypass and
 * combat-status helpers. BountyRpc registers named routed RPCs on each ZRoutedRpc instance. Those
 * RPCs carry kills, status and reset queries, center-screen messages, bounty circles and item
 * rewards between clients and the server, where the shown server handlers pass the work to
 * BountySystem. On clients, one circle broadcast feeds two local stores:
 * BountyStatusEffectController, which shows a timed status effect on the targeted local player,
 * and BountyMapCircle, which keeps minimap area pins for other targets and periodically reports
 * the local target's position. Death patches report player deaths to BountySystem, and two Harmony
 * patches share a thread-static counter so armor is zeroed while a player-on-player RPC_Damage
 * runs. Deferred work in EnsureRegistered, TryGivePendingReward, UpdateRegistration and
 * BountyMapCircle.Update finishes only when those methods are called again.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PvpOverhaul
{
    /// <summary>
    /// Static hub for the routed RPCs. Each public sender builds a ZPackage and then either handles
    /// the call directly on the server or routes it to the server peer or to everybody. Each
    /// private RPC_ handler reads its fields in exactly the order its sender wrote them.
    /// </summary>
    internal static class BountyRpc
    {
        /// <summary>
        /// These strings are the wire identifiers. Sender and receiver must register the same
        /// string, so renaming one side breaks the link with peers running the other.
        /// </summary>
        private const string RpcRegisterKill = "PvpModes_RegisterKill";
        private const string RpcBroadcastMessage = "PvpModes_BroadcastMessage";
        private const string RpcBountyCircle = "PvpModes_BountyCircle";
        private const string RpcBountyPosition = "PvpModes_BountyPosition";
        private const string RpcBountyStatusRequest = "PvpModes_BountyStatusRequest";
        private const string RpcBountyStatusResponse = "PvpModes_BountyStatusResponse";
        private const string RpcBountyResetRequest = "PvpModes_BountyResetRequest";
        private const string RpcBountyResetResponse = "PvpModes_BountyResetResponse";
        private const string RpcBountyReward = "PvpModes_BountyReward";

        /// <summary>
        /// Together these record which ZRoutedRpc object holds the handlers, so a new instance, as
        /// in a new session, gets registered again.
        /// </summary>
        private static bool _registered = false;
        private static ZRoutedRpc _registeredInstance = null;

        /// <summary>
        /// Reward still waiting to be put into the inventory. Amounts add up across messages, while
        /// the item name is overwritten by the latest one.
        /// </summary>
        private static string _pendingRewardItem = null;
        private static int _pendingRewardAmount = 0;

        /// <summary>
        /// Polling entry that registers the handlers once a ZRoutedRpc instance appears; it does no
        /// network work itself.
        /// </summary>
        public static void Update()
        {
            EnsureRegistered();
        }

        /// <summary>
        /// Returns false and clears the cached state while no routed RPC system exists, so every
        /// sender below returns early. Returns true at once when the handlers are already on the
        /// current instance; otherwise it registers all nine handlers on the new instance.
        /// </summary>
        public static bool EnsureRegistered()
        {
            if (ZRoutedRpc.instance == null)
            {
                _registered = false;
                _registeredInstance = null;
                return false;
            }

            if (_registered && _registeredInstance == ZRoutedRpc.instance)
                return true;

            // The flag is cleared before registering so that it becomes true only after every
            // Register call has run.
            _registered = false;
            _registeredInstance = ZRoutedRpc.instance;

            ZRoutedRpc.instance.Register<ZPackage>(RpcRegisterKill, RPC_RegisterKill);
            ZRoutedRpc.instance.Register<ZPackage>(RpcBroadcastMessage, RPC_BroadcastMessage);
            ZRoutedRpc.instance.Register<ZPackage>(RpcBountyCircle, RPC_BountyCircle);
            ZRoutedRpc.instance.Register<ZPackage>(RpcBountyPosition, RPC_BountyPosition);
            ZRoutedRpc.instance.Register<ZPackage>(RpcBountyStatusRequest, RPC_BountyStatusRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcBountyStatusResponse, RPC_BountyStatusResponse);
            ZRoutedRpc.instance.Register<ZPackage>(RpcBountyResetRequest, RPC_BountyResetRequest);
            ZRoutedRpc.instance.Register<ZPackage>(RpcBountyResetResponse, RPC_BountyResetResponse);
            ZRoutedRpc.instance.Register<ZPackage>(RpcBountyReward, RPC_BountyReward);

            _registered = true;
            Jotunn.Logger.LogInfo("[PvPOverhaul] RPC registered successfully");

            return true;
        }

        /// <summary>
        /// A host builds the response locally and routes it to the server peer id. A client sends
        /// the name to the server and receives the answer through RPC_BountyStatusResponse.
        /// </summary>
        public static void RequestBountyStatus(string playerName)
        {
            if (!EnsureRegistered())
            {
                Console.instance.Print("[PvPOverhaul] RPC not ready");
                return;
            }

            // The package is used only on the client path; the host branch passes the name
            // directly.
            var pkg = new ZPackage();
            pkg.Write(playerName);

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                SendBountyStatusResponse(ZRoutedRpc.instance.GetServerPeerID(), playerName);
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcBountyStatusRequest, pkg);
        }

        /// <summary>
        /// On a host the reset happens immediately and is printed here. On a client the server
        /// performs it only after its own admin check, then confirms through
        /// RPC_BountyResetResponse.
        /// </summary>
        public static void RequestBountyReset(string playerName)
        {
            if (!EnsureRegistered())
            {
                Console.instance.Print("[PvPOverhaul] RPC not ready");
                return;
            }

            var pkg = new ZPackage();
            pkg.Write(playerName);

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                BountySystem.Instance.ResetPlayer(playerName);
                Console.instance.Print("Reset bounty for " + playerName);
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcBountyResetRequest, pkg);
        }

        /// <summary>
        /// Server-only. It reads the requested name and replies only to the peer that asked.
        /// </summary>
        private static void RPC_BountyStatusRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            string playerName = pkg.ReadString();
            ZPackage response = BuildBountyStatusResponse(playerName);

            Jotunn.Logger.LogInfo($"[PvPOverhaul SERVER] Bounty status request: {playerName} sender={sender}");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcBountyStatusResponse, response);
        }

        /// <summary>
        /// Reads in the order BuildBountyStatusResponse writes: name, flag, then tier and end ticks
        /// only when the flag is true.
        /// </summary>
        private static void RPC_BountyStatusResponse(long sender, ZPackage pkg)
        {
            string playerName = pkg.ReadString();
            bool hasBounty = pkg.ReadBool();
            string message;

            if (!hasBounty)
            {
                message = "No bounty for " + playerName;
            }
            else
            {
                int tier = pkg.ReadInt();
                long endTicks = pkg.ReadLong();
                // The ticks are rebuilt as UTC to match the UtcNow subtraction. Remaining time is
                // clamped at zero, so an expired bounty reads 00:00:00 instead of a negative span.
                // Example: an end 90 seconds away prints Time left: 00:01:30.
                DateTime endTime = new DateTime(endTicks, DateTimeKind.Utc);
                TimeSpan left = endTime - DateTime.UtcNow;
                if (left < TimeSpan.Zero)
                    left = TimeSpan.Zero;

                // The backslashes escape the colons, which TimeSpan custom format strings accept
                // as literal characters only when escaped.
                message = $"{playerName} → Tier {tier} | Time left: {left:hh\\:mm\\:ss}";
            }

            Console.instance.Print(message);
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Server side of a reset. The sender's peer must exist and its socket host name must be in
        /// the server admin list; otherwise the request is dropped with no reply.
        /// </summary>
        private static void RPC_BountyResetRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !ZNet.instance.m_adminList.Contains(peer.m_socket.GetHostName()))
                return;

            string playerName = pkg.ReadString();
            BountySystem.Instance.ResetPlayer(playerName);

            var response = new ZPackage();
            response.Write(playerName);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcBountyResetResponse, response);
        }

        private static void RPC_BountyResetResponse(long sender, ZPackage pkg)
        {
            string playerName = pkg.ReadString();
            Console.instance.Print("Reset bounty for " + playerName);
        }

        /// <summary>
        /// Wire layout is name, bool has-bounty, then int tier and long end ticks only when a
        /// bounty exists. RPC_BountyStatusResponse depends on this order.
        /// </summary>
        private static ZPackage BuildBountyStatusResponse(string playerName)
        {
            var pkg = new ZPackage();
            var bounty = BountySystem.Instance.GetBounty(playerName);

            pkg.Write(playerName);
            pkg.Write(bounty != null);

            if (bounty != null)
            {
                pkg.Write(bounty.Tier);
                pkg.Write(bounty.EndUtc.Ticks);
            }

            return pkg;
        }

        private static void SendBountyStatusResponse(long targetPeerId, string playerName)
        {
            ZPackage pkg = BuildBountyStatusResponse(playerName);
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeerId, RpcBountyStatusResponse, pkg);
        }
        /// <summary>
        /// On a host the kill goes straight to BountySystem. On a client it is routed to the
        /// server, where RPC_RegisterKill checks the sender.
        /// </summary>
        public static void SendKillToServer(string killerName, string victimName)
        {
            if (!EnsureRegistered())
                return;

            var pkg = new ZPackage();
            pkg.Write(killerName);
            pkg.Write(victimName);

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                BountySystem.Instance.RegisterKill(killerName, victimName);
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcRegisterKill, pkg);
        }

        /// <summary>
        /// Clients only; a host returns without sending. BountyMapCircle.Update calls this for the
        /// local bounty target.
        /// </summary>
        public static void SendBountyPositionToServer(string playerName, Vector3 position)
        {
            if (!EnsureRegistered()) return;
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;

            var pkg = new ZPackage();
            pkg.Write(playerName);
            pkg.Write(position);

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcBountyPosition, pkg);
        }

        /// <summary>
        /// Logs the message and sends it to every peer through ZRoutedRpc.Everybody; each receiver
        /// shows it in RPC_BroadcastMessage.
        /// </summary>
        public static void BroadcastCenterMessage(string message)
        {
            if (!EnsureRegistered())
                return;

            var pkg = new ZPackage();
            pkg.Write(message);
            Jotunn.Logger.LogInfo("[PvPOverhaul SERVER] Broadcast message: " + message);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcBroadcastMessage, pkg);
        }

        /// <summary>
        /// Field order must match RPC_BountyCircle: name, active, position, tier, end ticks. The
        /// message goes to everybody, and each client decides locally whether the circle concerns
        /// itself.
        /// </summary>
        public static void BroadcastBountyCircle(string playerName, bool active, Vector3 position, int tier, DateTime endUtc)
        {
            if (!EnsureRegistered())
                return;

            var pkg = new ZPackage();
            pkg.Write(playerName);
            pkg.Write(active);
            pkg.Write(position);
            pkg.Write(tier);
            pkg.Write(endUtc.Ticks);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcBountyCircle, pkg);
        }

        private static void RPC_RegisterKill(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            string killerName = pkg.ReadString();
            string victimName = pkg.ReadString();
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // A kill is accepted only from the peer whose player name matches the killer or the
            // victim. Reports from any other peer are ignored.
            if (peer == null || (peer.m_playerName != killerName && peer.m_playerName != victimName))
                return;

            Jotunn.Logger.LogInfo($"[PvPOverhaul SERVER] Kill RPC received: {killerName} -> {victimName}");
            BountySystem.Instance.RegisterKill(killerName, victimName);
        }

        private static void RPC_BountyPosition(long sender, ZPackage pkg)
        {
            // Server-only. It passes the reported position to
            // BountySystem.UpdateBountyPositionFromClient.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            string playerName = pkg.ReadString();
            Vector3 pos = pkg.ReadVector3();

            BountySystem.Instance.UpdateBountyPositionFromClient(playerName, pos);
        }

        private static void RPC_BroadcastMessage(long sender, ZPackage pkg)
        {
            string message = pkg.ReadString();
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
        }

        private static void RPC_BountyCircle(long sender, ZPackage pkg)
        {
            string playerName = pkg.ReadString();
            bool active = pkg.ReadBool();
            Vector3 position = pkg.ReadVector3();
            int tier = pkg.ReadInt();
            long ticks = pkg.ReadLong();
            DateTime endUtc = new DateTime(ticks, DateTimeKind.Utc);

            // One broadcast feeds both local views. The status effect acts only when the name is
            // the local player's, while the map circle store handles every name.
            BountyStatusEffectController.SetLocalBountyStatus(playerName, active, endUtc);
            BountyMapCircle.Set(playerName, active, position, tier, endUtc);
        }

        /// <summary>
        /// The reward goes to every peer with the recipient's name inside. RPC_BountyReward on each
        /// client discards it unless the name matches its local player.
        /// </summary>
        public static void SendRewardToPlayer(string playerName, string itemPrefabName, int amount)
        {
            if (!EnsureRegistered()) return;

            var pkg = new ZPackage();
            pkg.Write(playerName);
            pkg.Write(itemPrefabName);
            pkg.Write(amount);

            Jotunn.Logger.LogInfo($"[PvPOverhaul SERVER] Sending reward RPC to {playerName}: {amount}x {itemPrefabName}");

            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.Everybody,
                RpcBountyReward,
                pkg
            );
        }

        private static void RPC_BountyReward(long sender, ZPackage pkg)
        {
            string playerName = pkg.ReadString();
            string itemPrefabName = pkg.ReadString();
            int amount = pkg.ReadInt();

            Jotunn.Logger.LogInfo($"[PvPOverhaul CLIENT] Reward RPC received for {playerName}: {amount}x {itemPrefabName}");

            if (Player.m_localPlayer == null)
                return;

            string localName = Player.m_localPlayer.GetPlayerName();
            if (localName != playerName)
                return;

            Jotunn.Logger.LogInfo($"[PvPOverhaul CLIENT] Reward accepted by local player {localName}");

            // The item is stored and the amount added before the give attempt, so a reward that
            // arrives before the player or ObjectDB exists is kept. Example: rewards of 5 and 3
            // that arrive before ObjectDB is ready leave a pending amount of 8 under the second
            // item name.
            _pendingRewardItem = itemPrefabName;
            _pendingRewardAmount += amount;

            TryGivePendingReward();
        }

        /// <summary>
        /// Polling entry that delivers pending rewards once the local player and ObjectDB become
        /// available.
        /// </summary>
        public static void UpdateReward()
        {
            TryGivePendingReward();
        }

        /// <summary>
        /// While any prerequisite is missing, including an item prefab not yet in ObjectDB, it
        /// gives nothing and keeps the pending values. The fields are cleared only after AddItem
        /// and the message have run.
        /// </summary>
        private static void TryGivePendingReward()
        {
            if (string.IsNullOrWhiteSpace(_pendingRewardItem))
                return;

            if (Player.m_localPlayer == null || ObjectDB.instance == null)
                return;

            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(_pendingRewardItem);

            if (itemPrefab == null)
            {
                Jotunn.Logger.LogWarning($"[PvPOverhaul] Reward prefab not found yet: {_pendingRewardItem}");
                return;
            }

            Player.m_localPlayer.GetInventory().AddItem(
                itemPrefab,
                _pendingRewardAmount
            );

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    $"Récompense de prime : {_pendingRewardAmount}x {_pendingRewardItem}"
                );
            }

            _pendingRewardItem = null;
            _pendingRewardAmount = 0;
        }
    }

    /// <summary>
    /// Client-side store of bounty circles keyed by player name. Other players get an EventArea pin
    /// at the broadcast position; the local player's own entry has no pin and drives periodic
    /// position reports instead. Update removes entries whose end time has passed.
    /// </summary>
    internal static class BountyMapCircle
    {
        /// <summary>
        /// Per-name state. NextPositionSend is a Time.time deadline used only by the local player's
        /// entry.
        /// </summary>
        private class CircleState
        {
            public Minimap.PinData Pin;
            public bool Active;
            public int Tier;
            public DateTime EndUtc;
            public float NextPositionSend;
        }

        private static readonly Dictionary<string, CircleState> _circles = new Dictionary<string, CircleState>();

        /// <summary>
        /// World size written into each pin's m_worldSize through SetPinWorldSize.
        /// </summary>
        private const float CircleWorldSize = 300f;

        public static void Update()
        {
            DateTime now = DateTime.UtcNow;

            // Iterates over a copy because Remove deletes from _circles, and changing a dictionary
            // invalidates enumeration over it.
            foreach (var kv in _circles.ToList())
            {
                if (kv.Value.EndUtc <= now)
                    Remove(kv.Key);
            }

            if (Player.m_localPlayer == null)
                return;

            string myName = Player.m_localPlayer.GetPlayerName();

            if (!_circles.TryGetValue(myName, out CircleState state))
                return;

            if (!state.Active)
                return;

            if (Time.time < state.NextPositionSend)
                return;

            // Limits reports to one per 10 seconds of game time. NextPositionSend starts at 0, so
            // the first Update after Set sends immediately.
            state.NextPositionSend = Time.time + 10f;

            Vector3 currentPosition = Player.m_localPlayer.transform.position;

            // Set leaves the local entry's Pin null, so this block only updates a pin when one is
            // present.
            if (state.Pin != null)
            {
                state.Pin.m_pos = currentPosition; // 🔥 force le suivi
                state.Pin.m_name = "RECHERCHÉ: " + myName;
                SetPinWorldSize(state.Pin, CircleWorldSize);
            }

            BountyRpc.SendBountyPositionToServer(myName, currentPosition);
        }

        /// <summary>
        /// Does nothing while the minimap does not exist. An inactive message removes the entry and
        /// its pin, whichever player it names.
        /// </summary>
        public static void Set(string playerName, bool active, Vector3 position, int tier, DateTime endUtc)
        {
            if (Minimap.instance == null)
                return;

            bool isLocalPlayer = Player.m_localPlayer != null &&
                                 Player.m_localPlayer.GetPlayerName() == playerName;

            if (!active)
            {
                Remove(playerName);
                return;
            }

            // 🔥 CASE 1 : C'est MOI (joueur target)
            if (isLocalPlayer)
            {
                // For the local target, any existing pin is removed and Pin stays null, so players
                // see no circle about themselves. NextPositionSend is kept when updating an entry
                // and set to 0 on creation.
                if (_circles.TryGetValue(playerName, out CircleState existing))
                {
                    if (existing.Pin != null)
                        Minimap.instance.RemovePin(existing.Pin);

                    existing.Pin = null;
                    existing.Active = true;
                    existing.Tier = tier;
                    existing.EndUtc = endUtc;
                }
                else
                {
                    _circles[playerName] = new CircleState
                    {
                        Pin = null,
                        Active = true,
                        Tier = tier,
                        EndUtc = endUtc,
                        NextPositionSend = 0f
                    };
                }

                return;
            }
            // 🔥 CASE 2 : AUTRES joueurs
            string shortName = "RECHERCHÉ: " + playerName;

            // Existing pins are removed and re-added instead of moved, so each broadcast places
            // the circle at the newly reported position with the current label.
            if (_circles.TryGetValue(playerName, out CircleState state))
            {
                state.Active = true;
                state.Tier = tier;
                state.EndUtc = endUtc;

                if (state.Pin != null)
                    Minimap.instance.RemovePin(state.Pin);

                Minimap.PinData recreatedPin = Minimap.instance.AddPin(
                    position,
                    Minimap.PinType.EventArea,
                    shortName,
                    false,
                    false,
                    0L,
                    default
                );

                SetPinWorldSize(recreatedPin, CircleWorldSize);
                state.Pin = recreatedPin;
            }
            else
            {
                Minimap.PinData pin = Minimap.instance.AddPin(
                    position,
                    Minimap.PinType.EventArea,
                    shortName,
                    false,
                    false,
                    0L,
                    default
                );

                SetPinWorldSize(pin, CircleWorldSize);

                _circles[playerName] = new CircleState
                {
                    Pin = pin,
                    Active = true,
                    Tier = tier,
                    EndUtc = endUtc,
                    NextPositionSend = 0f
                };
            }
        }

        private static void Remove(string playerName)
        {
            if (!_circles.TryGetValue(playerName, out CircleState state))
                return;

            if (Minimap.instance != null && state.Pin != null)
                Minimap.instance.RemovePin(state.Pin);

            _circles.Remove(playerName);
        }

        /// <summary>
        /// Looks up m_worldSize by reflection with both public and non-public flags, so the lookup
        /// finds it whatever its access level. If the field is absent, the size is left unchanged.
        /// </summary>
        private static void SetPinWorldSize(Minimap.PinData pin, float size)
        {
            FieldInfo field = typeof(Minimap.PinData).GetField(
                "m_worldSize",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
            );

            if (field != null)
                field.SetValue(pin, size);
        }
    }

    /// <summary>
    /// Shows the local player's bounty as a timed SE_Stats effect that is created once and added to
    /// ObjectDB. Requests that arrive before that, or before a local player exists, are parked in
    /// the pending fields, where only the latest is kept, and UpdateRegistration replays them.
    /// </summary>
    internal static class BountyStatusEffectController
    {
        /// <summary>
        /// EffectName is a const, so its value is fixed at compile time and this initializer can
        /// use it even though it is declared later.
        /// </summary>
        private static readonly int EffectHash = EffectName.GetStableHashCode();
        private const string EffectName = "SE_PvpModes_Bounty";

        /// <summary>
        /// End time of the effect last applied; it lets a repeat of the same bounty skip
        /// reapplying.
        /// </summary>
        private static DateTime _currentEndUtc = DateTime.MinValue;
        private static SE_Stats _effectPrefab = null;
        private static bool _registered = false;

        private static bool _pendingActive = false;
        private static DateTime _pendingEndUtc = DateTime.MinValue;
        private static string _pendingPlayerName = null;

        /// <summary>
        /// Once registered, it only replays a pending request, and only when a local player exists.
        /// Before that, it reuses an effect already in ObjectDB under the same hash, or creates one
        /// and adds it, then replays any pending request.
        /// </summary>
        public static void UpdateRegistration()
        {
            if (_registered)
            {
                if (!string.IsNullOrEmpty(_pendingPlayerName) && Player.m_localPlayer != null)
                {
                    string pendingName = _pendingPlayerName;
                    _pendingPlayerName = null;
                    SetLocalBountyStatus(pendingName, _pendingActive, _pendingEndUtc);
                }
                return;
            }

            if (ObjectDB.instance == null)
                return;

            StatusEffect existing = ObjectDB.instance.GetStatusEffect(EffectHash);
            if (existing != null)
            {
                // The as cast leaves _effectPrefab null when the existing effect is not SE_Stats;
                // SetLocalBountyStatus then adds the effect by hash instead.
                _effectPrefab = existing as SE_Stats;
                _registered = true;
                return;
            }

            var se = ScriptableObject.CreateInstance<SE_Stats>();
            _effectPrefab = se;
            se.name = EffectName;
            se.m_name = "Recherché";
            se.m_tooltip = "Votre position approximative est révélée aux autres joueurs.";
            // Initial duration only. The real remaining time is written into m_ttl each time the
            // effect is applied.
            se.m_ttl = 60f;

            // Searches all loaded sprites by name. A missing icon only logs a warning, and the
            // effect is registered without one.
            Sprite icon = GetSprite("SoftDeath");
            if (icon != null)
                se.m_icon = icon;
            else
                Jotunn.Logger.LogWarning("[PvPOverhaul] SoftDeath icon not found");

            ObjectDB.instance.m_StatusEffects.Add(se);
            _registered = true;

            Jotunn.Logger.LogInfo("[PvPOverhaul] Bounty StatusEffect registered");

            if (!string.IsNullOrEmpty(_pendingPlayerName))
            {
                string playerName = _pendingPlayerName;
                bool active = _pendingActive;
                DateTime endUtc = _pendingEndUtc;

                _pendingPlayerName = null;

                SetLocalBountyStatus(playerName, active, endUtc);
            }
        }

        /// <summary>
        /// When not ready, the request is parked first. UpdateRegistration may then register the
        /// effect and replay the request through a nested call. The outer call then continues with
        /// the same values and stops at the end-time check, because the effect is already present
        /// with that end.
        /// </summary>
        public static void SetLocalBountyStatus(string playerName, bool active, DateTime endUtc)
        {
            if (!_registered || Player.m_localPlayer == null)
            {
                _pendingPlayerName = playerName;
                _pendingActive = active;
                _pendingEndUtc = endUtc;
            }

            UpdateRegistration();

            if (!_registered)
                return;

            if (Player.m_localPlayer == null)
                return;

            // Broadcasts about other players are ignored here; BountyMapCircle handles them.
            if (Player.m_localPlayer.GetPlayerName() != playerName)
                return;

            var seman = Player.m_localPlayer.GetSEMan();

            if (!active)
            {
                seman.RemoveStatusEffect(EffectHash, false);
                return;
            }

            // Example: an end time five minutes ahead gives secondsLeft 300. An end time already
            // past removes the effect instead of adding one.
            float secondsLeft = (float)(endUtc - DateTime.UtcNow).TotalSeconds;
            if (secondsLeft <= 0f)
            {
                seman.RemoveStatusEffect(EffectHash, false);
                return;
            }

            bool hasEffect = seman.HaveStatusEffect(EffectHash);

            // Repeated broadcasts with an unchanged end time leave the running effect untouched; a
            // new end time removes the effect and adds it again.
            if (_currentEndUtc == endUtc && hasEffect)
                return;

            _currentEndUtc = endUtc;

            if (hasEffect)
                seman.RemoveStatusEffect(EffectHash, false);

            // The duration is written on both the template and the added instance, and m_time is
            // reset so the countdown starts from the full remaining time.
            if (_effectPrefab != null)
                _effectPrefab.m_ttl = secondsLeft;

            StatusEffect instance = _effectPrefab != null
                ? seman.AddStatusEffect(_effectPrefab, true, 0, 0f)
                : seman.AddStatusEffect(EffectHash, true, 0, 0f);

            if (instance != null)
            {
                instance.m_ttl = secondsLeft;
                instance.m_time = 0f;
            }
        }

        private static Sprite GetSprite(string name)
        {
            foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite.name == name)
                    return sprite;
            }

            return null;
        }
    }

    /// <summary>
    /// Admin console query. The admin check here reads Jotunn's synchronization state on the local
    /// side. On a client, the result arrives later through the status response RPC.
    /// </summary>
    internal class BountyStatusCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "pvp_bounty";
        public override string Help => "Affiche la bounty d'un joueur. Usage: pvp_bounty nom";

        public override void Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.instance.Print("Usage: pvp_bounty nom");
                return;
            }

            if (!SynchronizationManager.Instance.PlayerIsAdmin)
            {
                Console.instance.Print("Only server admins can use this command.");
                return;
            }

            string playerName = args[0];

            BountyRpc.RequestBountyStatus(playerName);
        }
    }
    /// <summary>
    /// Same pattern for resets. On a client, the server repeats the admin check against its admin
    /// list before it acts.
    /// </summary>
    internal class BountyResetCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "pvp_resetbounty";
        public override string Help => "Reset la bounty et les kills d'un joueur. Usage: pvp_resetbounty nom";

        public override void Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.instance.Print("Usage: pvp_resetbounty nom");
                return;
            }

            if (!SynchronizationManager.Instance.PlayerIsAdmin)
            {
                Console.instance.Print("Only server admins can use this command.");
                return;
            }

            string playerName = args[0];

            BountyRpc.RequestBountyReset(playerName);
        }
    }

    /// <summary>
    /// Both death patches forward the dying player to BountySystem.TryReportDeath. If one death
    /// runs both OnDeath methods, TryReportDeath is called twice for it.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class PlayerDeathBountyPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null)
                return;

            Jotunn.Logger.LogInfo("[PvPOverhaul BOUNTY] Player.OnDeath detected: " + __instance.GetPlayerName());
            BountySystem.Instance.TryReportDeath(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class CharacterDeathBountyPatch
    {
        private static void Postfix(Character __instance)
        {
            // Character.OnDeath also runs for creatures; only Player instances are passed on.
            Player player = __instance as Player;
            if (player == null)
                return;

            Jotunn.Logger.LogInfo("[PvPOverhaul BOUNTY] Character.OnDeath detected: " + player.GetPlayerName());
            BountySystem.Instance.TryReportDeath(player);
        }
    }

    internal static class PvpCombatHelper
    {
        // Statut de combat du jeu, identifié par son nom "SE_Combat".
        private static readonly int CombatHash = "SE_Combat".GetStableHashCode();

        // Retourne vrai si ce joueur a le statut de combat ou le flag ZDO de combat.
        public static bool IsInPvpCombat(Player player)
        {
            if (player == null)
                return false;

            var seman = player.GetSEMan();
            if (seman != null && seman.HaveStatusEffect(CombatHash))
                return true;

            // Le flag ZDO sert de repli.
            if (player.m_nview != null && player.m_nview.IsValid())
            {
                var zdo = player.m_nview.GetZDO();
                if (zdo != null && zdo.GetBool("VPT_PlayerInCombat", false))
                    return true;
            }

            return false;
        }

        // Remet le statut de combat et le flag ZDO sur un joueur.
        // Si le statut n'est pas trouvé dans l'ObjectDB, on réutilise l'instance
        // active d'un autre joueur qui l'a déjà.
        public static void ApplyPvpCombatStatus(Player player, Player templateSource = null)
        {
            if (player == null)
                return;

            // The ZDO flag is set before the SEMan checks, so it is written even when no status
            // effect can be found or added.
            if (player.m_nview != null && player.m_nview.IsValid())
            {
                var zdo = player.m_nview.GetZDO();
                if (zdo != null)
                    zdo.Set("VPT_PlayerInCombat", true);
            }

            var seman = player.GetSEMan();
            if (seman == null)
                return;

            // Déjà présente : on rafraîchit juste sa durée.
            if (seman.HaveStatusEffect(CombatHash))
            {
                seman.AddStatusEffect(CombatHash, true, 0, 0f);
                return;
            }

            // Pas encore présente : on essaie d'abord l'instance native du jeu.
            StatusEffect se = ObjectDB.instance?.GetStatusEffect(CombatHash);

            // Sinon, on emprunte l'instance déjà active d'un joueur "contaminé".
            if (se == null && templateSource != null)
            {
                var templateSEMan = templateSource.GetSEMan();
                if (templateSEMan != null)
                {
                    // Matching by NameHash finds the other player's live StatusEffect, and that
                    // same object is passed to AddStatusEffect.
                    foreach (var s in templateSEMan.GetStatusEffects())
                    {
                        if (s != null && s.NameHash() == CombatHash)
                        {
                            se = s;
                            break;
                        }
                    }
                }
            }

            if (se != null)
                seman.AddStatusEffect(se, true, 0, 0f);
        }
    }

    /// <summary>
    /// Marks any character as in combat. It returns early without a valid net view; otherwise it
    /// sets the ZDO flag read by PvpCombatHelper.IsInPvpCombat and invokes EnterCombatRpc through
    /// the character's ZNetView.
    /// </summary>
    internal static class PlayerCombatHandler
    {
        public static void EnterCombat(Character character)
        {
            if (character == null)
                return;

            if (character.m_nview == null || !character.m_nview.IsValid())
                return;

            // Stocke le flag de combat
            var zdo = character.m_nview.GetZDO();
            if (zdo != null)
                zdo.Set("VPT_PlayerInCombat", true);

            // Déclenche le RPC natif d'entrée en combat
            character.m_nview.InvokeRPC("EnterCombatRpc");
        }
    }

    /// <summary>
    /// Thread-static depth counter shared by the two armor patches. The RPC_Damage prefix raises it
    /// for player-on-player hits and the ApplyArmor prefix reads it, so armor is zeroed only while
    /// such a damage call is running on the current thread.
    /// </summary>
    internal static class PvpArmorBypassState
    {
        [ThreadStatic]
        private static int _activeDepth;

        public static bool IsActive => _activeDepth > 0;

        public static void Begin()
        {
            // A counter rather than a bool keeps a nested damage call from clearing the state
            // early.
            _activeDepth++;
        }

        public static void End()
        {
            // The value never drops below zero, because the finalizer calls End after every
            // RPC_Damage, including hits where the prefix did not call Begin.
            if (_activeDepth > 0)
                _activeDepth--;
        }
    }

    [HarmonyPatch]
    internal static class PvpArmorBypassRpcDamagePatch
    {
        /// <summary>
        /// Resolved once by reflection. When the overload is not found, Prepare disables the patch
        /// instead of letting patching fail.
        /// </summary>
        private static readonly MethodInfo Target =
            AccessTools.DeclaredMethod(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) });

        /// <summary>
        /// Harmony calls Prepare before patching and skips this class when it returns false.
        /// </summary>
        private static bool Prepare()
        {
            if (Target == null)
            {
                Jotunn.Logger.LogWarning("[PvPOverhaul] Character.RPC_Damage(long, HitData) not found, PvP armor bypass disabled.");
                return false;
            }

            return true;
        }

        private static MethodBase TargetMethod() => Target;

        private static void Prefix(Character __instance, HitData hit)
        {
            // Starts the bypass only when a Player is hit by a different Player. Self-hits,
            // non-player attackers and non-player targets leave the counter alone.
            Player target = __instance as Player;
            if (target == null || hit == null)
                return;

            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null)
                return;

            if (ReferenceEquals(attacker, target))
                return;

            PvpArmorBypassState.Begin();
        }

        /// <summary>
        /// A Harmony finalizer runs after the original method even if it throws, so the counter is
        /// lowered on every exit path.
        /// </summary>
        private static void Finalizer()
        {
            PvpArmorBypassState.End();
        }
    }

    [HarmonyPatch]
    internal static class PvpArmorBypassApplyArmorPatch
    {
        /// <summary>
        /// Same lookup and Prepare guard as the damage patch. If either target is missing, armor is
        /// never zeroed.
        /// </summary>
        private static readonly MethodInfo Target =
            AccessTools.DeclaredMethod(typeof(HitData), "ApplyArmor", new[] { typeof(float) });

        private static bool Prepare()
        {
            if (Target == null)
            {
                Jotunn.Logger.LogWarning("[PvPOverhaul] HitData.ApplyArmor(float) not found, PvP armor bypass disabled.");
                return false;
            }

            return true;
        }

        private static MethodBase TargetMethod() => Target;

        /// <summary>
        /// __0 binds to the first argument of ApplyArmor. It is taken by ref so the prefix can
        /// replace the armor value before the original method reads it.
        /// </summary>
        private static void Prefix(ref float __0)
        {
            if (!PvpArmorBypassState.IsActive)
                return;

            // Armure forcée à 0 pour les dégâts entre joueurs.
            __0 = 0f;
        }
    }
}
