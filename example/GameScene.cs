// The host's part: the stand-in game's scene (blank placeholders, no art), BepInEx's loading of the plug-in, the
// network start, and a status report. The tests use this same scene.
using System;
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Feedbacks;
using RootMotion.Dynamics;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.VFX;

namespace BelveVex.Example
{
    /// <summary>
    /// Holds every object the scene builds so that tests and Status can reach them. Start fills it
    /// once, then the caller drives time with Frame or Frames. The local player is added by Start,
    /// and every other player by the network's connect callback.
    /// </summary>
    public class GameScene
    {
        /// <summary>
        /// Each Frame moves the engine clock on by this much, so one second of game time is 60
        /// calls to Engine.RunFrame.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        /// <summary>
        /// Metres along x between spots. Player n stands at x = 3n, and the first three enemies
        /// stand 1.6 m ahead (+z) of spots 0, 3 and 6.
        /// </summary>
        public const float SpotSpacing = 3f;

        public NetworkManager Network;
        public BrarerixPlugin Plugin;
        public Camera Camera;
        public PlayerNetworking LocalPlayer;
        /// <summary>
        /// Local and remote players in the order they were added. Entries are never removed, and
        /// Status skips destroyed ones.
        /// </summary>
        public readonly List<PlayerNetworking> Players = new List<PlayerNetworking>();
        /// <summary>
        /// BuildContent fills this once with the four scene enemies, and Status reports them in
        /// this order.
        /// </summary>
        public readonly List<GameEntityBase> Enemies = new List<GameEntityBase>();
        /// <summary>
        /// Character prefabs keyed by name, plus DogHouse. A second prefab under the same name
        /// replaces the first.
        /// </summary>
        public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        public HealthBase Crate;

        // Builds the scene, loads the plug-in as BepInEx does, and hosts or joins on address:port.
        public static GameScene Start(bool host, string address, ushort port)
        {
            GameScene scene = new GameScene();
            scene.Plugin = new GameObject("BepInEx_Manager").AddComponent<BrarerixPlugin>();
            // Content is built before the network so that the lookups below find Fairy, Seagull,
            // DogHouse and Dog; a missing name would throw KeyNotFoundException.
            scene.BuildContent();

            scene.Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            scene.Network.ConnectionAddress = address;
            scene.Network.ConnectionPort = port;
            // Only these four prefabs are registered with the network; the other characters exist
            // only as local prefabs.
            foreach (string name in new[] { "Fairy", "Seagull", "DogHouse", "Dog" })
            {
                scene.Network.NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = scene.Prefabs[name] });
            }
            // The network queues this callback and runs it in its Update on a later frame, for the
            // local id too. By then AddPlayer below has already added the local player, so the
            // check stops that id, or any repeated notice, from making a second player.
            scene.Network.OnClientConnectedCallback += id =>
            {
                if (scene.Players.All(p => p.OwnerClientId != id)) scene.AddPlayer(id);
            };
            // StartClient returns only after the host has sent this client its id, so
            // LocalClientId is valid on the next line. The host is 0, and clients get 1, 2 and so
            // on.
            if (host) scene.Network.StartHost();
            else scene.Network.StartClient();
            scene.LocalPlayer = scene.AddPlayer(scene.Network.LocalClientId);

            // The camera comes last because GameCamera.LateUpdate reads scene.LocalPlayer, which
            // is set just above.
            GameObject cam = new GameObject("Main Camera");
            scene.Camera = cam.AddComponent<Camera>();
            cam.AddComponent<GameCamera>().scene = scene;
            return scene;
        }

        /// <summary>
        /// Keys not listed count as released for this frame. A key listed on two calls in a row is
        /// "down" only on the first.
        /// </summary>
        public void Frame(params KeyCode[] keysHeld) => Engine.RunFrame(FrameTime, keysHeld);

        public void Frames(float seconds, params KeyCode[] keysHeld)
        {
            // The frame count is the rounded quotient: 0.5 s gives 30 frames, 0.01 s gives 1 (0.6
            // rounds up), and anything under about 0.0083 s gives none. The same keys stay held on
            // every one of those frames.
            for (int i = 0; i < Math.Round(seconds / FrameTime); i++) Frame(keysHeld);
        }

        /// <summary>
        /// The parent is set with worldPositionStays false, so x, y and z are offsets from the
        /// parent: Child(hips, "Spine", 0, 0.1f) puts the spine 0.1 m above the hips.
        /// </summary>
        private static GameObject Child(GameObject parent, string name, float x = 0f, float y = 0f, float z = 0f)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = new Vector3(x, y, z);
            return go;
        }

        /// <summary>
        /// The setter runs after AddComponent returns. On an active object the engine has therefore
        /// already sent Awake without these values; on an inactive prefab, Awake waits until the
        /// object is activated or copied.
        /// </summary>
        private static T With<T>(GameObject go, Action<T> set = null) where T : Component
        {
            T c = go.AddComponent<T>();
            set?.Invoke(c);
            return c;
        }

        // A humanoid skeleton (bones named as HumanBodyBones) with a skinned mesh; returns the Hips.
        private static GameObject Skeleton(GameObject model)
        {
            // Heights add up along the chain: Hips at 0.5, Spine at 0.6, Chest at 0.75, Neck at
            // 0.9 and Head at 1.0 above the model.
            GameObject hips = Child(model, "Hips", 0f, 0.5f);
            GameObject chest = Child(Child(hips, "Spine", 0f, 0.1f), "Chest", 0f, 0.15f);
            Child(Child(chest, "Neck", 0f, 0.15f), "Head", 0f, 0.1f);
            foreach (string side in new[] { "Left", "Right" })
            {
                // Left limbs go to negative x: LeftUpperArm sits at -0.2 from the chest,
                // LeftLowerArm a further -0.16 across and 0.15 down, and LeftUpperLeg at -0.1 from
                // the hips.
                float x = side == "Left" ? -0.2f : 0.2f;
                Child(Child(Child(chest, side + "UpperArm", x), side + "LowerArm", x * 0.8f, -0.15f), side + "Hand", 0f, -0.15f, 0.05f);
                Child(Child(hips, side + "UpperLeg", x * 0.5f, -0.1f), side + "LowerLeg", 0f, -0.2f);
            }
            // The skinned mesh is on Body, a sibling of Hips directly under the model.
            // GetComponentInChildren on the model, or on a gnome body, therefore finds it.
            With<SkinnedMeshRenderer>(Child(model, "Body"));
            return hips;
        }

        /// <summary>
        /// The clip carries only a name. BrarerixSoundRelay.Init passes over looping sources, so
        /// the boombox music never enters its clip lists.
        /// </summary>
        private static AudioSource Sound(GameObject go, string clip, bool loop = false)
        {
            return With<AudioSource>(go, a => { a.clip = new AudioClip { name = clip }; a.loop = loop; });
        }

        // An enemy prefab, kept inactive as the game keeps its prefabs: a model with an Animator (a speed float and
        // its triggers, each playing the clip named as it), a skinned mesh, named clips, a stray cube, and the
        // enemy's physics (body, collider, a jointed tail).
        private GameObject Character(string name, string[] triggers, bool flying = false)
        {
            GameObject root = new GameObject(name);
            // The prefab is deactivated before any component is added, so no script on it is
            // awoken here. Each copy's scripts wake when that copy is active.
            root.SetActive(false);
            GameObject model = Child(root, "Model");
            // Parameters are ordered NormalizedSpeed, then Flying for flying characters, then one
            // trigger per name. Status prints them in that order.
            List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>
            {
                new AnimatorControllerParameter { name = "NormalizedSpeed", type = AnimatorControllerParameterType.Float }
            };
            if (flying) parameters.Add(new AnimatorControllerParameter { name = "Flying", type = AnimatorControllerParameterType.Bool });
            parameters.AddRange(triggers.Select(t => new AnimatorControllerParameter { name = t, type = AnimatorControllerParameterType.Trigger }));
            // There is one clip per trigger, named after it. Each clip carries a PlayVoice event
            // with index 0 (the name and argument of BrarerixSoundRelay.PlayVoice) and a Footstep
            // event.
            With<Animator>(model, a => a.runtimeAnimatorController = new RuntimeAnimatorController
            {
                name = name + "Controller",
                parameters = parameters.ToArray(),
                animationClips = triggers.Select(t => new AnimationClip
                {
                    name = t,
                    events = new[] { new AnimationEvent { functionName = "PlayVoice", intParameter = 0 }, new AnimationEvent { functionName = "Footstep" } }
                }).ToArray()
            });
            Skeleton(model);

            GameObject sounds = Child(root, "Sounds");
            // Clip names come from the lower-cased prefab name. Sealman gives sealman_voice_1,
            // sealman_voice_2, sealman_attack and sealman_punch_impact, which
            // BrarerixSoundRelay.Init sorts into 2 voice lines, 1 attack vocal and 1 punch impact.
            string low = name.ToLowerInvariant();
            Sound(sounds, low + "_voice_1");
            Sound(sounds, low + "_voice_2");
            Sound(sounds, low + "_attack");
            Sound(sounds, low + "_punch_impact");

            GameObject cube = Child(root, "Cube", 0f, 0.5f);
            With<MeshFilter>(cube, f => f.sharedMesh = new Mesh { name = "Cube" });
            With<MeshRenderer>(cube);
            With<Rigidbody>(root);
            With<Collider>(root);
            With<Joint>(Child(model, "Tail"));
            Prefabs[name] = root;
            return root;
        }

        /// <summary>
        /// The random trigger list uses the names given to Character, so each chosen trigger exists
        /// on that prefab's Animator. All three attackers share these timing and reach values.
        /// </summary>
        private static void Attack(GameObject prefab, params string[] triggers)
        {
            With<AiAttackAction>(prefab, a =>
            {
                a.attackTriggersRandom.AddRange(triggers);
                a.hitDelay = 0.3f;
                a.cooldown = 0.8f;
                a.hitRadius = 1.6f;
                a.hitRange = 1.8f;
                a.knockback = 18f;
            });
        }

        private void BuildContent()
        {
            // Only Brarerix gets the Boombox child. It hangs on the root rather than the model and
            // carries a looping music source.
            GameObject brarerix = Character("Brarerix", new[] { "Attack" });
            Attack(brarerix, "Attack");
            GameObject boombox = Child(brarerix, "Boombox", 0.3f, 0.8f);
            With<MeshFilter>(boombox, f => f.sharedMesh = new Mesh { name = "Boombox" });
            With<MeshRenderer>(boombox);
            Sound(boombox, "boombox_music", true);

            GameObject seal = Character("Sealman", new[] { "Slap" });
            GameObject fairy = Character("Fairy", new[] { "Attack" });
            // The eyes sit under the model at head height (1 m) and slightly forward. Find looks
            // only at direct children, which both Model and Text are.
            GameObject eyes = Child(fairy.transform.Find("Model").gameObject, "LaserEyes", 0f, 1f, 0.1f);
            // The two feedback players are separate components on one Feedbacks object, and the
            // Fairy holds each through its own field.
            GameObject feedbacks = Child(fairy, "Feedbacks");
            With<Fairy>(fairy, f =>
            {
                f.laserEyes = With<VisualEffect>(eyes);
                f.laserStart = eyes.transform;
                f.laserStartFeedback = With<MMF_Player>(feedbacks);
                f.laserLoopFeedback = With<MMF_Player>(feedbacks);
                f.maxLaserDst = 14f;
                // -1 sets every bit of the mask.
                f.laserBlockLayers = -1;
                f.text = Child(fairy, "Text", 0f, 1.5f);
            });
            With<Canvas>(fairy.transform.Find("Text").gameObject);

            // Seagull is the only flying character, so only its Animator has the Flying bool.
            With<Seagull>(Character("Seagull", new[] { "Attack", "Peck" }, true));
            Character("Bibi", new[] { "Grab", "Tie" });
            GameObject redcap = Character("Redcap", new[] { "Attack", "Kick" });
            Attack(redcap, "Attack", "Kick");
            GameObject cannon = Character("RedcapCannon", new[] { "Fire" });
            GameObject boar = Character("Boar", new[] { "Charge" });
            Attack(boar, "Charge");
            With<Dog>(Character("Dog", new[] { "Bite", "Jump" }));
            // DogHouse is not a Character: it is an inactive object with only a renderer, kept in
            // Prefabs so the network registration above can find it.
            GameObject dogHouse = new GameObject("DogHouse");
            dogHouse.SetActive(false);
            With<MeshRenderer>(dogHouse);
            Prefabs["DogHouse"] = dogHouse;

            // The director lists four of the prefabs by name; Sealman, Fairy, Seagull, Bibi and
            // Dog are not among them.
            With<AiDirector>(new GameObject("AiDirector"), d =>
            {
                d.entries.Add(new AiDirector.Entry { name = "Brarerix", prefab = brarerix });
                d.entries.Add(new AiDirector.Entry { name = "RedcapCannon", prefab = cannon });
                d.entries.Add(new AiDirector.Entry { name = "Redcap", prefab = redcap });
                d.entries.Add(new AiDirector.Entry { name = "Boar", prefab = boar });
            });
            new EnemyData { name = "SealmanData", prefab = seal };

            // An enemy before each of the first three spots, and one 5.5 m to the left of the host's spot: where the
            // Dog's lunge lands its hit when the host turns that way, off the Fairy's beam from the spot to the crate.
            for (int i = 0; i < 4; i++)
            {
                GameObject enemy = new GameObject("Enemy_" + i);
                // Enemy_0 stands at (0, 0, 1.6), Enemy_1 at (3, 0, 1.6), Enemy_2 at (6, 0, 1.6)
                // and Enemy_3 at (-5.5, 0, 0).
                enemy.transform.position = i < 3 ? new Vector3(i * SpotSpacing, 0f, 1.6f) : new Vector3(-5.5f, 0f, 0f);
                With<Rigidbody>(enemy);
                With<Collider>(enemy);
                With<EnemyAi>(enemy);
                // Health lives on the enemy object itself and is linked through healthBase, which
                // Status reads.
                Enemies.Add(With<GameEntityBase>(enemy, e => e.healthBase = With<HealthBase>(enemy)));
            }
            GameObject crate = new GameObject("Crate");
            // The crate stands 8 m ahead of the host's spot and 1 m up. It has a collider and
            // health but no Rigidbody.
            crate.transform.position = new Vector3(0f, 1f, 8f);
            With<Collider>(crate);
            Crate = With<HealthBase>(crate);
        }

        // A gnome player at its id's spot: the body (held by handController, with a held item) under the
        // Controller, health, stamina at a quarter, the task list and the ragdoll puppet.
        public PlayerNetworking AddPlayer(ulong id)
        {
            GameObject root = new GameObject("Player_" + id);
            // The id times 3 gives the spot, so client 2 stands at x = 6.
            root.transform.position = new Vector3(id * SpotSpacing, 0f, 0f);
            // Status finds this object by the exact name Controller and reports its Rigidbody's
            // velocity as the player's.
            GameObject controller = Child(root, "Controller");
            With<Rigidbody>(controller);
            GameObject body = Child(controller, "GnomeBody");
            // handController points at this body, so GnomeHead reads this Animator and Status
            // looks for the gnome's skinned mesh under it.
            With<Animator>(body);
            GameObject hips = Skeleton(body);
            // This kinematic hips body is the puppet's only muscle.
            Rigidbody hipsBody = With<Rigidbody>(hips, r => r.isKinematic = true);
            GameObject item = Child(body, "HeldItem", 0.25f, 0.7f, 0.2f);
            With<StealableObject>(item);
            With<MeshRenderer>(item);
            With<PlayerStamina>(root, s => s.stamina = s.maxStamina / 4f);
            With<TaskListUI>(Child(root, "TaskList", 0.3f, 0.9f, 0.4f));
            GameObject puppet = Child(root, "Puppet");
            PuppetMaster master = With<PuppetMaster>(puppet, m => m.muscles = new[] { new Muscle { rigidbody = hipsBody } });

            // The setter links the health, the Puppet and the body made above. OwnerClientId comes
            // from the id argument, not from the network.
            PlayerNetworking player = With<PlayerNetworking>(root, p =>
            {
                p.OwnerClientId = id;
                p.handController = body.transform;
                p.healthBase = With<HealthBase>(root);
                p.Puppet = With<Puppet>(puppet, pp => pp.puppetMaster = master);
            });
            // There is no duplicate check here, so a repeat call for one id adds a second player;
            // the connect callback checks before calling.
            Players.Add(player);
            return player;
        }

        /// <summary>
        /// Throws when handController has no Animator; every player built by AddPlayer has one.
        /// </summary>
        public static Transform GnomeHead(PlayerNetworking player) => player.handController.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head);

        /// <summary>
        /// Searches every live object, inactive ones included, by name. Player 1 matches
        /// CustomSkin_&lt;anything&gt;_1 but not a name ending _11. It returns the first match in
        /// creation order, or null when nothing matches.
        /// </summary>
        public static GameObject Model(PlayerNetworking player) =>
            Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>()
                .FirstOrDefault(g => g.name.StartsWith("CustomSkin_") && g.name.EndsWith("_" + player.OwnerClientId));

        /// <summary>
        /// Both values are rounded to whole numbers, so 74.6 of 100 reads 75/100.
        /// </summary>
        private static string Health(HealthBase h) => h.currentHealth.ToString("0") + "/" + h.maxHealth.ToString("0");

        /// <summary>
        /// The method is lazy: each line is built only when the caller reaches it, so it shows
        /// values at that moment. Players come first, then each enemy, then the crate.
        /// </summary>
        public IEnumerable<string> Status()
        {
            // The null test uses the engine's destroyed-object equality, so destroyed players are
            // skipped.
            foreach (PlayerNetworking p in Players.Where(p => p != null))
            {
                GameObject model = Model(p);
                // The gnome reads "shown" only when a skinned mesh under handController exists and
                // is enabled; with none at all it reads "hidden".
                string line = "player " + p.OwnerClientId + (p.IsLocalPlayer ? " (local)" : "") +
                    ": mode " + BrarerixPlugin.GetPlayerSkinMode(p.OwnerClientId) +
                    ", music " + (BrarerixPlugin.GetPlayerMusicEnabled(p.OwnerClientId) ? "on" : "off") +
                    ", model " + (model != null ? model.name + " at " + model.transform.position : "none") +
                    ", gnome " + (p.handController.GetComponentInChildren(typeof(SkinnedMeshRenderer), true) is Renderer r && r.enabled ? "shown" : "hidden") +
                    ", health " + Health(p.healthBase) +
                    ", stamina " + p.GetComponent<PlayerStamina>().stamina.ToString("0") +
                    ", puppet " + p.Puppet.state +
                    ", velocity " + ((Rigidbody)p.transform.Find("Controller").GetComponent(typeof(Rigidbody))).linearVelocity;
                // The Animator and the VFX come from the custom model, not the gnome, and both are
                // null when there is no model.
                Animator anim = model != null ? (Animator)model.GetComponentInChildren(typeof(Animator), true) : null;
                if (anim != null && anim.runtimeAnimatorController != null)
                {
                    // Floats print to two decimals, and every other type is read with GetBool, so
                    // triggers print True or False, e.g. "animator NormalizedSpeed=0.50
                    // Attack=False".
                    line += ", animator" + (anim.enabled ? "" : " (stopped)") + " " + string.Join(" ", anim.parameters.Select(a =>
                        a.name + "=" + (a.type == AnimatorControllerParameterType.Float ? anim.GetFloat(a.name).ToString("0.00") : anim.GetBool(a.name).ToString())));
                }
                VisualEffect laser = model != null ? (VisualEffect)model.GetComponentInChildren(typeof(VisualEffect), true) : null;
                // The beam's End vector is read only while the effect is playing.
                if (laser != null) line += ", laser VFX " + (laser.playing ? "on, end " + laser.GetVector3("End") : "off");
                if (p.IsLocalPlayer)
                {
                    // Only the local player's line adds the camera and task-list positions.
                    line += ", camera " + Camera.transform.position + ", task list " + ((Component)p.GetComponentInChildren(typeof(TaskListUI), true)).transform.position;
                }
                yield return line;
            }
            foreach (GameEntityBase e in Enemies)
            {
                EnemyAi ai = e.GetComponent<EnemyAi>();
                // An enemy is listed as stunned while its AI's stunnedUntil is still ahead of the
                // engine clock.
                yield return "enemy " + e.name + ": at " + e.Position + ", health " + Health(e.healthBase) +
                    (e.IsRagdolled ? ", ragdolled" : "") + (ai.stunnedUntil > Time.time ? ", stunned" : "") +
                    ", velocity " + e.GetComponent<Rigidbody>().linearVelocity;
            }
            yield return "crate: health " + Health(Crate);
        }
    }

    // The game's camera: at the local gnome's head each frame, before the plug-in's handler moves it.
    public class GameCamera : MonoBehaviour
    {
        public GameScene scene;

        private void LateUpdate()
        {
            // LocalPlayer is set in Start before this camera exists, so every frame moves the
            // camera to that gnome's head.
            if (scene.LocalPlayer != null) transform.position = GameScene.GnomeHead(scene.LocalPlayer).position;
        }
    }
}
