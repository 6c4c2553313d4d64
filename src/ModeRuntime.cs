/*
 * Runs a hidden-impostor round on top of a Photon room. The master client picks one impostor,
 * keeps each actor's role, points, energy and upgrades in a roster, and pushes that state to
 * players over ModeRpc; other clients keep only the mirror they receive. Tick reads per-frame
 * input and Time.deltaTime and drives both host logic (session start, energy, traps, eliminations,
 * victory, meetings, round restarts) and local input. DrawGUI paints announcements, notices and
 * the impostor ability menu with Unity's immediate-mode GUI. Host* methods check requests arriving
 * through ModeRpc, and Receive* methods apply broadcasts; the host also calls several Receive*
 * methods on itself so its own view matches. All state belongs to one room key and is wiped when
 * that key changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

namespace FenriVia
{
    internal sealed class ModeRuntime
    {
        /// <summary>
        /// Host-side record for one actor. Role is reassigned at each session start, but the record
        /// is reused, so Points, Shields, MeetingBonus, KnifeLevel and VoteWeight carry over
        /// between rounds while Energy is refilled to EnergyMax. A shield absorbs one kill or one
        /// trap. ResolveVotes counts a VoteWeight below 1 as 1.
        /// </summary>
        private sealed class PlayerData
        {
            internal PlayerRole Role;
            internal int Points;
            internal int Shields;
            internal int MeetingBonus;
            internal int KnifeLevel;
            internal float Energy = 100f;
            internal float EnergyMax = 100f;
            internal int VoteWeight = 1;
        }

        /// <summary>
        /// A trap as this client knows it. ExpiresAt is on the shared PhotonNetwork.Time clock,
        /// which is why it is a double and not a Time.time value. Kind 0 is the small mine (trigger
        /// radius 1.15) and kind 1 the wide trap (radius 2.25, 25 energy dearer). Visual is the
        /// local primitive group and is destroyed whenever the entry is removed.
        /// </summary>
        private sealed class TrapState
        {
            internal int Id;
            internal Vector3 Position;
            internal double ExpiresAt;
            internal int Kind;
            internal GameObject Visual;
        }

        /// <summary>
        /// Reflection handles are looked up once. Each may be null if the field does not exist.
        /// IsAlive then treats every avatar as alive, IsGameplayHudVisible skips the hidden-flag
        /// test, and the energy label reads go through ?. and yield null.
        /// </summary>
        private static readonly FieldInfo DeadSetField = typeof(PlayerAvatar).GetField(
            "deadSet",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo EnergyTextField = typeof(EnergyUI).GetField(
            "Text",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo HudHiddenField = typeof(HUD).GetField(
            "hidden",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Enemy list shared by every ModeRuntime instance. It is rebuilt at most once per 5
        /// seconds of realtimeSinceStartup, a clock that is not slowed by timeScale or paused by
        /// loading.
        /// </summary>
        private static List<EnemySetup> _enemyCache;
        private static float _enemyCacheUntil;

        private static List<EnemySetup> AvailableEnemies
        {
            get
            {
                // Within the 5 s window the cached list is returned as is, even if it is empty.
                if (_enemyCache != null && Time.realtimeSinceStartup < _enemyCacheUntil) return _enemyCache;
                var found = new List<EnemySetup>();

                if (EnemyDirector.instance != null)
                {
                    // Gathers the director's three difficulty lists through reflection. Any list
                    // that can't be read is skipped without error.
                    foreach (var fieldName in new[] { "enemiesDifficulty1", "enemiesDifficulty2", "enemiesDifficulty3" })
                    {
                        var field = typeof(EnemyDirector).GetField(
                            fieldName,
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        if (field?.GetValue(EnemyDirector.instance) is List<EnemySetup> setups) found.AddRange(setups);
                    }
                }
                // Adds every loaded EnemySetup asset, including inactive ones, so enemies outside
                // the director's lists can still be summoned.
                found.AddRange(Resources.FindObjectsOfTypeAll<EnemySetup>());

                // Drops setups with nothing to spawn and keeps one per name. The director entries
                // were added first, so they win over a same-named asset. Sorting by name gives a
                // stable order, and the catalog relies on that because it sends names, costs and
                // categories as parallel arrays built from this list.
                _enemyCache = found
                    .Where(x => x != null && x.spawnObjects != null && x.spawnObjects.Count > 0)
                    .GroupBy(x => x.name)
                    .Select(g => g.First())
                    .OrderBy(x => x.name)
                    .ToList();
                _enemyCacheUntil = Time.realtimeSinceStartup + 5f;
                return _enemyCache;
            }
        }

        /// <summary>
        /// True only when no loading screen is up, the HUD exists, is active and not flagged
        /// hidden, and the energy UI is active. Role reveal, meeting start, the vote panel, DrawGUI
        /// and the energy label all wait on this, so nothing draws over a loading screen.
        /// </summary>
        private static bool IsGameplayHudVisible()
        {
            if (LoadingUI.instance != null && LoadingUI.instance.gameObject.activeInHierarchy) return false;
            if (HUD.instance == null || !HUD.instance.gameObject.activeInHierarchy) return false;
            if (HudHiddenField != null && (bool)HudHiddenField.GetValue(HUD.instance)) return false;
            return EnergyUI.instance != null && EnergyUI.instance.gameObject.activeInHierarchy;
        }

        private readonly FenriViaPlugin _plugin;
        /// <summary>
        /// Actors that have sent ReportReady to this host. TryStartSession waits until every player
        /// in the room is here. The set survives StartNextRound, so a new round can start at once.
        /// </summary>
        private readonly HashSet<int> _readyActors = new HashSet<int>();
        /// <summary>
        /// Voters and candidates of the current meeting, filled by BeginMeeting on the host and by
        /// ReceiveMeetingStarted on clients.
        /// </summary>
        private readonly HashSet<int> _eligibleActors = new HashSet<int>();
        /// <summary>
        /// Actors out for the rest of the round, either wrongly ejected or found dead.
        /// MaintainEliminations kills them again if they turn up alive, and StartNextRound empties
        /// the set.
        /// </summary>
        private readonly HashSet<int> _eliminatedActors = new HashSet<int>();
        /// <summary>
        /// Voter actor to chosen candidate, where -1 means skip. There is one entry per voter
        /// because OnVoteReceived rejects a second vote.
        /// </summary>
        private readonly Dictionary<int, int> _votes = new Dictionary<int, int>();
        private readonly Dictionary<int, PlayerData> _players = new Dictionary<int, PlayerData>();
        /// <summary>
        /// Per-impostor Time.time at which HostHandleKill will accept the next kill. A missing
        /// entry reads as 0, so the first kill has no wait.
        /// </summary>
        private readonly Dictionary<int, float> _killReadyAt = new Dictionary<int, float>();
        /// <summary>
        /// Trap id to trap, kept on every client for visuals. On the host, UpdateTraps also scans
        /// it for expiry and triggers.
        /// </summary>
        private readonly Dictionary<int, TrapState> _activeTraps = new Dictionary<int, TrapState>();

        /// <summary>
        /// Set by BindRpc and cleared by ResetRoom. Tick stops after the HUD update while this is
        /// null, so no host or input logic runs without a bound RPC component.
        /// </summary>
        private ModeRpc _rpc;
        /// <summary>
        /// Room name plus master actor number. A change in either resets all state.
        /// </summary>
        private string _roomKey = string.Empty;
        private bool _reportedReady;
        private bool _sessionStarted;
        private bool _pendingMeeting;
        private bool _meetingActive;
        /// <summary>
        /// The following local fields mirror what the host last sent through ReceiveRole and
        /// ReceiveProgress. They drive the HUD and the menu's affordability display, and the host
        /// checks energy and role again on every request.
        /// </summary>
        private bool _localHasVoted;
        private bool _localRoleSet;
        private PlayerRole _localRole;
        private SessionOutcome _outcome;
        private int _impostorActor = -1;
        private int _localPoints;
        private float _localEnergy;
        private float _localEnergyMax;
        private int _localVoteWeight = 1;
        private int _localShields;
        private int _localMeetingBonus;
        private int _localKnifeLevel;
        private int _lastLevelsCompleted = -1;
        /// <summary>
        /// _meetingDeadline is on PhotonNetwork.Time so all clients count down to the same moment.
        /// The other timers below use this client's Time.time, apart from _nextReadyReport and
        /// _nextHudWarningAt, which use unscaled time.
        /// </summary>
        private double _meetingDeadline;
        private float _meetingStartAt;
        private float _meetingResultUntil;
        private float _meetingResultStartedAt;
        private float _nextEnergySync;
        private float _nextReadyReport;
        private float _roleRevealUntil;
        private bool _roleRevealPending;
        private float _outcomeRevealStartAt;
        private float _nextRoundAt;
        private float _roundGraceUntil;
        private bool _returningToShop;
        private string _notice = string.Empty;
        private string _meetingResult = string.Empty;
        private int _meetingResultActor = -1;
        private string _outcomeMessageKey = string.Empty;
        private Texture2D _anomalyIcon;
        private TextMeshProUGUI _nativeEnergyText;
        private VoteView _voteView;
        private bool _menuCursorActive;
        private float _nextHudWarningAt;
        /// <summary>
        /// Ability menu state: 0 closed, 1 root choice, 2 trap kinds, 3 monster difficulty
        /// categories, 4 a paged monster list for _monsterCategory.
        /// </summary>
        private int _abilityMenu;
        private int _monsterCategory;
        private int _monsterPage;
        /// <summary>
        /// Parallel arrays from the host's catalog. Index i of each describes the same enemy, and
        /// the menu reads only up to the shortest length.
        /// </summary>
        private string[] _monsterNames = Array.Empty<string>();
        private int[] _monsterCosts = Array.Empty<int>();
        private int[] _monsterCategories = Array.Empty<int>();
        /// <summary>
        /// Host counter for trap ids. ++ before use makes the first id 1.
        /// </summary>
        private int _trapSequence;
        private float _trapReadyAt;
        private float _monsterReadyAt;
        /// <summary>
        /// Kind of trap being placed, or -1 when no placement preview is active.
        /// </summary>
        private int _placementKind = -1;
        private GameObject _placementPreview;
        private Vector3 _placementPosition;
        private bool _placementValid;
        private Texture2D _menuDisc;

        /// <summary>
        /// Loads the embedded icon used by impostor announcements. If the resource is absent or
        /// LoadImage rejects the bytes, _anomalyIcon stays null and DrawAnnouncement simply skips
        /// the icon.
        /// </summary>
        internal ModeRuntime(FenriViaPlugin plugin)
        {
            _plugin = plugin;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Vellaza.Anomaly.png"))
            {
                if (stream != null)
                {
                    var data = new byte[stream.Length];
                    int offset = 0;
                    // Stream.Read may return fewer bytes than asked for, so it loops until the
                    // buffer is full and stops early if the stream ends (a read of 0).
                    while (offset < data.Length)
                    {
                        int read = stream.Read(data, offset, data.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    }
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                    // image.
                    _anomalyIcon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(_anomalyIcon, data)) _anomalyIcon = null;
                }
            }
        }
        /// <summary>
        /// True while no session is running for this room, including the short gap inside
        /// StartNextRound before TryStartSession runs again.
        /// </summary>
        internal bool ShouldStartInShop { get { return !_sessionStarted; } }

        internal void Tick()
        {
            // Leaving the room resets everything with an empty key, so rejoining even the same
            // room builds fresh state.
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
            {
                ResetRoom();
                return;
            }

            // Because the master actor number is part of the key, a host migration counts as a new
            // room. Example: "Lobby:1" becoming "Lobby:3" resets roles, roster and traps, since
            // the new host never had the old roster.
            var roomKey = PhotonNetwork.CurrentRoom.Name + ":" + PhotonNetwork.MasterClient.ActorNumber;
            if (!string.Equals(roomKey, _roomKey, StringComparison.Ordinal)) ResetRoom(roomKey);

            // Runs before the RPC check so the energy label can still hide or update while the RPC
            // component is unbound.
            UpdateNativeEnergy();

            BindRpc();
            if (_rpc == null) return;
            // The 5 s role reveal starts only once the HUD is visible, so none of it is spent
            // under a loading screen.
            if (_roleRevealPending && IsGameplayHudVisible())
            {
                _roleRevealPending = false;
                _roleRevealUntil = Time.time + 5f;
            }

            // Traps belong to a level. Leaving it drops local visuals and entries on every client.
            if (!SemiFunc.RunIsLevel() && _activeTraps.Count > 0) ClearLocalTraps();
            // Placement ends as soon as it no longer makes sense: outside a level, after an
            // outcome, during a meeting, or if the preview object was destroyed.
            if (_placementKind >= 0 && (!SemiFunc.RunIsLevel() || _outcome != SessionOutcome.None || _meetingActive || _placementPreview == null)) CancelTrapPlacement();
            // The ability menu closes with the level, so it does not hold the cursor in the shop.
            if (!SemiFunc.RunIsLevel()) _abilityMenu = 0;

            int localActor = PhotonNetwork.LocalPlayer.ActorNumber;
            // The first report goes out at once. While no session has started it repeats every 3
            // unscaled seconds, so a report sent before the host could record it is retried.
            if (!_reportedReady || (!_sessionStarted && Time.unscaledTime >= _nextReadyReport))
            {
                _reportedReady = true;
                _nextReadyReport = Time.unscaledTime + 3f;
                _rpc.ReportReady();
            }

            if (PhotonNetwork.IsMasterClient)
            {
                // TryStartSession returns at once when a session is already running, so calling it
                // every frame only matters while waiting for ready players.
                TryStartSession();
                if (_sessionStarted)
                {
                    // Reconcile tracked players with the actual Photon room.
                    foreach (var actor in _players.Keys.Where(actor => PhotonNetwork.CurrentRoom.GetPlayer(actor) == null).ToArray())
                    {
                        // If the impostor leaves mid-round, the crew wins before the record is
                        // dropped.
                        if (actor == _impostorActor && _outcome == SessionOutcome.None)
                            SetOutcome(SessionOutcome.CrewVictory, "victory_crew_left");
                        _players.Remove(actor);
                        _eligibleActors.Remove(actor);
                        _votes.Remove(actor);
                        _readyActors.Remove(actor);
                    }

                    // Order matters: late players join first, then energy and traps update, then
                    // eliminations are recorded, so CheckVictory sees this frame's deaths.
                    AddLatePlayers();
                    RegenerateEnergy();
                    UpdateTraps();
                    MaintainEliminations();
                    CheckVictory();
                    // After an outcome and its delay, the host starts the next round in the shop.
                    // Outside the shop it requests the level change once; _returningToShop blocks
                    // repeat requests until StartNextRound clears it.
                    if (_outcome != SessionOutcome.None && Time.time >= _nextRoundAt)
                    {
                        if (SemiFunc.RunIsShop())
                        {
                            StartNextRound();
                        }
                        else if (!_returningToShop && RunManager.instance != null)
                        {
                            _returningToShop = true;
                            RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
                        }
                    }
                    // Meetings run in the shop, no sooner than 2.5 s after the level transition
                    // and only with the HUD up. If BeginMeeting returns early, _pendingMeeting
                    // stays true and it is tried again next frame.
                    if (_pendingMeeting && SemiFunc.RunIsShop() && IsGameplayHudVisible() && Time.time >= _meetingStartAt)
                        BeginMeeting();
                    // The deadline is on the shared Photon clock. ResolveVotes ignores a second
                    // call, so a deadline and a final vote in the same frame resolve the meeting
                    // once.
                    if (_meetingActive && PhotonNetwork.Time >= _meetingDeadline)
                        ResolveVotes();
                }
            }

            // Impostor controls work only in a level, outside meetings and outcomes, and not while
            // a text field has focus. F cancels an active placement, or else toggles the menu
            // between closed and the root page; G tries a kill.
            if (_sessionStarted && _localRoleSet && _outcome == SessionOutcome.None && !_meetingActive &&
                SemiFunc.RunIsLevel() && SemiFunc.NoTextInputsActive() && _localRole == PlayerRole.Impostor)
            {
                if (Input.GetKeyDown(KeyCode.F)) { if (_placementKind >= 0) CancelTrapPlacement(); else _abilityMenu = _abilityMenu == 0 ? 1 : 0; }
                if (Input.GetKeyDown(KeyCode.G)) TryLocalKill(localActor);
                UpdateTrapPlacement();
            }
            // Shares its one-second timer with RegenerateEnergy. On a host that is itself the
            // impostor this pushes the host's own progress; on other clients it only advances the
            // timer.
            if (_localRoleSet && _localRole == PlayerRole.Impostor && Time.time >= _nextEnergySync)
            {
                _nextEnergySync = Time.time + 1f;
                if (PhotonNetwork.IsMasterClient) SendProgress(localActor);
            }

            UpdateVoteInterface();
            // While the ability menu is open, the cursor is unlocked again each frame. When the
            // menu closes it is hidden once, unless a meeting's vote panel still needs it.
            if (_abilityMenu != 0 && !_meetingActive && IsGameplayHudVisible())
            {
                SemiFunc.CursorUnlock(0.2f);
                Cursor.visible = true;
                _menuCursorActive = true;
            }
            else if (_menuCursorActive)
            {
                _menuCursorActive = false;
                if (!_meetingActive) Cursor.visible = false;
            }
        }

        /// <summary>
        /// Attaches ModeRpc to the PunManager object, reusing one already there, and binds it to
        /// that object's PhotonView. The RPC cache is refreshed because PUN caches a view's
        /// MonoBehaviours for RPC lookup, and a component added later would not be found otherwise.
        /// Any missing piece leaves _rpc null, and binding is retried on the next Tick.
        /// </summary>
        private void BindRpc()
        {
            if (_rpc != null) return;
            if (PunManager.instance == null) return;

            var punView = PunManager.instance.GetComponent<PhotonView>();
            if (punView == null) return;

            _rpc = PunManager.instance.gameObject.GetComponent<ModeRpc>();
            if (_rpc == null) _rpc = PunManager.instance.gameObject.AddComponent<ModeRpc>();
            _rpc.Bind(punView, this);
            punView.RefreshRpcMonoBehaviourCache();
        }

        /// <summary>
        /// Tears down the vote panel, cursor state, energy label and trap visuals first, then
        /// clears every round and session value. _rpc is set to null so the next Tick binds again
        /// for the new room.
        /// </summary>
        private void ResetRoom(string newKey = "")
        {
            CloseVoteInterface();
            if (_menuCursorActive) Cursor.visible = false;
            _menuCursorActive = false;
            if (_nativeEnergyText != null) UnityEngine.Object.Destroy(_nativeEnergyText.gameObject);
            _nativeEnergyText = null;

            ClearLocalTraps();

            _roomKey = newKey;
            _rpc = null;
            _readyActors.Clear();
            _eligibleActors.Clear();
            _eliminatedActors.Clear();
            _votes.Clear();
            _players.Clear();
            _killReadyAt.Clear();
            _reportedReady = false;
            _nextReadyReport = 0f;
            _sessionStarted = false;
            _pendingMeeting = false;
            _meetingActive = false;
            _localHasVoted = false;
            _localRoleSet = false;
            _localRole = PlayerRole.Unknown;
            _outcome = SessionOutcome.None;
            _impostorActor = -1;
            _lastLevelsCompleted = -1;
            _trapSequence = 0;
            _trapReadyAt = 0f;
            _monsterReadyAt = 0f;
            _localPoints = 0;
            _localEnergy = 0f;
            _localEnergyMax = 0f;
            _localVoteWeight = 1;
            _localShields = 0;
            _localMeetingBonus = 0;
            _localKnifeLevel = 0;
            _meetingResult = string.Empty;
            _meetingResultActor = -1;
            _meetingResultStartedAt = 0f;
            _meetingResultUntil = 0f;
            _outcomeRevealStartAt = 0f;
            _outcomeMessageKey = string.Empty;
            _roleRevealUntil = 0f;
            _roleRevealPending = false;
            _nextRoundAt = 0f;
            _roundGraceUntil = 0f;
            _returningToShop = false;
            _abilityMenu = 0;
            _monsterNames = Array.Empty<string>(); _monsterCosts = Array.Empty<int>(); CancelTrapPlacement(); _monsterPage = 0;
            _notice = string.Empty;
        }

        private void TryStartSession()
        {
            // Needs at least one player and a level or shop scene. The session starts only when
            // every player in the room has reported ready; until then the notice tells the host it
            // is waiting.
            if (_sessionStarted || PhotonNetwork.PlayerList == null || PhotonNetwork.PlayerList.Length < 1) return;
            // The shop is a valid session phase.
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop()) return;
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (!_readyActors.Contains(player.ActorNumber))
                {
                    _notice = ModeLocalization.Text("waiting_players");
                    return;
                }
            }

            // Players are ordered by actor number before the random pick. Random.Range with ints
            // excludes the upper bound, so with actors 1, 2 and 4 the index is 0, 1 or 2.
            var players = PhotonNetwork.PlayerList.OrderBy(p => p.ActorNumber).ToList();
            var impostor = players[UnityEngine.Random.Range(0, players.Count)];
            _impostorActor = impostor.ActorNumber;
            _sessionStarted = true;
            // The levelsCompleted value at start becomes the baseline, so OnLevelTransition
            // rewards only levels completed after this point.
            _lastLevelsCompleted = RunManager.instance == null ? 0 : RunManager.instance.levelsCompleted;
            _notice = string.Empty;
            foreach (var player in players)
            {
                // An existing record is reused so points and upgrades from earlier rounds are
                // kept; only role and energy are reset.
                if (!_players.TryGetValue(player.ActorNumber, out var data)) data = new PlayerData();
                data.Role = player.ActorNumber == _impostorActor ? PlayerRole.Impostor : PlayerRole.Crew;
                data.Energy = data.EnergyMax;
                _players[player.ActorNumber] = data;
                _rpc.AssignRole(player, data.Role);
                SendProgress(player.ActorNumber);
            }
            _plugin.Log.LogInfo("Started Vellaza impostor session with " + players.Count + " players.");
        }

        /// <summary>
        /// Host bookkeeping for a ReportReady. A player who becomes ready after the session has
        /// started joins as crew at once and receives role and progress. TryStartSession then
        /// starts the session if this was the last missing report.
        /// </summary>
        internal void OnClientReady(int actor)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            _readyActors.Add(actor);
            if (_sessionStarted && !_players.ContainsKey(actor))
            {
                var data = new PlayerData { Role = PlayerRole.Crew };
                _players[actor] = data;
                var lateJoiner = PhotonNetwork.CurrentRoom.GetPlayer(actor);
                if (lateJoiner != null)
                {
                    _rpc.AssignRole(lateJoiner, data.Role);
                    SendProgress(actor);
                }
            }
            TryStartSession();
        }
        /// <summary>
        /// Each host tick, ready actors who have no roster record yet are added as crew and told
        /// their role and progress.
        /// </summary>
        private void AddLatePlayers()
        {
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (!_readyActors.Contains(player.ActorNumber) || _players.ContainsKey(player.ActorNumber)) continue;
                var data = new PlayerData { Role = PlayerRole.Crew };
                _players[player.ActorNumber] = data;
                _rpc.AssignRole(player, data.Role);
                SendProgress(player.ActorNumber);
            }
        }


        /// <summary>
        /// A role assignment marks a new round on this client. It clears any outcome, meeting
        /// banner, cooldowns and open menu, and queues the role reveal, which Tick starts once the
        /// HUD is visible. An Unknown role leaves _localRoleSet false, so the HUD stays in its
        /// waiting state.
        /// </summary>
        internal void ReceiveRole(PlayerRole role)
        {
            _outcome = SessionOutcome.None;
            _outcomeMessageKey = string.Empty;
            _meetingResult = string.Empty;
            _meetingResultActor = -1;
            _meetingResultUntil = 0f;
            _outcomeRevealStartAt = 0f;
            _trapReadyAt = 0f;
            _monsterReadyAt = 0f;
            _meetingActive = false;
            _pendingMeeting = false;
            _abilityMenu = 0;
            _localRole = role;
            _localRoleSet = role != PlayerRole.Unknown;
            _sessionStarted = true;
            // Show the opening only after native loading covers gameplay.
            _roleRevealPending = true;
            _roleRevealUntil = 0f;
        }

        /// <summary>
        /// Overwrites the local mirror with the host's values. It also marks the session as
        /// started, so a client whose role message came late still shows the HUD.
        /// </summary>
        internal void ReceiveProgress(PlayerRole role, int points, float energy, float energyMax, int voteWeight, int shields, int meetingBonus, int knifeLevel)
        {
            _localRole = role;
            _localRoleSet = role != PlayerRole.Unknown;
            _localPoints = points;
            _localEnergy = energy;
            _localEnergyMax = energyMax;
            _localVoteWeight = voteWeight;
            _localShields = shields;
            _localMeetingBonus = meetingBonus;
            _localKnifeLevel = knifeLevel;
            _sessionStarted = true;
        }
        /// <summary>
        /// Cooldowns arrive as durations, not timestamps, and are added to this client's own
        /// Time.time, so the clock offset between machines doesn't matter. Ability 0 is traps, 1 is
        /// monsters; other values are ignored, and negative durations count as 0.
        /// </summary>
        internal void ReceiveCooldown(byte ability, float duration)
        {
            float until = Time.time + Mathf.Max(0f, duration);
            if (ability == 0) _trapReadyAt = until; else if (ability == 1) _monsterReadyAt = until;
        }
        /// <summary>
        /// Does nothing if the actor has no record, the RPC is unbound, or the player has left the
        /// room.
        /// </summary>
        private void SendProgress(int actor)
        {
            PlayerData data;
            if (!_players.TryGetValue(actor, out data) || _rpc == null) return;
            var target = PhotonNetwork.CurrentRoom.GetPlayer(actor);
            if (target != null) _rpc.SendProgress(target, data.Role, data.Points, data.Energy, data.EnergyMax, data.VoteWeight, data.Shields, data.MeetingBonus, data.KnifeLevel);
        }

        /// <summary>
        /// Host only, and only for a completed, non-failed transition that raised levelsCompleted
        /// above the last seen value. Example: baseline 3, manager reports 4, so points are awarded
        /// and the baseline becomes 4; a second call still reporting 4 is ignored.
        /// </summary>
        internal void OnLevelTransition(RunManager manager, bool completed, bool failed)
        {
            if (!PhotonNetwork.IsMasterClient || !_sessionStarted || !completed || failed || manager == null) return;
            if (manager.levelsCompleted <= _lastLevelsCompleted) return;
            _lastLevelsCompleted = manager.levelsCompleted;
            // Queues a meeting 2.5 s from now. Tick starts it once the shop HUD is visible.
            _pendingMeeting = true;
            _meetingStartAt = Time.time + 2.5f;
            foreach (var pair in _players)
            {
                // Every tracked player earns points for the completed level: the impostor 2, crew
                // 1.
                pair.Value.Points += pair.Value.Role == PlayerRole.Impostor ? 2 : 1;
                SendProgress(pair.Key);
            }
            _notice = ModeLocalization.Text("expedition_complete");
        }

        private void BeginMeeting()
        {
            // Waits until every player's avatar exists. Returning here keeps _pendingMeeting set,
            // so Tick retries next frame.
            if (GetAvatars().Count < PhotonNetwork.PlayerList.Length) return;
            _pendingMeeting = false;
            _votes.Clear();
            _eligibleActors.Clear();
            _meetingActive = true;
            _localHasVoted = false;
            // Only alive avatars with a real owner that are not already eliminated can vote or be
            // voted for.
            foreach (var avatar in GetAvatars())
            {
                if (IsAlive(avatar) && ActorOf(avatar) > 0 && !_eliminatedActors.Contains(ActorOf(avatar)))
                    _eligibleActors.Add(ActorOf(avatar));
            }
            // With nobody eligible the meeting is cancelled and a victory check decides the round
            // instead.
            if (_eligibleActors.Count == 0)
            {
                _meetingActive = false;
                CheckVictory();
                return;
            }
            // The longest meeting extension among crew members applies, 5 seconds per bonus level.
            // Example: a 60 s meeting and a best crew MeetingBonus of 2 give 70 s.
            int crewBonus = 0;
            foreach (var data in _players.Values)
                if (data.Role == PlayerRole.Crew) crewBonus = Math.Max(crewBonus, data.MeetingBonus);
            _meetingDeadline = PhotonNetwork.Time + _plugin.MeetingDuration.Value + crewBonus * 5f;
            _rpc.StartMeeting(_meetingDeadline, _eligibleActors.ToArray());
            _plugin.Log.LogInfo("Started crew meeting.");
        }

        /// <summary>
        /// Client mirror of BeginMeeting. It clears any earlier vote state and result banner, and
        /// loads the eligible list sent by the host; a null list leaves nobody eligible.
        /// </summary>
        internal void ReceiveMeetingStarted(double deadline, int[] eligibleActors)
        {
            _meetingActive = true;
            _localHasVoted = false;
            _meetingDeadline = deadline;
            _votes.Clear();
            _eligibleActors.Clear();
            if (eligibleActors != null) foreach (var actor in eligibleActors) _eligibleActors.Add(actor);
            _meetingResult = string.Empty;
        }

        internal void OnVoteReceived(int voterActor, int candidateActor)
        {
            // Host only. A vote counts only from an eligible actor who has not voted yet in an
            // active meeting. A later vote from the same actor is dropped, not replaced.
            if (!PhotonNetwork.IsMasterClient || !_meetingActive || !_eligibleActors.Contains(voterActor) || _votes.ContainsKey(voterActor)) return;
            // The candidate must be eligible, or -1 for a skip.
            if (candidateActor != -1 && !_eligibleActors.Contains(candidateActor)) return;
            _votes[voterActor] = candidateActor;
            // Resolves early once every eligible voter has voted.
            if (_votes.Count >= _eligibleActors.Count) ResolveVotes();
        }

        /// <summary>
        /// Weighted tally of the votes. The _meetingActive check keeps the deadline and a final
        /// vote from resolving the same meeting twice.
        /// </summary>
        private void ResolveVotes()
        {
            if (!_meetingActive) return;
            _meetingActive = false;
            var counts = new Dictionary<int, int>();
            foreach (var vote in _votes)
            {
                // Weight is the voter's VoteWeight but at least 1; a voter with no record counts
                // as 1. Example: A (weight 2) and C vote X and B votes Y, so X has 3 and Y has 1.
                int weight = _players.TryGetValue(vote.Key, out var data) ? Math.Max(1, data.VoteWeight) : 1;
                counts[vote.Value] = counts.GetValueOrDefault(vote.Value) + weight;
            }

            int ejected = -1;
            bool impostorEjected = false;
            string resultKey = "none";
            if (counts.Count > 0)
            {
                int max = counts.Values.Max();
                int[] leaders = counts.Where(pair => pair.Value == max).Select(pair => pair.Key).ToArray();
                // A single leader that is a real actor is ejected. A lone skip leader, or no votes
                // at all, gives "none". Two or more leaders give "tie", even when one of them is
                // the skip, and nobody is ejected.
                if (leaders.Length == 1 && leaders[0] != -1)
                {
                    ejected = leaders[0];
                    impostorEjected = ejected == _impostorActor;
                    resultKey = impostorEjected ? "correct" : "wrong";
                    // A wrongly ejected crew member is marked eliminated and killed. Ejecting the
                    // impostor does not kill anyone; it ends the round as a crew victory below.
                    if (!impostorEjected)
                    {
                        _eliminatedActors.Add(ejected);
                        var avatar = FindAvatar(ejected);
                        if (avatar != null && IsAlive(avatar)) avatar.PlayerDeath(-1);
                    }
                }
                else if (leaders.Length > 1)
                {
                    resultKey = "tie";
                }
            }
            // Broadcast first, then applied locally, so the host's own banner and its
            // _meetingResultUntil are set before SetOutcome reads them.
            _rpc.ResolveMeeting(ejected, impostorEjected, resultKey);
            ReceiveMeetingResolved(ejected, impostorEjected, resultKey);
            if (impostorEjected)
            {
                SetOutcome(SessionOutcome.CrewVictory, "victory_crew_caught");
            }
            else if (ejected > 0)
            {
                // A wrong ejection may have removed the last crew member, so victory is checked
                // again.
                CheckVictory();
            }
        }

        /// <summary>
        /// Starts a 3.5 s result banner. ReceiveOutcome and SetOutcome both read
        /// _meetingResultUntil, so a victory screen or next round waits until the banner is over.
        /// </summary>
        internal void ReceiveMeetingResolved(int ejectedActor, bool correct, string resultKey)
        {
            _meetingActive = false;
            _localHasVoted = false;
            _meetingResult = resultKey ?? "none";
            _meetingResultActor = ejectedActor;
            _meetingResultStartedAt = Time.time;
            _meetingResultUntil = Time.time + 3.5f;
        }

        internal void HostHandleKill(int sourceActor, int targetActor)
        {
            // Host only, and only during live level play with no meeting or outcome.
            if (!PhotonNetwork.IsMasterClient || !_sessionStarted || _outcome != SessionOutcome.None || _meetingActive || !SemiFunc.RunIsLevel()) return;
            PlayerData source;
            if (!_players.TryGetValue(sourceActor, out source) || source.Role != PlayerRole.Impostor) return;
            // A kill costs 35 energy and needs the impostor's own cooldown to have passed.
            if (source.Energy < 35f) return;
            if (Time.time < _killReadyAt.GetValueOrDefault(sourceActor)) return;

            var target = FindAvatar(targetActor);
            var impostor = FindAvatar(sourceActor);
            PlayerData victim;
            // The target must be an alive avatar of a crew record other than the impostor. Range
            // is the configured kill range, with a floor of 0.5.
            if (target == null || impostor == null || !IsAlive(target) || ActorOf(target) == sourceActor || !_players.TryGetValue(targetActor, out victim) || victim.Role != PlayerRole.Crew) return;
            float range = Mathf.Max(0.5f, _plugin.KillRange.Value);
            if (Vector3.Distance(impostor.transform.position, target.transform.position) > range) return;

            // A shield absorbs the kill and both sides are told. No energy is spent and no
            // cooldown starts, so the impostor can try again at once.
            if (victim.Shields > 0)
            {
                victim.Shields--;
                SendProgress(targetActor);
                Notify(targetActor, "notice_trap_shield");
                Notify(sourceActor, "notice_trap_shield");
                return;
            }

            source.Energy -= 35f;
            // Each knife level cuts 4 s, counting at most 4 levels, and the cooldown never drops
            // below 8 s. Example: a 30 s setting with knife level 2 gives 22 s; a 20 s setting
            // with level 4 gives 20 − 16 = 4, raised to 8.
            int knifeReduction = Math.Min(4, source.KnifeLevel) * 4;
            _killReadyAt[sourceActor] = Time.time + Mathf.Max(8f, _plugin.KillCooldown.Value - knifeReduction);
            SendProgress(sourceActor);

            target.PlayerDeath(-1);
            _plugin.Log.LogInfo("Impostor eliminated actor " + targetActor + ".");
            CheckVictory();
        }

        internal void HostHandlePlaceTrap(int sourceActor, int kind, Vector3 requestedPosition)
        {
            // Same round checks as a kill. Kinds other than 0 and 1 are rejected without a
            // message.
            if (!PhotonNetwork.IsMasterClient || !_sessionStarted || _outcome != SessionOutcome.None || _meetingActive || !SemiFunc.RunIsLevel()) return;
            PlayerData source;
            if (!_players.TryGetValue(sourceActor, out source) || source.Role != PlayerRole.Impostor) return;
            if (kind < 0 || kind > 1) return;
            // The wide trap costs 25 more than the mine, and the total is clamped to 1..100.
            // Example: a cost setting of 30 gives 30 for a mine and 55 for a wide trap.
            float cost = Mathf.Clamp(_plugin.TrapEnergyCost.Value + (kind == 1 ? 25f : 0f), 1f, 100f);
            if (source.Energy < cost) { Notify(sourceActor, "notice_not_enough", Mathf.CeilToInt(cost)); return; }
            // _trapReadyAt is one host-wide value, not a per-actor one, and every client gets the
            // same duration through BroadcastCooldown.
            if (Time.time < _trapReadyAt) { Notify(sourceActor, "notice_trap_cooldown", Mathf.CeilToInt(_trapReadyAt - Time.time)); return; }
            var sourceAvatar = FindAvatar(sourceActor); if (sourceAvatar == null || !IsAlive(sourceAvatar)) return;
            // The requested point must be a real number and within 5 units of the impostor. The
            // client's own limit is 4.5, so a small move before the request arrives still passes.
            if (float.IsNaN(requestedPosition.x) || float.IsNaN(requestedPosition.y) || float.IsNaN(requestedPosition.z) || Vector3.Distance(sourceAvatar.transform.position, requestedPosition) > 5f) { Notify(sourceActor, "notice_trap_far"); return; }
            RaycastHit hit;
            // Casts down from 0.6 above the point, 1.5 units long, and ignores triggers and
            // Unity's Ignore Raycast layer (~4 clears layer 2). A normal y below 0.65 means a
            // slope steeper than about 49°, and placement is refused.
            if (!Physics.Raycast(requestedPosition + Vector3.up * 0.6f, Vector3.down, out hit, 1.5f, ~4, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.65f)
            { Notify(sourceActor, "notice_trap_surface"); return; }
            // Lifted 0.07 above the hit so the disc doesn't sink into the floor.
            Vector3 position = hit.point + Vector3.up * 0.07f;
            source.Energy -= cost;
            float cooldown = Mathf.Max(5f, _plugin.TrapCooldown.Value);
            _trapReadyAt = Time.time + cooldown;
            _rpc.BroadcastCooldown(0, cooldown);
            SendProgress(sourceActor);
            int id = ++_trapSequence;
            // The trap lasts at least 10 s on the shared Photon clock. Ids come from the host
            // counter, so every client names the trap the same way.
            _rpc.BroadcastTrapPlaced(id, position, PhotonNetwork.Time + Mathf.Max(10f, _plugin.TrapLifetime.Value), kind);
            Notify(sourceActor, "notice_trap_placed");
        }

        internal void HostHandleSpawnMonster(int sourceActor, string monsterName = null)
        {
            // Same round checks as a kill. monsterName limits the pick to one enemy; when it is
            // null, any affordable enemy may be chosen.
            if (!PhotonNetwork.IsMasterClient || !_sessionStarted || _outcome != SessionOutcome.None || _meetingActive || !SemiFunc.RunIsLevel()) return;
            PlayerData impostor;
            if (!_players.TryGetValue(sourceActor, out impostor) || impostor.Role != PlayerRole.Impostor) return;
            if (Time.time < _monsterReadyAt) { Notify(sourceActor, "notice_monster_cooldown", Mathf.CeilToInt(_monsterReadyAt - Time.time)); return; }

            if (LevelGenerator.Instance == null || AvailableEnemies == null)
            {
                Notify(sourceActor, "notice_monster_not_ready");
                return;
            }
            float baseSummonCost = Mathf.Clamp(_plugin.MonsterEnergyCost.Value, 1f, 200f);
            float extraMonsterCost = Mathf.Clamp(_plugin.MonsterExtraEnemyEnergyCost.Value, 0f, 100f);

            var affordableEnemies = AvailableEnemies
                .Where(setup => setup != null && setup.spawnObjects != null && setup.spawnObjects.Count > 0)
                .Where(setup => string.IsNullOrEmpty(monsterName) || setup.name == monsterName)
                .Where(setup => GetMonsterSummonCost(setup, baseSummonCost, extraMonsterCost) <= impostor.Energy)
                .ToList();
            // With no affordable candidate, the message says whether energy was short or no
            // spawnable enemy exists at all.
            if (affordableEnemies.Count == 0)
            {
                // Do not hide a timing/object-lifecycle problem behind an energy warning.
                bool enemiesExist = AvailableEnemies.Any(setup => setup != null && setup.spawnObjects != null && setup.spawnObjects.Count > 0);
                Notify(sourceActor, enemiesExist ? "notice_monster_energy" : "notice_no_monsters");
                return;
            }

            PlayerAvatar source = FindAvatar(sourceActor);
            // Targets the alive crew member nearest the impostor. If the impostor has no avatar,
            // distances are all 0 and the first crew avatar is taken.
            PlayerAvatar target = GetAvatars()
                .Where(avatar => IsAlive(avatar) && ActorOf(avatar) != sourceActor && _players.TryGetValue(ActorOf(avatar), out var data) && data.Role == PlayerRole.Crew)
                .OrderBy(avatar => source == null ? 0f : Vector3.Distance(source.transform.position, avatar.transform.position))
                .FirstOrDefault();

            // In a one-player room the impostor is the target, so summoning can be tried alone.
            if (target == null && PhotonNetwork.PlayerList.Length == 1) target = source;
            if (source == null || target == null)
            {
                Notify(sourceActor, "notice_no_crew");
                return;
            }

            // The enemy is picked at random from the affordable set, and its own cost is charged,
            // not a fixed price.
            EnemySetup enemy = affordableEnemies[UnityEngine.Random.Range(0, affordableEnemies.Count)];
            float summonCost = GetMonsterSummonCost(enemy, baseSummonCost, extraMonsterCost);

            // Spawns 8 units along the target's horizontal facing and 1.5 up. A facing that points
            // almost straight up or down falls back to world forward. If ground lies within 5
            // units below, the point drops to 0.5 above it.
            Vector3 forward = target.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            Vector3 position = target.transform.position + forward.normalized * 8f + Vector3.up * 1.5f;
            RaycastHit hit;
            if (Physics.Raycast(position, Vector3.down, out hit, 5f, ~4, QueryTriggerInteraction.Ignore))
                position = hit.point + Vector3.up * 0.5f;

            // Energy and cooldown are charged only after EnemySpawn returns without throwing; a
            // failed spawn costs nothing.
            try
            {
                LevelGenerator.Instance.EnemySpawn(enemy, position);
            }
            catch (Exception exception)
            {
                _plugin.Log.LogError("Monster summon failed: " + exception);
                Notify(sourceActor, "notice_monster_failed");
                return;
            }
            impostor.Energy -= summonCost;
            // The monster cooldown is at least 15 s and, like traps, is shared through
            // BroadcastCooldown.
            float cooldown = Mathf.Max(15f, _plugin.MonsterCooldown.Value);
            _monsterReadyAt = Time.time + cooldown;
            _rpc.BroadcastCooldown(1, cooldown);
            SendProgress(sourceActor);
            Notify(sourceActor, "notice_monster_summoned", Mathf.CeilToInt(summonCost));
        }

        private static float GetMonsterSummonCost(EnemySetup setup, float baseCost, float extraMonsterCost)
        {
            // A null setup or spawn list counts as 0 objects, and MonsterDifficulty returns 2 for
            // null, so such a setup costs base + 25.
            int spawnObjectCount = setup == null || setup.spawnObjects == null ? 0 : setup.spawnObjects.Count;
            float difficultyCost = baseCost + MonsterDifficulty(setup) switch { 3 => 50f, 1 => 0f, _ => 25f };
            // The difficulty adds to the base: 1 adds nothing, 3 adds 50 and anything else 25.
            // Each spawn object beyond the first adds extraMonsterCost, and the total is clamped
            // to 1..200. Example: a base of 40, difficulty 3 with 3 objects and an extra of 10
            // costs 110.
            return Mathf.Clamp(difficultyCost + Mathf.Max(0, spawnObjectCount - 1) * extraMonsterCost, 1f, 200f);
        }


        /// <summary>
        /// Finds which of the director's three lists holds the setup, read through reflection on
        /// each call. Without a director, or when the setup is in none of the lists, it counts as
        /// difficulty 2. The cost formula and the menu categories both use this number.
        /// </summary>
        private static int MonsterDifficulty(EnemySetup setup)
        {
            if (setup == null || EnemyDirector.instance == null) return 2;
            for (int difficulty = 1; difficulty <= 3; difficulty++)
            {
                var field = typeof(EnemyDirector).GetField(
                    "enemiesDifficulty" + difficulty,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field?.GetValue(EnemyDirector.instance) is List<EnemySetup> setups && setups.Contains(setup))
                    return difficulty;
            }
            return 2;
        }

        internal void HostSendMonsterCatalog(int actor)
        {
            PlayerData data;
            // Only an impostor with a roster record gets the catalog.
            if (!PhotonNetwork.IsMasterClient || !_players.TryGetValue(actor, out data) || data.Role != PlayerRole.Impostor) return;
            var enemies = AvailableEnemies;
            // Sends names, rounded-up costs and difficulty categories as three arrays in the same
            // AvailableEnemies order, so index i means the same enemy in each.
            _rpc.SendMonsterCatalog(
                PhotonNetwork.CurrentRoom.GetPlayer(actor),
                enemies.Select(x => x.name).ToArray(),
                enemies.Select(x => Mathf.CeilToInt(GetMonsterSummonCost(x, _plugin.MonsterEnergyCost.Value, _plugin.MonsterExtraEnemyEnergyCost.Value))).ToArray(),
                enemies.Select(MonsterDifficulty).ToArray());
        }

        internal void ReceiveMonsterCatalog(string[] names, int[] costs, int[] categories)
        {
            // Null arrays become empty ones. The menu reads only up to the shortest array, so a
            // mismatch can't go out of range.
            _monsterNames = names ?? Array.Empty<string>();
            _monsterCosts = costs ?? Array.Empty<int>();
            _monsterCategories = categories ?? Array.Empty<int>();
        }

        internal void ReceiveTrapPlaced(int trapId, Vector3 position, double expiresAt, int kind)
        {
            TrapState old;
            // A repeated id replaces the old entry, and the old visual is destroyed first so no
            // orphaned object is left.
            if (_activeTraps.TryGetValue(trapId, out old) && old.Visual != null) UnityEngine.Object.Destroy(old.Visual);
            _activeTraps[trapId] = new TrapState
            {
                Id = trapId,
                Position = position,
                ExpiresAt = expiresAt,
                Kind = kind,
                Visual = CreateTrapVisual(trapId, position, kind)
            };
        }

        internal void ReceiveTrapTriggered(int trapId, int actor)
        {
            RemoveLocalTrap(trapId);
            // Only the player who set off the trap sees the caught notice.
            if (PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == actor)
                _notice = ModeLocalization.Text("notice_trap_caught");
        }

        internal void ReceiveTrapRemoved(int trapId) { RemoveLocalTrap(trapId); }

        private void CancelTrapPlacement()
        {
            if (_placementPreview != null) UnityEngine.Object.Destroy(_placementPreview);
            _placementPreview = null; _placementKind = -1; _placementValid = false;
        }

        /// <summary>
        /// Closes the menu and creates a preview with id -1 at the origin; UpdateTrapPlacement
        /// moves and shows it.
        /// </summary>
        private void BeginTrapPlacement(int kind)
        {
            CancelTrapPlacement();
            _abilityMenu = 0;
            _placementKind = kind;
            _placementPreview = CreateTrapVisual(-1, Vector3.zero, kind);
        }

        private void UpdateTrapPlacement()
        {
            if (_placementKind < 0) return;
            // Right click or Escape ends placement without sending anything.
            if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape)) { CancelTrapPlacement(); return; }

            var camera = Camera.main;
            var impostor = FindAvatar(PhotonNetwork.LocalPlayer.ActorNumber);
            RaycastHit hit;
            // Valid only when the camera ray hits, within 5 units, a surface no steeper than the
            // host allows (normal y ≥ 0.65), at a point within 4.5 of the impostor.
            _placementValid = camera != null && impostor != null && Physics.Raycast(camera.transform.position, camera.transform.forward, out hit, 5f, ~4, QueryTriggerInteraction.Ignore)
                && hit.normal.y >= 0.65f && Vector3.Distance(impostor.transform.position, hit.point) <= 4.5f;
            if (_placementValid)
            {
                // hit is not definitely assigned after the stored bool expression, so the same ray
                // is cast again to read the point.
                Physics.Raycast(camera.transform.position, camera.transform.forward, out hit, 5f, ~4, QueryTriggerInteraction.Ignore);
                _placementPosition = hit.point + Vector3.up * 0.07f;
                _placementPreview.transform.position = _placementPosition;
            }
            // The preview is hidden while the aim is invalid. renderer.material gives each
            // renderer its own material copy, so the green tint doesn't change other objects.
            _placementPreview.SetActive(_placementValid);
            if (_placementValid)
                foreach (var renderer in _placementPreview.GetComponentsInChildren<Renderer>())
                    renderer.material.color = new Color(0.08f, 1f, 0.2f, 1f);
            // A left click sends the request and ends placement whatever the host decides.
            // Refusals come back as notices.
            if (_placementValid && Input.GetMouseButtonDown(0))
            {
                _rpc.RequestPlaceTrap(_placementKind, _placementPosition);
                CancelTrapPlacement();
            }
        }

        /// <summary>
        /// Host-side trap processing. It loops over a copy of the values because expiry and
        /// triggering remove entries while the loop runs.
        /// </summary>
        private void UpdateTraps()
        {
            if (!PhotonNetwork.IsMasterClient || !_sessionStarted || _activeTraps.Count == 0) return;
            foreach (var trap in _activeTraps.Values.ToList())
            {
                // An expired trap is removed on every client and skipped.
                if (PhotonNetwork.Time >= trap.ExpiresAt)
                {
                    _rpc.BroadcastTrapRemoved(trap.Id);
                    RemoveLocalTrap(trap.Id);
                    continue;
                }
                foreach (var avatar in GetAvatars())
                {
                    int actor = ActorOf(avatar);
                    PlayerData target;
                    // Only alive crew with records can trigger a trap; the impostor and unknown
                    // avatars are skipped.
                    if (actor == _impostorActor || !IsAlive(avatar) || !_players.TryGetValue(actor, out target) || target.Role != PlayerRole.Crew) continue;
                    Vector3 offset = avatar.transform.position - trap.Position;
                    float radius = trap.Kind == 1 ? 2.25f : 1.15f;
                    // The hit test is horizontal distance within the radius plus a vertical gap of
                    // at most 1.4. Example: an offset of (1.5, 0, 1.5) gives 4.5, inside the wide
                    // trap's 2.25² = 5.06 but outside the mine's 1.15² = 1.32.
                    if (new Vector2(offset.x, offset.z).sqrMagnitude > radius * radius || Mathf.Abs(offset.y) > 1.4f) continue;
                    // A shield is used up instead of a death. The trap is consumed either way.
                    if (target.Shields > 0)
                    {
                        target.Shields--;
                        SendProgress(actor);
                        Notify(actor, "notice_trap_shield");
                    }
                    else
                    {
                        avatar.PlayerDeath(-1);
                        Notify(actor, "notice_trap_killed");
                        _plugin.Log.LogInfo("An impostor trap eliminated actor " + actor + ".");
                    }
                    _rpc.BroadcastTrapTriggered(trap.Id, actor);
                    RemoveLocalTrap(trap.Id);
                    CheckVictory();
                    // The trap is gone after one trigger, so the remaining avatars are not
                    // checked.
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the trap from primitives: a dark disc, a thinner inner ring, a centre sphere (red
        /// for the wide trap) and four small cubes. The wide kind uses scale 1.15 and the mine
        /// 0.72.
        /// </summary>
        private GameObject CreateTrapVisual(int trapId, Vector3 position, int kind)
        {
            var root = new GameObject();
            root.name = "VellazaAnomalousTrap_" + trapId;
            root.transform.position = position;
            float scale = kind == 1 ? 1.15f : 0.72f;

            var halo = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            halo.transform.SetParent(root.transform, false);
            halo.transform.localScale = new Vector3(scale, 0.08f, scale);
            // Colliders are removed so the visual doesn't block movement or the placement and trap
            // raycasts.
            UnityEngine.Object.Destroy(halo.GetComponent<Collider>());
            halo.GetComponent<Renderer>().material.color = new Color(0.13f, 0.16f, 0.17f);

            var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ring.transform.SetParent(root.transform, false);
            ring.transform.localPosition = new Vector3(0f, 0.095f, 0f);
            ring.transform.localScale = new Vector3(scale * 0.72f, 0.035f, scale * 0.72f);
            UnityEngine.Object.Destroy(ring.GetComponent<Collider>());
            ring.GetComponent<Renderer>().material.color = new Color(0.28f, 0.31f, 0.29f);

            var symbol = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            symbol.transform.SetParent(root.transform, false);
            symbol.transform.localPosition = new Vector3(0f, 0.17f, 0f);
            symbol.transform.localScale = new Vector3(0.13f, 0.08f, 0.13f);
            UnityEngine.Object.Destroy(symbol.GetComponent<Collider>());
            symbol.GetComponent<Renderer>().material.color = kind == 1
                ? Color.red
                : new Color(0.70f, 0.10f, 1f);

            for (int i = 0; i < 4; i++)
            {
                // The four cubes sit at 0°, 90°, 180° and 270° on a circle of radius 0.34 × scale,
                // e.g. 0.39 for the wide trap.
                float angle = i * 90f * Mathf.Deg2Rad;
                var spike = GameObject.CreatePrimitive(PrimitiveType.Cube);
                spike.name = "VellazaTrapSpike";
                spike.transform.SetParent(root.transform, false);
                spike.transform.localPosition = new Vector3(Mathf.Cos(angle) * scale * 0.34f, 0.12f,
                    Mathf.Sin(angle) * scale * 0.34f);
                spike.transform.localScale = new Vector3(0.08f, 0.08f, 0.08f);
                var collider = spike.GetComponent<Collider>();
                if (collider != null) UnityEngine.Object.Destroy(collider);
                var renderer = spike.GetComponent<Renderer>();
                if (renderer != null) renderer.material.color = new Color(0.06f, 0.07f, 0.07f, 1f);
            }

            return root;
        }

        private void RemoveLocalTrap(int trapId)
        {
            TrapState trap;
            // An unknown id is ignored, so duplicate removal messages are harmless.
            if (!_activeTraps.TryGetValue(trapId, out trap)) return;
            if (trap.Visual != null) UnityEngine.Object.Destroy(trap.Visual);
            _activeTraps.Remove(trapId);
        }

        private void ClearLocalTraps()
        {
            foreach (var trap in _activeTraps.Values)
                if (trap.Visual != null) UnityEngine.Object.Destroy(trap.Visual);
            _activeTraps.Clear();
        }

        /// <summary>
        /// Sends a localization key and arguments to one player. Arguments are turned into strings
        /// with the invariant culture so numbers look the same everywhere, and a null result
        /// becomes an empty string. A player who has left is skipped.
        /// </summary>
        private void Notify(int actor, string key, params object[] args)
        {
            var player = PhotonNetwork.CurrentRoom.GetPlayer(actor);
            if (player == null) return;
            string[] textArgs = (args ?? Array.Empty<object>())
                .Select(value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)
                .ToArray();
            _rpc.NotifyPlayer(player, key, textArgs);
        }

        internal void ReceiveNotice(string key, string[] args)
        {
            // Null key or arguments become empty, so a malformed message still yields a notice.
            _notice = ModeLocalization.Text(key ?? string.Empty, args ?? Array.Empty<string>());
        }

        /// <summary>
        /// Host only, in a level or the shop. The impostor regains energy at the configured rate,
        /// clamped to 0..3 per second, up to EnergyMax. Example: a rate of 2 gives about 0.032 per
        /// 16 ms frame and 2 per second.
        /// </summary>
        private void RegenerateEnergy()
        {
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop()) return;
            PlayerData impostor;
            if (!_players.TryGetValue(_impostorActor, out impostor) || impostor.Energy >= impostor.EnergyMax) return;
            float regenerationRate = Mathf.Clamp(_plugin.AnomalousEnergyRegen.Value, 0f, 3f);
            impostor.Energy = Mathf.Min(impostor.EnergyMax, impostor.Energy + Time.deltaTime * regenerationRate);
            // Progress goes out at most once a second, on the same timer Tick uses for the
            // impostor sync.
            if (Time.time >= _nextEnergySync)
            {
                _nextEnergySync = Time.time + 1f;
                SendProgress(_impostorActor);
            }
        }

        private void CheckVictory()
        {
            // No check during the 8 s grace after a new round, after an outcome, or with an empty
            // roster.
            if (!_sessionStarted || _outcome != SessionOutcome.None || _players.Count == 0 || Time.time < _roundGraceUntil) return;
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop()) return;
            bool impostorAlive = false;
            bool crewAlive = false;
            var avatars = GetAvatars();
            // During scene/level transitions GameDirector may contain only the
            // subset of players whose avatars have spawned; wait for all of them.
            if (avatars.Count < _players.Count || avatars.Count < 2) return;
            bool trackedPlayerFound = false;
            foreach (var avatar in avatars)
            {
                PlayerData data;
                int actor = ActorOf(avatar);
                if (!_players.TryGetValue(actor, out data)) continue;
                trackedPlayerFound = true;
                // A dead avatar and an eliminated actor both count as out.
                if (!IsAlive(avatar) || _eliminatedActors.Contains(actor)) continue;
                if (data.Role == PlayerRole.Impostor) impostorAlive = true;
                else if (data.Role == PlayerRole.Crew) crewAlive = true;
            }
            if (!trackedPlayerFound) return;
            // The impostor being out wins it for the crew first; otherwise no crew left wins it
            // for the impostor.
            if (!impostorAlive) SetOutcome(SessionOutcome.CrewVictory, "victory_crew_left");
            else if (!crewAlive) SetOutcome(SessionOutcome.ImpostorVictory, "victory_impostor");
        }

        /// <summary>
        /// Host only, at most once per round. The next round is scheduled at least 5 s after both
        /// now and the end of any meeting banner. Example: at time 100 with a banner until 103.5,
        /// the next round is at 108.5.
        /// </summary>
        private void SetOutcome(SessionOutcome outcome, string messageKey)
        {
            if (!PhotonNetwork.IsMasterClient || _outcome != SessionOutcome.None) return;
            _nextRoundAt = Mathf.Max(Time.time + 5f, _meetingResultUntil + 5f);
            foreach (var pair in _players)
            {
                // Each winner gains 1 point, and every player's progress is resent.
                if (outcome == SessionOutcome.CrewVictory && pair.Value.Role == PlayerRole.Crew ||
                    outcome == SessionOutcome.ImpostorVictory && pair.Value.Role == PlayerRole.Impostor)
                    pair.Value.Points++;
                SendProgress(pair.Key);
            }
            // Broadcast, then applied locally so the host's screen matches the clients'.
            _rpc.SetOutcome(outcome, messageKey);
            ReceiveOutcome(outcome, messageKey);
        }

        internal void ReceiveOutcome(SessionOutcome outcome, string messageKey)
        {
            _outcome = outcome;
            _outcomeMessageKey = messageKey ?? string.Empty;
            // The victory screen waits for any meeting banner to finish. Opening the outcome also
            // closes the menu, ends placement and removes all traps.
            _outcomeRevealStartAt = Mathf.Max(Time.time, _meetingResultUntil);
            _meetingActive = false;
            _pendingMeeting = false;
            _abilityMenu = 0;
            CancelTrapPlacement();
            ClearLocalTraps();
        }

        /// <summary>
        /// Host only, while no outcome is set, and skipped during the grace period and outside
        /// level and shop.
        /// </summary>
        private void MaintainEliminations()
        {
            if (_outcome != SessionOutcome.None) return;
            if (Time.time < _roundGraceUntil || (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop())) return;
            var avatars = GetAvatars();
            // An avatar count below the roster means some are still spawning, so nothing is
            // recorded this frame.
            if (avatars.Count < _players.Count) return; // avoid false elimination during spawning
            foreach (var avatar in avatars)
            {
                int actor = ActorOf(avatar);
                if (!_players.ContainsKey(actor)) continue;
                // Dead tracked players become eliminated. An eliminated player found alive is
                // killed again, so the death stands until the round ends.
                if (!IsAlive(avatar)) _eliminatedActors.Add(actor);
                else if (_eliminatedActors.Contains(actor)) avatar.PlayerDeath(-1);
            }
        }

        /// <summary>
        /// Host only, and only after an outcome. Revives everyone, gives an 8 s grace in which
        /// victory and elimination checks wait for avatars to settle, drops departed players and
        /// clears round state. TryStartSession then picks a new impostor at once if everyone in the
        /// room is still ready.
        /// </summary>
        private void StartNextRound()
        {
            if (!PhotonNetwork.IsMasterClient || !_sessionStarted || _outcome == SessionOutcome.None) return;
            _eliminatedActors.Clear();
            _roundGraceUntil = Time.time + 8f;
            foreach (var avatar in GetAvatars())
                if (!IsAlive(avatar)) avatar.Revive(true);
            foreach (var actor in _players.Keys.Where(actor => PhotonNetwork.CurrentRoom.GetPlayer(actor) == null).ToArray())
                _players.Remove(actor);
            _votes.Clear();
            _eligibleActors.Clear();
            _outcome = SessionOutcome.None;
            _outcomeMessageKey = string.Empty;
            _meetingResult = string.Empty;
            _meetingResultActor = -1;
            _returningToShop = false;
            _sessionStarted = false;
            _localRoleSet = false;
            _killReadyAt.Clear();
            _trapReadyAt = 0f;
            _monsterReadyAt = 0f;
            TryStartSession();
        }

        /// <summary>
        /// Picks the nearest alive avatar other than the impostor within kill range and asks the
        /// host to kill it. Role checks happen on the host. With two at equal distance, the later
        /// one in the list wins because the test uses &lt;=.
        /// </summary>
        private void TryLocalKill(int sourceActor)
        {
            var source = FindAvatar(sourceActor);
            if (source == null) return;
            float best = Mathf.Max(0.5f, _plugin.KillRange.Value);
            int target = -1;
            foreach (var avatar in GetAvatars())
            {
                int actor = ActorOf(avatar);
                if (actor <= 0 || actor == sourceActor || !IsAlive(avatar)) continue;
                float distance = Vector3.Distance(source.transform.position, avatar.transform.position);
                if (distance <= best) { best = distance; target = actor; }
            }
            if (target > 0) _rpc.RequestKill(target);
            else _notice = ModeLocalization.Text("notice_no_crew_range");
        }

        private PlayerAvatar FindAvatar(int actor)
        {
            return GetAvatars().FirstOrDefault(avatar => ActorOf(avatar) == actor);
        }

        /// <summary>
        /// Returns a new list of the director's non-null avatars, or an empty list if no director
        /// exists.
        /// </summary>
        private static List<PlayerAvatar> GetAvatars()
        {
            if (GameDirector.instance == null || GameDirector.instance.PlayerList == null) return new List<PlayerAvatar>();
            return GameDirector.instance.PlayerList.Where(avatar => avatar != null).ToList();
        }
        private static int ActorOf(PlayerAvatar avatar)
        {
            // -1 means the avatar has no owning player.
            return avatar != null && avatar.photonView != null && avatar.photonView.Owner != null ? avatar.photonView.Owner.ActorNumber : -1;
        }
        private static bool IsAlive(PlayerAvatar avatar)
        {
            if (avatar == null) return false;
            // Without the dead flag field every avatar counts as alive.
            return DeadSetField == null || !(bool)DeadSetField.GetValue(avatar);
        }

        /// <summary>
        /// Falls back to a numbered label when the player has no nickname or has left.
        /// </summary>
        private string PlayerLabel(int actor)
        {
            var player = PhotonNetwork.CurrentRoom == null ? null : PhotonNetwork.CurrentRoom.GetPlayer(actor);
            if (player != null)
            {
                if (!string.IsNullOrEmpty(player.NickName)) return player.NickName;
                return ModeLocalization.Text("player_number", actor);
            }
            return ModeLocalization.Text("player_number", actor);
        }

        private void UpdateVoteInterface()
        {
            // Wait until the native gameplay HUD is visible before opening the vote panel.
            if (!_meetingActive || _outcome != SessionOutcome.None || !IsGameplayHudVisible()) { CloseVoteInterface(); return; }
            // Built once per meeting. Candidates are sorted by actor number, the local player's
            // entry is marked, and voting is enabled only if this client is eligible. It reuses
            // the energy label's font when that can be found.
            if (_voteView == null)
            {
                var energyUi = EnergyUI.instance;
                var label = energyUi == null ? null : EnergyTextField?.GetValue(energyUi) as TextMeshProUGUI;
                var actors = _eligibleActors.OrderBy(actor => actor).ToArray();
                var names = actors.Select(actor => PlayerLabel(actor) + (actor == PhotonNetwork.LocalPlayer.ActorNumber ? " " + ModeLocalization.Text("vote_you") : "")).ToArray();
                _voteView = VoteView.Create(label == null ? null : label.font, names, actors, _eligibleActors.Contains(PhotonNetwork.LocalPlayer.ActorNumber), CastVote);
            }
            SemiFunc.CursorUnlock(0.2f);
            Cursor.visible = true;
            // The countdown is taken from the shared Photon clock and clamped to 0.
            _voteView.UpdateVote(Math.Max(0, _meetingDeadline - PhotonNetwork.Time));
        }

        private void CloseVoteInterface()
        {
            if (_voteView == null) return;
            UnityEngine.Object.Destroy(_voteView.gameObject);
            _voteView = null;
            // The cursor is hidden when the panel closes.
            Cursor.visible = false;
        }

        internal void DrawGUI()
        {
            if (!PhotonNetwork.InRoom) return;
            // Before a session or role is known, only a waiting line is shown, and only when
            // others are in the room.
            if (!_sessionStarted || !_localRoleSet)
            {
                if (PhotonNetwork.PlayerList != null && PhotonNetwork.PlayerList.Length > 1)
                    GUI.Label(new Rect(14f, 14f, 520f, 30f), string.IsNullOrEmpty(_notice) ? ModeLocalization.Text("waiting_host") : _notice);
                return;
            }

            // Render nothing until the stock HUD is active.
            if (!IsGameplayHudVisible()) return;

            // Only one full-screen announcement is drawn per frame, in priority order: meeting
            // result, then outcome, then role reveal. Each returns before notices and the menu.
            if (!string.IsNullOrEmpty(_meetingResult) && Time.time < _meetingResultUntil)
            {
                // For "none" and "tie" there is no ejected actor, so the title gets an empty name.
                string eliminated = _meetingResultActor > 0 ? PlayerLabel(_meetingResultActor) : string.Empty;
                string title = _meetingResult == "correct" ? "ejection_correct_title" :
                    _meetingResult == "wrong" ? "ejection_wrong_title" :
                    _meetingResult == "tie" ? "ejection_tie_title" : "ejection_none_title";
                string subtitle = _meetingResult == "correct" ? "ejection_correct_sub" :
                    _meetingResult == "wrong" ? "ejection_wrong_sub" :
                    _meetingResult == "tie" ? "ejection_tie_sub" : "ejection_none_sub";
                DrawAnnouncement(
                    ModeLocalization.Text(title, eliminated),
                    ModeLocalization.Text(subtitle),
                    _meetingResult == "correct" ? new Color(0.32f, 0.92f, 0.72f) :
                    _meetingResult == "wrong" ? new Color(0.95f, 0.34f, 0.27f) : new Color(0.92f, 0.69f, 0.28f),
                    _meetingResultStartedAt, 3.5f, false);
                return;
            }

            // The outcome screen shows from its reveal time until 1 s before the next round, but
            // for at least 5 s. Example: reveal at 100 and next round at 108.5 give 7.5 s. The
            // anomaly icon shows only for an impostor victory.
            if (_outcome != SessionOutcome.None && Time.time >= _outcomeRevealStartAt)
            {
                bool victory = _outcome == SessionOutcome.CrewVictory;
                DrawAnnouncement(
                    ModeLocalization.Text(victory ? "victory_crew_title" : "victory_impostor_title"),
                    ModeLocalization.Text(_outcomeMessageKey), victory ? new Color(0.32f, 0.92f, 0.72f) : new Color(0.82f, 0.2f, 0.92f),
                    _outcomeRevealStartAt, Mathf.Max(5f, _nextRoundAt - _outcomeRevealStartAt - 1f), !victory);
                return;
            }

            // _roleRevealUntil minus 5 gives the reveal's start time.
            if (Time.time < _roleRevealUntil)
            {
                bool impostor = _localRole == PlayerRole.Impostor;
                DrawAnnouncement(
                    ModeLocalization.Text(impostor ? "role_impostor" : "role_crew"),
                    ModeLocalization.Text(impostor ? "role_impostor_sub" : "role_crew_sub"),
                    impostor ? new Color(0.8f, 0.15f, 0.9f) : new Color(0.35f, 0.9f, 0.8f),
                    _roleRevealUntil - 5f, 5f, impostor);
                return;
            }
            if (!string.IsNullOrEmpty(_notice)) GUI.Label(new Rect(14f, 14f, 600f, 28f), _notice);
            // Placement controls are shown at the bottom while a trap is being placed.
            if (_placementKind >= 0)
                GUI.Label(new Rect(Screen.width / 2f - 220f, Screen.height - 90f, 440f, 30f), ModeLocalization.Text("placement_controls"));
            if (_abilityMenu != 0 && _localRole == PlayerRole.Impostor && SemiFunc.RunIsLevel() && !_meetingActive) DrawAbilityMenu();
            // The vote panel needs the cursor free, and the GUI pass unlocks it again as well.
            if (_meetingActive && _voteView != null) { SemiFunc.CursorUnlock(0.2f); Cursor.visible = true; }
        }

        /// <summary>
        /// Fades the full-screen overlay in over the first 0.5 s and out over the last 0.5 s.
        /// Example with a 5 s duration: age 0.25 gives alpha 0.5, age 2 gives 1, age 4.8 gives 0.4.
        /// reveal eases from 0 to 1 in the same first 0.5 s, widening the accent bar from 40 to 520
        /// px and growing the title from 90% to full size.
        /// </summary>
        private void DrawAnnouncement(string title, string subtitleText, Color accentColor, float startedAt, float duration, bool showAnomalyIcon)
        {
            float age = Mathf.Max(0f, Time.time - startedAt);
            float alpha = Mathf.Clamp01(Mathf.Min(age * 2f, (duration - age) * 2f));
            float reveal = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age * 2f));

            Color oldColor = GUI.color;
            GUI.color = new Color(0.008f, 0.012f, 0.018f, 0.91f * alpha);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);

            float centerY = Screen.height * 0.5f;
            Color completeAccent = new Color(accentColor.r, accentColor.g, accentColor.b, alpha);
            GUI.color = completeAccent;
            float barWidth = Mathf.Lerp(40f, 520f, reveal);
            GUI.DrawTexture(new Rect(Screen.width * 0.5f - barWidth * 0.5f, centerY + 64f, barWidth, 3f), Texture2D.whiteTexture);

            // A slow ±3.5% pulse on unscaled time, applied to the title and the icon.
            float pulse = 1f + 0.035f * Mathf.Sin(Time.unscaledTime * 3.2f);
            if (_anomalyIcon != null && showAnomalyIcon)
            {
                float size = (100f + 8f * Mathf.Sin(Time.time * 4f)) * pulse;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.DrawTexture(new Rect(Screen.width * 0.5f - size * 0.5f, centerY - 180f, size, size), _anomalyIcon, ScaleMode.ScaleToFit);
            }

            var titleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.RoundToInt(Mathf.Clamp(Screen.height * 0.07f, 32f, 80f) * Mathf.Lerp(0.9f, 1f, reveal) * pulse),
                fontStyle = FontStyle.Bold,
                wordWrap = true
            };
            titleStyle.normal.textColor = completeAccent;
            GUI.Label(new Rect(0f, centerY - 50f, Screen.width, 100f), title, titleStyle);

            var detailStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.RoundToInt(Mathf.Clamp(Screen.height * 0.02f, 14f, 24f)),
                wordWrap = true
            };
            detailStyle.normal.textColor = new Color(1f, 1f, 1f, alpha * 0.92f);
            GUI.Label(new Rect(0f, centerY + 80f, Screen.width, 52f), subtitleText, detailStyle);
            // GUI.color is restored so later GUI drawing is not tinted.
            GUI.color = oldColor;
        }

        private void UpdateNativeEnergy()
        {
            // The energy label exists only for the impostor during play with the HUD visible.
            // Otherwise it is hidden, not destroyed.
            if (!_localRoleSet || _localRole != PlayerRole.Impostor || _outcome != SessionOutcome.None || !IsGameplayHudVisible())
            {
                if (_nativeEnergyText != null) _nativeEnergyText.gameObject.SetActive(false);
                return;
            }

            // Created once. It is parented to the HUD canvas, or to the canvas above the stock
            // energy label, and copies that label's font. If either part can't be found it waits,
            // logging at most once every 15 s.
            if (_nativeEnergyText == null)
            {
                var energyUi = EnergyUI.instance;
                var energyLabel = energyUi == null ? null : EnergyTextField?.GetValue(energyUi) as TextMeshProUGUI;
                RectTransform parent = HUDCanvas.instance == null ? null : HUDCanvas.instance.GetComponent<RectTransform>();
                if (parent == null && energyLabel != null)
                {
                    var canvas = energyLabel.GetComponentInParent<Canvas>();
                    if (canvas != null) parent = canvas.GetComponent<RectTransform>();
                }
                if (energyLabel == null || parent == null)
                {
                    if (Time.unscaledTime >= _nextHudWarningAt)
                    {
                        _nextHudWarningAt = Time.unscaledTime + 15f;
                        _plugin.Log.LogWarning("Anomalous energy HUD is waiting: energy text=" + (energyLabel != null) + ", HUD canvas=" + (parent != null));
                    }
                    return;
                }

                var energyObject = new GameObject("VellazaAnomalousEnergy", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
                energyObject.transform.SetParent(parent, false);
                _nativeEnergyText = energyObject.GetComponent<TextMeshProUGUI>();
                _nativeEnergyText.font = energyLabel.font;
                _nativeEnergyText.fontSharedMaterial = energyLabel.fontSharedMaterial;
                _plugin.Log.LogInfo("Anomalous energy HUD created.");
                // Anchored at the canvas's bottom-left corner, 30 px in from each edge.
                _nativeEnergyText.rectTransform.anchorMin = Vector2.zero;
                _nativeEnergyText.rectTransform.anchorMax = Vector2.zero;
                _nativeEnergyText.rectTransform.pivot = Vector2.zero;
                _nativeEnergyText.rectTransform.anchoredPosition = new Vector2(30f, 30f);
                _nativeEnergyText.rectTransform.sizeDelta = new Vector2(260f, 54f);
                _nativeEnergyText.rectTransform.localScale = Vector3.one;
                _nativeEnergyText.color = new Color(0.75f, 0.25f, 1f);
                _nativeEnergyText.enableVertexGradient = false;
                _nativeEnergyText.raycastTarget = false;
                _nativeEnergyText.enableAutoSizing = false;
                _nativeEnergyText.fontSize = 26f;
                _nativeEnergyText.alignment = TextAlignmentOptions.BottomLeft;
            }
            _nativeEnergyText.gameObject.SetActive(true);
            _nativeEnergyText.text = ModeLocalization.Text("hud_energy", Mathf.CeilToInt(_localEnergy), Mathf.CeilToInt(_localEnergyMax));
        }

        /// <summary>
        /// Built on first use: a 128×128 white disc whose alpha fades out over the last ~1.4 px of
        /// its radius (64 / 45). Example: normalised radius 0.99 gives alpha 0.45, and 0.9 or less
        /// is fully opaque.
        /// </summary>
        private Texture2D MenuDisc
        {
            get
            {
                if (_menuDisc != null) return _menuDisc;
                _menuDisc = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                _menuDisc.name = "VellazaMenuDisc";
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        float radius = new Vector2(x + 0.5f - 64f, y + 0.5f - 64f).magnitude / 64f;
                        float alpha = Mathf.Clamp01((1f - radius) * 45f);
                        _menuDisc.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                    }
                _menuDisc.Apply();
                return _menuDisc;
            }
        }

        private static GUIStyle MenuText(int size, Color color, bool bold = false, TextAnchor align = TextAnchor.MiddleCenter)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                alignment = align,
                wordWrap = true,
                clipping = TextClipping.Clip,
                normal = { textColor = color }
            };
        }

        private static void Fill(Rect rect, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// A round button drawn with two tinted discs. Hover needs the mouse inside the circle, not
        /// just the square, so clicks in the corners don't count. It returns true only for a click
        /// while affordable and not cooling down, and any remaining cooldown is added to the detail
        /// text.
        /// </summary>
        private bool MenuNode(Vector2 center, float radius, string title, string detail, bool affordable = true, float cooldownRemaining = 0f)
        {
            Rect rect = new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f);
            bool hover = rect.Contains(Event.current.mousePosition) && (Event.current.mousePosition - center).sqrMagnitude <= radius * radius;
            bool coolingDown = cooldownRemaining > 0f;
            bool usable = affordable && !coolingDown;
            if (coolingDown) detail += "\n" + ModeLocalization.Text("menu_cooldown", Mathf.CeilToInt(cooldownRemaining));
            Color old = GUI.color; GUI.color = usable ? (hover ? new Color(0.72f, 0.34f, 0.94f, .98f) : new Color(.31f, .18f, .42f, .95f))
                : coolingDown ? new Color(.36f, .25f, .16f, .91f) : new Color(.22f, .22f, .25f, .85f);
            GUI.DrawTexture(rect, MenuDisc); float inset = Mathf.Max(3f, radius * 0.06f);
            GUI.color = usable ? (hover ? new Color(.12f, .08f, .19f, 1f) : new Color(.055f, .06f, .09f, .98f)) : new Color(.07f, .07f, .08f, .96f);
            GUI.DrawTexture(new Rect(rect.x + inset, rect.y + inset, rect.width - inset * 2f, rect.height - inset * 2f), MenuDisc); GUI.color = old;
            int primarySize = Mathf.RoundToInt(Mathf.Clamp(radius * 0.24f, 12f, 20f));
            GUI.Label(new Rect(rect.x + 8f, center.y - radius * .38f, rect.width - 16f, radius * .46f), title, MenuText(primarySize, usable ? Color.white : Color.gray, true));
            Color detailColor = coolingDown ? new Color(1f, .7f, .35f) : usable ? new Color(.79f, .66f, .93f) : Color.gray;
            GUI.Label(new Rect(rect.x + 8f, center.y + radius * .08f, rect.width - 16f, radius * .54f), detail,
                MenuText(Mathf.Max(10, primarySize - (coolingDown ? 5 : 3)), detailColor));
            return usable && GUI.Button(rect, GUIContent.none, GUIStyle.none) && hover;
        }

        /// <summary>
        /// Rectangular button with a hover fill and an accent line along the bottom edge. A click
        /// anywhere in the rectangle counts.
        /// </summary>
        private static bool MenuSmallButton(Rect rect, string label, int fontSize)
        {
            bool hover = rect.Contains(Event.current.mousePosition);
            Fill(rect, hover ? new Color(.40f, .24f, .52f, .98f) : new Color(.12f, .10f, .15f, .96f));
            Fill(new Rect(rect.x, rect.yMax - 2f, rect.width, 2f), new Color(.75f, .43f, .92f));
            GUI.Label(rect, label, MenuText(fontSize, Color.white, true));
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Draws the radial ability menu for the current _abilityMenu page. Sizes scale with screen
        /// height, with 900 px as 1 and clamped to 0.6..1.25.
        /// </summary>
        private void DrawAbilityMenu()
        {
            SemiFunc.CursorUnlock(0.2f); Cursor.visible = true;
            float scale = Mathf.Clamp(Screen.height / 900f, 0.6f, 1.25f);
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            float rootRadius = 72f * scale;
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(.01f, .015f, .025f, .78f));
            Color oldColor = GUI.color; GUI.color = new Color(.18f, .10f, .26f, .90f);
            float halo = 100f * scale; GUI.DrawTexture(new Rect(center.x - halo, center.y - halo, halo * 2f, halo * 2f), MenuDisc); GUI.color = oldColor;
            string title = ModeLocalization.Text(_abilityMenu == 1 ? "menu_anomaly" : _abilityMenu == 2 ? "menu_traps" :
                _abilityMenu == 3 ? "menu_difficulty" : "menu_monsters");
            GUI.Label(new Rect(center.x - halo, center.y - 38f * scale, halo * 2f, 30f * scale), title, MenuText(Mathf.RoundToInt(20f * scale), Color.white, true));
            GUI.Label(new Rect(center.x - halo, center.y - 3f * scale, halo * 2f, 26f * scale), ModeLocalization.Text("menu_energy", Mathf.CeilToInt(_localEnergy), Mathf.CeilToInt(_localEnergyMax)),
                MenuText(Mathf.RoundToInt(15f * scale), new Color(.79f, .64f, .96f)));
            GUI.Label(new Rect(center.x - 220f * scale, Screen.height - 58f * scale, 440f * scale, 30f * scale), ModeLocalization.Text("menu_close"),
                MenuText(Mathf.RoundToInt(14f * scale), new Color(.78f, .78f, .82f)));
            float radius = 260f * scale; float verticalRadius = 175f * scale;
            if (_abilityMenu == 1)
            {
                if (MenuNode(center + new Vector2(-radius, 0f), rootRadius, ModeLocalization.Text("menu_traps"), ModeLocalization.Text("menu_install")))
                    _abilityMenu = 2;
                // Opening the monster page clears the old catalog and asks the host for a new one.
                // The category page shows a wait message until it arrives.
                if (MenuNode(center + new Vector2(radius, 0f), rootRadius, ModeLocalization.Text("menu_monsters"), ModeLocalization.Text("menu_summon")))
                {
                    _monsterNames = Array.Empty<string>(); _rpc.RequestMonsterCatalog(); _abilityMenu = 3;
                }
            }
            else if (_abilityMenu == 2)
            {
                // Trap prices here use the raw setting without the host's clamp, and affordability
                // uses the mirrored energy; the host decides for real. Both trap kinds share the
                // one trap cooldown.
                int mineCost = Mathf.CeilToInt(_plugin.TrapEnergyCost.Value);
                int wideCost = mineCost + 25;
                float remaining = _trapReadyAt - Time.time;
                if (MenuNode(center + new Vector2(-radius, 0f), rootRadius, ModeLocalization.Text("menu_mine"), ModeLocalization.Text("menu_cost", mineCost), _localEnergy >= mineCost, remaining))
                    BeginTrapPlacement(0);
                if (MenuNode(center + new Vector2(radius, 0f), rootRadius, ModeLocalization.Text("menu_wide"), ModeLocalization.Text("menu_cost", wideCost), _localEnergy >= wideCost, remaining))
                    BeginTrapPlacement(1);
            }
            else if (_abilityMenu == 3)
            {
                string[] categories = { ModeLocalization.Text("difficulty_easy"), ModeLocalization.Text("difficulty_medium"), ModeLocalization.Text("difficulty_dangerous") };
                for (int category = 1; category <= 3; category++)
                {
                    // Places the three categories at -90°, 30° and 150°. GUI y grows downward, so
                    // easy sits above the centre and the other two below it. The energy shown is
                    // the base cost plus 25 per step.
                    float angle = (category * 120f - 210f) * Mathf.Deg2Rad;
                    int requiredEnergy = Mathf.CeilToInt(_plugin.MonsterEnergyCost.Value) + (category - 1) * 25;
                    if (MenuNode(center + new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * verticalRadius), rootRadius,
                        categories[category - 1], ModeLocalization.Text("difficulty_from", requiredEnergy)))
                    {
                        _monsterCategory = category; _monsterPage = 0; _abilityMenu = 4;
                    }
                }
                if (_monsterNames.Length == 0)
                    GUI.Label(new Rect(center.x - 150f*scale, center.y + 100f*scale, 300f*scale, 30f*scale), ModeLocalization.Text("menu_wait_host"), MenuText(Mathf.RoundToInt(13f*scale), Color.white));
            }
            else if (_abilityMenu == 4)
            {
                int catalogCount = Mathf.Min(_monsterNames.Length, Mathf.Min(_monsterCosts.Length, _monsterCategories.Length));
                int[] entries = Enumerable.Range(0, catalogCount).Where(i => _monsterCategories[i] == _monsterCategory).ToArray();
                // Six monsters per page, at least one page. Example: 8 entries give 2 pages, the
                // second showing 2 nodes spread evenly around an ellipse starting at the top.
                int pageCount = Mathf.Max(1, (entries.Length + 5) / 6);
                _monsterPage = Mathf.Clamp(_monsterPage, 0, pageCount - 1);
                int shown = Mathf.Min(6, entries.Length - _monsterPage * 6);
                for (int slot = 0; slot < shown; slot++)
                {
                    int index = entries[_monsterPage * 6 + slot];
                    float angle = (slot * 360f / Mathf.Max(1, shown) - 90f) * Mathf.Deg2Rad;
                    if (MenuNode(center + new Vector2(Mathf.Cos(angle) * 310f * scale, Mathf.Sin(angle) * 205f * scale), rootRadius,
                        _monsterNames[index], ModeLocalization.Text("menu_cost", _monsterCosts[index]), _localEnergy >= _monsterCosts[index], _monsterReadyAt - Time.time))
                    { _rpc.RequestSpawnMonster(_monsterNames[index]); _abilityMenu = 0; }
                }
                GUI.Label(new Rect(center.x - 70f*scale, center.y + 40f*scale, 140f*scale, 24f*scale), (_monsterPage + 1) + " / " + pageCount, MenuText(Mathf.RoundToInt(13f*scale), Color.white));
                if (_monsterPage > 0 && MenuSmallButton(new Rect(center.x - 170f*scale, center.y + 65f*scale, 55f*scale, 32f*scale), "<", Mathf.RoundToInt(16f*scale))) _monsterPage--;
                if (_monsterPage + 1 < pageCount && MenuSmallButton(new Rect(center.x + 115f*scale, center.y + 65f*scale, 55f*scale, 32f*scale), ">", Mathf.RoundToInt(16f*scale))) _monsterPage++;
                if (entries.Length == 0)
                    GUI.Label(new Rect(center.x - 140f*scale, center.y + 110f*scale, 280f*scale, 28f*scale), ModeLocalization.Text("menu_no_monsters"), MenuText(Mathf.RoundToInt(13f*scale), Color.white));
            }
            // Back goes from the monster list to the categories, and from the trap or category
            // page to the root.
            if (_abilityMenu > 1 && MenuSmallButton(new Rect(center.x - 55f*scale, center.y + 68f*scale, 110f*scale, 32f*scale), ModeLocalization.Text("menu_back"), Mathf.RoundToInt(13f*scale)))
                _abilityMenu = _abilityMenu == 4 ? 3 : 1;
        }

        /// <summary>
        /// Only one vote per meeting leaves this client. ReceiveMeetingStarted and
        /// ReceiveMeetingResolved clear the flag, and the host rejects duplicates as well.
        /// </summary>
        private void CastVote(int actor)
        {
            if (_localHasVoted) return;
            _localHasVoted = true;
            _rpc.RequestVote(actor);
        }
    }
}
