// Stand-in for the game's own classes that the plug-in touches: the round, the level, players,
// items, the HUD, sound, enemies and bodies. Plain behaviour only, written from what the plug-in
// and the example call; the methods the plug-in patches run as the game runs them. The game's
// networking is stood in for by two named messages: each peer's local player state (relayed by
// the host) and the host's scrap values.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using LethalLib.Modules;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing }

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public bool isScrap;
    public int creditsWorth;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool canBeGrabbedBeforeGameStart;
    public bool itemSpawnsOnGround;
    public bool isConductiveMetal;
    public bool requiresBattery;
    public bool holdButtonUse;
    public bool syncUseFunction;
    public bool syncGrabFunction;
    public bool syncDiscardFunction;
    public bool saveItemVariable;
    public bool allowDroppingAheadOfPlayer;
    public int highestSalePercentage;
    public string grabAnim;
    public Vector3 restingRotation;
    public float verticalOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public string[] toolTips;
    public List<ItemGroup> spawnPositionTypes;
    public GameObject spawnPrefab;
    public int minValue;
    public int maxValue;
    public Sprite itemIcon;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public AudioClip throwSFX;
}

public class ItemGroup : ScriptableObject { }

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int maxRange;
    public int minRange;
    public bool requiresLineOfSight;
    public int nodeType;
    public int creatureScanID;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool isHeld;
    public int scrapValue;
    public bool grabbable;
    public bool grabbableToEnemies;
    public Renderer mainObjectRenderer;

    public virtual void Start() { }

    /// <summary>The use button: pressed (buttonDown true) and released.</summary>
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    /// <summary>A held item follows its holder's hand, turned by the parent.</summary>
    public virtual void LateUpdate()
    {
        if (parentObject == null || itemProperties == null) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>(true);
        if (node != null) node.subText = "Value: $" + setValueTo;
    }
}

public class PhysicsProp : GrabbableObject { }

public class DeadBodyInfo : MonoBehaviour
{
    /// <summary>Stand-in record of MakeCorpseBloody.</summary>
    public bool bloodied;

    public void MakeCorpseBloody() => bloodied = true;

    public void DeactivateBody(bool setActive) => gameObject.SetActive(setActive);
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isOutside;
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    // Stand-in records of the calls below.
    public int suit = -1;
    public int maskType = -1;
    public bool shownToPlayers;

    public void SetSuit(int suitId) => suit = suitId;
    public void SetEnemyOutside(bool outside = false) => isOutside = outside;
    public void SetVisibilityOfMaskedEnemy() => shownToPlayers = true;
    public void SetMaskType(int maskType) => this.maskType = maskType;
}

public class AudioReverbTrigger : MonoBehaviour
{
    public void ChangeAudioReverbForPlayer(PlayerControllerB pScript) => pScript.currentAudioTrigger = this;
}

public class AudioReverbPresets : MonoBehaviour
{
    public AudioReverbTrigger[] audioPresets;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int audioReverbPreset = -1;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public GameObject HUDContainer;
    public TextMeshProUGUI[] controlTipLines;
    public AudioSource UIAudio;

    private void Awake() => Instance = this;

    /// <summary>
    /// In this stub the health only goes to the console. The game's HUD method redraws the
    /// on-screen health display.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true) => System.Console.WriteLine("[HUD] health " + health);

    /// <summary>
    /// The stub prints the shake type and moves no camera, unlike the game, which shakes the
    /// player's view.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) => System.Console.WriteLine("[HUD] screen shake " + shakeType);
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }

    public float[] playerVoicePitchTargets = { 1f, 1f, 1f, 1f };

    private void Awake() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    private const string PlayerMessage = "game:player";
    private const string ScrapMessage = "game:scrap";

    public AllItemsList allItemsList;
    public PlayerControllerB[] allPlayerScripts;
    public PlayerControllerB localPlayerController;
    public bool inShipPhase;
    public bool shipIsLeaving;
    public AudioClip bloodGoreSFX;
    public GameObject playerBloodPrefab;
    public Transform bloodObjectsContainer;
    public int collidersAndRoomMaskAndDefault;

    private void Awake()
    {
        Instance = this;
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;
        nm.CustomMessagingManager.RegisterNamedMessageHandler(PlayerMessage, ReceivePlayerState);
        nm.CustomMessagingManager.RegisterNamedMessageHandler(ScrapMessage, ReceiveScrapValues);
        nm.OnClientDisconnectCallback += PlayerLeft;
    }

    private void OnDestroy()
    {
        if (NetworkManager.Singleton != null) NetworkManager.Singleton.OnClientDisconnectCallback -= PlayerLeft;
    }

    private void PlayerLeft(ulong clientId)
    {
        foreach (PlayerControllerB p in allPlayerScripts.Where(p => p != localPlayerController && p.actualClientId == clientId))
        {
            p.isPlayerControlled = false;
            p.Hold(null);
        }
    }

    internal static void Send(string message, byte[] data, ulong except = ulong.MaxValue)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;
        using (var w = new FastBufferWriter(data.Length, Allocator.Temp))
        {
            w.WriteBytesSafe(data);
            if (!nm.IsServer) nm.CustomMessagingManager.SendNamedMessage(message, NetworkManager.ServerClientId, w);
            else foreach (ulong id in nm.ConnectedClientsIds.Where(id => id != nm.LocalClientId && id != except))
                nm.CustomMessagingManager.SendNamedMessage(message, id, w);
        }
    }

    private static byte[] ReadAll(FastBufferReader reader)
    {
        byte[] data = new byte[reader.Length - reader.Position];
        reader.ReadBytesSafe(ref data, data.Length);
        return data;
    }

    private static void ReceivePlayerState(ulong sender, FastBufferReader reader)
    {
        byte[] data = ReadAll(reader);
        // The host passes each client's state on to the others.
        if (NetworkManager.Singleton.IsServer) Send(PlayerMessage, data, sender);
        if (Instance != null) Instance.ApplyPlayerState(new BinaryReader(new MemoryStream(data)));
    }

    private void ApplyPlayerState(BinaryReader r)
    {
        int slot = r.ReadInt32();
        if (slot < 0 || slot >= allPlayerScripts.Length || allPlayerScripts[slot] == localPlayerController) return;
        PlayerControllerB p = allPlayerScripts[slot];
        p.isPlayerControlled = r.ReadBoolean();
        bool dead = r.ReadBoolean();
        var cause = (CauseOfDeath)r.ReadInt32();
        p.health = r.ReadInt32();
        p.transform.position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        p.transform.eulerAngles = new Vector3(0f, r.ReadSingle(), 0f);
        ulong held = r.ReadUInt64();
        if (dead && !p.isPlayerDead) p.Die(cause, true);
        NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(held, out NetworkObject item);
        GrabbableObject g = item != null ? item.GetComponent<GrabbableObject>() : null;
        if (g != p.currentlyHeldObjectServer) p.Hold(g);
    }

    internal void SendPlayerState(PlayerControllerB p)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write((int)p.playerClientId);
        w.Write(p.isPlayerControlled);
        w.Write(p.isPlayerDead);
        w.Write((int)p.causeOfDeath);
        w.Write(p.health);
        Vector3 pos = p.transform.position;
        w.Write(pos.x);
        w.Write(pos.y);
        w.Write(pos.z);
        w.Write(p.transform.eulerAngles.y);
        w.Write(p.currentlyHeldObjectServer != null ? p.currentlyHeldObjectServer.NetworkObjectId : 0UL);
        Send(PlayerMessage, ms.ToArray());
    }

    internal static void SendScrapValues(List<GrabbableObject> items)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(items.Count);
        foreach (GrabbableObject g in items)
        {
            w.Write(g.NetworkObjectId);
            w.Write(g.scrapValue);
        }
        Send(ScrapMessage, ms.ToArray());
    }

    private static void ReceiveScrapValues(ulong sender, FastBufferReader reader)
    {
        var r = new BinaryReader(new MemoryStream(ReadAll(reader)));
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            ulong id = r.ReadUInt64();
            int value = r.ReadInt32();
            if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject o))
                o.GetComponent<GrabbableObject>()?.SetScrapValue(value);
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public float scrapValueMultiplier = 0.4f;
    public GameObject[] insideAINodes;
    public GameObject[] outsideAINodes;
    public Transform spawnedScrapContainer;
    public bool GotNavMeshPositionResult;
    /// <summary>Stand-in for the level's scrap amount.</summary>
    public int scrapToSpawn = 10;

    private void Awake() => Instance = this;

    /// <summary>
    /// Host only: spawns registered scrap inside the building, picked by rarity, each valued
    /// (int)(Random.Range(minValue, maxValue) * scrapValueMultiplier), and sends the values out.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        List<Items.ScrapItem> pool = Items.scrapItems.Where(s => s.rarity > 0).ToList();
        int total = pool.Sum(s => s.rarity);
        var spawned = new List<GrabbableObject>();
        for (int i = 0; i < scrapToSpawn && total > 0 && insideAINodes.Length > 0; i++)
        {
            int roll = Random.Range(0, total);
            Items.ScrapItem pick = pool.First(s => (roll -= s.rarity) < 0);
            Vector3 at = insideAINodes[Random.Range(0, insideAINodes.Length)].transform.position
                         + new Vector3(Random.Range(-1f, 1f), pick.item.verticalOffset, Random.Range(-1f, 1f));
            GameObject go = Object.Instantiate(pick.item.spawnPrefab, at, Quaternion.identity, spawnedScrapContainer);
            go.SetActive(true);
            go.GetComponent<NetworkObject>().Spawn();
            GrabbableObject g = go.GetComponent<GrabbableObject>();
            g.SetScrapValue((int)(Random.Range(pick.item.minValue, pick.item.maxValue) * scrapValueMultiplier));
            spawned.Add(g);
        }
        StartOfRound.SendScrapValues(spawned);
    }

    /// <summary>Succeeds only over a floor collider within the radius below.</summary>
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        // This stub casts a ray down onto physics colliders and ignores navMeshHit and areaMask.
        // The game samples Unity's navigation mesh with NavMesh.SamplePosition instead, so a point
        // over bare floor with no mesh succeeds here but would fail in the game.
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
        GotNavMeshPositionResult = Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, sampleRadius + 0.5f, mask, QueryTriggerInteraction.Ignore);
        return GotNavMeshPositionResult ? hit.point : pos;
    }

    public Vector3 GetRandomNavMeshPositionInRadius(Vector3 pos, float radius = 10f, NavMeshHit navHit = default)
    {
        float angle = Random.Range(0f, 6.2831855f);
        float distance = Random.Range(0f, radius);
        Vector3 p = GetNavMeshPosition(pos + new Vector3((float)System.Math.Cos(angle) * distance, 0f, (float)System.Math.Sin(angle) * distance));
        return GotNavMeshPositionResult ? p : pos;
    }

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        // The stub ignores enemyNumber, so enemyType must not be null. When enemyType is null, the
        // game's version takes the enemy from the current level's list at that index instead.
        GameObject go = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        go.SetActive(true);
        NetworkObject o = go.GetComponent<NetworkObject>();
        o.Spawn(true);
        go.GetComponent<EnemyAI>().enemyType = enemyType;
        return o;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        private const float Gravity = 38f;

        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public CauseOfDeath causeOfDeath;
        public int health = 100;
        public bool criticallyInjured;
        public bool bleedingHeavily;
        public float movementSpeed = 4.6f;
        public float sprintMeter = 1f;
        public bool isSprinting;
        public bool isExhausted;
        public float jumpForce = 13f;
        public float fallValue;
        public float fallValueUncapped;
        public bool isJumping;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public bool isInsideFactory;
        public float averageVelocity;
        public Vector3 velocityLastFrame;
        public bool inSpecialInteractAnimation;
        public bool isTypingChat;
        public bool isClimbingLadder;
        public bool inTerminalMenu;
        public int currentSuitID;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Transform localItemHolder;
        public AudioSource movementAudio;
        public Animator playerBodyAnimator;
        public ParticleSystem beamOutParticle;
        public QuickMenuManager quickMenuManager;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public DeadBodyInfo deadBody;
        public EnemyAI redirectToEnemy;
        public AudioReverbTrigger currentAudioTrigger;
        /// <summary>Stand-in for the move input: where the player walks to.</summary>
        public Vector3? walkTarget;

        private bool IsLocal => StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController == this;

        // The local player walks, sprints and falls; others are moved by the network.
        private void Update()
        {
            if (!IsLocal || isPlayerDead) return;
            float dt = Time.deltaTime;
            Vector3 pos = transform.position;
            if (walkTarget.HasValue)
            {
                Vector3 to = walkTarget.Value - pos;
                to.y = 0f;
                float step = movementSpeed * (isSprinting ? 2.25f : 1f) * dt;
                if (to.magnitude <= step)
                {
                    pos += to;
                    walkTarget = null;
                }
                else
                {
                    pos += to.normalized * step;
                }
            }

            if (isSprinting)
            {
                sprintMeter = Mathf.Max(0f, sprintMeter - dt / 8f);
                if (sprintMeter <= 0f)
                {
                    isExhausted = true;
                    isSprinting = false;
                }
            }
            else
            {
                sprintMeter = Mathf.Min(1f, sprintMeter + dt / 15f);
                if (sprintMeter > 0.3f) isExhausted = false;
            }

            float ground = Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 100f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ? hit.point.y : pos.y;
            if (fallValue > 0f || pos.y > ground + 0.001f)
            {
                thisController.isGrounded = false;
                pos.y += fallValue * dt;
                fallValue -= Gravity * dt;
                fallValueUncapped = fallValue;
                if (pos.y <= ground)
                {
                    pos.y = ground;
                    fallValue = fallValueUncapped = 0f;
                    thisController.isGrounded = true;
                }
            }
            transform.position = pos;
        }

        private void LateUpdate()
        {
            if (IsLocal) StartOfRound.Instance.SendPlayerState(this);
        }

        /// <summary>The jump input: only from the ground and not while a jump is winding up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed()
        {
            if (isPlayerDead || !isPlayerControlled || isJumping || !thisController.isGrounded) return;
            isJumping = true;
            StartCoroutine(JumpWindUp());
        }

        private IEnumerator JumpWindUp()
        {
            yield return new WaitForSeconds(0.15f);
            isJumping = false;
            fallValue = fallValueUncapped = jumpForce;
            thisController.isGrounded = false;
        }

        /// <summary>
        /// Prints a line and plays no sound, unlike the game, which plays the jump clip on the
        /// player's movement audio.
        /// </summary>
        public void PlayJumpAudio() => System.Console.WriteLine("[Game] " + playerUsername + " jump sound");

        public bool AllowPlayerDeath()
            => StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase && !StartOfRound.Instance.shipIsLeaving;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
                                 int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            health = Mathf.Max(0, health - damageNumber);
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, true);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
                               int deathAnimation = 0, Vector3 positionOffset = default)
        {
            // The stub ignores bodyVelocity, deathAnimation and positionOffset. The game uses them
            // to throw the body, pick the death animation and place the body.
            if (isPlayerDead || !AllowPlayerDeath()) return;
            Die(causeOfDeath, spawnBody);
        }

        internal void Die(CauseOfDeath cause, bool spawnBody)
        {
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            causeOfDeath = cause;
            Hold(null);
            System.Console.WriteLine("[Game] " + playerUsername + " died: " + cause);
            if (!spawnBody) return;
            // The body here is a bare GameObject carrying only DeadBodyInfo, with no ragdoll, mesh
            // or physics. The game spawns a ragdoll prefab instead.
            var body = new GameObject("Body of " + playerUsername);
            body.transform.position = transform.position;
            deadBody = body.AddComponent<DeadBodyInfo>();
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.eulerAngles = new Vector3(0f, rot, 0f);
            System.Console.WriteLine("[Game] " + playerUsername + " teleported to " + pos);
        }

        /// <summary>Stand-in for picking an item up: it goes into a free slot and the hand.</summary>
        public bool Grab(GrabbableObject item)
        {
            int slot = System.Array.FindIndex(ItemSlots, s => s == null);
            if (slot < 0 || item == null || item.playerHeldBy != null) return false;
            currentItemSlot = slot;
            Hold(item);
            if (movementAudio != null) movementAudio.PlayOneShot(item.itemProperties.grabSFX);
            return true;
        }

        // Puts an item in the current slot's hand, or empties it.
        internal void Hold(GrabbableObject item)
        {
            GrabbableObject old = currentlyHeldObjectServer;
            if (old != null && old.playerHeldBy == this)
            {
                old.playerHeldBy = null;
                old.parentObject = null;
                old.isHeld = false;
            }
            ItemSlots[currentItemSlot] = currentlyHeldObjectServer = item;
            if (item == null) return;
            item.playerHeldBy = this;
            item.parentObject = localItemHolder;
            item.isHeld = true;
            if (item.NetworkObject != null) item.NetworkObject.ChangeOwnership(actualClientId);
        }

        public void DespawnHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            Hold(null);
            item.NetworkObject.Despawn();
        }

        public void RandomizeBloodRotationAndScale(Transform blood)
        {
            // Despite the name, this stub only scales the blood and leaves its rotation as it was.
            float size = Random.Range(0.6f, 1.1f);
            blood.localScale = new Vector3(size, size, Random.Range(0.9f, 1.1f));
        }
    }
}
