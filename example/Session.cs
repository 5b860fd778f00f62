/*
 * Builds a small landed round out of plain game objects on a host or a client, and drives it with
 * typed commands. Start sets the config path and adds the plug-in component, then starts the
 * network before BuildRound, because BuildRound needs the local client id to pick the local
 * player. BuildRound keeps each manager object inactive while its fields are set, then activates
 * it so its Awake sees a finished object. Program calls Frame for every fixed step and Execute for
 * each input line. Execute passes the words to Dispatch, which changes the local player or the
 * round and writes results to the given writer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using PoisonMysteryPizza;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plug-in as BepInEx does, joins or hosts the network, builds a
    /// landed round as the game does, and turns typed commands into what the local player does.
    /// </summary>
    public sealed class Session
    {
        /// <summary>
        /// Every frame advances the engine by exactly this step, 1/60 s, whatever the wall clock
        /// does. Program adds it up to keep frames in pace with real time.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        private const int RoomLayer = 8;

        private readonly TextWriter _out;
        /// <summary>
        /// Real time at which Frame ends the current sprint. -1 means no timed sprint is pending.
        /// </summary>
        private float _sprintStop = -1f;

        public StartOfRound Round { get; private set; }
        /// <summary>
        /// Null once leave has cleared Round, and Dispatch relies on that to refuse round commands.
        /// </summary>
        public PlayerControllerB Local => Round != null ? Round.localPlayerController : null;
        /// <summary>Frames run until this time before the next command.</summary>
        public float WaitUntil { get; private set; }

        private Session(TextWriter output)
        {
            _out = output;
        }

        /// <summary>Loads the plug-in, then hosts on the port or joins the host there.</summary>
        public static Session Start(bool host, int port, string configDir, TextWriter output)
        {
            // This must be set before the plug-in component is added, because the plug-in base
            // constructor builds its config file path from ConfigPath.
            Paths.ConfigPath = configDir;
            var bepInEx = new GameObject("BepInEx_Manager");
            // DontDestroyOnLoad keeps the plug-in object across scene unloads, as in Unity, so it
            // survives leave.
            UnityEngine.Object.DontDestroyOnLoad(bepInEx);
            bepInEx.AddComponent<Plugin>();

            var net = new GameObject("NetworkManager");
            UnityEngine.Object.DontDestroyOnLoad(net);
            NetworkManager nm = net.AddComponent<NetworkManager>();
            nm.ConnectionPort = (ushort)port;
            // On a failed start, null is returned before any round is built, and Program reports
            // it as a connection failure.
            if (!(host ? nm.StartHost() : nm.StartClient())) return null;

            var session = new Session(output);
            // BuildRound must come after StartHost or StartClient, because it reads LocalClientId
            // to choose which player slot is local.
            session.BuildRound();
            output.WriteLine(host ? $"Hosting on port {nm.ConnectionPort}." : $"Joined as client {nm.LocalClientId}.");
            return session;
        }

        /// <summary>A landed round: what the game's scene holds when a moon has loaded.</summary>
        public void BuildRound()
        {
            // The box is 1 thick and centred 0.5 below the origin, so its top face sits at y 0.
            // That is where the players stand.
            var floor = new GameObject("Floor") { layer = RoomLayer };
            BoxCollider ground = floor.AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(200f, 1f, 200f);

            // SoundManager and the quick menu are created before the players, which take the quick
            // menu reference.
            new GameObject("SoundManager").AddComponent<SoundManager>();
            var quickMenu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();

            var canvas = new GameObject("Canvas", typeof(RectTransform));
            var container = new GameObject("HUDContainer", typeof(RectTransform));
            container.transform.SetParent(canvas.transform, false);
            var hudObject = new GameObject("HUDManager");
            // The HUD stays inactive while its container, audio source and tip lines are assigned.
            // Its Awake, which sets HUDManager.Instance, therefore runs only at the activation
            // below, with every field in place.
            hudObject.SetActive(false);
            HUDManager hud = hudObject.AddComponent<HUDManager>();
            hud.HUDContainer = container;
            hud.UIAudio = hudObject.AddComponent<AudioSource>();
            // Three empty control-tip lines are parented under the HUD container. Status prints
            // only the ones that later hold text.
            hud.controlTipLines = Enumerable.Range(0, 3).Select(i =>
            {
                var line = new GameObject("ControlTip" + i, typeof(RectTransform), typeof(TextMeshProUGUI));
                line.transform.SetParent(container.transform, false);
                return line.GetComponent<TextMeshProUGUI>();
            }).ToArray();
            hudObject.SetActive(true);

            ulong me = NetworkManager.Singleton.LocalClientId;
            // Four slots are placed at x 0, 3, 6 and 9. Slot 0 is always controlled, and so is the
            // slot whose index equals this peer's client id. On client 2, for example, slots 0 and
            // 2 are controlled and slots 1 and 3 are not.
            PlayerControllerB[] players = Enumerable.Range(0, 4).Select(i => MakePlayer(i, i == 0 || (ulong)i == me, quickMenu)).ToArray();

            var roundObject = new GameObject("RoundManager");
            roundObject.SetActive(false);
            RoundManager rm = roundObject.AddComponent<RoundManager>();
            // Each scrap roll is scaled by this value and truncated, so a roll of 100 gives a
            // value of 40.
            rm.scrapValueMultiplier = 0.4f;
            // There are three inside nodes around x 40 and two outside nodes around x -10.
            // SpawnScrapInLevel places scrap within 1 unit of a random inside node.
            rm.insideAINodes = new[] { Node("Inside", 40f, 0f), Node("Inside", 44f, 6f), Node("Inside", 38f, -6f) };
            rm.outsideAINodes = new[] { Node("Outside", -10f, 12f), Node("Outside", -14f, -8f) };
            rm.spawnedScrapContainer = new GameObject("Spawned scrap").transform;
            roundObject.SetActive(true);

            var reverb = new GameObject("Reverb presets").AddComponent<AudioReverbPresets>();
            // The presets are ordered 0 Outside, 1 Ship, 2 Inside, 3 Cave. The entrances below
            // refer to them by index, so the main entrance uses Inside and the fire exit uses
            // Outside.
            reverb.audioPresets = new[] { "Outside", "Ship", "Inside", "Cave" }
                .Select(n => new GameObject("Reverb " + n).AddComponent<AudioReverbTrigger>()).ToArray();
            Entrance("Main entrance", true, 2);
            Entrance("Fire exit", false, 0);

            var roundGo = new GameObject("StartOfRound");
            roundGo.SetActive(false);
            Round = roundGo.AddComponent<StartOfRound>();
            Round.allPlayerScripts = players;
            // The local player is the slot whose index equals this peer's client id, so the host,
            // id 0, drives slot 0.
            Round.localPlayerController = players[(int)me];
            // (1 << 0) | (1 << 8) is 1 + 256 = 257. That is the default layer plus the floor's
            // layer, so ground raycasts using this mask hit the floor.
            Round.collidersAndRoomMaskAndDefault = (1 << 0) | (1 << RoomLayer);
            Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            // The toy cube goes first, so it sits at index 0, ahead of the LethalLib scrap items
            // registered so far.
            Round.allItemsList.itemsList.Add(ToyCube());
            Round.allItemsList.itemsList.AddRange(Items.scrapItems.Select(s => s.item));
            Round.bloodGoreSFX = Clip("BloodGore");
            Round.playerBloodPrefab = new GameObject("PlayerBlood");
            Round.playerBloodPrefab.SetActive(false);
            Round.bloodObjectsContainer = new GameObject("Blood container").transform;
            // The masked enemy prefab is registered with the network before StartOfRound goes
            // live.
            MaskedType();
            // Awake runs now, with the scene's fields in place, as when a scene loads.
            roundGo.SetActive(true);
        }

        private static PlayerControllerB MakePlayer(int slot, bool controlled, QuickMenuManager quickMenu)
        {
            var go = new GameObject("Player " + slot);
            go.transform.position = new Vector3(slot * 3f, 0f, 0f);
            PlayerControllerB p = go.AddComponent<PlayerControllerB>();
            // A slot's number serves as both client ids, so slot n is matched to client n.
            p.playerClientId = p.actualClientId = (ulong)slot;
            p.playerUsername = slot == 0 ? "Host" : "Player #" + slot;
            p.isPlayerControlled = controlled;
            p.thisController = go.AddComponent<CharacterController>();
            p.thisController.stepOffset = 0.4f;
            p.thisController.height = 2.5f;
            p.movementAudio = go.AddComponent<AudioSource>();
            p.playerBodyAnimator = go.AddComponent<Animator>();
            p.quickMenuManager = quickMenu;
            // Because Child sets local positions, the camera sits 2.2 above the player's feet
            // wherever the player stands.
            p.gameplayCamera = Child(go, "Camera", new Vector3(0f, 2.2f, 0f)).AddComponent<Camera>();
            p.gameplayCamera.nearClipPlane = 0.2f;
            p.localItemHolder = Child(go, "Hand", new Vector3(0.3f, 1.4f, 0.4f)).transform;
            p.beamOutParticle = Child(go, "Beam out", Vector3.zero).AddComponent<ParticleSystem>();
            return p;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 at)
        {
            var go = new GameObject(name);
            // worldPositionStays is false, so the position given is relative to the parent. A hand
            // at (0.3, 1.4, 0.4) on the player at x 3 ends up at world (3.3, 1.4, 0.4).
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            return go;
        }

        private static GameObject Node(string name, float x, float z)
        {
            var node = new GameObject(name + " AI node");
            node.transform.position = new Vector3(x, 0f, z);
            return node;
        }

        private static void Entrance(string name, bool toBuilding, int preset)
        {
            EntranceTeleport e = new GameObject(name).AddComponent<EntranceTeleport>();
            e.isEntranceToBuilding = toBuilding;
            e.audioReverbPreset = preset;
        }

        private static AudioClip Clip(string name)
        {
            // 4410 mono samples at 44100 Hz last 0.1 s, and the zeroed data makes the clip silent.
            AudioClip clip = AudioClip.Create(name, 4410, 1, 44100, false);
            clip.SetData(new float[4410], 0);
            return clip;
        }

        // The small prop the pizza borrows its sounds, mixer group and material from.
        private static Item ToyCube()
        {
            Item cube = ScriptableObject.CreateInstance<Item>();
            cube.itemName = "Toy cube";
            cube.grabSFX = Clip("ToyCubeGrab");
            cube.dropSFX = Clip("ToyCubeDrop");
            cube.spawnPrefab = new GameObject("Toy cube");
            // The prefab is kept inactive, so it stays out of play until a copy is made and
            // activated.
            cube.spawnPrefab.SetActive(false);
            cube.spawnPrefab.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
            var material = new Material(Shader.Find("HDRP/Lit")) { name = "ToyCubeMaterial" };
            // Every listed texture slot gets a 2 by 2 texture, and both colours get the same red,
            // so code that copies these properties finds each one set.
            foreach (string map in new[] { "_BaseColorMap", "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap" }) material.SetTexture(map, new Texture2D(2, 2, TextureFormat.RGBA32, false));
            foreach (string colour in new[] { "_BaseColor", "_EmissiveColor" }) material.SetColor(colour, new Color(0.8f, 0.2f, 0.2f));
            foreach (string f in new[] { "_Metallic", "_Smoothness", "_SurfaceType", "_AlphaCutoffEnable" }) material.SetFloat(f, 0f);
            material.EnableKeyword("_NORMALMAP");
            Child(cube.spawnPrefab, "Mesh", Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial = material;
            // The prop points back to its Item, so every copy of the prefab knows which item it
            // is.
            cube.spawnPrefab.AddComponent<PhysicsProp>().itemProperties = cube;
            return cube;
        }

        private static void MaskedType()
        {
            // The enemy type is not kept anywhere else. It can be reached only through the
            // registered prefab's MaskedPlayerEnemy.enemyType.
            EnemyType masked = ScriptableObject.CreateInstance<EnemyType>();
            masked.enemyName = "Masked";
            masked.enemyPrefab = new GameObject("MaskedPlayerEnemy");
            masked.enemyPrefab.SetActive(false);
            masked.enemyPrefab.AddComponent<NetworkObject>();
            masked.enemyPrefab.AddComponent<MaskedPlayerEnemy>().enemyType = masked;
            // Registering the prefab with the NetworkManager lets spawned copies of it be
            // recreated on the other peers.
            NetworkManager.Singleton.AddNetworkPrefab(masked.enemyPrefab);
        }

        /// <summary>Runs frames of the loop for the given time, as fast as it can.</summary>
        public void Run(float seconds)
        {
            // Frames run back to back with no wall-clock pacing, about 30 of them for 0.5 s.
            for (float t = 0f; t < seconds; t += FrameTime) Frame();
        }

        /// <summary>One frame, with the example's own timers.</summary>
        public void Frame()
        {
            // The sprint check runs after the engine step, so a sprint whose deadline falls inside
            // this frame ends right after it.
            EngineLoop.RunFrame(FrameTime);
            // The -1 sentinel skips the check. While Local is null after leave, the stop simply
            // stays pending.
            if (_sprintStop >= 0f && Time.realtimeSinceStartup >= _sprintStop && Local != null)
            {
                Local.isSprinting = false;
                _sprintStop = -1f;
            }
        }

        /// <summary>Carries out one typed command; false for quit.</summary>
        public bool Execute(string line)
        {
            // Splitting drops empty entries, so "walk  3   4" gives walk, 3 and 4. A blank line
            // does nothing and returns true, which keeps Program's loop running.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            try
            {
                return Dispatch(words);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                // Only a missing argument (words[1] out of range) or an unreadable number ends up
                // here. Any other exception from the game propagates to Program.
                _out.WriteLine($"'{words[0]}' needs a number: {Usage}");
                return true;
            }
        }

        private const string Usage = "store, buy, scrap N, grab, eat, walk X Z, jump, sprint S, orbit, land, leave, wait S, status, quit";

        /// <summary>
        /// InvariantCulture makes the dot the decimal separator on every machine, so "1.5" always
        /// parses as 1.5.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private bool Dispatch(string[] words)
        {
            string command = words[0].ToLowerInvariant();
            if (command == "quit") return false;
            // quit, wait and store are handled before the round check, so they still work after
            // leave.
            if (command == "wait")
            {
                // The wait is a real-time deadline. Given at 12.0 s, "wait 3" holds further
                // commands until 15.0 s while frames keep running.
                WaitUntil = Time.realtimeSinceStartup + Number(words[1]);
                return true;
            }
            if (command == "store")
            {
                foreach (Items.ShopItem s in Items.shopItems)
                    _out.WriteLine($"{s.item.itemName}: {s.price} credits\n{s.itemInfo?.displayText}");
                return true;
            }
            if (Round == null || Local == null)
            {
                _out.WriteLine("No round: only store, wait and quit work now.");
                return true;
            }
            NetworkManager nm = NetworkManager.Singleton;
            switch (command)
            {
                case "buy":
                case "scrap":
                    // Spawning is done by the server, so both commands are refused on a client.
                    if (!nm.IsServer)
                    {
                        _out.WriteLine("Only the host can " + command + ".");
                    }
                    else if (command == "buy")
                    {
                        // buy always spawns the first shop item, one unit in front of the local
                        // player.
                        Item item = Items.shopItems[0].item;
                        GameObject go = UnityEngine.Object.Instantiate(item.spawnPrefab, Local.transform.position + Local.transform.forward, Quaternion.identity);
                        // A copy of an inactive prefab starts inactive, so it is activated before
                        // it is spawned.
                        go.SetActive(true);
                        NetworkObject o = go.GetComponent<NetworkObject>();
                        o.Spawn();
                        _out.WriteLine($"Bought {item.itemName} (id {o.NetworkObjectId}).");
                    }
                    else
                    {
                        // The cast truncates, so "scrap 2.7" spawns 2. The count printed covers
                        // every child of the container, including scrap from earlier commands.
                        RoundManager.Instance.scrapToSpawn = (int)Number(words[1]);
                        RoundManager.Instance.SpawnScrapInLevel();
                        _out.WriteLine($"Spawned {RoundManager.Instance.spawnedScrapContainer.childCount} scrap in all.");
                    }
                    break;
                case "grab":
                    // Items already held and objects not spawned on the network are skipped. Among
                    // items at equal distance, FindObjectsOfType order decides.
                    GrabbableObject nearest = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                        .Where(g => g.playerHeldBy == null && g.NetworkObject != null && g.NetworkObject.IsSpawned)
                        .OrderBy(g => Vector3.Distance(g.transform.position, Local.transform.position)).FirstOrDefault();
                    // The && means Grab runs only when an item was found. When Grab returns false
                    // because there is no free slot or the item is already held, "Nothing to grab"
                    // is printed as well.
                    _out.WriteLine(nearest != null && Local.Grab(nearest) ? $"Grabbed {nearest.itemProperties.itemName} (id {nearest.NetworkObjectId})." : "Nothing to grab.");
                    break;
                case "eat":
                    if (Local.currentlyHeldObjectServer == null) _out.WriteLine("Nothing in hand.");
                    else Local.currentlyHeldObjectServer.ItemActivate(true, true);
                    break;
                case "walk":
                    // The target keeps the player's current height, so the walk is horizontal. The
                    // player's own update moves toward it and then clears it.
                    Local.walkTarget = new Vector3(Number(words[1]), Local.transform.position.y, Number(words[2]));
                    break;
                case "jump":
                    Local.Jump_performed();
                    break;
                case "sprint":
                    Local.isSprinting = true;
                    // Frame clears isSprinting once this deadline passes. "sprint 2" at 10 s ends
                    // the sprint at 12 s, unless exhaustion has stopped it earlier.
                    _sprintStop = Time.realtimeSinceStartup + Number(words[1]);
                    break;
                case "orbit":
                case "land":
                    // orbit sets the ship phase and land clears it. The player's AllowPlayerDeath
                    // checks that flag.
                    Round.inShipPhase = command == "orbit";
                    break;
                case "leave":
                    // Shutting the network down and unloading the scene leave Round null, so from
                    // then on only store, wait and quit work.
                    nm.Shutdown();
                    EngineLoop.UnloadScene();
                    Round = null;
                    _out.WriteLine("Left the round.");
                    break;
                case "status":
                    Status();
                    break;
                default:
                    _out.WriteLine($"Unknown command '{words[0]}'. Commands: {Usage}");
                    break;
            }
            return true;
        }

        /// <summary>
        /// F(1.5f) gives "1.50" on every locale.
        /// </summary>
        private static string F(float f) => f.ToString("0.00", CultureInfo.InvariantCulture);

        private void Status()
        {
            _out.WriteLine($"status at {F(Time.realtimeSinceStartup)} s");
            // The pitch targets are indexed by playerClientId, one entry for each player listed
            // below.
            float[] pitch = SoundManager.Instance.playerVoicePitchTargets;
            // Only players in play or dead are listed, so unused slots are left out.
            foreach (PlayerControllerB p in Round.allPlayerScripts.Where(p => p.isPlayerControlled || p.isPlayerDead))
            {
                _out.WriteLine($"player {p.playerClientId} {p.playerUsername}{(p == Local ? " (local)" : "")}: pos {p.transform.position} scale {F(p.transform.localScale.y)}"
                    + $" health {p.health} dead {p.isPlayerDead} speed {F(p.movementSpeed)} sprint {F(p.sprintMeter)} fall {F(p.fallValue)}"
                    + $" nearclip {F(p.gameplayCamera.nearClipPlane)} step {F(p.thisController.stepOffset)} pitch {F(pitch[p.playerClientId])}"
                    + $" reverb {(p.currentAudioTrigger != null ? p.currentAudioTrigger.name : "none")}");
                if (p.deadBody != null)
                    _out.WriteLine($"body of {p.playerUsername}: bloody {p.deadBody.bloodied} shown {p.deadBody.gameObject.activeSelf}");
            }
            foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                _out.WriteLine($"item {g.NetworkObjectId} {g.itemProperties.itemName}: value {g.scrapValue} held by {(g.playerHeldBy != null ? g.playerHeldBy.playerUsername : "nobody")}"
                    + $" scale {F(g.transform.localScale.y)} pos {g.transform.position}");
            }
            // Only enabled HUD texts that hold text are printed.
            foreach (TextMeshProUGUI t in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().Where(t => t.enabled && t.text.Length > 0))
                _out.WriteLine($"hud \"{t.text}\" alpha {F(t.alpha)}");
            // Drawn labels whose colour has no red in it are skipped.
            foreach (var label in GUI.Drawn.Where(l => l.color.r > 0f))
                _out.WriteLine($"label \"{label.text}\" alpha {F(label.color.a)}");
            _out.WriteLine($"blood {Round.bloodObjectsContainer.childCount}");
            foreach (MaskedPlayerEnemy m in UnityEngine.Object.FindObjectsOfType<MaskedPlayerEnemy>())
            {
                _out.WriteLine($"enemy {m.NetworkObjectId} masked: mimics {(m.mimickingPlayer != null ? m.mimickingPlayer.playerUsername : "nobody")}"
                    + $" suit {m.suit} outside {m.isOutside} mask {m.maskType} pos {m.transform.position}");
            }
            _out.WriteLine("end status");
        }
    }
}
