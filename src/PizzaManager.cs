/*
 * Turns eating a pizza item into a random effect that the host rolls and every client replays from
 * byte-coded messages. A local eat request reaches the host, either directly or as OpEat. The host
 * checks that the item is a known pizza not yet eaten, picks a weighted effect, broadcasts
 * OpEffect and applies the effect itself. Per-player effect state sits in a dictionary keyed by
 * playerClientId: Update expires timed effects, keeps shrunk players and the items they hold at
 * the shrunk size, and lets the local shrunk player be stomped, which then spreads to every
 * machine as a squash message. The host also assigns pizza scrap values and tells late joiners who
 * is shrunk, and all of this state is dropped once StartOfRound disappears.
 */
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace PoisonMysteryPizza
{
    /// <summary>
    /// Runs the whole mod.
    /// </summary>
    internal sealed class PizzaManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it refers to the most recently awakened component.
        /// </summary>
        public static PizzaManager Instance { get; private set; }
        /// <summary>True while any player is shrunk.</summary>
        public static bool AnyShrunk { get; private set; }

        /// <summary>
        /// Opcodes are read back from the first byte of each message by the switch in
        /// HandleMessage, so host and clients must agree on these values.
        /// </summary>
        private const byte OpEat = 1;
        private const byte OpEffect = 2;
        private const byte OpMimicLink = 3;
        private const byte OpSquashReport = 4;
        private const byte OpSquash = 5;
        private const byte OpValue = 6;
        private const byte OpSyncRequest = 7;
        private const byte OpSyncState = 8;

        /// <summary>
        /// Per-player effect record. The speed, stamina and double-jump fields are only filled on
        /// the machine that owns the player, because ApplyEffect sets them only when isLocal. The
        /// shrink fields are kept on every machine.
        /// </summary>
        private sealed class State
        {
            /// <summary>
            /// Factor that movementSpeed was multiplied by. Zero means no speed effect, and
            /// EndSpeed divides by it to undo the boost.
            /// </summary>
            public float SpeedMult;
            /// <summary>
            /// Compared against Now; when the clock passes it, Update calls EndSpeed.
            /// </summary>
            public float SpeedUntil;
            /// <summary>
            /// Zero means off. While it is positive, LocalPlayerUpdated keeps the sprint meter full
            /// until Update clears it.
            /// </summary>
            public float StaminaUntil;
            /// <summary>
            /// Nothing clears this but Reset, so once set it keeps the record Active until the
            /// player dies or leaves.
            /// </summary>
            public bool DoubleJump;
            /// <summary>
            /// Set by TryAirJump and cleared again by LocalPlayerUpdated when the controller is
            /// grounded, giving one air jump per airborne stretch.
            /// </summary>
            public bool AirJumpUsed;

            public bool Shrunk;
            /// <summary>
            /// Multiplier applied to OriginalScale; it reads 1 whenever the player is not shrunk.
            /// </summary>
            public float Scale = 1f;
            /// <summary>
            /// Captured in ApplyShrink only when a shrink starts from normal size, so a second
            /// pizza never records an already shrunk scale.
            /// </summary>
            public Vector3 OriginalScale = Vector3.one;
            public float ShrinkUntil;
            /// <summary>
            /// Start time used by CheckStomp for the grace period before a tiny player can be
            /// stomped.
            /// </summary>
            public float ShrinkStart;
            /// <summary>
            /// -1 means not captured. ApplyShrink and Unshrink only touch the camera or controller
            /// when the stored value is above zero.
            /// </summary>
            public float OriginalNearClip = -1f;
            public float OriginalStepOffset = -1f;
            /// <summary>
            /// Updated every frame while the record is active, so ClearEffects can still play the
            /// scream where the player last stood after the death.
            /// </summary>
            public Vector3 LastPos;

            /// <summary>
            /// Update skips records for which this is false.
            /// </summary>
            public bool Active => SpeedMult > 0f || StaminaUntil > 0f || DoubleJump || Shrunk;

            /// <summary>
            /// OriginalScale, ShrinkStart and LastPos are left as they are. OriginalScale is
            /// captured again the next time a shrink starts from normal size.
            /// </summary>
            public void Reset()
            {
                SpeedMult = 0f;
                SpeedUntil = 0f;
                StaminaUntil = 0f;
                DoubleJump = false;
                AirJumpUsed = false;
                Shrunk = false;
                Scale = 1f;
                ShrinkUntil = 0f;
                OriginalNearClip = -1f;
                OriginalStepOffset = -1f;
            }
        }

        // playerClientId -> effect state. Keyed by id, not by object, so nothing holds a
        // reference to a player that may be gone.
        private readonly Dictionary<int, State> _states = new Dictionary<int, State>();
        /// <summary>
        /// Reused key buffer. Update walks this snapshot rather than the dictionary itself, so the
        /// pass allocates no list and does not enumerate _states while reading from it.
        /// </summary>
        private readonly List<int> _stateKeys = new List<int>();

        // Pizzas spawned this session, so the host knows an eaten id was a pizza.
        private readonly HashSet<ulong> _knownPizzas = new HashSet<ulong>();
        /// <summary>
        /// Host side: ids that already rolled an effect. A second eat of the same id is ignored
        /// until ForgetSession.
        /// </summary>
        private readonly HashSet<ulong> _eaten = new HashSet<ulong>();
        /// <summary>
        /// Client side: ids this machine has already asked to eat, so repeated triggers on one
        /// pizza send only one request.
        /// </summary>
        private readonly HashSet<ulong> _requested = new HashSet<ulong>();

        // Items that were scaled for someone's hands only, so they can be restored.
        private readonly Dictionary<GrabbableObject, Vector3> _scaledItems = new Dictionary<GrabbableObject, Vector3>();
        /// <summary>
        /// Entries to remove are gathered here first and then removed, because removing from
        /// _scaledItems while enumerating it would throw.
        /// </summary>
        private readonly List<GrabbableObject> _scaledScratch = new List<GrabbableObject>();

        // Stomping a shrunk player.
        private readonly Dictionary<int, Vector3> _stompSamples = new Dictionary<int, Vector3>();
        /// <summary>
        /// Velocity per player index, estimated from positions sampled at least 0.1 s apart;
        /// CheckStomp uses it to tell a walking or falling player from one standing still.
        /// </summary>
        private readonly Dictionary<int, Vector3> _stompVelocity = new Dictionary<int, Vector3>();
        /// <summary>
        /// Time of the last velocity sample, on the same clock as Now.
        /// </summary>
        private float _stompSampleTime;

        /// <summary>
        /// Lets Update call ForgetSession once on the frame StartOfRound first goes missing, rather
        /// than on every frame without a round.
        /// </summary>
        private bool _hadRound;
        /// <summary>
        /// Cached by GetMaskedType after the first successful search; a failed search leaves it
        /// null, so the search runs again next time.
        /// </summary>
        private EnemyType _maskedType;

        /// <summary>
        /// Real time since startup, unaffected by Time.timeScale. Every Until and Start field is
        /// compared against this local clock, which is why HostSendSync sends remaining seconds
        /// rather than absolute times.
        /// </summary>
        private static float Now => Time.realtimeSinceStartup;

        // ------------------------------------------------------------------
        // Unity
        // ------------------------------------------------------------------

        private void Awake()
        {
            // Stores the component so patches and other code can reach the manager through
            // Instance.
            Instance = this;
        }

        private void OnGUI()
        {
            // HudMessage draws from this component's OnGUI, while Update below only advances its
            // timing.
            HudMessage.OnGUI();
        }

        /// <summary>
        /// Runs once per frame on every machine. It expires timed effects, keeps shrunk players at
        /// their size, restores or scales held items, and checks for a stomp on the local player.
        /// </summary>
        private void Update()
        {
            // Ticked before the round check, so HUD messages keep timing out even outside a round.
            HudMessage.Tick();

            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                // The first frame without a round clears the whole session; later frames without a
                // round only return.
                if (_hadRound)
                {
                    ForgetSession();
                }
                return;
            }
            _hadRound = true;

            // Late join: ask the host what is already shrunk.
            if (PizzaNet.EnsureRegistered() && !PizzaNet.IsServer)
            {
                // A client sends this request whenever EnsureRegistered reports true. The host
                // answers only when someone is shrunk, through HostSendSync.
                PizzaNet.ToServer(PizzaNet.Build(OpSyncRequest, null));
            }

            PlayerControllerB[] players = round.allPlayerScripts;
            PlayerControllerB local = round.localPlayerController;
            float now = Now;
            bool anyShrunk = false;

            // Iterate over a key snapshot.
            _stateKeys.Clear();
            _stateKeys.AddRange(_states.Keys);
            for (int k = 0; k < _stateKeys.Count; k++)
            {
                int key = _stateKeys[k];
                State s = _states[key];
                if (!s.Active)
                {
                    continue;
                }
                // The dictionary key is a playerClientId used directly as an index into
                // allPlayerScripts. An out-of-range index or an empty slot resets the record
                // without touching any player.
                PlayerControllerB p = (key >= 0 && key < players.Length) ? players[key] : null;
                if (p == null)
                {
                    s.Reset();
                    continue;
                }
                bool isLocal = p == local;

                // Death or loss of control ends every effect; ClearEffects also plays the tiny
                // scream when a shrunk player died.
                if (p.isPlayerDead || !p.isPlayerControlled)
                {
                    ClearEffects(p, s, isLocal);
                    continue;
                }

                // Recorded before any expiry below, so ClearEffects on a later frame still has the
                // last living position.
                s.LastPos = p.transform.position;

                // SpeedMult above zero means a boost is active. Once the clock passes SpeedUntil,
                // EndSpeed divides the multiplier back out.
                if (s.SpeedMult > 0f && now >= s.SpeedUntil)
                {
                    EndSpeed(p, s, isLocal);
                }
                // Only the end time is cleared here; LocalPlayerUpdated stops refilling stamina as
                // soon as this reads zero.
                if (s.StaminaUntil > 0f && now >= s.StaminaUntil)
                {
                    s.StaminaUntil = 0f;
                }
                if (s.Shrunk)
                {
                    if (now >= s.ShrinkUntil)
                    {
                        // Normal expiry restores size and plays the regrow sound; the death path
                        // in ClearEffects passes false instead.
                        Unshrink(p, s, isLocal, true);
                    }
                    else
                    {
                        anyShrunk = true;
                        // Reasserted each frame, so a scale change made elsewhere is overwritten
                        // while the shrink lasts. The comparison skips the write when nothing
                        // changed. Example: OriginalScale (1,1,1) with Scale 0.25 gives
                        // (0.25,0.25,0.25).
                        Vector3 want = s.OriginalScale * s.Scale;
                        if (p.transform.localScale != want)
                        {
                            p.transform.localScale = want;
                        }
                        // Pitch target is rewritten every frame while shrunk; Unshrink puts it
                        // back to 1.
                        SetVoicePitch(key, PizzaConfig.TinyVoicePitch.Value);
                    }
                }
            }

            // Recomputed from the states each frame. ApplyShrink also sets it to true at once, so
            // it is right before the next Update as well.
            AnyShrunk = anyShrunk;

            // Called even when no one is shrunk, so items left scaled from a finished shrink get
            // their size back.
            UpdateHeldItemScales(players);

            // Each machine checks only its own local player; the death is then reported to the
            // host from Squash.
            if (anyShrunk && local != null && PizzaConfig.StompEnabled.Value)
            {
                CheckStomp(players, local, now);
            }

            // Blood splatters are cleared once the ship is back in orbit.
            if (round.inShipPhase && Blood.Count > 0)
            {
                Blood.Clear();
            }
        }

        /// <summary>
        /// Resets every session table. RestoreScaledItems runs before the item table is dropped, so
        /// items still alive get their size back. StopAllCoroutines keeps pending mimic, corpse or
        /// value coroutines from acting in a later session.
        /// </summary>
        private void ForgetSession()
        {
            _hadRound = false;
            _states.Clear();
            _knownPizzas.Clear();
            _eaten.Clear();
            _requested.Clear();
            RestoreScaledItems();
            _stompSamples.Clear();
            _stompVelocity.Clear();
            _maskedType = null;
            AnyShrunk = false;
            Blood.Forget();
            PizzaNet.Forget();
            StopAllCoroutines();
        }

        /// <summary>
        /// Creates a record on first use, so ApplyEffect and the sync handler can write to any
        /// valid player index.
        /// </summary>
        private State GetState(int index)
        {
            if (!_states.TryGetValue(index, out State s))
            {
                s = new State();
                _states[index] = s;
            }
            return s;
        }

        private bool IsShrunk(PlayerControllerB p)
        {
            // False for a null player or one without a record.
            return p != null && _states.TryGetValue((int)p.playerClientId, out State s) && s.Shrunk;
        }

        /// <summary>
        /// Scale of a player for other code to use: 1 for null or unshrunk, otherwise the stored
        /// factor, for example 0.25 for a player shrunk to a quarter.
        /// </summary>
        public float ScaleOf(PlayerControllerB p)
        {
            if (p == null)
            {
                return 1f;
            }
            return _states.TryGetValue((int)p.playerClientId, out State s) && s.Shrunk ? s.Scale : 1f;
        }

        // ------------------------------------------------------------------
        // Eating
        // ------------------------------------------------------------------

        /// <summary>Called by the item patches on the local player.</summary>
        public void RequestEat(GrabbableObject item)
        {
            // Runs on the eating player's machine. It removes the held pizza and then has the host
            // roll the effect.
            StartOfRound round = StartOfRound.Instance;
            if (round == null || item == null)
            {
                return;
            }
            PlayerControllerB local = round.localPlayerController;
            // Only the local player can eat, only an item they hold and own, and only while alive.
            if (local == null || item.playerHeldBy != local || local.isPlayerDead || !item.IsOwner)
            {
                return;
            }
            ulong id = item.NetworkObjectId;
            // HashSet.Add returns false for an id already present, which stops a second request
            // for the same pizza.
            if (!_requested.Add(id))
            {
                return; // already asked about this pizza
            }

            // The id was read above, before the held object is despawned.
            local.DespawnHeldObject();

            // The host handles its own eat in place. A client sends OpEat carrying the 8-byte
            // object id, and the host matches it to the sender in HandleMessage.
            if (PizzaNet.IsServer)
            {
                HostHandleEat(local, id);
            }
            else
            {
                PizzaNet.ToServer(PizzaNet.Build(OpEat, w => w.Write(id)));
            }
        }

        // Remembers a spawned pizza; on the host it also gets its value.
        public void RegisterPizza(GrabbableObject item)
        {
            // Called when a pizza spawns. Every machine records the id if the object is already
            // spawned, and the host also starts assigning it a scrap value.
            if (item == null)
            {
                return;
            }
            // Only a spawned NetworkObject has an id to record; unrecorded pizzas are still
            // recognised later by their item definition in HostHandleEat.
            if (item.NetworkObject != null && item.NetworkObject.IsSpawned)
            {
                _knownPizzas.Add(item.NetworkObjectId);
            }
            if (PizzaNet.IsServer)
            {
                StartCoroutine(HostAssignValue(item));
            }
        }

        // ------------------------------------------------------------------
        // Network
        // ------------------------------------------------------------------

        private void HostHandleEat(PlayerControllerB player, ulong itemId)
        {
            // Host only. It accepts the eat when the player is alive and controlled, the id is a
            // pizza, and that id has not been eaten before, then rolls the effect.
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
            {
                return;
            }

            bool known = _knownPizzas.Contains(itemId);
            // The spawned-object lookup runs only when the id is not in _knownPizzas; a missing
            // NetworkManager or an unknown id leaves known false and the request is dropped.
            if (!known
                && NetworkManager.Singleton != null
                && NetworkManager.Singleton.SpawnManager != null
                && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(itemId, out NetworkObject obj)
                && obj != null)
            {
                // Not registered: check the item definition of the spawned object itself.
                GrabbableObject g = obj.GetComponent<GrabbableObject>();
                known = g != null && g.itemProperties == PizzaAssets.ItemDef;
            }
            if (!known)
            {
                return;
            }
            if (!_eaten.Add(itemId))
            {
                return; // eaten once this round
            }

            HostRollEffect(player);
        }

        /// <summary>
        /// Host only. It builds a weight table over every effect, disables effects that cannot
        /// happen right now, picks one, broadcasts it and applies it on the host.
        /// </summary>
        private void HostRollEffect(PlayerControllerB player)
        {
            StartOfRound round = StartOfRound.Instance;
            int index = (int)player.playerClientId;

            // One slot per PizzaEffect value. PizzaConfig.Weights must hold at least EffectCount
            // entries, in enum order.
            bool[] enabled = new bool[PizzaLogic.EffectCount];
            int[] weight = new int[PizzaLogic.EffectCount];
            for (int i = 0; i < enabled.Length; i++)
            {
                enabled[i] = true;
                weight[i] = PizzaConfig.Weights[i].Value;
            }

            // Teleport and Mimic are both disabled while the ship is in orbit or leaving.
            bool inOrbit = round.inShipPhase || round.shipIsLeaving;
            Vector3 teleportPos = Vector3.zero;
            bool teleportInside = false;
            // Thanks to &&, PickTeleport runs only when not in orbit and the weight is positive.
            // Its chosen spot is kept for the message, so a teleport is only picked when a
            // destination already exists.
            enabled[(int)PizzaEffect.Teleport] = !inOrbit && weight[(int)PizzaEffect.Teleport] > 0
                                                 && PickTeleport(player, out teleportPos, out teleportInside);
            // Mimic needs the masked enemy type to be findable among loaded assets.
            enabled[(int)PizzaEffect.Mimic] = !inOrbit && GetMaskedType() != null;

            // A negative result means nothing could be picked, as when every enabled weight is
            // zero.
            int picked = PizzaLogic.PickWeighted(weight, enabled, Random.value);
            if (picked < 0)
            {
                picked = (int)PizzaEffect.Heal; // every effect disabled: fall back to healing
            }
            PizzaEffect effect = (PizzaEffect)picked;

            // Fields the chosen effect does not use keep their default values and are still sent.
            EffectMessage m = new EffectMessage { Player = index, Effect = effect };
            switch (effect)
            {
                case PizzaEffect.Speed:
                    m.Duration = PizzaConfig.SpeedSeconds.Value;
                    m.Magnitude = PizzaConfig.SpeedMultiplier.Value;
                    break;
                case PizzaEffect.Teleport:
                    m.Position = teleportPos;
                    m.Flag = teleportInside;
                    break;
                case PizzaEffect.Shrink:
                    m.Duration = PizzaConfig.ShrinkSeconds.Value;
                    m.Magnitude = PizzaConfig.ShrinkScale.Value;
                    break;
                case PizzaEffect.Poison:
                    m.Magnitude = PizzaConfig.PoisonDamage.Value;
                    m.Flag = PizzaConfig.PoisonCanKill.Value;
                    break;
                case PizzaEffect.Stamina:
                    m.Duration = PizzaConfig.StaminaSeconds.Value;
                    break;
                case PizzaEffect.Mimic:
                    m.Flag = player.isInsideFactory;
                    // Picked with even odds. On the victim's machine this value is passed to
                    // KillPlayer, and LinkMimic passes it to SetMaskType.
                    m.Extra = Random.value < 0.5f ? 4 : 5;
                    break;
            }

            Plugin.Log.LogInfo($"{player.playerUsername} ate a pizza: {effect}");

            // Position and facing are captured before the effect runs, because Mimic kills the
            // player and the spawn should happen where they stood.
            Vector3 spot = player.transform.position;
            float yaw = player.transform.eulerAngles.y;

            // The host sends to clients and applies the effect itself. HandleMessage ignores
            // OpEffect on the server, so the host applies each effect once.
            PizzaNet.ToClients(Write(m));
            ApplyEffect(m);

            if (effect == PizzaEffect.Mimic)
            {
                StartCoroutine(HostSpawnMimic(player, index, m.Flag, m.Extra, spot, yaw));
            }
        }

        /// <summary>
        /// Serialises an effect. The field order and types must match the OpEffect reader in
        /// HandleMessage: int, byte, two floats, three floats, bool, int. With BinaryWriter sizes
        /// that is 30 bytes after the opcode.
        /// </summary>
        private static byte[] Write(EffectMessage m)
        {
            return PizzaNet.Build(OpEffect, w =>
            {
                w.Write(m.Player);
                w.Write((byte)m.Effect);
                w.Write(m.Duration);
                w.Write(m.Magnitude);
                w.Write(m.Position.x);
                w.Write(m.Position.y);
                w.Write(m.Position.z);
                w.Write(m.Flag);
                w.Write(m.Extra);
            });
        }

        /// <summary>
        /// C# evaluates arguments left to right, so the three reads come back as x, y, z in the
        /// order they were written.
        /// </summary>
        private static Vector3 ReadVector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// <summary>
        /// Receives every mod message on host and clients. The first byte chooses the handler. Ops
        /// meant for the host run only when this machine is the server. Ops meant for clients run
        /// only off the server and only when the sender is the host.
        /// </summary>
        public void HandleMessage(ulong sender, byte[] data)
        {
            if (StartOfRound.Instance == null)
            {
                return;
            }
            bool server = PizzaNet.IsServer;
            using (var ms = new MemoryStream(data))
            using (var r = new BinaryReader(ms))
            {
                byte op = r.ReadByte();
                // Clients act on host-only ops only when the sender is the server client id.
                bool fromHost = sender == NetworkManager.ServerClientId;
                switch (op)
                {
                    case OpEat:
                        // The eater is looked up from the sending client, not from the message
                        // body.
                        if (server) HostHandleEat(FindPlayer(sender), r.ReadUInt64());
                        break;
                    case OpEffect:
                        if (!server && fromHost)
                        {
                            EffectMessage m = new EffectMessage();
                            m.Player = r.ReadInt32();
                            m.Effect = (PizzaEffect)r.ReadByte();
                            m.Duration = r.ReadSingle();
                            m.Magnitude = r.ReadSingle();
                            m.Position = ReadVector(r);
                            m.Flag = r.ReadBoolean();
                            m.Extra = r.ReadInt32();
                            ApplyEffect(m);
                        }
                        break;
                    case OpMimicLink:
                        if (!server && fromHost)
                        {
                            ulong enemyId = r.ReadUInt64();
                            int player = r.ReadInt32();
                            bool inside = r.ReadBoolean();
                            int maskType = r.ReadInt32();
                            // A coroutine is needed because the enemy may not yet be spawned on
                            // this client when the message arrives.
                            StartCoroutine(LinkMimic(enemyId, player, inside, maskType));
                        }
                        break;
                    case OpSquashReport:
                        if (server)
                        {
                            PlayerControllerB p = FindPlayer(sender);
                            Vector3 at = ReadVector(r);
                            int seed = r.ReadInt32();
                            if (p != null)
                            {
                                // The victim index comes from the sender, not from the payload, so
                                // a report always names the player who sent it.
                                HostSquash((int)p.playerClientId, at, seed);
                            }
                        }
                        break;
                    case OpSquash:
                        if (!server && fromHost)
                        {
                            int victim = r.ReadInt32();
                            Vector3 pos = ReadVector(r);
                            int seed = r.ReadInt32();
                            DoSquash(victim, pos, seed);
                        }
                        break;
                    case OpValue:
                        if (!server && fromHost)
                        {
                            ulong itemId = r.ReadUInt64();
                            int value = r.ReadInt32();
                            ApplyValue(itemId, value);
                        }
                        break;
                    case OpSyncRequest:
                        // The host replies only to the client that asked.
                        if (server) HostSendSync(sender);
                        break;
                    case OpSyncState:
                        if (!server && fromHost)
                        {
                            int n = r.ReadInt32();
                            // Entries are read only while both limits hold, so a count above 64
                            // reads at most 64 entries.
                            for (int i = 0; i < n && i < 64; i++)
                            {
                                int player = r.ReadInt32();
                                float remaining = r.ReadSingle();
                                float scale = r.ReadSingle();
                                PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
                                if (player >= 0 && player < players.Length && players[player] != null)
                                {
                                    State s = GetState(player);
                                    // announce is false, so syncing an existing shrink plays no
                                    // chimp sound. The remaining time becomes a new end time on
                                    // this machine's clock.
                                    ApplyShrink(players[player], s, players[player] == StartOfRound.Instance.localPlayerController, scale, remaining, false);
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Maps a network client id to its player. Slots that are neither controlled nor dead are
        /// skipped, so a slot without a live or dead player is never returned.
        /// </summary>
        private static PlayerControllerB FindPlayer(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return null;
            }
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p != null && p.actualClientId == clientId && (p.isPlayerControlled || p.isPlayerDead))
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Host only. It sends one client the shrink of every shrunk player, because only shrink is
        /// visible on every machine. Nothing is sent when no one is shrunk.
        /// </summary>
        private void HostSendSync(ulong clientId)
        {
            List<KeyValuePair<int, State>> shrunk = new List<KeyValuePair<int, State>>();
            foreach (KeyValuePair<int, State> kv in _states)
            {
                if (kv.Value.Shrunk)
                {
                    shrunk.Add(kv);
                }
            }
            if (shrunk.Count == 0)
            {
                return;
            }
            float now = Now;
            PizzaNet.ToClient(clientId, PizzaNet.Build(OpSyncState, w =>
            {
                w.Write(shrunk.Count);
                foreach (KeyValuePair<int, State> kv in shrunk)
                {
                    w.Write(kv.Key);
                    // Remaining seconds, at least 0.1. Example: ShrinkUntil 105 at now 100 sends
                    // 5; an already expired entry sends 0.1.
                    w.Write(Mathf.Max(0.1f, kv.Value.ShrinkUntil - now));
                    w.Write(kv.Value.Scale);
                }
            }));
        }

        /// <summary>
        /// Runs on the host and on each client for the same message. Visible changes such as
        /// shrink, teleport, heal and sounds happen everywhere. Changes to movement, health loss,
        /// stamina, jumping and death happen only on the machine that owns the player.
        /// </summary>
        private void ApplyEffect(EffectMessage m)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return;
            }
            PlayerControllerB[] players = round.allPlayerScripts;
            if (m.Player < 0 || m.Player >= players.Length)
            {
                return;
            }
            PlayerControllerB p = players[m.Player];
            if (p == null || p.isPlayerDead || !p.isPlayerControlled)
            {
                return;
            }
            bool isLocal = p == round.localPlayerController;
            State s = GetState(m.Player);
            float now = Now;

            if (isLocal)
            {
                // Only the eater sees the text describing what the pizza did.
                HudMessage.Show(PizzaLogic.Describe(m.Effect, m.Duration, m.Magnitude), PizzaConfig.MessageSeconds.Value);
            }

            // An exception from any effect is logged so that message handling and the caller go
            // on.
            try
            {
                switch (m.Effect)
                {
                    case PizzaEffect.Speed:
                        if (isLocal)
                        {
                            // The previous boost is divided out before the new one is multiplied
                            // in, so boosts replace rather than compound. Example: base 5 with 1.5
                            // becomes 7.5; a second pizza at 2 goes 7.5 / 1.5 = 5, then 10.
                            if (s.SpeedMult > 0f)
                            {
                                p.movementSpeed /= s.SpeedMult;
                            }
                            // The floor of 1.0001 keeps the multiplier above zero, so Active and
                            // EndSpeed always treat it as on, even if the configured value is 1 or
                            // lower.
                            s.SpeedMult = Mathf.Max(1.0001f, m.Magnitude);
                            p.movementSpeed *= s.SpeedMult;
                            s.SpeedUntil = now + m.Duration;
                        }
                        break;

                    case PizzaEffect.Teleport:
                        DoTeleport(p, m.Position, m.Flag, isLocal);
                        break;

                    case PizzaEffect.Shrink:
                        ApplyShrink(p, s, isLocal, m.Magnitude, m.Duration, true);
                        break;

                    case PizzaEffect.DoubleJump:
                        if (isLocal)
                        {
                            s.DoubleJump = true;
                            s.AirJumpUsed = false;
                        }
                        break;

                    case PizzaEffect.Heal:
                        // Health and injury flags are set on every machine's copy of the player;
                        // the critical-injury call and HUD update below happen only for the owner.
                        p.health = 100;
                        p.criticallyInjured = false;
                        p.bleedingHeavily = false;
                        if (p.playerBodyAnimator != null)
                        {
                            p.playerBodyAnimator.SetBool("Limp", false);
                        }
                        if (isLocal)
                        {
                            p.MakeCriticallyInjured(false);
                            if (HUDManager.Instance != null)
                            {
                                HUDManager.Instance.UpdateHealthUI(100, false);
                            }
                        }
                        PlayOnPlayer(p, PizzaAssets.YeahBaby);
                        break;

                    case PizzaEffect.Poison:
                        PlayOnPlayer(p, PizzaAssets.Barf);
                        if (isLocal)
                        {
                            // Damage is dealt only by the owner's machine. With killing disabled,
                            // it is capped at one below current health. Example: magnitude 30 at
                            // health 20 gives min(30, 19) = 19, leaving 1 HP; at health 1 the
                            // amount is 0 and nothing is dealt.
                            int amount = Mathf.RoundToInt(m.Magnitude);
                            if (!m.Flag)
                            {
                                amount = Mathf.Min(amount, p.health - 1); // poison never kills
                            }
                            if (amount > 0)
                            {
                                p.DamagePlayer(amount, true, true);
                            }
                        }
                        break;

                    case PizzaEffect.Stamina:
                        if (isLocal)
                        {
                            s.StaminaUntil = now + m.Duration;
                        }
                        break;

                    case PizzaEffect.Mimic:
                        // Only the owner kills themselves; AllowPlayerDeath can refuse, and
                        // HostSpawnMimic then finds no death and spawns nothing.
                        if (isLocal && p.AllowPlayerDeath())
                        {
                            p.KillPlayer(Vector3.zero, true, CauseOfDeath.Suffocation, m.Extra);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Pizza effect {m.Effect} failed: {e}");
            }
        }

        /// <summary>
        /// movementSpeed is only divided on the local machine, matching ApplyEffect, which only
        /// multiplied it there. The fields are cleared everywhere.
        /// </summary>
        private void EndSpeed(PlayerControllerB p, State s, bool isLocal)
        {
            if (isLocal && s.SpeedMult > 0f && p != null)
            {
                p.movementSpeed /= s.SpeedMult;
            }
            s.SpeedMult = 0f;
            s.SpeedUntil = 0f;
        }

        /// <summary>
        /// Ends every effect for a dead or uncontrolled player.
        /// </summary>
        private void ClearEffects(PlayerControllerB p, State s, bool isLocal)
        {
            // Shrink state and last position are read before Unshrink and Reset clear them, since
            // the scream below depends on both.
            bool wasShrunk = s.Shrunk;
            Vector3 near = s.LastPos;
            EndSpeed(p, s, isLocal);
            if (wasShrunk)
            {
                Unshrink(p, s, isLocal, false);
            }
            s.Reset();

            // The scream plays only when a shrunk player died, not when one merely lost control.
            if (wasShrunk && p != null && p.isPlayerDead)
            {
                if (isLocal && HUDManager.Instance != null && HUDManager.Instance.UIAudio != null
                    && PizzaAssets.TinyScream != null)
                {
                    // The local player hears it through the UI source, unlike the other effect sounds.
                    HUDManager.Instance.UIAudio.PlayOneShot(PizzaAssets.TinyScream, PizzaConfig.SoundVolume.Value);
                }
                else
                {
                    PlayAt(near, PizzaAssets.TinyScream, PizzaConfig.SoundVolume.Value);
                }
            }
        }

        /// <summary>
        /// Shared by the Shrink effect and late-join sync. The scale is clamped to 0.05–1 and the
        /// duration is floored at 0.1 s. Camera and step changes apply only to the owner's machine.
        /// </summary>
        private void ApplyShrink(PlayerControllerB p, State s, bool isLocal, float scale, float duration, bool announce)
        {
            scale = Mathf.Clamp(scale, 0.05f, 1f);
            // Original scale, near clip and step offset are captured only when starting from
            // normal size. Re-shrinking an already shrunk player therefore keeps the true
            // originals and just updates the factor and timer.
            if (!s.Shrunk)
            {
                Vector3 original = p.transform.localScale;
                // Remember only a real scale. A sampled zero vector would recall the player
                // at zero height and collapse their camera.
                s.OriginalScale = original.sqrMagnitude > 0.0001f ? original : Vector3.one;
                if (isLocal)
                {
                    if (p.gameplayCamera != null)
                    {
                        s.OriginalNearClip = p.gameplayCamera.nearClipPlane;
                    }
                    if (p.thisController != null)
                    {
                        s.OriginalStepOffset = p.thisController.stepOffset;
                    }
                }
            }

            s.Shrunk = true;
            s.Scale = scale;
            s.ShrinkStart = Now;
            // Each call restarts both the grace timer and the end time, so a second shrink extends
            // rather than adds.
            s.ShrinkUntil = Now + Mathf.Max(0.1f, duration);
            s.LastPos = p.transform.position;
            p.transform.localScale = s.OriginalScale * scale;
            AnyShrunk = true;

            if (isLocal)
            {
                if (p.gameplayCamera != null && s.OriginalNearClip > 0f)
                {
                    // The near clip shrinks with the body so nearby geometry is not cut off, with
                    // a floor of 0.01. Example: 0.2 × 0.25 = 0.05.
                    p.gameplayCamera.nearClipPlane = Mathf.Max(0.01f, s.OriginalNearClip * scale);
                }
                if (p.thisController != null && s.OriginalStepOffset > 0f)
                {
                    // Step offset is divided by the scale and capped at 90% of the controller
                    // height. Example: 0.4 / 0.25 = 1.6, then limited to 0.9 × height if that is
                    // smaller.
                    p.thisController.stepOffset = Mathf.Min(s.OriginalStepOffset / scale, p.thisController.height * 0.9f);
                }
            }
            if (announce)
            {
                PlayOnPlayer(p, PizzaAssets.Chimp);
            }
        }

        /// <summary>
        /// Restores the original scale, and on the owner's machine the camera and step values, then
        /// returns the record to its unshrunk values. With a null player only the record is reset.
        /// </summary>
        private void Unshrink(PlayerControllerB p, State s, bool isLocal, bool playSound)
        {
            s.Shrunk = false;
            if (p != null)
            {
                p.transform.localScale = s.OriginalScale;
                if (isLocal)
                {
                    if (p.gameplayCamera != null && s.OriginalNearClip > 0f)
                    {
                        p.gameplayCamera.nearClipPlane = s.OriginalNearClip;
                    }
                    if (p.thisController != null && s.OriginalStepOffset > 0f)
                    {
                        p.thisController.stepOffset = s.OriginalStepOffset;
                    }
                }
                // Unshrink uses the player's client id for the pitch slot, the same value Update
                // uses as the state key.
                SetVoicePitch((int)p.playerClientId, 1f);
                if (playSound)
                {
                    PlayOnPlayer(p, PizzaAssets.Regrow);
                }
            }
            s.Scale = 1f;
            s.OriginalNearClip = -1f;
            s.OriginalStepOffset = -1f;
        }

        /// <summary>
        /// When the configured tiny pitch is 1, pitch is never written, neither while shrinking nor
        /// when restoring.
        /// </summary>
        private static void SetVoicePitch(int index, float pitch)
        {
            if (Mathf.Approximately(PizzaConfig.TinyVoicePitch.Value, 1f))
            {
                return;
            }
            SoundManager sm = SoundManager.Instance;
            if (sm == null || sm.playerVoicePitchTargets == null
                || index < 0 || index >= sm.playerVoicePitchTargets.Length)
            {
                return;
            }
            // The array slot is the player index; out-of-range indexes were rejected above.
            sm.playerVoicePitchTargets[index] = pitch;
        }

        /// <summary>Scales an item the way a pizza scales whoever is holding it.</summary>
        private void UpdateHeldItemScales(PlayerControllerB[] players)
        {
            // First pass: every item held by a shrunk player is scaled by that player's factor,
            // from a baseline captured the first time the item is seen.
            if (AnyShrunk)
            {
                foreach (KeyValuePair<int, State> kv in _states)
                {
                    if (!kv.Value.Shrunk || kv.Key < 0 || kv.Key >= players.Length)
                    {
                        continue;
                    }
                    PlayerControllerB p = players[kv.Key];
                    if (p == null || p.ItemSlots == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < p.ItemSlots.Length; i++)
                    {
                        GrabbableObject g = p.ItemSlots[i];
                        if (g == null || g.playerHeldBy != p)
                        {
                            continue;
                        }
                        // Keeping the first baseline means repeated frames multiply the original
                        // size, not an already shrunk one. Example: baseline (1,1,1) at Scale 0.25
                        // stays (0.25,0.25,0.25) every frame.
                        if (!_scaledItems.TryGetValue(g, out Vector3 baseline))
                        {
                            baseline = g.transform.localScale;
                            // Never remember a zero scale, or the item could not be returned.
                            if (baseline.sqrMagnitude < 1e-8f)
                            {
                                continue;
                            }
                            _scaledItems[g] = baseline;
                        }
                        Vector3 want = baseline * kv.Value.Scale;
                        if (g.transform.localScale != want)
                        {
                            g.transform.localScale = want;
                        }
                    }
                }
            }

            // Second pass: items no longer held by a shrunk player get their baseline back and are
            // dropped. Destroyed items, which Unity compares equal to null, are dropped without a
            // restore.
            if (_scaledItems.Count == 0)
            {
                return;
            }
            _scaledScratch.Clear();
            foreach (KeyValuePair<GrabbableObject, Vector3> kv in _scaledItems)
            {
                GrabbableObject g = kv.Key;
                if (g == null)
                {
                    _scaledScratch.Add(g);
                    continue;
                }
                bool heldByShrunk = g.playerHeldBy != null && IsShrunk(g.playerHeldBy);
                if (!heldByShrunk)
                {
                    g.transform.localScale = kv.Value;
                    _scaledScratch.Add(g);
                }
            }
            for (int i = 0; i < _scaledScratch.Count; i++)
            {
                _scaledItems.Remove(_scaledScratch[i]);
            }
            _scaledScratch.Clear();
        }

        /// <summary>
        /// Lets other code ask whether an item currently has its scale overridden by this manager.
        /// </summary>
        public bool IsScaledItem(GrabbableObject item)
        {
            return item != null && _scaledItems.ContainsKey(item);
        }

        /// <summary>
        /// Used when the session ends; every item still alive gets its baseline scale, whoever
        /// holds it.
        /// </summary>
        private void RestoreScaledItems()
        {
            foreach (KeyValuePair<GrabbableObject, Vector3> kv in _scaledItems)
            {
                if (kv.Key != null)
                {
                    kv.Key.transform.localScale = kv.Value;
                }
            }
            _scaledItems.Clear();
        }

        // ------------------------------------------------------------------
        // Squashing
        // ------------------------------------------------------------------

        private void CheckStomp(PlayerControllerB[] players, PlayerControllerB local, float now)
        {
            // Only a living, shrunk local player can be stomped.
            if (!_states.TryGetValue((int)local.playerClientId, out State mine) || !mine.Shrunk || local.isPlayerDead)
            {
                return;
            }

            // Update the velocity cache on its own clock, so the answer does not change
            // with the frame rate or with how often the trigger is polled.
            float elapsed = now - _stompSampleTime;
            // Samples are taken only while this check runs, and the first sample for a player
            // yields zero velocity because there is no previous position.
            if (elapsed >= 0.1f)
            {
                for (int i = 0; i < players.Length; i++)
                {
                    PlayerControllerB p = players[i];
                    if (p == null || !p.isPlayerControlled)
                    {
                        continue;
                    }
                    Vector3 pos = p.transform.position;
                    // Velocity is displacement over elapsed time, zeroed when more than a second
                    // passed. Example: moving 0.3 m in 0.12 s gives 2.5 m/s.
                    _stompVelocity[i] = _stompSamples.TryGetValue(i, out Vector3 prev) && elapsed < 1f ? (pos - prev) / elapsed : Vector3.zero;
                    _stompSamples[i] = pos;
                }
                _stompSampleTime = now;
            }
            // The velocity cache is still refreshed during the grace period, so it is warm when
            // the grace ends.
            if (now - mine.ShrinkStart < PizzaConfig.StompGraceSeconds.Value)
            {
                return;
            }

            Vector3 at = local.transform.position;
            float radius = PizzaConfig.StompRadius.Value;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB p = players[i];
                if (p == null || p == local || !p.isPlayerControlled || p.isPlayerDead || IsShrunk(p))
                {
                    continue;
                }
                Vector3 delta = p.transform.position - at;
                // The other player's origin must be between 0.35 below and 0.7 above the tiny
                // player's.
                if (delta.y < -0.35f || delta.y > 0.7f)
                {
                    continue;
                }
                // Horizontal distance is compared in squared form against the configured radius.
                if (delta.x * delta.x + delta.z * delta.z > radius * radius)
                {
                    continue;
                }
                if (!_stompVelocity.TryGetValue(i, out Vector3 v))
                {
                    continue;
                }
                // A stomp counts when the other player moves faster than 0.6 m/s horizontally or
                // falls faster than 1.5 m/s.
                bool moving = v.x * v.x + v.z * v.z > 0.6f * 0.6f;
                if (!moving && v.y >= -1.5f)
                {
                    continue; // standing still
                }
                // The first matching player ends the check, since the local player is then dead.
                Squash(local, mine);
                return;
            }
        }

        /// <summary>
        /// Kills the local player by crushing and, if the death took, has the host broadcast the
        /// splatter.
        /// </summary>
        private void Squash(PlayerControllerB local, State mine)
        {
            if (!local.AllowPlayerDeath())
            {
                return;
            }

            Vector3 at = local.transform.position;
            local.KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing);
            // KillPlayer may not kill; the squash is only reported after a confirmed death.
            if (!local.isPlayerDead)
            {
                return;
            }

            // The seed travels with the squash message so every machine passes the same value to
            // Blood.Splatter.
            int seed = Random.Range(1, int.MaxValue);
            int index = (int)local.playerClientId;
            if (PizzaNet.IsServer)
            {
                HostSquash(index, at, seed);
            }
            else
            {
                PizzaNet.ToServer(PizzaNet.Build(OpSquashReport, w =>
                {
                    w.Write(at.x);
                    w.Write(at.y);
                    w.Write(at.z);
                    w.Write(seed);
                }));
            }
        }

        /// <summary>
        /// Host only: broadcasts the squash and then runs it on the host, which does not act on its
        /// own OpSquash.
        /// </summary>
        private void HostSquash(int player, Vector3 pos, int seed)
        {
            PizzaNet.ToClients(PizzaNet.Build(OpSquash, w =>
            {
                w.Write(player);
                w.Write(pos.x);
                w.Write(pos.y);
                w.Write(pos.z);
                w.Write(seed);
            }));
            DoSquash(player, pos, seed);
        }

        /// <summary>
        /// A failed splatter is only logged, so the corpse coroutine still starts.
        /// </summary>
        private void DoSquash(int player, Vector3 pos, int seed)
        {
            try
            {
                Blood.Splatter(pos, seed);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Blood splatter failed: {e.Message}");
            }
            StartCoroutine(BloodyCorpse(player));
        }

        /// <summary>
        /// Polls every frame for up to 4 s, re-reading the player slot each time, until the dead
        /// body exists. It then marks the body bloody.
        /// </summary>
        private IEnumerator BloodyCorpse(int player)
        {
            // Wait for the dead body to appear before marking it bloody.
            float start = Now;
            PlayerControllerB p = null;
            while (Now - start < 4f)
            {
                StartOfRound round = StartOfRound.Instance;
                if (round == null)
                {
                    yield break;
                }
                if (player >= 0 && player < round.allPlayerScripts.Length)
                {
                    p = round.allPlayerScripts[player];
                }
                if (p != null && p.deadBody != null)
                {
                    break;
                }
                yield return null;
            }
            if (p == null || p.deadBody == null)
            {
                yield break; // the player left, or no body appeared
            }
            try
            {
                p.deadBody.MakeCorpseBloody();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not bloody the corpse: {e.Message}");
            }
        }

        // ------------------------------------------------------------------
        // Teleport
        // ------------------------------------------------------------------

        private static bool PickTeleport(PlayerControllerB player, out Vector3 position, out bool inside)
        {
            // Defaults are returned with false whenever no destination can be found.
            position = Vector3.zero;
            inside = false;
            RoundManager rm = RoundManager.Instance;
            if (rm == null)
            {
                return false;
            }

            bool anywhere = PizzaConfig.TeleportAnywhere.Value;
            List<KeyValuePair<Vector3, bool>> spots = new List<KeyValuePair<Vector3, bool>>();
            // Inside nodes are candidates when teleporting anywhere is allowed or the player is
            // inside; outside nodes are candidates in the opposite case. With TeleportAnywhere off
            // the player stays on their current side.
            if (rm.insideAINodes != null && (anywhere || player.isInsideFactory))
            {
                foreach (GameObject node in rm.insideAINodes)
                {
                    if (node != null)
                    {
                        spots.Add(new KeyValuePair<Vector3, bool>(node.transform.position, true));
                    }
                }
            }
            if (rm.outsideAINodes != null && (anywhere || !player.isInsideFactory))
            {
                foreach (GameObject node in rm.outsideAINodes)
                {
                    if (node != null)
                    {
                        spots.Add(new KeyValuePair<Vector3, bool>(node.transform.position, false));
                    }
                }
            }
            // No spot: leave the teleport out of the roll.
            if (spots.Count == 0)
            {
                return false;
            }

            // Random.Range with integers excludes the maximum, so every index from 0 to Count − 1
            // can be chosen.
            KeyValuePair<Vector3, bool> spot = spots[Random.Range(0, spots.Count)];
            try
            {
                // Looks for a navmesh point within 8 units of the node; if that call throws, the
                // node position itself is used.
                position = rm.GetRandomNavMeshPositionInRadius(spot.Key, 8f, default(NavMeshHit));
            }
            catch
            {
                position = spot.Key;
            }
            // Records which side the spot is on, so DoTeleport can set the inside flag and reverb.
            inside = spot.Value;
            return true;
        }

        /// <summary>
        /// Runs on every machine for the teleported player. It changes reverb, resets area flags
        /// and velocity, moves the player, and plays the beam particle, with a camera shake only
        /// for the owner.
        /// </summary>
        private static void DoTeleport(PlayerControllerB p, Vector3 position, bool inside, bool isLocal)
        {
            // Use the reverb preset of an entrance on the right side, falling back to
            // preset 2 inside.
            try
            {
                AudioReverbPresets reverb = UnityEngine.Object.FindObjectOfType<AudioReverbPresets>();
                if (reverb != null && reverb.audioPresets != null)
                {
                    // Default preset 2 inside and -1, meaning no change, outside, unless an
                    // entrance below supplies one.
                    int preset = inside ? 2 : -1;
                    foreach (EntranceTeleport et in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
                    {
                        // Takes the first entrance whose isEntranceToBuilding matches the
                        // destination side and which has a non-negative preset.
                        if (et != null && et.isEntranceToBuilding == inside && et.audioReverbPreset >= 0)
                        {
                            preset = et.audioReverbPreset;
                            break;
                        }
                    }
                    if (preset >= 0 && preset < reverb.audioPresets.Length && reverb.audioPresets[preset] != null)
                    {
                        reverb.audioPresets[preset].ChangeAudioReverbForPlayer(p);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Reverb change skipped: {e.Message}");
            }

            // Clears ship and elevator flags and velocity so the player is not treated as still in
            // the ship.
            p.isInElevator = false;
            p.isInHangarShipRoom = false;
            p.isInsideFactory = inside;
            p.averageVelocity = 0f;
            p.velocityLastFrame = Vector3.zero;
            p.TeleportPlayer(position, false);
            if (p.beamOutParticle != null)
            {
                p.beamOutParticle.Play();
            }
            if (isLocal && HUDManager.Instance != null)
            {
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
            }
        }

        // ------------------------------------------------------------------
        // Masked mimic
        // ------------------------------------------------------------------

        private EnemyType GetMaskedType()
        {
            if (_maskedType != null)
            {
                return _maskedType;
            }
            // Searches every loaded EnemyType for a prefab carrying MaskedPlayerEnemy. A null
            // result disables Mimic in HostRollEffect.
            foreach (EnemyType t in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (t != null && t.enemyPrefab != null && t.enemyPrefab.GetComponent<MaskedPlayerEnemy>() != null)
                {
                    _maskedType = t;
                    break;
                }
            }
            return _maskedType;
        }

        /// <summary>
        /// Host only. It waits up to 3 s for the victim to die, then spawns a masked enemy at the
        /// death spot, snapped to the navmesh, and tells every machine to link it to the dead
        /// player.
        /// </summary>
        private IEnumerator HostSpawnMimic(PlayerControllerB p, int index, bool inFactory, int maskType,
                                           Vector3 position, float yaw)
        {
            // Wait for the player to die; only a dead player gets the mimic.
            float start = Now;
            while (p != null && !p.isPlayerDead && Now - start < 3f)
            {
                yield return null;
            }
            StartOfRound round = StartOfRound.Instance;
            RoundManager rm = RoundManager.Instance;
            // A player who survived, a missing manager or a return to orbit cancels the spawn.
            if (p == null || !p.isPlayerDead || round == null || rm == null || round.inShipPhase)
            {
                Plugin.Log.LogInfo("Mimic not spawned (the player did not die or the round ended).");
                yield break;
            }

            EnemyType type = GetMaskedType();
            if (type == null)
            {
                yield break;
            }

            // Searches within 10 units for walkable ground; GotNavMeshPositionResult reports
            // whether one was found.
            Vector3 snap = rm.GetNavMeshPosition(position, default(NavMeshHit), 10f);
            if (!rm.GotNavMeshPositionResult)
            {
                Plugin.Log.LogInfo("Mimic not spawned (no walkable ground near the player).");
                yield break;
            }

            NetworkObjectReference enemyRef = rm.SpawnEnemyGameObject(snap, yaw, -1, type);
            if (!enemyRef.TryGet(out NetworkObject enemy) || enemy == null)
            {
                yield break;
            }
            ulong id = enemy.NetworkObjectId;
            // Clients receive the new enemy's id and link it themselves, while the host runs the
            // same link locally.
            PizzaNet.ToClients(PizzaNet.Build(OpMimicLink, w =>
            {
                w.Write(id);
                w.Write(index);
                w.Write(inFactory);
                w.Write(maskType);
            }));
            StartCoroutine(LinkMimic(id, index, inFactory, maskType));
        }

        /// <summary>
        /// Runs on every machine. It waits up to 20 s for the enemy to exist locally and up to 20 s
        /// for the dead body. It then hides the body and makes the mimic copy the player's suit,
        /// side, mask type and identity.
        /// </summary>
        private IEnumerator LinkMimic(ulong enemyId, int index, bool inFactory, int maskType)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || index < 0 || index >= round.allPlayerScripts.Length)
            {
                yield break;
            }
            PlayerControllerB p = round.allPlayerScripts[index];
            if (p == null)
            {
                yield break;
            }

            NetworkObject enemy = null;
            float start = Now;
            while (Now - start < 20f)
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.SpawnManager == null)
                {
                    yield break;
                }
                // TryGetValue leaves enemy null when the id is missing, so a timeout falls through
                // with no enemy and only the body is hidden.
                if (nm.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out enemy) && enemy != null)
                {
                    break;
                }
                yield return null;
            }

            // Wait for the dead body, then hide it in favour of the mimic.
            start = Now;
            while (p != null && p.deadBody == null && Now - start < 20f)
            {
                yield return null;
            }
            if (p == null)
            {
                yield break;
            }

            try
            {
                if (p.deadBody != null)
                {
                    p.deadBody.DeactivateBody(false);
                }

                if (enemy != null)
                {
                    MaskedPlayerEnemy masked = enemy.GetComponent<MaskedPlayerEnemy>();
                    if (masked != null)
                    {
                        masked.mimickingPlayer = p;
                        masked.SetSuit(p.currentSuitID);
                        masked.SetEnemyOutside(!inFactory);
                        masked.SetVisibilityOfMaskedEnemy();
                        masked.SetMaskType(maskType);
                        // Points the dead player at the mimic through redirectToEnemy.
                        p.redirectToEnemy = masked;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not finish the mimic: {e.Message}");
            }
        }

        // ------------------------------------------------------------------
        // Host assigns pizza values
        // ------------------------------------------------------------------

        private IEnumerator HostAssignValue(GrabbableObject item)
        {
            // Hold off until the item has settled into the level.
            yield return new WaitForSeconds(1.5f);
            if (item == null || item.scrapValue != 0)
            {
                yield break;
            }

            RoundManager rm = RoundManager.Instance;
            // Pizzas spawned as level scrap wait another 14 s. The value is rechecked afterwards,
            // so a value set meanwhile is not overwritten.
            if (rm != null && rm.spawnedScrapContainer != null
                && item.transform.parent == rm.spawnedScrapContainer)
            {
                yield return new WaitForSeconds(14f);
                if (item == null || item.scrapValue != 0)
                {
                    yield break;
                }
            }
            if (item.NetworkObject == null || !item.NetworkObject.IsSpawned)
            {
                yield break;
            }

            int min = PizzaConfig.MinValue.Value;
            // max is raised to at least min. Because the integer Random.Range excludes its upper
            // bound, the +1 makes max reachable: min 20 and max 60 give 20 to 60 inclusive.
            int max = Mathf.Max(min, PizzaConfig.MaxValue.Value);
            int value = Random.Range(min, max + 1);
            // Zero or negative rolls leave the item unvalued.
            if (value <= 0)
            {
                yield break;
            }

            ulong id = item.NetworkObjectId;
            // The host sets its own copy, then sends id and value so clients can match the object.
            item.SetScrapValue(value);
            PizzaNet.ToClients(PizzaNet.Build(OpValue, w =>
            {
                w.Write(id);
                w.Write(value);
            }));
        }

        /// <summary>
        /// Client side of OpValue. It sets the value only when the object exists here and is a
        /// pizza by item definition.
        /// </summary>
        private static void ApplyValue(ulong itemId, int value)
        {
            if (NetworkManager.Singleton == null || NetworkManager.Singleton.SpawnManager == null)
            {
                return;
            }
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(itemId, out NetworkObject obj) || obj == null)
            {
                return;
            }
            GrabbableObject g = obj.GetComponent<GrabbableObject>();
            if (g != null && g.itemProperties == PizzaAssets.ItemDef)
            {
                g.SetScrapValue(value);
            }
        }

        // ------------------------------------------------------------------
        // Frame hooks from the player patch
        // ------------------------------------------------------------------

        public void LocalPlayerUpdated(PlayerControllerB p)
        {
            // Called each frame for the local player. It keeps the sprint meter full during the
            // stamina effect and re-arms the air jump on landing.
            if (!_states.TryGetValue((int)p.playerClientId, out State s) || !s.Active)
            {
                return;
            }
            if (s.StaminaUntil > 0f)
            {
                p.sprintMeter = 1f;
                p.isExhausted = false;
            }
            if (s.DoubleJump && s.AirJumpUsed && p.thisController != null && p.thisController.isGrounded)
            {
                s.AirJumpUsed = false;
            }
        }

        /// <summary>
        /// Gives one extra jump in mid-air to a player with the double-jump effect, unless they are
        /// grounded, busy with an interaction, typing, climbing, in the terminal or in the quick
        /// menu.
        /// </summary>
        public void TryAirJump(PlayerControllerB p)
        {
            if (!_states.TryGetValue((int)p.playerClientId, out State s) || !s.DoubleJump || s.AirJumpUsed)
            {
                return;
            }
            if (p.isPlayerDead || !p.isPlayerControlled || p.thisController == null || p.thisController.isGrounded)
            {
                return;
            }
            if (p.inSpecialInteractAnimation || p.isTypingChat || p.isClimbingLadder || p.inTerminalMenu)
            {
                return;
            }
            if (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen)
            {
                return;
            }

            // The jump is marked used first. Both fall values are then overwritten with jumpForce,
            // and a failure in the jump sound leaves the jump in place.
            s.AirJumpUsed = true;
            p.fallValue = p.jumpForce;
            p.fallValueUncapped = p.jumpForce;
            try
            {
                p.PlayJumpAudio();
            }
            catch
            { }
        }

        // ------------------------------------------------------------------
        // Audio
        // ------------------------------------------------------------------

        /// <summary>Plays a clip on the player's movement audio so it follows them; falls
        /// back to a sound at their position.</summary>
        public static void PlayOnPlayer(PlayerControllerB p, AudioClip clip)
        {
            // Missing clips, missing players and zero or negative volume play nothing.
            if (clip == null || p == null)
            {
                return;
            }
            float vol = PizzaConfig.SoundVolume.Value;
            if (vol <= 0f)
            {
                return;
            }
            if (p.movementAudio != null)
            {
                p.movementAudio.PlayOneShot(clip, vol);
            }
            else
            {
                PlayAt(p.transform.position, clip, vol);
            }
        }

        /// <summary>Plays a one-off 3D sound at a position.</summary>
        public static void PlayAt(Vector3 position, AudioClip clip, float volume)
        {
            if (clip == null || volume <= 0f)
            {
                return;
            }
            // A temporary object carries the sound and is destroyed half a second after the clip
            // ends.
            GameObject go = new GameObject("PoisonMysteryPizzaSound");
            go.transform.position = position;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = Mathf.Clamp01(volume);
            // Fully 3D, heard at full volume within 2 units and fading linearly to silence at 30,
            // without Doppler shift.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = 30f;
            src.dopplerLevel = 0f;
            // Play through the game's SFX group so the user's in-game volume sliders apply.
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.localPlayerController != null
                && round.localPlayerController.movementAudio != null)
            {
                // The mixer group is copied from the local player's movement audio when one
                // exists; otherwise the source keeps Unity's default output.
                src.outputAudioMixerGroup = round.localPlayerController.movementAudio.outputAudioMixerGroup;
            }
            src.Play();
            Destroy(go, clip.length + 0.5f);
        }

        // ------------------------------------------------------------------
        // Messages
        // ------------------------------------------------------------------

        private struct EffectMessage
        {
            /// <summary>
            /// Index into allPlayerScripts, from playerClientId on the host.
            /// </summary>
            public int Player;
            public PizzaEffect Effect;
            /// <summary>
            /// Seconds, for Speed, Shrink and Stamina.
            /// </summary>
            public float Duration;
            /// <summary>
            /// Speed multiplier, shrink scale or poison damage, depending on the effect.
            /// </summary>
            public float Magnitude;
            /// <summary>
            /// Teleport destination; zero for every other effect.
            /// </summary>
            public Vector3 Position;
            /// <summary>
            /// Destination is inside for Teleport, poison may kill for Poison, victim was inside
            /// for Mimic.
            /// </summary>
            public bool Flag;
            /// <summary>
            /// Mimic only: the value 4 or 5 rolled by the host.
            /// </summary>
            public int Extra;
        }
    }
}
