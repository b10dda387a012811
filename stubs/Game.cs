// Stand-in for the game that loads the plug-in, which can't be had here: its entity, player, health and item
// types, an enemy's AI that can be stunned, and the content that the plug-in finds by name (AiDirector,
// AiAttackAction, Fairy, Seagull, Dog, the stamina component, the enemy data asset, MMF_Player). The game's types
// live in the global namespace, as src/ uses them. Only what src/ and the example call, doing what their names say.
using System.Collections.Generic;
using RootMotion.Dynamics;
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

    private Rigidbody Body => GetComponentInChildren(typeof(Rigidbody), false) as Rigidbody;

    public void OnReceiveVelocity(Vector3 velocity)
    {
        Rigidbody body = Body;
        if (body != null) body.linearVelocity = velocity;
    }

    public void ForceRagdoll() { ragdollUntil = Time.time + RagdollSeconds; }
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

public class PlayerNetworking : GameEntityBase
{
    public Puppet Puppet;
    public Transform handController;

    public bool IsLocalPlayer => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

    public void AddVelocityRpc(Vector3 velocity) { OnReceiveVelocity(velocity); }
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
