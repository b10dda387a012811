// Stand-in for the game that loads the plug-in, which can't be had here: its entity, player, health and item
// types, an enemy's AI that can be stunned, and the content that the plug-in finds by name (AiDirector,
// AiAttackAction, Fairy, Seagull, Dog, the stamina component, the enemy data asset, MMF_Player). The game's types
// live in the global namespace, as src/ uses them. Only what src/ and the example call, doing what their names say.
// Players are kept in step between processes as the game keeps them, with named messages of its own.
using System;
using System.Collections.Generic;
using System.Linq;
using RootMotion.Dynamics;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.VFX;

public class HealthBase : MonoBehaviour
{
    public float maxHealth = 100f;
    public float currentHealth = 100f;

    public void TakeDamage(float amount) { currentHealth = Mathf.Max(0f, currentHealth - amount); }
    public void Kill() { currentHealth = 0f; }
}

public class GameEntityBase : NetworkBehaviour
{
    private const float RagdollSeconds = 2f;

    public HealthBase healthBase;
    private float ragdollUntil;

    public bool IsDead => healthBase != null && healthBase.currentHealth <= 0f;
    public bool IsRagdolled => Time.time < ragdollUntil;
    public Quaternion Rotation => transform.rotation;
    public Vector3 Center => Position + Vector3.up * 0.5f;

    // Where the entity's body is: its first Rigidbody, or its own object.
    public Vector3 Position
    {
        get
        {
            Rigidbody body = Body;
            return body != null ? body.position : transform.position;
        }
    }

    protected Rigidbody Body => GetComponentInChildren(typeof(Rigidbody), false) as Rigidbody;

    public void OnReceiveVelocity(Vector3 velocity)
    {
        Rigidbody body = Body;
        if (body != null) body.linearVelocity = velocity;
    }

    public virtual void ForceRagdoll() { ragdollUntil = Time.time + RagdollSeconds; }
}

public class Puppet : MonoBehaviour
{
    public PuppetMaster puppetMaster;

    public PuppetMaster.State state
    {
        get
        {
            GameEntityBase entity = GetComponentInParent(typeof(GameEntityBase)) as GameEntityBase;
            return entity != null && (entity.IsRagdolled || entity.IsDead) ? PuppetMaster.State.Dead : PuppetMaster.State.Alive;
        }
    }
}

// Each frame a peer sends its local player's place (the body's position), velocity and facing (the root's yaw);
// the host applies a client's to its copy and passes it on to the other clients, and sends each player's current
// health to the clients. A ragdoll or a push that the host gives a client's player takes effect where it is owned.
public class PlayerNetworking : GameEntityBase
{
    private const string StateMessage = "GamePlayerState", HealthMessage = "GamePlayerHealth";
    private const string RagdollMessage = "GamePlayerRagdoll", VelocityMessage = "GamePlayerVelocity";

    private static CustomMessagingManager registeredOn;

    public Puppet Puppet;
    public Transform handController;

    public bool IsLocalPlayer => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

    public override void ForceRagdoll()
    {
        base.ForceRagdoll();
        SendToOwner(RagdollMessage, w => { });
    }

    public void AddVelocityRpc(Vector3 velocity)
    {
        OnReceiveVelocity(velocity);
        SendToOwner(VelocityMessage, w => w.WriteValueSafe(velocity));
    }

    private void Update()
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsListening) return;
        if (registeredOn != net.CustomMessagingManager)
        {
            registeredOn = net.CustomMessagingManager;
            registeredOn.RegisterNamedMessageHandler(StateMessage, OnStateReceived);
            registeredOn.RegisterNamedMessageHandler(HealthMessage, OnHealthReceived);
            registeredOn.RegisterNamedMessageHandler(RagdollMessage, (sender, reader) => ReadPlayer(reader)?.ForceRagdoll());
            registeredOn.RegisterNamedMessageHandler(VelocityMessage, OnVelocityReceived);
        }
        if (IsLocalPlayer) SendState(net.IsServer ? ClientsBut(OwnerClientId) : new[] { NetworkManager.ServerClientId });
        if (net.IsServer && healthBase != null) Send(HealthMessage, ClientsBut(NetworkManager.ServerClientId), w => w.WriteValueSafe(healthBase.currentHealth));
    }

    // The host's clients, but one.
    private static IEnumerable<ulong> ClientsBut(ulong except) =>
        NetworkManager.Singleton.ConnectedIds().Where(id => id != NetworkManager.ServerClientId && id != except);

    private static PlayerNetworking ReadPlayer(FastBufferReader reader)
    {
        reader.ReadValueSafe(out ulong id);
        return FindObjectsByType<PlayerNetworking>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault(p => p.OwnerClientId == id);
    }

    private static void OnStateReceived(ulong sender, FastBufferReader reader)
    {
        PlayerNetworking player = ReadPlayer(reader);
        reader.ReadValueSafe(out Vector3 position);
        reader.ReadValueSafe(out Vector3 velocity);
        reader.ReadValueSafe(out float yaw);
        if (player == null || player.IsLocalPlayer) return;
        player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        player.Body.transform.position = position;
        player.OnReceiveVelocity(velocity);
        if (NetworkManager.Singleton.IsServer) player.SendState(ClientsBut(sender));
    }

    private static void OnHealthReceived(ulong sender, FastBufferReader reader)
    {
        PlayerNetworking player = ReadPlayer(reader);
        reader.ReadValueSafe(out float health);
        if (player != null) player.healthBase.currentHealth = health;
    }

    private static void OnVelocityReceived(ulong sender, FastBufferReader reader)
    {
        PlayerNetworking player = ReadPlayer(reader);
        reader.ReadValueSafe(out Vector3 velocity);
        if (player != null) player.AddVelocityRpc(velocity);
    }

    private void SendState(IEnumerable<ulong> to)
    {
        Rigidbody body = Body;
        Send(StateMessage, to, w =>
        {
            w.WriteValueSafe(body.position);
            w.WriteValueSafe(body.linearVelocity);
            w.WriteValueSafe(transform.rotation.eulerAngles.y);
        });
    }

    // The host's call on a client's player, carried to that client.
    private void SendToOwner(string name, Action<FastBufferWriter> write)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net != null && net.IsServer && !IsLocalPlayer) Send(name, new[] { OwnerClientId }, write);
    }

    // A message about this player (its owner's id first) to each of the peers.
    private void Send(string name, IEnumerable<ulong> peers, Action<FastBufferWriter> write)
    {
        using (FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp))
        {
            writer.WriteValueSafe(OwnerClientId);
            write(writer);
            foreach (ulong id in peers) NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(name, id, writer);
        }
    }
}

public class PlayerStamina : MonoBehaviour
{
    public float stamina;
    public float maxStamina = 100f;
}

public class EnemyAi : MonoBehaviour
{
    public float stunnedUntil;

    public void Stun(float seconds) { stunnedUntil = Time.time + seconds; }
}

public class StealableObject : MonoBehaviour
{
}

public class InteractableObject : MonoBehaviour
{
}

public class TaskListUI : MonoBehaviour
{
}

public class AiDirector : MonoBehaviour
{
    public class Entry
    {
        public string name;
        public GameObject prefab;
    }

    public List<Entry> entries = new List<Entry>();
}

public class EnemyData : ScriptableObject
{
    public GameObject prefab;
}

public class AiAttackAction : MonoBehaviour
{
    public List<string> attackTriggersRandom = new List<string>();
    public float hitDelay;
    public float cooldown;
    public float hitRadius;
    public float hitRange;
    public float knockback;
}

public class Fairy : MonoBehaviour
{
    public VisualEffect laserEyes;
    public Transform laserStart;
    public MoreMountains.Feedbacks.MMF_Player laserStartFeedback;
    public MoreMountains.Feedbacks.MMF_Player laserLoopFeedback;
    public float maxLaserDst;
    public LayerMask laserBlockLayers;
    public GameObject text;
}

public class Seagull : MonoBehaviour
{
}

public class Dog : MonoBehaviour
{
}

namespace MoreMountains.Feedbacks
{
    public class MMF_Player : MonoBehaviour
    {
        public bool IsPlaying { get; private set; }

        public void PlayFeedbacks() { IsPlaying = true; }
        public void StopFeedbacks() { IsPlaying = false; }
    }
}
