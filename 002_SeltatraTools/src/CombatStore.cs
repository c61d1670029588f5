/*
 * Turns decoded game frames into recorded fights: it tracks which connection and entity belong to
 * the local player, the party roster, nearby NPCs and bosses, then opens, extends and closes a
 * fight as hits, boss casts, deaths and idle time arrive. Frames from connections not yet
 * identified are buffered per connection and replayed once identity arrives. All mutable state is
 * guarded by one lock, shared with a one-second timer that closes overdue fights and saves
 * history. Finished fights go to the history and the timer learner, and the read methods build
 * anonymous objects for live views, replays and voice alerts.
 */
using System.Buffers.Binary;
using CubeRadar.Core.Protocol;
using Timer = System.Threading.Timer;

namespace Seltatra.Tools;

sealed partial class CombatStore : IDisposable
{
    /// <summary>
    /// Raised on every health frame of the tracked connection with the connection, the entity's NPC
    /// template (0 when unknown), whether it is still alive, and the frame time.
    /// </summary>
    internal Action<int, int, bool, long>? FieldBossHealth;
    /// <summary>
    /// Idle limits in milliseconds: a fight without a boss closes after 10 s of silence, and a
    /// fight with a boss after 75 s.
    /// </summary>
    internal const int IdleMs = 10000, BossPhaseIdleMs = 75000;
    /// <summary>
    /// Every public entry point and the timer callback take this lock, so all the dictionaries
    /// below are only touched by one thread at a time.
    /// </summary>
    private readonly object gate = new();
    private readonly CombatCatalog catalog;
    private readonly CombatPlaces places;
    private readonly CombatHistory history;
    private readonly Timer timer;
    private readonly BossMechanics mechanics;
    private readonly BossWarnings bossWarnings;
    /// <summary>
    /// Time of the last frame seen; Identify uses it as "now" when resolving pending summons,
    /// because it has no timestamp of its own.
    /// </summary>
    private long frameTime;
    /// <summary>
    /// Entity id to NPC template number, filled from spawns or inferred from boss skills; used to
    /// recognise bosses through places.FindBoss.
    /// </summary>
    private readonly Dictionary<uint, int> npcTemplates = new();
    /// <summary>
    /// Entity id to display name, class and server (0 when unknown); capped at 5000 entries by
    /// Identify.
    /// </summary>
    private readonly Dictionary<uint, (string Name, string? Class, int Server)> names = new();
    /// <summary>
    /// NPC entity id to its owning entity (for summons) and the name carried in its spawn frame.
    /// </summary>
    private readonly Dictionary<uint, (uint? Owner, string? Name)> npcs = new();
    /// <summary>
    /// Summon hits whose owner could not yet be resolved, kept up to 3000 ms with their zone and
    /// fight so ResolveSummons can replay them.
    /// </summary>
    private readonly List<(CombatHit Hit, long At, int Zone, string? FightId)> pendingSummons = new();
    /// <summary>
    /// Current party keyed by exact character name; replaced wholesale by SetRoster, so it is not
    /// readonly.
    /// </summary>
    private Dictionary<string, CombatMember> party = new(StringComparer.Ordinal);
    /// <summary>
    /// Members added one by one through join frames, keyed by slot, so a later full roster can tell
    /// them apart from confirmed rows.
    /// </summary>
    private readonly Dictionary<int, CombatMember> joinedOnly = new();
    /// <summary>
    /// Roster held back until the local player's own name is known, because SetRoster needs it to
    /// validate the list.
    /// </summary>
    private CombatMember[] pendingRoster = [];
    /// <summary>
    /// Non-empty while a raid roster is in force; smaller roster, join, update and removal frames
    /// are then ignored.
    /// </summary>
    private CombatMember[] fullRaid = [];
    /// <summary>
    /// The early* maps buffer raid, roster and player identities per connection before that
    /// connection becomes the tracked one; each keeps at most 64 connections.
    /// </summary>
    private readonly Dictionary<int, CombatMember[]> earlyRaids = new();
    private readonly Dictionary<int, CombatMember[]> earlyRosters = new();
    private readonly Dictionary<int, Dictionary<uint, (PlayerIdentity Player, int Server)>> earlyPlayers = new();
    private readonly CombatTelemetry telemetry = new();
    private readonly BossTimerLearner timerLearner = new();
    /// <summary>
    /// Keyed by target and effect with an expiry and length; every reset path clears it.
    /// </summary>
    private readonly Dictionary<(uint Target, uint Effect), (long Expires, long Ms)> shields = new();
    /// <summary>
    /// Latest world position per entity with the frame time it arrived at; a new entity clears the
    /// whole map at 10000 entries.
    /// </summary>
    private readonly Dictionary<uint, (long At, PositionFix Fix)> positions = new();
    /// <summary>
    /// Last sample time, relative to the fight start, written per entity into the fight's position
    /// track; keeps samples at least 250 ms apart.
    /// </summary>
    private readonly Dictionary<uint, long> sampled = new();
    /// <summary>
    /// Last zone id reported per connection, so identifying the local player on a connection can
    /// restore its zone immediately.
    /// </summary>
    private readonly Dictionary<int, int> observedZones = new();
    /// <summary>
    /// Boss entities confirmed dead, with their death times below; a later nonzero health at least
    /// 5 s after death revives them.
    /// </summary>
    private readonly HashSet<uint> deadBosses = [];
    private readonly Dictionary<uint, long> bossDeathTimes = [];
    /// <summary>
    /// Boss casts seen before the boss is engaged, per actor, kept at most 12 entries and 12 s so
    /// they can be replayed as warnings on engagement.
    /// </summary>
    private readonly Dictionary<uint, List<(long At, CombatCast Cast)>> pendingBossCasts = new();
    private long lastBossDeathMs = long.MinValue;
    CombatFight? active;
    /// <summary>
    /// Connection id of the tracked session; frames from any other connection only feed the early
    /// buffers.
    /// </summary>
    private int? flow;
    /// <summary>
    /// Entity id of the local character, 0 when none is known.
    /// </summary>
    private uint own;
    private int zone;
    /// <summary>
    /// authoritativeSelf is true once an identity response has named the local character, so a
    /// tracker guess cannot override it.
    /// </summary>
    private bool paused, authoritativeSelf;
    /// <summary>
    /// Counters published in Snapshot; rejected counts hit frames that failed to parse.
    /// </summary>
    private long accepted, rejected, unresolved;

    internal bool InCombat
    {
        get { lock (gate) return active != null; }
    }

    internal string? ActiveFightId
    {
        // Runs the idle check first so a reader never sees the id of a fight that should already
        // have closed.
        get { lock (gate) { CloseDue(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); return active?.Id; } }
    }

    /// <summary>
    /// Counts the party plus one for the local player when his name is not among the members, never
    /// below 1; with two members not including him the size is 3.
    /// </summary>
    private int GroupSize => Math.Max(1, party.Count + (party.ContainsKey(names.GetValueOrDefault(own).Name ?? "") ? 0 : 1));

    /// <summary>
    /// Loads catalogues from root, creates the history directory, and primes the timer learner with
    /// up to the last 20 saved fights before the timer starts.
    /// </summary>
    internal CombatStore(string root, string directory)
    {
        catalog = new CombatCatalog(root);
        places = new CombatPlaces(root);
        mechanics = new BossMechanics(root);
        bossWarnings = new(mechanics);
        Directory.CreateDirectory(directory);
        history = new CombatHistory(directory);
        foreach (var summary in history.Items.TakeLast(20).ToArray())
        {
            var fight = history.Get(summary.Id);
            if (fight != null) timerLearner.Learn(fight);
        }

        // Fires after 1 s and then every second; it closes an idle fight and saves history under
        // the same lock as frame handling.
        timer = new Timer(_ =>
        {
            lock (gate)
            {
                CloseDue(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                history.Save();
            }
        }, null, 1000, 1000);
    }

    /// <summary>
    /// Accepts a local-character guess from the tracker; an id of 0 is ignored, and a guess is
    /// dropped when an identity response already named the character on that same connection.
    /// </summary>
    internal void ObserveLocal(int connection, long at, uint id)
    {
        if (id == 0) return;
        lock (gate)
        {
            frameTime = at;
            if (authoritativeSelf && flow == connection && own != 0) return;
            // Any running fight is closed before state is wiped, so its events stay attributed to
            // the old character.
            Finish("Personnage local identifié par le tracker");
            flow = connection;
            own = id;
            // A local guess is not authoritative, so a later one on this connection may correct it.
            authoritativeSelf = false;
            // Zone comes from the last zone frame of this connection, or 0 if none was seen.
            zone = observedZones.GetValueOrDefault(connection);
            names.Clear();
            telemetry.Reset();
            npcs.Clear();
            pendingSummons.Clear();
            npcTemplates.Clear();
            deadBosses.Clear();
            bossDeathTimes.Clear();
            pendingBossCasts.Clear();
            lastBossDeathMs = long.MinValue;
            shields.Clear();
            party.Clear();
            pendingRoster = [];
            fullRaid = [];
            joinedOnly.Clear();
            positions.Clear();
            sampled.Clear();
            // Replays identities, roster and raid buffered for this connection; done last so the
            // state it fills is not cleared again.
            RestoreEarly(connection);
        }
    }

    /// <summary>
    /// Main dispatcher: identity and session frames run first whatever the connection, other
    /// connections only feed the early buffers, and the tracked connection then goes through boss
    /// detection, health and death, warnings, then one branch of the roster, identity, position and
    /// hit chain.
    /// </summary>
    internal void OnFrame(int connection, long at, ushort opcode, ReadOnlySpan<byte> b)
    {
        lock (gate)
        {
            frameTime = at;
            // Zone frames are recorded for every connection, with the zone id as a little-endian
            // int at byte 4; the tracked connection also handles it further down.
            if (opcode == 8502 && b.Length >= 8)
            {
                // Caps the map at 64 connections by dropping an arbitrary first key when a new
                // connection arrives.
                if (observedZones.Count >= 64 && !observedZones.ContainsKey(connection))
                    observedZones.Remove(observedZones.Keys.First());
                observedZones[connection] = BinaryPrimitives.ReadInt32LittleEndian(b[4..]);
            }
            // Character selection forgets everything buffered for the connection, and if it is the
            // tracked one ends the fight and clears all session state.
            if (opcode == 9782)
            {
                earlyRosters.Remove(connection);
                earlyRaids.Remove(connection);
                earlyPlayers.Remove(connection);
                observedZones.Remove(connection);
                if (flow == connection)
                {
                    Finish("Sélection de personnage");
                    flow = null;
                    own = 0;
                    zone = 0;
                    authoritativeSelf = false;
                    names.Clear();
                    telemetry.Reset();
                    npcs.Clear();
                    pendingSummons.Clear();
                    npcTemplates.Clear();
                    deadBosses.Clear();
                    bossDeathTimes.Clear();
                    pendingBossCasts.Clear();
                    lastBossDeathMs = long.MinValue;
                    shields.Clear();
                    party.Clear();
                    pendingRoster = [];
                    fullRaid = [];
                    joinedOnly.Clear();
                    positions.Clear();
                    sampled.Clear();
                }
                return;
            }
            // An identity response makes the connection tracked; a different connection or entity
            // first closes the fight and wipes state, while the same character only re-identifies
            // and keeps state.
            if (opcode == PlayerMessages.IdentityResponse && PlayerMessages.TryParseIdentity(b, true, out var self))
            {
                if (flow != connection || own != self.EntityId)
                {
                    Finish("Changement de personnage");
                    names.Clear();
                    telemetry.Reset();
                    npcs.Clear();
                    pendingSummons.Clear();
                    npcTemplates.Clear();
                    deadBosses.Clear();
                    bossDeathTimes.Clear();
                    pendingBossCasts.Clear();
                    lastBossDeathMs = long.MinValue;
                    shields.Clear();
                    party.Clear();
                    pendingRoster = [];
                    fullRaid = [];
                    joinedOnly.Clear();
                    positions.Clear();
                    sampled.Clear();
                    zone = observedZones.GetValueOrDefault(connection);
                    flow = connection;
                    own = self.EntityId;
                }
                authoritativeSelf = true;
                // Server is read from the same body; RestoreEarly then applies the frames buffered
                // before this identity.
                Identify(self, CombatIdentity.OwnServer(b));
                RestoreEarly(connection);
                return;
            }
            // Frames of an untracked connection are reduced to roster, raid and identity data kept
            // for RestoreEarly, then dropped.
            if (flow != connection)
            {
                if (earlyRosters.Count >= 64 && !earlyRosters.ContainsKey(connection))
                    earlyRosters.Remove(earlyRosters.Keys.First());
                if (opcode == 662)
                {
                    var raid = RaidRoster.Read(b);
                    if (raid.Length != 0)
                    {
                        if (earlyRaids.Count >= 64 && !earlyRaids.ContainsKey(connection))
                            earlyRaids.Remove(earlyRaids.Keys.First());
                        earlyRaids[connection] = raid;
                    }
                }
                if (opcode == 663)
                {
                    var roster = CombatRoster.Read(b);
                    // An empty body is kept as an empty roster, recording that the player left a
                    // group; a non-empty body that parses to nothing is ignored.
                    if (roster.Length != 0 || b.IsEmpty)
                        earlyRosters[connection] = roster;
                }
                if (opcode == 2967 || opcode == 8087)
                {
                    if (CombatRoster.Update(b, out var early))
                    {
                        // A join frame (2967) only upserts into an already buffered roster, while
                        // an update frame (8087) may start one.
                        if (opcode != 2967 || earlyRosters.GetValueOrDefault(connection, []).Length != 0)
                            earlyRosters[connection] = CombatRoster.Upsert(
                                earlyRosters.GetValueOrDefault(connection, []), early);
                    }
                }
                // Removes the member whose roster key and server match; nothing happens when no
                // roster was buffered for the connection.
                if (opcode == 8854 && CombatRoster.Removal(b, out var earlyKey, out var earlyServer) &&
                    earlyRosters.TryGetValue(connection, out var currentEarly))
                    earlyRosters[connection] =
                        [.. currentEarly.Where(m => m.RosterKey != earlyKey || !m.MatchesServer(earlyServer))];
                PlayerIdentity earlyIdentity = default;
                var earlyServerId = 0;
                var earlyIdentified = false;
                // Player identity (17718) and sighting (1165) frames both yield an identity; a
                // sighting carries a server but no class code.
                if (opcode == 17718)
                    earlyIdentified = PlayerMessages.TryParseIdentity(b, false, out earlyIdentity);
                else if (opcode == 1165 && CombatIdentity.Seen(b, out var earlyEntity, out earlyServerId, out var earlyWireName))
                {
                    earlyIdentity = new PlayerIdentity(earlyEntity, earlyWireName, 0, 0, null);
                    earlyIdentified = true;
                }
                if (earlyIdentified)
                {
                    if (earlyPlayers.Count >= 64 && !earlyPlayers.ContainsKey(connection))
                        earlyPlayers.Remove(earlyPlayers.Keys.First());
                    if (!earlyPlayers.TryGetValue(connection, out var players))
                        earlyPlayers[connection] = players = [];
                    // Each connection keeps at most 256 buffered players, though an already
                    // buffered entity may still be updated.
                    if (players.Count < 256 || players.ContainsKey(earlyIdentity.EntityId))
                        players[earlyIdentity.EntityId] = (earlyIdentity, earlyServerId);
                }
                return;
            }
            // Cast frames (568 plain, 2360 with a guide position) drive boss engagement; they are
            // skipped while paused.
            if (!paused && (opcode == 568 || opcode == 2360) &&
                CombatTelemetry.TryAim(b, opcode == 2360, out var aim))
            {
                CloseDue(at);
                // An unknown caster in an instance zone whose skill maps to a known boss template
                // is registered as that boss, so bosses that never sent a spawn frame can still be
                // recognised.
                if (aim.Actor != own && !names.ContainsKey(aim.Actor) && !npcTemplates.ContainsKey(aim.Actor) &&
                    places.FindZone(zone) is { Instance: true } placeZone &&
                    mechanics.InferBoss(aim.Skill) is { } inferredTemplate && places.FindBoss(inferredTemplate) != null &&
                    !deadBosses.Contains(aim.Actor))
                {
                    npcTemplates[aim.Actor] = inferredTemplate;
                    npcs[aim.Actor] = new();
                }
                // Casts are buffered unless the actor is a dead boss or is already a boss entity
                // of the running fight.
                if (!deadBosses.Contains(aim.Actor) &&
                    (!npcTemplates.TryGetValue(aim.Actor, out var bufferedTemplate) ||
                     active?.Templates.ContainsKey(aim.Actor) != true))
                {
                    // When 128 actors are buffered and a new one appears, the whole buffer is
                    // dropped rather than one entry.
                    if (pendingBossCasts.Count >= 128 && !pendingBossCasts.ContainsKey(aim.Actor)) pendingBossCasts.Clear();
                    if (!pendingBossCasts.TryGetValue(aim.Actor, out var pending))
                        pendingBossCasts[aim.Actor] = pending = [];
                    pending.RemoveAll(c => at - c.At > 12000);
                    if (pending.Count >= 12) pending.RemoveAt(0);
                    pending.Add((at, aim));
                }

                // Picks the enemy side of the cast: if the target is in the party the caster is
                // the enemy; if the caster is in the party the target is; otherwise a templated
                // caster counts in an instance zone, or with no fight in an unknown zone when its
                // template is an instance boss; else 0.
                var target = Included(aim.Target) ? aim.Actor : Included(aim.Actor) ? aim.Target
                    : npcTemplates.TryGetValue(aim.Actor, out var monsterTemplate) &&
                      ((places.FindZone(zone) is { Instance: true }) || (active == null && places.FindZone(zone) == null && places.IsInstanceBoss(monsterTemplate)))
                        ? aim.Actor : 0u;
                // Only living entities whose template is a known boss start or extend a boss fight
                // here.
                if (target > 0 && npcTemplates.TryGetValue(target, out var template) &&
                    places.FindBoss(template) != null && !deadBosses.Contains(target))
                    EngageBoss(target, at);
            }
            // The telemetry reader sees every tracked frame, with the fight that is active at this
            // point.
            telemetry.Read(opcode, b, at, active);
            if (opcode == 141 && CombatTelemetry.TryHp(b, out var health))
            {
                FieldBossHealth?.Invoke(connection, npcTemplates.GetValueOrDefault(health.Entity), health.Current > 0, at);
                if (health.Current == 0)
                    ConfirmBossDeath(health.Entity, at);
                else if (bossDeathTimes.TryGetValue(health.Entity, out var deadAt) && at - deadAt >= 5000)
                {
                    deadBosses.Remove(health.Entity);
                    bossDeathTimes.Remove(health.Entity);
                    pendingBossCasts.Remove(health.Entity);
                }
            }
            if (opcode == 16950)
            {
                var offset = 0;
                // A despawn frame is accepted only when exactly two bytes follow the id and the
                // first is 0; a second byte of 3 is taken as a death.
                if (CombatProtocol.Id(b, ref offset, out var gone) &&
                    offset + 2 == b.Length && b[offset] == 0)
                {
                    if (b[offset + 1] == 3) ConfirmBossDeath(gone, at);
                    // Non-boss NPCs are forgotten on despawn, while boss entries stay so their
                    // names and death state survive.
                    if (places.FindBoss(npcTemplates.GetValueOrDefault(gone)) == null)
                    {
                        npcs.Remove(gone);
                        npcTemplates.Remove(gone);
                    }
                    pendingSummons.RemoveAll(p => p.Hit.Actor == gone);
                }
            }
            // A sighting whose second id is followed by a nonzero uint registers the player and,
            // if he is in the party, hands that second id to ConfirmBossDeath, which ignores ids
            // that are not boss entities of the running fight.
            if (opcode == 1165 && CombatIdentity.Seen(b, out var entity, out var server, out var wireName))
            {
                var offset = 0;
                if (CombatProtocol.Id(b, ref offset, out var room) && offset + 4 <= b.Length &&
                    BinaryPrimitives.ReadUInt32LittleEndian(b[offset..]) > 0)
                {
                    var known = names.GetValueOrDefault(entity);
                    Identify(new(entity, wireName, 0, 0, null), server, known.Class);
                    if (Included(entity)) ConfirmBossDeath(room, at);
                }
            }
            // The three warning blocks below re-read active because an earlier step in this frame
            // may have finished or opened a fight.
            var fight = active;
            if (fight != null && (opcode == 568 || opcode == 2360) &&
                CombatTelemetry.TryAim(b, opcode == 2360, out var warningCast) &&
                npcTemplates.TryGetValue(warningCast.Actor, out var warningTemplate) &&
                places.FindBoss(warningTemplate) is { } warningBoss)
            {
                var spell = catalog.BossName(warningCast.Skill);
                // A generic fallback skill name is replaced by a neutral label.
                if (spell == $"Compétence {warningCast.Skill}") spell = "Capacité du boss";
                var engaged = fight.Templates.ContainsKey(warningCast.Actor) || fight.Targets.ContainsKey(warningCast.Actor);
                // Boss casts at the party's engaged boss keep the fight alive even without any
                // hits.
                if (engaged) fight.LastMs = Math.Max(fight.LastMs, at);
                bossWarnings.Observe(fight.Id, at, warningTemplate, warningBoss.Name, warningCast, spell, engaged, own, PartyTargetName(warningCast.Target));
            }
            fight = active;
            if (fight != null && (opcode == 10808 || opcode == 11064) &&
                CombatTelemetry.TryBuff(b, opcode == 11064, out var warningEffect) &&
                npcTemplates.TryGetValue(warningEffect.Target, out var effectTemplate) &&
                places.FindBoss(effectTemplate) is { } effectBoss &&
                (fight.Templates.ContainsKey(warningEffect.Target) || fight.Targets.ContainsKey(warningEffect.Target)))
                bossWarnings.Effect(fight.Id, at, effectTemplate, effectBoss.Name, warningEffect);
            fight = active;
            // Each removed effect instance is reported as a removal with zeroed fields and the
            // removed flag set.
            if (fight != null && opcode == 11320 && CombatTelemetry.TryBuffEnd(b, out var removedTarget, out var removedInstances)
                && npcTemplates.TryGetValue(removedTarget, out var removedTemplate) &&
                places.FindBoss(removedTemplate) is { } removedBoss &&
                (fight.Templates.ContainsKey(removedTarget) || fight.Targets.ContainsKey(removedTarget)))
                foreach (var removedInstance in removedInstances)
                    bossWarnings.Effect(fight.Id, at, removedTemplate, removedBoss.Name,
                        new(0, removedTarget, removedInstance, 0, 0, 0, 0, true, false));
            fight = active;
            if (fight != null && opcode == 1504 && CombatTelemetry.TryStagger(b, out var stagger) &&
                npcTemplates.TryGetValue(stagger.Entity, out var staggerTemplate) &&
                places.FindBoss(staggerTemplate) is { } staggerBoss &&
                (fight.Targets.ContainsKey(stagger.Entity) || fight.Templates.ContainsKey(stagger.Entity)))
                bossWarnings.Stagger(fight.Id, at, staggerTemplate, staggerBoss.Name, stagger);

            // Only one branch of the chain below runs per frame; opcode 1165 reaches its branch
            // here too, which identifies the player again.
            if (opcode == 662)
            {
                var raid = RaidRoster.Read(b);
                if (raid.Length != 0) SetFullRaid(raid);
            }
            else if (opcode == 663)
                Roster(b);
            else if (opcode == 2967)
                Join(b);
            else if (opcode == 8087)
            {
                // While a raid roster is known, update and removal frames are ignored; the return
                // only leaves the chain, which is the last step.
                if (fullRaid.Length != 0) return;
                if (CombatRoster.Update(b, out var member))
                    SetRoster(CombatRoster.Upsert([.. party.Values, .. pendingRoster], member));
            }
            else if (opcode == 8854)
            {
                if (fullRaid.Length != 0) return;
                if (CombatRoster.Removal(b, out var key, out var memberServer))
                {
                    var current = party.Values.Concat(pendingRoster).ToArray();
                    var removedMember = current.FirstOrDefault(m => m.RosterKey == key && m.MatchesServer(memberServer));
                    if (removedMember != null)
                        SetRoster(removedMember.Name == names.GetValueOrDefault(own).Name ? [] :
                            [.. current.Where(m => m != removedMember)]);
                }
            }
            else if (opcode == 1165 && CombatIdentity.Seen(b, out entity, out server, out var name))
            {
                var known = names.GetValueOrDefault(entity);
                Identify(new(entity, name, 0, 0, null), server, known.Class);
            }
            else if (opcode == 18230 && PlayerMessages.TryParseRemoved(b, out var removed))
            {
                // A departing entity loses its position, but the local player's own name entry is
                // kept.
                if (removed != own) names.Remove(removed);
                positions.Remove(removed);
            }
            else if (opcode == 17718 && PlayerMessages.TryParseIdentity(b, false, out var remote))
            {
                Identify(remote);
            }
            else if (opcode == 8502 && b.Length >= 8)
            {
                var next = BinaryPrimitives.ReadInt32LittleEndian(b[4..]);
                // A real change between two known zones ends the fight and clears NPC, boss and
                // position state; the first zone after a reset (0) just records it.
                if (zone != 0 && zone != next)
                {
                    Finish("Changement de zone");
                    telemetry.Reset();
                    npcs.Clear(); pendingSummons.Clear(); npcTemplates.Clear(); deadBosses.Clear();
                    bossDeathTimes.Clear();
                    pendingBossCasts.Clear();
                    lastBossDeathMs = long.MinValue;
                    shields.Clear(); positions.Clear(); sampled.Clear();
                }
                zone = next;
                // A fight opened before any zone frame adopts this zone, and its dungeon name when
                // the zone is an instance.
                if (active is { ZoneId: 0 })
                {
                    active.ZoneId = next;
                    active.ZoneName = places.FindZone(next)?.Name;
                    active.Dungeon = places.FindZone(next) is { Instance: true } placeZone ? placeZone.Name : null;
                }
                // The local player's position is read from three little-endian floats at bytes 16,
                // 20 and 24 when the body is at least 28 bytes long.
                if (own > 0 && b.Length >= 28)
                    ObservePosition(connection, at, new(own,
                        BinaryPrimitives.ReadSingleLittleEndian(b[16..]),
                        BinaryPrimitives.ReadSingleLittleEndian(b[20..]),
                        BinaryPrimitives.ReadSingleLittleEndian(b[24..]), PositionKind.Beam));
            }
            else if (opcode == 2360 && CombatTelemetry.TryAim(b, true, out var guided) &&
                     guided.X is { } guideX && guided.Y is { } guideY)
            {
                // A guided cast gives a 2D point for the caster with Z set to 0, then a full fix
                // if the position parser also accepts the frame.
                ObservePosition(connection, at, new(guided.Actor, (float)guideX, (float)guideY, 0, PositionKind.GuidedSkill));
                if (PositionMessages.TryParse(opcode, b, out var guidedFix))
                    ObservePosition(connection, at, guidedFix);
            }
            else if (opcode == 16694)
                Spawn(b, at);
            else if (PositionMessages.TryParse(opcode, b, out var movedFix))
                ObservePosition(connection, at, movedFix);
            else if (opcode is 6711 or 6967 or 7223 or 10551)
            {
                if (PlayerMessages.TryParsePosition(b, opcode == 6711, out movedFix))
                    ObservePosition(connection, at, movedFix);
            }
            else if (opcode is 1080 or 1336)
            {
                // Hit frames (1080 direct, 1336 tick) first close an idle fight so a late hit
                // starts a new fight instead of stretching an old one.
                CloseDue(at);
                if (paused) return;
                var parsed = opcode == 1080 ? CombatProtocol.TryDirect(b, out var direct) : CombatProtocol.TryTick(b, out direct);
                if (!parsed) { rejected++; return; }
                ProcessHit(direct, at);
            }
        }
    }

    /// <summary>
    /// Replays held summon hits once their owner resolves by name to an included player; a hit is
    /// ready only within 3000 ms, in the same zone, and for the current fight or, if unassigned,
    /// from its start.
    /// </summary>
    private void ResolveSummons(long now)
    {
        var ready = pendingSummons.Where(p => now >= p.At && now - p.At <= 3000 && p.Zone == zone &&
            (p.FightId == active?.Id || (p.FightId == null && active != null && p.At >= active.StartMs)) &&
            Owner(p.Hit.Actor, true) is { } owner && Included(owner)).ToArray();
        // Expired, replayed and other-zone hits are dropped in one pass so none can be processed
        // twice.
        pendingSummons.RemoveAll(p => now - p.At > 3000 || ready.Contains(p) || p.Zone != zone);
        foreach (var item in ready)
            ProcessHit(item.Hit, item.At, false);
    }

    /// <summary>
    /// Stores a fix from the tracked connection; a fix older than the stored one for that entity is
    /// ignored, so out-of-order frames cannot move an entity back in time.
    /// </summary>
    internal void ObservePosition(int connection, long at, PositionFix fix)
    {
        lock (gate)
        {
            if (flow != connection || !PositionMessages.IsWorldPosition(fix.X, fix.Y, fix.Z)) return;
            if (positions.TryGetValue(fix.EntityId, out var previous) && previous.At > at) return;
            // At 10000 tracked entities, a new entity clears the whole map instead of
            // evicting one.
            if (positions.Count >= 10000 && !positions.ContainsKey(fix.EntityId))
                positions.Clear();
            positions[fix.EntityId] = (at, fix);
            CapturePosition(fix.EntityId, at);
        }
    }

    /// <summary>
    /// Adds a replay point only for fight players and targets with a fix at most 5000 ms old; time
    /// is relative to the fight start, clamped to 0, and at least 250 ms after the last sample, so
    /// samples at 0, 100 and 300 keep 0 and 300.
    /// </summary>
    private void CapturePosition(uint id, long now)
    {
        if (active == null || (!active.Players.ContainsKey(id) && !active.Targets.ContainsKey(id)) ||
            !positions.TryGetValue(id, out var fix) || now - fix.At > 5000) return;
        var time = Math.Max(0, fix.At - active.StartMs);
        if (sampled.TryGetValue(id, out var previous) && time - previous < 250) return;
        sampled[id] = time;
        active.Positions.Add(new(time, id, fix.Fix.X, fix.Fix.Y, fix.Fix.Z));
    }

    /// <summary>
    /// Records or refreshes a player's name, class and server, copies them onto the running fight's
    /// player entry, and applies a held-back roster once the local player is named.
    /// </summary>
    private void Identify(PlayerIdentity identity, int server = 0, string? knownClass = null)
    {
        var known = names.GetValueOrDefault(identity.EntityId);
        // An unknown server keeps the previous server only when the name is unchanged. Class
        // priority is the explicit class, then the class from ClassCode, then the previous class.
        if (server == 0 && known.Name == identity.Name) server = known.Server;
        var class_ = knownClass ?? CombatCatalog.RosterClass((int)identity.ClassCode) ?? known.Class;
        // Past 5000 names new entities are ignored, but known ones still update.
        if (names.Count >= 5000 && !names.ContainsKey(identity.EntityId)) return;
        names[identity.EntityId] = new(identity.Name, class_, server);
        if (active?.Players.TryGetValue(identity.EntityId, out var player) == true)
        {
            player.Name = identity.Name;
            player.Class = class_ ?? player.Class;
            player.Own = identity.EntityId == own;
        }
        if (identity.EntityId == own && pendingRoster.Length != 0) SetRoster(pendingRoster);
        // A newly named player may be the owner that pending summons were waiting on.
        ResolveSummons(frameTime);
    }

    /// <summary>
    /// Order matters: identities first so SetRoster and SetFullRaid can find the local player's
    /// name, then roster, then raid.
    /// </summary>
    private void RestoreEarly(int connection)
    {
        if (earlyPlayers.Remove(connection, out var players))
            foreach (var p in players.Values)
                if (p.Player.EntityId != own || !names.ContainsKey(own)) Identify(p.Player, p.Server);
        if (earlyRosters.Remove(connection, out var roster)) SetRoster(roster);
        if (earlyRaids.Remove(connection, out var raid)) SetFullRaid(raid);
    }

    /// <summary>
    /// An entity counts as a party member when its name matches a roster row with a compatible
    /// server and class, and exactly one known entity has that name; two entities both named like a
    /// member with unknown server are both excluded.
    /// </summary>
    private bool Included(uint id)
    {
        if (id == own) return true;
        if (names.TryGetValue(id, out var info) && party.TryGetValue(info.Name, out var member))
            return (info.Server == 0 || member.MatchesServer(info.Server)) &&
                   (info.Class == null || member.Class == null || info.Class == member.Class) &&
                   names.Count(p => p.Value.Name == info.Name && (p.Value.Server == 0 || member.MatchesServer(p.Value.Server))) == 1;
        return false;
    }

    /// <summary>
    /// Handles a full roster frame: an empty body means the party is gone, a partial list already
    /// covered by the raid is ignored, and otherwise it replaces the raid and party.
    /// </summary>
    private void Roster(ReadOnlySpan<byte> body)
    {
        var members = CombatRoster.Read(body);
        if (body.IsEmpty)
        {
            fullRaid = [];
            SetRoster([]);
            return;
        }
        if (members.Length == 0) return;
        // A smaller roster whose members all appear in the raid is a sub-group view and must not
        // break up the raid.
        if (fullRaid.Length != 0 && members.All(m => fullRaid.Any(r => r.Name == m.Name && r.MatchesServer(m.Server)))) return;
        fullRaid = [];
        var previous = party.Values.Where(m => !joinedOnly.ContainsKey(m.Slot)).Select(m => (m.Name, m.Server, m.RosterKey, m.Slot)).ToHashSet();
        var next = members.Select(m => (m.Name, m.Server, m.RosterKey, m.Slot)).ToHashSet();
        // A confirmation that the already-added rows are complete must not discard their extended class marks.
        var keepJoined = previous.SetEquals(next)
            ? joinedOnly.Values.Where(j => !members.Any(m => m.Slot == j.Slot || m.Name == j.Name)).ToArray()
            : [];
        joinedOnly.Clear();
        foreach (var member in keepJoined) joinedOnly[member.Slot] = member;
        SetRoster([.. members, .. keepJoined]);
    }

    /// <summary>
    /// A single join upserts a member into an existing party; it is ignored while a raid is known
    /// or before any party exists.
    /// </summary>
    private void Join(ReadOnlySpan<byte> body)
    {
        if (fullRaid.Length != 0 || party.Count == 0 || !CombatRoster.Update(body, out var member))
            return;
        joinedOnly[member.Slot] = member;
        SetRoster(CombatRoster.Upsert(party.Values, member));
    }

    /// <summary>
    /// A raid list is accepted only if it contains the local player, matched by name and, when
    /// known, server; until he is named it is held as pendingRoster.
    /// </summary>
    private void SetFullRaid(CombatMember[] members)
    {
        if (!names.TryGetValue(own, out var self))
        {
            pendingRoster = members;
            return;
        }
        if (!members.Any(m => m.Name == self.Name && (self.Server == 0 || m.MatchesServer(self.Server)))) return;
        joinedOnly.Clear();
        fullRaid = members;
        SetRoster(members);
    }

    /// <summary>
    /// Installs a roster as the party once the local player is named; a list that has his name on
    /// another server is ignored, and an empty list ends the group.
    /// </summary>
    private void SetRoster(CombatMember[] members)
    {
        if (!names.TryGetValue(own, out var self))
        {
            pendingRoster = members;
            return;
        }
        if (members.Any(m => m.Name == self.Name && self.Server > 0 && !m.MatchesServer(self.Server)))
        {
            return;
        }
        if (members.Length == 0)
        {
            if (party.Count > 0) Finish("Groupe quitté");
            party.Clear();
            pendingRoster = [];
            joinedOnly.Clear();
            return;
        }
        // Names appearing more than once in the list are dropped, since the party is keyed by name
        // alone.
        var next = members.GroupBy(m => m.Name, StringComparer.Ordinal).Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.Single(), StringComparer.Ordinal);
        // Retail may add or remove complete-roster members without an explicit relationship packet.
        if (!party.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(next.Keys) ||
            party.Any(p => next.TryGetValue(p.Key, out var m) && m.Server != p.Value.Server))
        {
            // The fight is closed on any change of member names or servers so damage stays with
            // one composition.
            Finish("Composition du groupe modifiée");
        }
        pendingRoster = [];
        party = next;
        // Known players in the party inherit the roster class when they have none, and
        // running-fight players take the roster class when it is set.
        foreach (var p in names.ToArray())
            if (party.TryGetValue(p.Value.Name, out var member))
            {
                names[p.Key] = (p.Value.Name, p.Value.Class ?? member.Class, p.Value.Server);
                if (active?.Players.TryGetValue(p.Key, out var player) == true)
                    player.Class = member.Class ?? player.Class;
            }
    }

    /// <summary>
    /// A monster is a known NPC with no resolvable owner.
    /// </summary>
    private bool IsMonster(uint id) => npcs.ContainsKey(id) && Owner(id) == null;

    /// <summary>
    /// Returns the spawn-frame owner when present; with named set, a summon template with a spawn
    /// name resolves to the single known player with that name, and two or more matches give null.
    /// </summary>
    private uint? Owner(uint id, bool named = false)
    {
        if (!npcs.TryGetValue(id, out var info)) return null;
        if (info.Owner is uint owner) return owner;
        if (!named || !npcTemplates.TryGetValue(id, out var template) || !catalog.SummonNpc(template) ||
            info.Name is not { } name) return null;
        // Separate sessions reuse a short roster id for their own NPC, so only expose an unambiguous owner.
        var matches = names.Where(p => p.Value.Name == name).Take(2).ToArray();
        return matches.Length == 1 ? matches[0].Key : null;
    }

    /// <summary>
    /// An entity is a player if named, local, or unknown as an NPC while using a skill that maps to
    /// a class.
    /// </summary>
    private bool IsPlayer(uint id, int skill) =>
        names.ContainsKey(id) || id == own || (!npcs.ContainsKey(id) && CombatCatalog.Class(skill) != null);

    /// <summary>
    /// Returns or creates the fight entry for a player; the caller must ensure a fight is active.
    /// Missing names fall back to a local label or one built from the id.
    /// </summary>
    private CombatPlayer Player(uint id, int skill)
    {
        var fight = active!;
        if (fight.Players.TryGetValue(id, out var existing))
        {
            existing.Class ??= CombatCatalog.Class(skill);
            return existing;
        }
        var known = names.GetValueOrDefault(id);
        var created = new CombatPlayer
        {
            Id = id, Name = known.Name ?? (id == own ? "Vous" : $"Joueur #{id}"),
            Class = known.Class ?? CombatCatalog.Class(skill), Own = id == own
        };
        fight.Players[id] = created;
        return created;
    }

    /// <summary>
    /// Parses a spawn frame: the entity id, an optional name when the byte two after the id is 1, a
    /// template int, and an owner id 16 bytes after the first run of eight 0xFF bytes after the
    /// template.
    /// </summary>
    private void Spawn(ReadOnlySpan<byte> b, long at)
    {
        var offset = 0;
        if (!CombatProtocol.Id(b, ref offset, out var actor) || offset + 7 > b.Length) return;
        string? name = null;
        // The name's length byte must be 2 to 36 and leave room for the template; an unreadable
        // name rejects the whole frame.
        if (b[offset + 2] == 1)
        {
            var stringLength = b[offset + 3];
            if (stringLength < 2 || stringLength > 36 || offset + 4 + stringLength + 4 > b.Length ||
                !Wire.TryName(b.Slice(offset + 4, stringLength), out var nameValue)) return;
            name = nameValue;
            offset += 1 + stringLength;
        }
        // The template starts three bytes past the id, or four plus the name length with a name; a
        // 10-byte name puts it 14 bytes past the id.
        offset += 3;
        if (offset + 4 > b.Length) return;
        var template = BinaryPrimitives.ReadInt32LittleEndian(b[offset..]);
        uint? owner = null;
        ReadOnlySpan<byte> ownerScope = [255, 255, 255, 255, 255, 255, 255, 255];
        var scope = b[(offset + 4)..].IndexOf(ownerScope);
        var sourceOffset = scope < 0 ? -1 : offset + 4 + scope + 16;
        if (sourceOffset >= 0 && sourceOffset < b.Length && CombatProtocol.Id(b, ref sourceOffset, out var source) &&
            source != actor)
            owner = source;
        // At 10000 NPCs all NPC, summon and boss state is dropped at once rather than evicting one
        // entry.
        if (npcs.Count >= 10000)
        {
            npcs.Clear();
            pendingSummons.Clear();
            npcTemplates.Clear();
            deadBosses.Clear();
            bossDeathTimes.Clear();
            pendingBossCasts.Clear();
            lastBossDeathMs = long.MinValue;
        }
        // Bosses and known non-summon NPCs never keep an owner or name, so they cannot be credited
        // to a player.
        if (places.FindBoss(template) != null || (catalog.KnownNpc(template) && !catalog.SummonNpc(template)))
        {
            owner = null;
            name = null;
        }
        // An id seen for the first time clears any leftover death mark, so a reused id is not
        // treated as a dead boss.
        if (!npcs.ContainsKey(actor))
        {
            deadBosses.Remove(actor);
            bossDeathTimes.Remove(actor);
        }
        npcs[actor] = new(owner, name);
        npcTemplates[actor] = template;
        ResolveSummons(at);
        if (active?.Targets.ContainsKey(actor) == true)
        {
            // A target already in the fight gets its real name and boss record once its spawn
            // arrives.
            active.Targets[actor] = TargetName(actor);
            NoteBoss(actor);
        }
        // A boss spawning after its casts were buffered is engaged if any cast within 12 s hit the
        // party or the zone justifies it.
        if (places.FindBoss(template) != null && pendingBossCasts.TryGetValue(actor, out var pending) &&
            pending.Any(c => at >= c.At && at - c.At < 12000 &&
                (Included(c.Cast.Target) || places.FindZone(zone) is { Instance: true } ||
                    (active == null && places.FindZone(zone) == null && places.IsInstanceBoss(template)))))
            EngageBoss(actor, at);
    }

    /// <summary>
    /// Tells whether a hit between a party member and a living known boss involves a boss; the
    /// party side is checked on the actor first.
    /// </summary>
    private bool IsNewBossHit(CombatHit hit)
    {
        var target = Included(hit.Actor) ? hit.Target : Included(hit.Target) ? hit.Actor : 0u;
        return target > 0 && npcTemplates.TryGetValue(target, out var template) && places.FindBoss(template) != null &&
            !deadBosses.Contains(target);
    }

    /// <summary>
    /// Opens or extends a boss fight for one entity and replays its buffered casts as warnings.
    /// </summary>
    private void EngageBoss(uint id, long at)
    {
        var fight = active;
        // A fight with events but no boss is closed so the boss fight starts clean rather than
        // merging with earlier trash.
        if (fight is { Bosses.Count: 0, Events.Count: > 0 })
        {
            Finish("Début du boss");
            fight = null;
        }
        // A new boss template after at least 10 s of silence in a boss fight starts a separate
        // fight.
        if (fight is { Bosses.Count: > 0 } &&
            at - fight.LastMs >= IdleMs && npcTemplates.TryGetValue(id, out var candidateTemplate) &&
            !fight.Bosses.ContainsKey(candidateTemplate))
            Finish("Boss suivant");
        if (active == null) OpenFight(at);
        // Targets are capped at 200 per fight.
        if (active.Targets.Count < 200) active.Targets[id] = TargetName(id);
        NoteBoss(id);
        active.LastMs = Math.Max(active.LastMs, at);
        if (pendingBossCasts.Remove(id, out var pending) &&
            npcTemplates.TryGetValue(id, out var bufferedTemplate) &&
            places.FindBoss(bufferedTemplate) is { } knownBoss)
        {
            // Only casts from the last 12 s are replayed, each with its own time, and all are
            // marked engaged.
            foreach (var delayed in pending.Where(c => at >= c.At && at - c.At < 12000))
            {
                var spell = catalog.BossName(delayed.Cast.Skill);
                if (spell == $"Compétence {delayed.Cast.Skill}") spell = "Capacité du boss";
                bossWarnings.Observe(active.Id, delayed.At, bufferedTemplate, knownBoss.Name, delayed.Cast, spell,
                    true, own, PartyTargetName(delayed.Cast.Target));
            }
        }
    }

    /// <summary>
    /// Gives a cast target's name only for other included party members; the local player and
    /// strangers give null.
    /// </summary>
    private string? PartyTargetName(uint id)
    {
        if (id == own || !Included(id) || !names.TryGetValue(id, out var info)) return null;
        return info.Name;
    }

    /// <summary>
    /// Name priority: boss name from the template, then catalogue NPC name, then player name, then
    /// a label built from the id.
    /// </summary>
    private string TargetName(uint id)
    {
        if (npcTemplates.TryGetValue(id, out var template) && places.FindBoss(template) is { } boss) return boss.Name;
        if (npcTemplates.TryGetValue(id, out var npcTemplate) && catalog.NpcName(npcTemplate) is { } name) return name;
        return names.TryGetValue(id, out var player) ? player.Name : $"Cible {id}";
    }

    /// <summary>
    /// Records an NPC target's template; for bosses also the boss name by template and the entity
    /// as a boss entity, and the dungeon from the boss while the fight has no zone.
    /// </summary>
    private void NoteBoss(uint id)
    {
        if (active == null || !npcTemplates.TryGetValue(id, out var template)) return;
        if (active.Targets.ContainsKey(id)) active.TargetTemplates[id] = template;
        if (places.FindBoss(template) is not { } boss) return;
        active.Bosses[template] = boss.Name;
        active.Templates[id] = template;
        if (active.ZoneId == 0) active.Dungeon ??= boss.Instance;
    }

    /// <summary>
    /// Marks a boss entity of the running fight dead and ends the fight once every boss entity is
    /// dead; other ids are ignored.
    /// </summary>
    private void ConfirmBossDeath(uint id, long at)
    {
        var fight = active;
        if (fight == null || !fight.Templates.ContainsKey(id)) return;
        deadBosses.Add(id);
        bossDeathTimes[id] = at;
        if (fight.Templates.Keys.All(deadBosses.Contains))
        {
            fight.LastMs = Math.Max(fight.LastMs, at);
            lastBossDeathMs = at;
            Finish("Boss vaincu");
        }
    }

    /// <summary>
    /// With LastMs at 1000, a boss fight closes at now 76000 (75000 ms) and a fight without boss at
    /// 11000.
    /// </summary>
    private void CloseDue(long now)
    {
        if (active is { } fight && now - fight.LastMs >= (fight.Bosses.Count > 0 ? BossPhaseIdleMs : IdleMs))
            Finish(fight.Bosses.Count > 0 ? "Fin automatique : boss inactif 75 s" : "Fin automatique : 10 s sans activité");
    }

    /// <summary>
    /// Closes the running fight: keeps names of effect casters, sets the reason, teaches the timer
    /// learner, and adds the fight to history; does nothing without a fight.
    /// </summary>
    private void Finish(string reason)
    {
        if (active == null) return;
        foreach (var caster in active.Effects.Select(e => e.Caster).Distinct())
            if (names.TryGetValue(caster, out var info)) active.CasterNames[caster] = info.Name;
        active.Reason = reason;
        timerLearner.Learn(active);
        history.Add(active);
        active = null;
        // Samples are relative to the closed fight's start, so they must not limit the next fight.
        sampled.Clear();
    }

    /// <summary>
    /// Stopping capture forgets all buffered connections and session state, ends the fight and
    /// saves history.
    /// </summary>
    internal void ResetSession()
    {
        lock (gate)
        {
            earlyRosters.Clear();
            earlyRaids.Clear();
            earlyPlayers.Clear();
            observedZones.Clear();
            Finish("Capture arrêtée");
            flow = null;
            own = 0;
            zone = 0;
            authoritativeSelf = false;
            names.Clear();
            telemetry.Reset();
            npcs.Clear();
            pendingSummons.Clear();
            npcTemplates.Clear();
            deadBosses.Clear();
            bossDeathTimes.Clear();
            pendingBossCasts.Clear();
            lastBossDeathMs = long.MinValue;
            shields.Clear();
            party.Clear();
            pendingRoster = [];
            fullRaid = [];
            joinedOnly.Clear();
            positions.Clear();
            sampled.Clear();
            history.Save();
        }
    }

    /// <summary>
    /// Applies a control action, saves history and returns a snapshot; the nested lock in Snapshot
    /// is allowed because C# locks are re-entrant. Unknown actions throw FormatException.
    /// </summary>
    internal object Apply(string action)
    {
        lock (gate)
        {
            switch (action)
            {
                case "pause":
                    // Pausing ends the running fight first, so no fight spans the pause.
                    Finish("Mesure mise en pause");
                    paused = true;
                    break;
                case "resume":
                    paused = false;
                    break;
                case "finish":
                    Finish("Combat terminé manuellement");
                    break;
                case "clear-history":
                    history.Clear();
                    timerLearner.Clear();
                    break;
                default: throw new FormatException("Action DPS invalide.");
            }
            history.Save();
            return Snapshot();
        }
    }

    /// <summary>
    /// Returns the current fight id and its warnings as of now; warnings are empty while paused.
    /// </summary>
    internal (string? Fight, BossWarning[] Warnings) LiveVoiceWarnings()
    {
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            CloseDue(now);
            return (active?.Id, paused ? [] : bossWarnings.Read(active?.Id, now));
        }
    }

    /// <summary>
    /// Returns the spoken text for a warning of the running fight at most 3000 ms old: its
    /// instruction, or the spell name with " sur vous" or " sur " and the target name.
    /// </summary>
    internal string? VoiceWarning(string id)
    {
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (bossWarnings.Find(id, now) is not { } warning || active?.Id != warning.Fight || now - warning.At > 3000)
                return null;
            return string.IsNullOrWhiteSpace(warning.Instruction)
                ? $"{warning.Spell}{(warning.TargetsYou ? " sur vous" : warning.TargetName is { Length: > 0 } t ? " sur " + warning.TargetName : "")}"
                : warning.Instruction;
        }
    }

    /// <summary>
    /// Builds the live boss panel after closing an idle fight: encounter, zone, observed bosses,
    /// learned timer predictions, definition counts and warnings.
    /// </summary>
    internal object BossAlerts()
    {
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            CloseDue(now);
            return new
            {
                now,
                paused,
                fight = active?.Id,
                encounter = active?.Bosses.Values.ToArray() ?? [],
                dungeon = active?.Dungeon,
                zone = places.FindZone(zone)?.Name,
                observedBosses = bossWarnings.Observed(active?.Id),
                predictions = timerLearner.Read(active, now, catalog),
                definitions = new
                {
                    mechanics.SkillCount,
                    mechanics.RuleCount,
                    mechanics.PhaseCount
                },
                warnings = bossWarnings.Read(active?.Id, now)
            };
        }
    }

    /// <summary>
    /// Builds the main view: the requested fight from history, or the running fight, or what
    /// history.Get returns for null, plus one page of history summaries, newest first.
    /// </summary>
    internal object Snapshot(string? fight = null, long? time = null, int page = 0)
    {
        lock (gate)
        {
            var now = time ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            CloseDue(now);
            var shown = string.IsNullOrEmpty(fight) ? active ?? history.Get(null) : history.Get(fight);
            return new
            {
                state = paused ? "paused" : active == null ? "waiting" : "fighting", player = names.GetValueOrDefault(own).Name,
                own, fightSequence = active?.Id, startMs = active?.StartMs,
                group = GroupSize > 1 ? "group" : "solo", members = GroupSize,
                missing = party.Keys.Count(n => names.Count(p => p.Value.Name == n && Included(p.Key)) != 1),
                closeAfterMs = (active?.Bosses.Count ?? 0) > 0 ? BossPhaseIdleMs : IdleMs, accepted, rejected, unresolved, error = history.Error,
                totalFights = history.Items.Count, page = Math.Clamp(page, 0, Math.Max(0, (history.Items.Count - 1) / 100)), pageSize = 100,
                fight = shown is null ? null : View(shown, now, shown == active),
                recent = history.Items.AsEnumerable().Reverse()
                    .Skip(Math.Clamp(page, 0, Math.Max(0, (history.Items.Count - 1) / 100)) * 100).Take(100).Select(f => new
                    {
                        f.Id, f.StartMs, f.DurationMs, f.Players, f.Damage, f.Reason, f.Title, hasReplay = f.HasReplay
                    }).ToArray()
            };
        }
    }

    /// <summary>
    /// Shapes one fight for display; a live fight measures its duration up to now, a closed one up
    /// to its last activity.
    /// </summary>
    private object View(CombatFight f, long now, bool live)
    {
        // Per-skill detail rows come only from events whose actor was included.
        var ownSkills = f.Events.Where(e => e.ActorIncluded)
            .GroupBy(e => (e.Actor, e.Skill))
            .ToDictionary(g => g.Key, g => g.ToArray());
        // Duration is at least 1000 ms so rates stay finite; 50000 damage over 25000 ms gives 2000
        // per second.
        var duration = Math.Max(1000L, (live ? now : f.LastMs) - f.StartMs);
        var seconds = duration / 1000.0;
        return new
        {
            f.Id, f.Title, f.ZoneId, f.ZoneName, f.Dungeon, boss = f.Bosses.Values.ToArray(),
            bosses = f.Bosses.Select(b => new { key = b.Key, name = b.Value, instance = places.FindBoss(b.Key)?.Instance }).ToArray(),
            f.StartMs, f.LastMs, duration, provisional = live, f.Reason, hasDetail = f.Events.Count > 0,
            totalDamage = f.Players.Values.Sum(p => p.Damage), totalHealing = f.Players.Values.Sum(p => p.Healing),
            recentUses = f.Uses.Where(u => f.Players.ContainsKey(u.Actor)).TakeLast(live ? 400 : int.MaxValue).Select(u => new { u.Ms, u.Actor, u.Skill, heal = catalog.Heal(u.Skill) || catalog.Ignored(u.Skill), name = catalog.Name(u.Skill), icon = catalog.Icon(u.Skill) }).ToArray(),
            recentEvents = f.Events.Where(e => e.ActorIncluded).TakeLast(live ? 400 : int.MaxValue)
                .Select(e => new { e.Ms, e.Actor, e.Skill, e.Damage, e.Healing, e.Critical }).ToArray(),
            recentTruncated = live && f.Events.Count(e => e.ActorIncluded) > 400,
            targets = f.Targets.Select(t => new
            {
                id = t.Key, name = t.Value, template = f.Templates.ContainsKey(t.Key),
                bossNumber = f.TargetTemplates.GetValueOrDefault(t.Key, f.Templates.GetValueOrDefault(t.Key))
            }).ToArray(),
            curve = f.Curve.OrderBy(p => p.Key)
                .Select(p => new { second = p.Key, damage = p.Value }).ToArray(),
            players = f.Players.Values.OrderByDescending(p => p.Damage).Select(p => new
            {
                p.Id, p.Name, p.Class, p.Own, p.Damage, p.Healing, p.Taken, p.Hits, p.Critical,
                damagePerSecond = p.Damage / seconds, healingPerSecond = p.Healing / seconds,
                skills = p.Skills.Values.OrderByDescending(s => s.Damage + s.Healing).Select(s => new
                {
                    s.Id, s.Name, icon = catalog.Icon(s.Id), s.Damage, s.Healing, s.Hits, s.Critical,
                    detail = ownSkills.TryGetValue((p.Id, s.Id), out var rows) ? new
                    {
                        hits = rows.Length, firstMs = rows.Min(e => e.Ms), lastMs = rows.Max(e => e.Ms),
                        minimum = rows.Min(e => e.Damage + e.Healing), maximum = rows.Max(e => e.Damage + e.Healing)
                    } : null
                }).ToArray()
            }).ToArray()
        };
    }

    /// <summary>
    /// Builds a full replay of the running or a stored fight; an unknown id throws FormatException.
    /// A live fight is measured to its LastMs rather than now.
    /// </summary>
    internal object Replay(string id)
    {
        lock (gate)
        {
            var fight = (active?.Id == id ? active : history.Get(id)) ?? throw new FormatException("Combat introuvable.");
            return new
            {
                fight = View(fight, fight.LastMs, fight == active), events = fight.Events.OrderBy(e => e.Ms).ToArray(),
                names = fight.Events.Select(e => e.Skill).Distinct().ToDictionary(s => s, catalog.Name),
                positions = fight.Positions.Where(p => p.Ms <= Math.Max(1000, fight.LastMs - fight.StartMs)).OrderBy(p => p.Ms).ToArray(),
                casts = fight.Casts.Where(c => fight.Players.ContainsKey(c.Actor) || fight.Targets.ContainsKey(c.Actor)).Select(c => new
                {
                    c.Ms, c.Actor, c.Skill, target = c.Target, c.DurationMs, c.Facing, c.X, c.Y,
                    name = catalog.Name(c.Skill), icon = catalog.Icon(c.Skill)
                }).OrderBy(c => c.Ms).ToArray(),
                bossHealth = fight.Health.Where(h => fight.Players.ContainsKey(h.Entity) || fight.Targets.ContainsKey(h.Entity)).OrderBy(h => h.Ms).ToArray(),
                threatLife = fight.Life.Where(h => fight.Players.ContainsKey(h.Entity) || fight.Targets.ContainsKey(h.Entity)).OrderBy(h => h.Ms).ToArray(),
                staggers = fight.Staggers.Where(h => fight.Targets.ContainsKey(h.Entity)).OrderBy(h => h.Ms).ToArray(),
                uses = fight.Uses.Where(u => fight.Players.ContainsKey(u.Actor)).Select(u => new
                {
                    u.Ms, u.Actor, u.Skill, heal = catalog.Heal(u.Skill) || catalog.Ignored(u.Skill),
                    name = catalog.Name(u.Skill), icon = catalog.Icon(u.Skill)
                }).OrderBy(u => u.Ms).ToArray(),
                effects = fight.Effects.Where(e => fight.Players.ContainsKey(e.Target) || fight.Targets.ContainsKey(e.Target)).Select(e => new
                {
                    e.Ms, e.Target, e.Instance, e.Effect, e.Skill, caster = e.Caster,
                    e.DurationMs, e.Removed, e.Carried, name = catalog.EffectName(e.Effect, e.Skill),
                    icon = catalog.Icon(e.Skill),
                    casterName = fight.Players.GetValueOrDefault(e.Caster)?.Name ?? fight.CasterNames.GetValueOrDefault(e.Caster) ??
                        (fight == active ? names.GetValueOrDefault(e.Caster).Name : null) ?? $"Source #{e.Caster}"
                }).OrderBy(e => e.Ms).ToArray()
            };
        }
    }

    /// <summary>
    /// Stops the timer first, then closes any fight and saves under the lock.
    /// </summary>
    public void Dispose()
    {
        timer.Dispose();
        lock (gate)
        {
            Finish("Fermeture du logiciel");
            history.Save();
        }
    }
}
