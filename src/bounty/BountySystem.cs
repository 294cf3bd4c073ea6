/*
 * Tracks PvP kills and bounties on the server, and reports deaths from the game side. Kills arrive
 * through RegisterKill and are kept for a sliding time window. When a killer reaches the
 * configured kill count, a bounty is activated or refreshed. The bounty has a tier and an end
 * time, and it is announced with centre messages and map circles through BountyRpc. Killing a
 * player who has a live bounty pays the killer and clears that bounty. Update runs only on the
 * server: it loads saved bounties once, then expires bounties each second and rebroadcasts circles
 * every 10 and 30 seconds. On the reporting side, SetLastHit records attackers, ScheduleDeathCheck
 * polls a victim, and TryReportDeath sends the kill with BountyRpc.SendKillToServer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace PvpOverhaul
{
    internal class BountySystem
    {
        /// <summary>
        /// Single shared instance, so every caller works on the same kill list, bounties and hit
        /// records.
        /// </summary>
        public static BountySystem Instance { get; } = new BountySystem();

        /// <summary>
        /// Kill history with one record per registered kill. CleanupOldKills trims it to
        /// KillWindow, and all of a player's records as killer are also dropped when that player
        /// dies or claims a reward. It is kept in memory only and never saved.
        /// </summary>
        private readonly List<KillRecord> _kills = new List<KillRecord>();
        /// <summary>
        /// Active bounties keyed by player name; this is the only state SaveBounties writes. An
        /// entry can outlive its EndUtc until UpdateTimers or GetBounty removes it.
        /// </summary>
        private readonly Dictionary<string, BountyState> _activeBounties = new Dictionary<string, BountyState>();
        /// <summary>
        /// Last hit per victim player id. The name map below holds the same LastHit object and is
        /// the fallback used by the Player overload of ResolveLastHit.
        /// </summary>
        private readonly Dictionary<long, LastHit> _lastHits = new Dictionary<long, LastHit>();
        private readonly Dictionary<string, LastHit> _lastHitsByName = new Dictionary<string, LastHit>();
        /// <summary>
        /// Time.time of the last kill report sent per victim id; a further report within 10 seconds
        /// is dropped.
        /// </summary>
        private readonly Dictionary<long, float> _reportedDeaths = new Dictionary<long, float>();
        /// <summary>
        /// Time.time set by MarkIgnoredDeath; TryReportDeath skips a victim marked less than 1
        /// second earlier.
        /// </summary>
        private readonly Dictionary<long, float> _ignoredDeaths = new Dictionary<long, float>();

        /// <summary>
        /// Set before LoadBounties is called, so the file is read only on the first server Update.
        /// </summary>
        private bool _loadedPersistence = false;
        /// <summary>
        /// Time.time thresholds for the three periodic jobs in Update. Starting them at 0 makes
        /// each job run on the first server frame.
        /// </summary>
        private float _nextTimerTick = 0f;
        private float _nextPositionSync = 0f;
        private float _nextFullSync = 0f;

        private string SaveDir => Path.Combine(Paths.ConfigPath, "PvPOverhaul");
        private string SaveFile => Path.Combine(SaveDir, "bounties.txt");
        private string LogDir => Path.Combine(Paths.ConfigPath, "PvPOverhaul", "Logs");

        /// <summary>
        /// Both durations are read from config on every access, so a changed value applies at once
        /// to window counts and new end times. For example, a setting of 30 gives 30 minutes.
        /// </summary>
        private TimeSpan KillWindow => TimeSpan.FromMinutes(PvPOverhaul.BountyKillWindowMinutes.Value);
        private TimeSpan BountyDuration => TimeSpan.FromMinutes(PvPOverhaul.BountyDurationMinutes.Value);


        /// <summary>
        /// Returns at once unless ZNet reports a server. Each job reschedules itself from the
        /// current Time.time, so a long frame delays the next run instead of making it run twice.
        /// </summary>
        public void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            if (!_loadedPersistence)
            {
                _loadedPersistence = true;
                LoadBounties();
            }

            if (Time.time >= _nextTimerTick)
            {
                // For example, a tick at Time.time 12.4 schedules the next one for 13.4.
                _nextTimerTick = Time.time + 1f;
                UpdateTimers();
            }

            if (Time.time >= _nextPositionSync)
            {
                _nextPositionSync = Time.time + 10f;
                SyncBountyPositions();
            }

            if (Time.time >= _nextFullSync)
            {
                _nextFullSync = Time.time + 30f;
                BroadcastAllBounties();
            }
        }

        /// <summary>
        /// Appends one timestamped line to a file named after the current UTC date, so logs roll
        /// over at UTC midnight. The directory is created on each call, and the write is
        /// synchronous.
        /// </summary>
        private void WriteServerLog(string message)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            Directory.CreateDirectory(LogDir);

            DateTime utcNow = DateTime.UtcNow;

            string fileName = Path.Combine(
                LogDir,
                $"{utcNow:yyyy-MM-dd}.log"
            );

            string line = $"[{utcNow:HH:mm:ss} UTC] {message}";

            File.AppendAllText(fileName, line + Environment.NewLine);
        }

        /// <summary>
        /// Matches the exact name against the ZNet player list. Names are the player identity
        /// everywhere in this class, so any difference in spelling or case counts as another
        /// player.
        /// </summary>
        private bool IsPlayerOnline(string playerName)
        {
            if (ZNet.instance == null)
                return false;

            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                if (info.m_name == playerName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Plain text substitution. A placeholder that is in the template but not passed gets the
        /// default value: an empty string, or "0" for the numbers. So a {tier} in the cleared
        /// message always shows 0.
        /// </summary>
        private static string FormatMessage(
            string template,
            string killer = "",
            string victim = "",
            string player = "",
            int tier = 0,
            int duration = 0,
            int amount = 0,
            string item = "")
        {
            return template
                .Replace("{killer}", killer)
                .Replace("{victim}", victim)
                .Replace("{player}", player)
                .Replace("{tier}", tier.ToString())
                .Replace("{duration}", duration.ToString())
                .Replace("{amount}", amount.ToString())
                .Replace("{item}", item);
        }

        /// <summary>
        /// Server-side kill handling, in this order: expire and look up the victim's bounty, clear
        /// it, drop the victim's pending kills, pay out, record the new kill, count kills in the
        /// window, announce it, and maybe start a bounty. Empty names and self-kills are ignored.
        /// </summary>
        public void RegisterKill(string killerName, string victimName)
        {
            if (string.IsNullOrWhiteSpace(killerName) || string.IsNullOrWhiteSpace(victimName))
                return;

            if (killerName == victimName)
                return;

            DateTime now = DateTime.UtcNow;

            // SI la victime avait une prime, on clear la prime immédiatement :
            // le tueur récupère la prime, donc elle ne doit plus être visible chez la victime.
            BountyState cleared = GetBounty(victimName);
            // If GetBounty already removed an expired bounty and announced its expiry, this call
            // finds nothing and returns early. In that case cleared is null and no reward is paid.
            ClearBounty(victimName, true);

            // La victime n'a plus de kills en attente une fois mortelle
            _kills.RemoveAll(x => x.KillerId == victimName);
            // Only bounties are written here; the change to the kill list is not saved.
            SaveBounties();

            // RÉCOMPENSE IMMÉDIATE
            if (cleared != null)
            {
                // The reward scales with tier, with at least one tier's worth. With 10 per tier,
                // tier 3 pays 30 and tier 0 still pays 10.
                int rewardAmount =
                    Math.Max(1, cleared.Tier) *
                    PvPOverhaul.BountyRewardAmountPerTier.Value;

                string rewardItem =
                    PvPOverhaul.BountyRewardItem.Value;

                BountyRpc.SendRewardToPlayer(
                    killerName,
                    rewardItem,
                    rewardAmount
                );

                // Le tueur repart propre : pas de compteur de kills non converti
                _kills.RemoveAll(x => x.KillerId == killerName);

                string rewardMessage = FormatMessage(
                    PvPOverhaul.MsgBountyReward.Value,
                    killer: killerName,
                    victim: victimName,
                    amount: rewardAmount,
                    item: rewardItem
                );

                BountyRpc.BroadcastCenterMessage(rewardMessage);

                WriteServerLog(
                    $"REWARD | {killerName} claimed bounty on {victimName} | tier={cleared.Tier} | {rewardAmount}x {rewardItem}"
                );
            }

            // Le nouveau kill est enregistré APRÈS la récompense.
            // Comme les kills du tueur ont été vidés juste avant, ce kill ouvre
            // une nouvelle série ; le kill qui réclame une prime n'en active pas une.
            _kills.Add(new KillRecord
            {
                KillerId = killerName,
                VictimId = victimName,
                TimestampUtc = now
            });

            CleanupOldKills(now);

            // This counts after the cleanup, using the same window test. For example, with a
            // trigger of 3 and a 15-minute window, kills at minutes 0, 5 and 12 give a count of 3
            // at minute 12, so a tier 1 bounty starts.
            int newKillCount = _kills
                .Count(x =>
                    x.KillerId == killerName &&
                    now - x.TimestampUtc <= KillWindow);

            Jotunn.Logger.LogInfo($"[PvPOverhaul SERVER] Kill registered: {killerName} -> {victimName} | kills={newKillCount}");

            WriteServerLog(
                $"KILL | {killerName} killed {victimName} | kills={newKillCount}"
            );

            BountyRpc.BroadcastCenterMessage(
                FormatMessage(
                    PvPOverhaul.MsgKillBroadcast.Value,
                    killer: killerName,
                    victim: victimName
                )
            );

            // After a claim the killer's kills were just emptied, so the count is 1. The cleared
            // check therefore only makes a difference when the trigger count is 1 or lower.
            if (cleared == null && newKillCount >= PvPOverhaul.BountyTriggerKillCount.Value)
                ActivateOrRefreshBounty(killerName, newKillCount, now);
        }

        /// <summary>
        /// Tier is the floor of the square root of the kill count: 1 to 3 kills give tier 1, 4 to 8
        /// give tier 2, and 9 to 15 give tier 3.
        /// </summary>
        private int GetTierFromKills(int kills)
        {
            return (int)Math.Floor(Math.Sqrt(kills));
        }

        /// <summary>
        /// Creates a bounty or refreshes one. A refresh pushes EndUtc to now plus the duration and
        /// recomputes the tier from the current count, but keeps StartUtc. A new bounty stores
        /// whatever position is found, even zero, while a refresh keeps the old position when the
        /// lookup returns zero.
        /// </summary>
        private void ActivateOrRefreshBounty(string playerName, int killCount, DateTime now)
        {
            int tier = GetTierFromKills(killCount);
            DateTime endUtc = now.Add(BountyDuration);

            Vector3 currentPos = GetPlayerPosition(playerName);

            if (!_activeBounties.TryGetValue(playerName, out BountyState state))
            {
                state = new BountyState
                {
                    PlayerId = playerName,
                    StartUtc = now,
                    EndUtc = endUtc,
                    Tier = tier,
                    LastKnownPosition = currentPos
                };

                _activeBounties[playerName] = state;

                Jotunn.Logger.LogInfo($"[PvPOverhaul SERVER] BOUNTY ACTIVATED: {playerName}");
                WriteServerLog($"BOUNTY_ACTIVATED | {playerName} | tier={tier} | end={endUtc:o}");

                BountyRpc.BroadcastCenterMessage(
                    FormatMessage(
                        PvPOverhaul.MsgBountyActivated.Value,
                        player: playerName,
                        tier: tier
                    )
                );
            }
            else
            {
                state.EndUtc = endUtc;
                state.Tier = tier;

                if (currentPos != Vector3.zero)
                    state.LastKnownPosition = currentPos;

                Jotunn.Logger.LogInfo($"[PvPOverhaul SERVER] BOUNTY REFRESHED: {playerName}");
                WriteServerLog($"BOUNTY_REFRESHED | {playerName} | tier={tier} | end={endUtc:o}");

                BountyRpc.BroadcastCenterMessage(
                    FormatMessage(
                        PvPOverhaul.MsgBountyRefreshed.Value,
                        player: playerName,
                        tier: tier,
                        duration: PvPOverhaul.BountyDurationMinutes.Value
                    )
                );
            }

            // The file is saved before the circle goes out. The circle is only sent while ZNet
            // lists the player as online; otherwise the periodic syncs handle it.
            SaveBounties();

            // TRÈS IMPORTANT : envoie le rond immédiatement.
            if (IsPlayerOnline(playerName))
                BountyRpc.BroadcastBountyCircle(
                    playerName,
                    true,
                    state.LastKnownPosition,
                    tier,
                    endUtc
                );
        }

        /// <summary>
        /// Takes a position sent by the client. It does nothing when the player has no bounty entry
        /// or the position is zero, because zero means "unknown" in this class. Every accepted
        /// update rewrites the save file and broadcasts the circle at once.
        /// </summary>
        public void UpdateBountyPositionFromClient(string playerName, Vector3 position)
        {
            if (!_activeBounties.TryGetValue(playerName, out BountyState state))
                return;

            if (position == Vector3.zero)
                return;

            state.LastKnownPosition = position;
            SaveBounties();

            BountyRpc.BroadcastBountyCircle(
                playerName,
                true,
                position,
                state.Tier,
                state.EndUtc
            );
        }

        /// <summary>
        /// The bounty is removed first, so a second call for the same player does nothing and sends
        /// no messages. The killed flag picks the cleared or expired message, and the final
        /// broadcast hides the circle.
        /// </summary>
        public void ClearBounty(string playerName, bool killed)
        {
            if (!_activeBounties.Remove(playerName))
                return;

            Jotunn.Logger.LogInfo($"[PvPOverhaul SERVER] Bounty cleared: {playerName}");
            WriteServerLog($"BOUNTY_CLEARED | {playerName} | killed={killed}");

            if (killed)
            {
                BountyRpc.BroadcastCenterMessage(
                    FormatMessage(
                        PvPOverhaul.MsgBountyCleared.Value,
                        player: playerName
                    )
                );
            }
            else
            {
                BountyRpc.BroadcastCenterMessage(
                    FormatMessage(
                        PvPOverhaul.MsgBountyExpired.Value,
                        player: playerName
                    )
                );
            }

            SaveBounties();

            BountyRpc.BroadcastBountyCircle(
                playerName,
                false,
                Vector3.zero,
                0,
                DateTime.UtcNow
            );
        }

        /// <summary>
        /// Admin reset: removes the bounty and every kill where the player is killer or victim, and
        /// sends no centre message. Unlike ClearBounty, it always saves and hides the circle, even
        /// when there was no bounty.
        /// </summary>
        public void ResetPlayer(string playerName)
        {
            _activeBounties.Remove(playerName);
            _kills.RemoveAll(x => x.KillerId == playerName || x.VictimId == playerName);

            Jotunn.Logger.LogInfo($"[PvPOverhaul SERVER] Full reset: {playerName}");
            WriteServerLog($"ADMIN_RESET | {playerName}");

            SaveBounties();

            BountyRpc.BroadcastBountyCircle(
                playerName,
                false,
                Vector3.zero,
                0,
                DateTime.UtcNow
            );
        }

        /// <summary>
        /// Expires lazily: a bounty past EndUtc is cleared with the expired message and null is
        /// returned. A lookup can therefore change state and broadcast.
        /// </summary>
        public BountyState GetBounty(string playerName)
        {
            if (!_activeBounties.TryGetValue(playerName, out BountyState state))
                return null;

            if (DateTime.UtcNow >= state.EndUtc)
            {
                ClearBounty(playerName, false);
                return null;
            }

            return state;
        }

        private void UpdateTimers()
        {
            DateTime now = DateTime.UtcNow;

            // The matching keys are copied with ToList before clearing, because ClearBounty
            // removes entries from the dictionary being filtered.
            foreach (string id in _activeBounties.Where(x => now >= x.Value.EndUtc).Select(x => x.Key).ToList())
            {
                ClearBounty(id, false);
            }
        }

        /// <summary>
        /// Runs every 10 seconds. Expired entries are skipped because UpdateTimers removes them
        /// within a second. Offline players get a hidden circle, and online players get a circle at
        /// their last known position.
        /// </summary>
        private void SyncBountyPositions()
        {
            DateTime now = DateTime.UtcNow;

            foreach (BountyState state in _activeBounties.Values.ToList())
            {
                if (now >= state.EndUtc)
                    continue;

                if (!IsPlayerOnline(state.PlayerId))
                {
                    BountyRpc.BroadcastBountyCircle(
                        state.PlayerId,
                        false,
                        Vector3.zero,
                        state.Tier,
                        state.EndUtc
                    );

                    continue;
                }

                BountyRpc.BroadcastBountyCircle(
                    state.PlayerId,
                    true,
                    state.LastKnownPosition,
                    state.Tier,
                    state.EndUtc
                );
            }
        }

        /// <summary>
        /// Same work as SyncBountyPositions on a 30-second cycle. The values are snapshotted with
        /// ToList before broadcasting.
        /// </summary>
        private void BroadcastAllBounties()
        {
            DateTime now = DateTime.UtcNow;

            foreach (BountyState state in _activeBounties.Values.ToList())
            {
                if (now >= state.EndUtc)
                    continue;

                if (!IsPlayerOnline(state.PlayerId))
                {
                    BountyRpc.BroadcastBountyCircle(
                        state.PlayerId,
                        false,
                        Vector3.zero,
                        state.Tier,
                        state.EndUtc
                    );

                    continue;
                }

                BountyRpc.BroadcastBountyCircle(
                    state.PlayerId,
                    true,
                    state.LastKnownPosition,
                    state.Tier,
                    state.EndUtc
                );
            }
        }

        /// <summary>
        /// Searches the Player objects from Player.GetAllPlayers by name. It returns Vector3.zero
        /// when none matches, and callers treat that as no position.
        /// </summary>
        private Vector3 GetPlayerPosition(string playerName)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player.GetPlayerName() == playerName)
                    return player.transform.position;
            }

            return Vector3.zero;
        }

        private void CleanupOldKills(DateTime now)
        {
            // Removes only kills strictly older than the window, so a kill exactly at window age
            // stays, matching the <= test in RegisterKill.
            _kills.RemoveAll(x => now - x.TimestampUtc > KillWindow);
        }

        /// <summary>
        /// Overwrites the previous record, so the latest attacker gets the credit, not the one who
        /// did the most damage. The time uses the local Time.time clock. The name map is updated
        /// only when the victim name is not blank.
        /// </summary>
        public void SetLastHit(long victimId, string victimName, string attackerName, float damage)
        {
            LastHit hit = new LastHit
            {
                VictimName = victimName,
                AttackerName = attackerName,
                Damage = damage,
                Time = Time.time
            };

            _lastHits[victimId] = hit;

            if (!string.IsNullOrWhiteSpace(victimName))
                _lastHitsByName[victimName] = hit;

            Jotunn.Logger.LogInfo(
                $"[PvPOverhaul BOUNTY] LastHit set: victim={victimName} id={victimId} attacker={attackerName} dmg={damage}"
            );
        }

        /// <summary>
        /// Lookup by id, valid for 10 seconds: a hit at 100s still counts at 109s but not at 111s.
        /// Stale entries stay in the dictionary.
        /// </summary>
        public LastHit ResolveLastHit(long victimId)
        {
            if (!_lastHits.TryGetValue(victimId, out var hit))
                return null;

            if (Time.time - hit.Time > 10f)
                return null;

            return hit;
        }

        /// <summary>
        /// Tries the id first, then falls back to the name record when the id record is missing or
        /// older than 10 seconds. The same freshness limit applies to the name record.
        /// </summary>
        private LastHit ResolveLastHit(Player victim)
        {
            if (victim == null)
                return null;

            long id = victim.GetPlayerID();

            LastHit byId = ResolveLastHit(id);

            if (byId != null)
                return byId;

            string victimName = victim.GetPlayerName();

            if (string.IsNullOrWhiteSpace(victimName))
                return null;

            if (!_lastHitsByName.TryGetValue(victimName, out var byName))
                return null;

            if (Time.time - byName.Time > 10f)
                return null;

            return byName;
        }

        /// <summary>
        /// Checks in order: god mode, still alive (health above 0 and not dead), marked as ignored
        /// within 1 second, already reported within 10 seconds, no fresh last hit, blank attacker,
        /// and self-hit. Only a death that passes every check is recorded and sent.
        /// </summary>
        public void TryReportDeath(Player victim)
        {
            if (victim == null)
                return;

            if (victim.m_godMode)
            {
                Jotunn.Logger.LogInfo($"[PvPOverhaul BOUNTY] Ignore death: godmode victim={victim.GetPlayerName()}");
                return;
            }

            if (victim.GetHealth() > 0f && !victim.IsDead())
            {
                Jotunn.Logger.LogInfo(
                    $"[PvPOverhaul BOUNTY] Ignore death report: victim not dead yet {victim.GetPlayerName()} health={victim.GetHealth()} dead={victim.IsDead()}"
                );
                return;
            }

            if (RecentlyIgnoredDeath(victim))
            {
                Jotunn.Logger.LogInfo(
                    $"[PvPOverhaul BOUNTY] Ignore death: recently ignored victim={victim.GetPlayerName()}"
                );
                return;
            }

            long victimId = victim.GetPlayerID();

            if (_reportedDeaths.TryGetValue(victimId, out float reportedAt))
            {
                // For example, a report at 50s blocks further reports for this victim until 60s.
                if (Time.time - reportedAt < 10f)
                    return;
            }

            LastHit lastHit = ResolveLastHit(victim);

            Jotunn.Logger.LogInfo(
                $"[PvPOverhaul BOUNTY] TryReportDeath victim={victim.GetPlayerName()} id={victimId} " +
                $"lastHit={(lastHit != null ? lastHit.AttackerName : "NULL")} " +
                $"health={victim.GetHealth()} dead={victim.IsDead()}"
            );

            if (lastHit == null)
                return;

            if (string.IsNullOrWhiteSpace(lastHit.AttackerName))
                return;

            if (lastHit.AttackerName == victim.GetPlayerName())
                return;

            // The time is stored only when a kill is really sent, so an attempt that failed
            // earlier, such as one with no last hit, does not block a later retry.
            _reportedDeaths[victimId] = Time.time;

            Jotunn.Logger.LogInfo(
                $"[PvPOverhaul CLIENT] Reporting REAL kill to server: {lastHit.AttackerName} -> {victim.GetPlayerName()}"
            );

            BountyRpc.SendKillToServer(
                lastHit.AttackerName,
                victim.GetPlayerName()
            );
        }

        public void MarkIgnoredDeath(Player victim)
        {
            if (victim == null)
                return;

            // Starts a 1-second window in which TryReportDeath ignores this victim.
            _ignoredDeaths[victim.GetPlayerID()] = Time.time;
        }

        private bool RecentlyIgnoredDeath(Player victim)
        {
            if (victim == null)
                return false;

            if (!_ignoredDeaths.TryGetValue(victim.GetPlayerID(), out float time))
                return false;

            return Time.time - time < 1f;
        }


        /// <summary>
        /// Rewrites the whole file on each call, one line per bounty:
        /// name|startTicks|endTicks|tier|x|y|z. Coordinates use the invariant culture, so the
        /// decimal separator is always a period.
        /// </summary>
        private void SaveBounties()
        {
            Directory.CreateDirectory(SaveDir);

            List<string> lines = new List<string>();

            foreach (BountyState state in _activeBounties.Values)
            {
                lines.Add(string.Join("|",
                    state.PlayerId,
                    state.StartUtc.Ticks.ToString(),
                    state.EndUtc.Ticks.ToString(),
                    state.Tier.ToString(),
                    state.LastKnownPosition.x.ToString(CultureInfo.InvariantCulture),
                    state.LastKnownPosition.y.ToString(CultureInfo.InvariantCulture),
                    state.LastKnownPosition.z.ToString(CultureInfo.InvariantCulture)
                ));
            }

            File.WriteAllLines(SaveFile, lines);
        }

        /// <summary>
        /// Skips lines with fewer than 7 fields, lines whose numbers do not parse, and bounties
        /// that have already expired; fields after the seventh are ignored. If a name appears
        /// twice, the later line wins.
        /// </summary>
        private void LoadBounties()
        {
            if (!File.Exists(SaveFile))
                return;

            DateTime now = DateTime.UtcNow;

            foreach (string line in File.ReadAllLines(SaveFile))
            {
                string[] parts = line.Split('|');

                if (parts.Length < 7)
                    continue;

                string playerId = parts[0];

                if (!long.TryParse(parts[1], out long startTicks))
                    continue;

                if (!long.TryParse(parts[2], out long endTicks))
                    continue;

                if (!int.TryParse(parts[3], out int tier))
                    continue;

                if (!float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float x))
                    continue;

                if (!float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    continue;

                if (!float.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    continue;

                // The ticks are read back as UTC, matching the UTC DateTimes they were saved from.
                DateTime endUtc = new DateTime(endTicks, DateTimeKind.Utc);

                if (now >= endUtc)
                    continue;

                BountyState state = new BountyState
                {
                    PlayerId = playerId,
                    StartUtc = new DateTime(startTicks, DateTimeKind.Utc),
                    EndUtc = endUtc,
                    Tier = tier,
                    LastKnownPosition = new Vector3(x, y, z)
                };

                _activeBounties[playerId] = state;

                Jotunn.Logger.LogInfo($"[PvPOverhaul SERVER] Loaded persistent bounty: {playerId}");
                WriteServerLog($"BOUNTY_LOADED | {playerId} | tier={tier} | end={endUtc:o}");

                if (IsPlayerOnline(playerId))
                    BountyRpc.BroadcastBountyCircle(
                        playerId,
                        true,
                        state.LastKnownPosition,
                        tier,
                        endUtc
                    );
            }

            // Rewrites the file so that skipped and expired lines are removed from it.
            SaveBounties();
        }

        /// <summary>
        /// The coroutine needs PvPOverhaul.Instance to host it; without that instance, the call
        /// returns silently.
        /// </summary>
        public void ScheduleDeathCheck(Player victim)
        {
            if (victim == null || PvPOverhaul.Instance == null)
                return;

            PvPOverhaul.Instance.StartCoroutine(DelayedDeathCheck(victim));
        }

        /// <summary>
        /// Polls every 0.1 seconds for up to 30 checks, about 3 seconds in total. The name and id
        /// are captured first for logging. Because Player is a Unity component, the null check also
        /// ends the loop once the object is destroyed.
        /// </summary>
        private System.Collections.IEnumerator DelayedDeathCheck(Player victim)
        {
            if (victim == null)
                yield break;

            string victimName = victim.GetPlayerName();
            long victimId = victim.GetPlayerID();

            // Sur un serveur lagué, /kill peut mettre plusieurs centaines de ms avant
            // que dead/health soit visible. On attend donc jusqu'à 3 secondes ;
            // le kill n'est compté que si un lastHit réel est lié à cette victime.
            for (int i = 0; i < 30; i++)
            {
                yield return new UnityEngine.WaitForSeconds(0.1f);

                if (victim == null)
                    yield break;

                LastHit lastHit = ResolveLastHit(victimId);

                // Logs only the first check and any check that sees the death, to keep log volume
                // down.
                if (i == 0 || victim.IsDead() || victim.GetHealth() <= 0f)
                {
                    Jotunn.Logger.LogInfo(
                        $"[PvPOverhaul BOUNTY] DelayedDeathCheck {i} victim={victimName} " +
                        $"health={victim.GetHealth()} dead={victim.IsDead()} " +
                        $"lastHit={(lastHit != null ? lastHit.AttackerName : "NULL")}"
                    );
                }

                // The first check that sees death hands off to TryReportDeath, which applies its
                // own checks, and the loop ends either way.
                if (victim.GetHealth() <= 0f || victim.IsDead())
                {
                    TryReportDeath(victim);
                    yield break;
                }
            }

            // Après 3s, ce n'était pas réellement mort côté serveur : respawn/ghost/etc.
            // On ne compte RIEN.
        }

        /// <summary>
        /// One kill, where both ids are player names, not numeric ids.
        /// </summary>
        private class KillRecord
        {
            public string KillerId;
            public string VictimId;
            public DateTime TimestampUtc;
        }

        /// <summary>
        /// A bounty as saved by SaveBounties. LastKnownPosition is Vector3.zero when no position
        /// has been found yet.
        /// </summary>
        public class BountyState
        {
            public string PlayerId;
            public DateTime StartUtc;
            public DateTime EndUtc;
            public int Tier;
            public Vector3 LastKnownPosition;
        }

        /// <summary>
        /// Time is a Time.time value in seconds, compared against the 10-second freshness window;
        /// Damage is only logged.
        /// </summary>
        public class LastHit
        {
            public string VictimName;
            public string AttackerName;
            public float Damage;
            public float Time;
        }
    }
}
