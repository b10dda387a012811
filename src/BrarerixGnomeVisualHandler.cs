/*
 * Swaps a player's gnome body for an instantiated creature model and drives that model, the camera
 * and mode-specific abilities every frame. SetSkinMode is the entry point: a non-zero mode spawns
 * a copy of the prefab, strips its physics and scripts, reads attack and laser settings from it by
 * reflection, hides the gnome renderers and scales max health. Update turns local input into
 * attacks, the laser, grabs and lunges and sends them through BrarerixPlugin network calls.
 * LateUpdate puts the model on the synced player position, mirrors the ragdoll pose and feeds
 * animator speed. The static Execute methods run only on the host, pick targets from all
 * GameEntityBase objects and apply damage, knockback, ragdoll and grab or tie state kept in static
 * tables.
 */
using System;
using System.Reflection;
using System.Collections;
using UnityEngine;
using Unity.Netcode;

namespace BelveVex
{
    /// <summary>
    /// The high execution order makes this component's LateUpdate run after scripts with a lower
    /// order, so the camera position, the model pose and the task list placement it writes are not
    /// overwritten later in the same frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class BrarerixGnomeVisualHandler : MonoBehaviour
    {
        /// <summary>
        /// Player this handler skins. It is set on every SetSkinMode call, and most methods return
        /// early while it is null.
        /// </summary>
        private PlayerNetworking targetPlayer;
        /// <summary>
        /// Source of the local player's position: the root child named Controller when it exists,
        /// otherwise the player's own transform.
        /// </summary>
        private Transform controllerTransform;
        /// <summary>
        /// Rigidbody whose velocity the seagull lift and the dog lunge overwrite. It is searched on
        /// the controller first, then anywhere under the player.
        /// </summary>
        private Rigidbody playerRigidbody;
        /// <summary>
        /// Live instance of the skin prefab. While a mode is set, a null value makes Update and
        /// LateUpdate spawn it again from activePrefab.
        /// </summary>
        private GameObject visualRoot;
        /// <summary>
        /// Prefab kept so the model can be rebuilt with the same mode and scale if visualRoot
        /// disappears.
        /// </summary>
        private GameObject activePrefab;
        /// <summary>
        /// Every renderer of the instance, collected once after spawning;
        /// EnsureVisualModelAliveAndVisible re-enables them each frame.
        /// </summary>
        private Renderer[] visualModelRenderers;
        /// <summary>
        /// Scale applied to the instance, and multiplier for every height and forward offset
        /// measured on the model.
        /// </summary>
        private float modelScale = 1f;
        /// <summary>
        /// 0 means the plain gnome with no skin. Any other value selects per-mode numbers for
        /// damage, health, camera offset and abilities.
        /// </summary>
        private int currentMode;
        /// <summary>
        /// Time.time until which IsPlayerRagdolledOrDead reports true even if the puppet is alive.
        /// ApplyEntityStun sets it on the stunned player's handler.
        /// </summary>
        private float forcedStunUntil;
        /// <summary>
        /// Ragdoll state from the previous LateUpdate, so animators are switched on or off only on
        /// a change and not every frame.
        /// </summary>
        private bool wasRagdolled;
        /// <summary>
        /// Camera that is moved to the model's head in first person. It is found lazily in
        /// ApplyHeadBoneCameraPosition.
        /// </summary>
        private Camera myCamera;
        /// <summary>
        /// Gnome renderers hidden while a skin is shown. Held stealable and interactable objects
        /// are left out of this list.
        /// </summary>
        private Renderer[] gnomeBodyRenderers;

        /// <summary>
        /// Task list transform found once for the local player. Its original local pose is stored
        /// so it can be put back when the skin ends.
        /// </summary>
        private Transform cachedTaskListTransform;
        private Vector3 originalTaskListLocalPos;
        private Quaternion originalTaskListLocalRot;
        /// <summary>
        /// True only while the task list has been moved. Restoring the pose only then keeps the
        /// original pose untouched when no move happened.
        /// </summary>
        private bool taskListOffsetApplied;

        /// <summary>
        /// Model position from the previous LateUpdate, used to derive the movement speed that
        /// drives the animators.
        /// </summary>
        private Vector3 lastWorldPos;
        /// <summary>
        /// Smoothed position for remote players. hasSmoothedRemotePos false forces the next read to
        /// snap, which a respawn or mode change needs.
        /// </summary>
        private Vector3 smoothedRemotePos;
        private bool hasSmoothedRemotePos;
        /// <summary>
        /// Animator speed value eased toward the measured speed so locomotion blends don't jump.
        /// </summary>
        private float smoothedSpeed;

        /// <summary>
        /// Every Animator in the instance, driven together so models split over several animators
        /// stay in step.
        /// </summary>
        private ArrayList allVisualAnimators = new ArrayList();
        /// <summary>
        /// Preferred animator: the first one with a controller. Humanoid bone lookups and the
        /// ragdoll mirror use it.
        /// </summary>
        private Animator visualAnim;
        /// <summary>
        /// Name of the main speed float, chosen in DetectAnimatorParameters. Its default is used
        /// when no float matches.
        /// </summary>
        private string speedFloatParam = "NormalizedSpeed";
        /// <summary>
        /// Every float parameter seen on any animator. UpdateLocomotionAnimation writes a speed
        /// value to each of them.
        /// </summary>
        private ArrayList allSpeedFloatParams = new ArrayList();
        private bool hasFlyingBool = false;
        /// <summary>
        /// Trigger names an attack picks from, set per mode or read from the prefab's
        /// AiAttackAction.
        /// </summary>
        private string[] attackTriggers = new string[] { "Attack" };
        /// <summary>
        /// True when the triggers came from AiAttackAction, which stops DetectAnimatorParameters
        /// from replacing them with discovered triggers.
        /// </summary>
        private bool attackTriggersConfigured = false;
        /// <summary>
        /// Seconds between the attack animation and the hit message, the minimum wait between
        /// attacks, and the damage sent with each hit.
        /// </summary>
        private float attackHitDelay = 0.35f;
        private float attackCooldown = 0.9f;
        private float attackDamage = 40f;
        /// <summary>
        /// Head and hand transforms of the model, used for the camera, the task list, the laser
        /// origin and the chest fallback.
        /// </summary>
        private Transform headBone;
        private Transform rightHandBone;
        /// <summary>
        /// Gnome-to-model bone pairs copied during ragdoll. It stays empty unless both rigs are
        /// humanoid.
        /// </summary>
        private ArrayList boneMirrorPairs = new ArrayList();

        /// <summary>
        /// Relay added to the instance that plays voice, attack and impact sounds.
        /// </summary>
        private BrarerixSoundRelay soundRelay;
        /// <summary>
        /// Looping music sources kept in mode 1, muted or resumed by SetBoomboxMusicState.
        /// </summary>
        private ArrayList boomboxAudioSources = new ArrayList();
        /// <summary>
        /// Attack shape and knockback read from AiAttackAction. ExecuteServerHit reads them through
        /// the attacker's handler on the host.
        /// </summary>
        private float cachedAttackRadius = 1.6f;
        private float cachedAttackRange = 1.8f;
        private float cachedKnockbackForce = 16f;

        // FAIRY laser
        private Component fairyLaserEyesVfx;
        /// <summary>
        /// Play, Stop and SetVector3 found by reflection on the laser eye component's own type, so
        /// the effect is driven without a compile-time reference to that type.
        /// </summary>
        private MethodInfo vfxPlayMethod;
        private MethodInfo vfxStopMethod;
        private MethodInfo vfxSetVector3Method;
        /// <summary>
        /// Laser origin and the two feedback players read from the prefab's Fairy component.
        /// </summary>
        private Transform fairyLaserStart;
        private Component fairyLaserStartFeedback;
        private Component fairyLaserLoopFeedback;
        /// <summary>
        /// Laser length cap. It is replaced only by a prefab value above 0.5.
        /// </summary>
        private float fairyMaxLaserDst = 14f;
        /// <summary>
        /// -1 sets every bit, so by default the laser raycasts hit all layers.
        /// </summary>
        private LayerMask fairyLaserBlockLayers = -1;
        /// <summary>
        /// Guards Start and Stop so effects and network messages fire once per change, not every
        /// frame.
        /// </summary>
        private bool isFiringLaser = false;
        /// <summary>
        /// World point the beam ends at: set from local aim, or from SetRemoteLaserState for other
        /// players.
        /// </summary>
        private Vector3 currentLaserTargetPos = Vector3.zero;
        /// <summary>
        /// Next times the local laser may send its state (every 0.05 s) and the host may apply beam
        /// damage (every 0.15 s).
        /// </summary>
        private float nextLaserNetSyncTime = 0f;
        private float nextLaserDamageTickTime = 0f;

        /// <summary>
        /// Stamina owner and its members, found by name once. Field and property are both kept
        /// because either may exist.
        /// </summary>
        private Component cachedStaminaComp;
        private FieldInfo cachedCurStaminaField;
        private FieldInfo cachedMaxStaminaField;
        private PropertyInfo cachedCurStaminaProp;
        private PropertyInfo cachedMaxStaminaProp;

        // Voice, DOG lunge and attack cooldowns
        private float nextAmbientVoiceTime = 0f;
        /// <summary>
        /// Lunge and standard attack use separate timers, so a lunge does not delay the next R
        /// attack.
        /// </summary>
        private float nextDogLungeTime = 0f;
        private float nextAttackTime = 0f;

        // BIBI server-authoritative grab and tie targets
        private static Hashtable bibiGrabbedTargets = new Hashtable();
        /// <summary>
        /// Static, so every handler and the static server methods share them. The grab table is
        /// keyed by the grabber's client id and the tie table by the tied entity, whose value is
        /// the Time.time the tie ends.
        /// </summary>
        private static Hashtable bibiTiedTimers = new Hashtable();

        /// <summary>
        /// Maps one gnome bone to one model bone. rotOffset is the rotation that turns the source's
        /// world rotation into the target's, captured at spawn.
        /// </summary>
        private struct BoneMirrorPair
        {
            public Transform sourceBone;
            public Transform targetBone;
            public Quaternion rotOffset;
        }

        /// <summary>
        /// Both switches between skins and a repeat call with the same mode arrive here. Mode 0
        /// tears down only if a skin was active; a repeat of the same mode with a live model just
        /// makes sure it is shown; any other case rebuilds the model.
        /// </summary>
        public void SetSkinMode(PlayerNetworking player, int mode, GameObject prefab, float scale)
        {
            targetPlayer = player;

            if (mode == 0)
            {
                if (currentMode != 0)
                {
                    // Teardown order matters: the laser stops and the task list is restored while
                    // visualRoot and the bones still exist, and the grab entry is dropped so the
                    // host stops pulling a target for this player.
                    StopFairyLaser();
                    UpdateTaskListHeight(false);
                    if (player != null && bibiGrabbedTargets.ContainsKey(player.OwnerClientId)) bibiGrabbedTargets.Remove(player.OwnerClientId);
                    currentMode = 0;
                    activePrefab = null;
                    visualModelRenderers = null;
                    hasSmoothedRemotePos = false;
                    forcedStunUntil = 0f;
                    wasRagdolled = false;
                    boomboxAudioSources.Clear();
                    boneMirrorPairs.Clear();
                    // The gnome is shown again and health reset only after the model is gone, so
                    // the player never shows no body at all.
                    if (visualRoot != null) { UnityEngine.Object.Destroy(visualRoot); visualRoot = null; }
                    SetGnomeVisibility(true);
                    UpdateHealthMultiplier(1f);
                }
                return;
            }

            // Same mode with a live model: no respawn, which keeps animator state and playing
            // music going when SetSkinMode is called again.
            if (currentMode == mode && visualRoot != null)
            {
                if (!visualRoot.activeSelf) visualRoot.SetActive(true);
                SetGnomeVisibility(false);
                return;
            }

            SpawnVisualInstance(player, mode, prefab, scale);
        }

        /// <summary>
        /// Moves the task list onto the model for the local player while raise is true and
        /// visualRoot exists; otherwise puts the saved local pose back once. LateUpdate calls it
        /// every frame, so the placement follows the hand.
        /// </summary>
        private void UpdateTaskListHeight(bool raise)
        {
            if (targetPlayer == null || !targetPlayer.IsLocalPlayer) return;

            // The search runs only until a transform is found. The type is matched by name under
            // the player's root first, then found by type anywhere in the scene.
            if (cachedTaskListTransform == null)
            {
                // Find TaskListUI by type name
                foreach (MonoBehaviour mb in targetPlayer.transform.root.GetComponentsInChildren(typeof(MonoBehaviour), true))
                {
                    if (mb != null && mb.GetType().Name == "TaskListUI")
                    {
                        cachedTaskListTransform = mb.transform;
                        originalTaskListLocalPos = cachedTaskListTransform.localPosition;
                        originalTaskListLocalRot = cachedTaskListTransform.localRotation;
                        break;
                    }
                }

                // Fallback: search the scene
                if (cachedTaskListTransform == null)
                {
                    Component ui = UnityEngine.Object.FindAnyObjectByType(typeof(TaskListUI)) as Component;
                    if (ui != null)
                    {
                        cachedTaskListTransform = ui.transform;
                        originalTaskListLocalPos = cachedTaskListTransform.localPosition;
                        originalTaskListLocalRot = cachedTaskListTransform.localRotation;
                    }
                }
            }

            if (cachedTaskListTransform == null) return;

            // With no hand bone the list goes in front of the chest: 0.25 m under the head, or
            // 1.35 m times the scale above the root, then 0.45 m forward and 0.25 m to the left.
            if (raise && visualRoot != null)
            {
                // Place the task list at the right hand, or in front of the chest
                if (rightHandBone != null)
                {
                    // 0.12 m forward and 0.08 m up from the hand.
                    cachedTaskListTransform.position = rightHandBone.position + visualRoot.transform.forward * 0.12f + Vector3.up * 0.08f;
                }
                else
                {
                    Vector3 chestPos = headBone != null ? headBone.position - Vector3.up * 0.25f : visualRoot.transform.position + Vector3.up * (1.35f * modelScale);
                    cachedTaskListTransform.position = chestPos + visualRoot.transform.forward * 0.45f - visualRoot.transform.right * 0.25f;
                }
                taskListOffsetApplied = true;
            }
            else if (taskListOffsetApplied)
            {
                cachedTaskListTransform.localPosition = originalTaskListLocalPos;
                cachedTaskListTransform.localRotation = originalTaskListLocalRot;
                taskListOffsetApplied = false;
            }
        }

        /// <summary>
        /// Acts only in mode 1. Enabling unmutes and resumes from the paused position; Play is the
        /// fallback when UnPause does not start the source, for example one that never played.
        /// </summary>
        public void SetBoomboxMusicState(bool enabled)
        {
            if (currentMode != 1) return;
            for (int kk = 0; kk < boomboxAudioSources.Count; kk++)
            {
                AudioSource asrc = boomboxAudioSources[kk] as AudioSource;
                if (asrc == null) continue;
                if (enabled)
                {
                    asrc.mute = false;
                    if (!asrc.isPlaying)
                    {
                        asrc.UnPause();
                        if (!asrc.isPlaying) asrc.Play();
                    }
                }
                else
                {
                    asrc.mute = true;
                    if (asrc.isPlaying) asrc.Pause();
                }
            }
        }

        /// <summary>
        /// Treats the camera as third person when it is more than 0.85 m from the head, or more
        /// than 0.45 m behind it along the view axis. The Dot with -forward measures how far the
        /// camera sits back from the head.
        /// </summary>
        private bool IsThirdPersonCameraActive()
        {
            if (myCamera == null || visualRoot == null) return false;
            Vector3 headPos = headBone != null ? headBone.position : visualRoot.transform.position + Vector3.up * (1.5f * modelScale);
            if (Vector3.Distance(myCamera.transform.position, headPos) > 0.85f) return true;
            if (Vector3.Dot(myCamera.transform.position - headPos, -myCamera.transform.forward) > 0.45f) return true;
            return false;
        }

        /// <summary>
        /// Places the local camera at the model's head in first person. It is skipped when a
        /// third-person view is detected, so an orbit camera is not pulled into the head.
        /// </summary>
        private void ApplyHeadBoneCameraPosition()
        {
            if (targetPlayer == null || !targetPlayer.IsLocalPlayer || currentMode == 0 || visualRoot == null) return;
            if (myCamera == null) myCamera = Camera.main ?? UnityEngine.Object.FindAnyObjectByType(typeof(Camera)) as Camera;
            if (myCamera == null || IsThirdPersonCameraActive()) return;

            // Lowers the near clip plane to at most 0.05 so the model's own head geometry near the
            // lens is less likely to be cut off.
            if (myCamera.nearClipPlane > 0.05f) myCamera.nearClipPlane = 0.05f;

            // While ragdolled the camera follows the head bone, or a point above the player's
            // center, with no forward offset, because the model's forward no longer points along
            // the body.
            if (IsPlayerRagdolledOrDead())
            {
                if (headBone != null)
                    myCamera.transform.position = headBone.position + Vector3.up * 0.12f;
                else
                    myCamera.transform.position = targetPlayer.Center + Vector3.up * 0.25f;
                return;
            }

            Vector3 headPos = headBone != null ? headBone.position : visualRoot.transform.position + Vector3.up * (1.5f * modelScale);
            // Per-model forward offset so the camera sits in front of the model's head
            float forwardOffset = currentMode == 1 ? 0.38f :
                                  currentMode == 2 ? 0.65f :
                                  currentMode == 3 ? 0.50f :
                                  currentMode == 4 ? 0.48f :
                                  currentMode == 5 ? 0.45f :
                                  currentMode == 6 ? 0.42f :
                                  currentMode == 7 ? 0.68f : 0.62f;

            // Example: mode 2 at scale 1.5 puts the camera 0.65 × 1.5 = 0.975 m in front of the
            // head.
            myCamera.transform.position = headPos + visualRoot.transform.forward * (forwardOffset * modelScale);
        }

        /// <summary>
        /// Builds the model for a mode. The order is required: old state is cleared first, the
        /// Fairy fields are read before StripAllPhysicsAndAiComponents destroys MonoBehaviours,
        /// meshes are cleaned before renderers are collected, and animators are found before the
        /// parameter, bone and mirror steps that use them.
        /// </summary>
        private void SpawnVisualInstance(PlayerNetworking player, int mode, GameObject prefab, float scale)
        {
            if (prefab == null) return;

            StopFairyLaser();
            // The previous instance is destroyed first, so a mode switch never leaves two models.
            if (visualRoot != null) { UnityEngine.Object.Destroy(visualRoot); visualRoot = null; }
            currentMode = mode;
            activePrefab = prefab;
            modelScale = scale;
            hasSmoothedRemotePos = false;
            forcedStunUntil = 0f;
            wasRagdolled = false;
            // Damage per hit: 40 for mode 1, 35 for modes 7 and 8, 25 for every other mode.
            attackDamage = mode == 1 ? 40f : (mode == 7 || mode == 8 ? 35f : 25f);

            Transform gnomeController = player.transform.root.Find("Controller");
            controllerTransform = gnomeController != null ? gnomeController : player.transform;
            playerRigidbody = controllerTransform.GetComponent(typeof(Rigidbody)) as Rigidbody ?? player.GetComponentInChildren(typeof(Rigidbody), true) as Rigidbody;
            // hasSmoothedRemotePos was just cleared, so this read snaps to the current position,
            // and the first speed sample then starts from zero movement.
            lastWorldPos = GetSyncedPlayerPosition();

            // The first ambient voice line plays 6 to 14 s after spawning; later lines use a 9 to
            // 18 s gap.
            nextAmbientVoiceTime = UnityEngine.Time.time + UnityEngine.Random.Range(6f, 14f);

            // Gnome renderers are cached before the instance exists, so the model's own renderers
            // are never mixed into the hide list.
            CacheGnomeBodyOnly();
            CacheStaminaComponent();
            ExtractAiAttackActionSettings(prefab, mode);

            visualRoot = UnityEngine.Object.Instantiate(prefab);
            visualRoot.name = "CustomSkin_" + mode.ToString() + "_" + player.OwnerClientId.ToString();
            visualRoot.transform.position = GetSyncedPlayerPosition();
            visualRoot.transform.rotation = GetSyncedPlayerRotation();
            visualRoot.transform.localScale = Vector3.one * modelScale;

            // Bind the laser VFX and start point from the prefab's Fairy component
            if (mode == 3)
            {
                ExtractNativeFairyLaserComponents(visualRoot);
            }

            // Hide stray primitive meshes and boombox meshes
            CleanExtraMeshes(visualRoot, mode);

            // MonoBehaviours, joints, rigidbodies and colliders are removed so the copy is visual
            // only and cannot collide with or push the real player.
            StripAllPhysicsAndAiComponents(visualRoot, mode);

            allVisualAnimators.Clear();
            visualAnim = null;
            foreach (Animator anim in visualRoot.GetComponentsInChildren(typeof(Animator), true))
            {
                if (anim == null) continue;
                allVisualAnimators.Add(anim);
                if (visualAnim == null && anim.runtimeAnimatorController != null) visualAnim = anim;
            }
            // When no animator has a controller, the first one is kept so bone lookups still have
            // a target.
            if (visualAnim == null && allVisualAnimators.Count > 0) visualAnim = allVisualAnimators[0] as Animator;

            DetectAnimatorParameters(mode);
            FindHeadAndHandBones();
            BuildRagdollBoneMirror();

            boomboxAudioSources.Clear();
            // Every source is made fully 3D. Mode 1 keeps music-like sources as its boombox; in
            // every other case looping, music, taser, shock, stun and elec sources are silenced so
            // the copy makes no stray noise.
            foreach (AudioSource asrc in visualRoot.GetComponentsInChildren(typeof(AudioSource), true))
            {
                if (asrc == null) continue;
                asrc.spatialBlend = 1f;
                string clipStr = asrc.clip != null ? asrc.clip.name.ToLowerInvariant() : "";
                string sourceName = asrc.gameObject.name.ToLowerInvariant();
                // A source counts as music if it loops or its clip or object name mentions music
                // or boombox.
                bool isMusicFile = asrc.loop || clipStr.Contains("music") || clipStr.Contains("boombox") || sourceName.Contains("music") || sourceName.Contains("boombox");

                if (mode == 1 && isMusicFile && !clipStr.Contains("taser") && !clipStr.Contains("shock") && !clipStr.Contains("stun"))
                {
                    boomboxAudioSources.Add(asrc);
                    asrc.loop = true;
                    // The boombox starts muted and paused when the plugin reports that this
                    // player's music is off; SetBoomboxMusicState changes it later.
                    bool playerMusicEnabled = BrarerixPlugin.GetPlayerMusicEnabled(player.OwnerClientId);
                    asrc.mute = !playerMusicEnabled;
                    if (playerMusicEnabled)
                    {
                        if (!asrc.isPlaying) asrc.Play();
                    }
                    else
                    {
                        asrc.Pause();
                    }
                }
                else if (asrc.loop || clipStr.Contains("taser") || clipStr.Contains("shock") || clipStr.Contains("stun") || clipStr.Contains("elec") || isMusicFile || sourceName.Contains("taser") || sourceName.Contains("shock") || sourceName.Contains("stun"))
                {
                    asrc.Stop();
                    asrc.playOnAwake = false;
                    asrc.loop = false;
                }
            }

            foreach (Animator anim in allVisualAnimators)
            {
                if (anim == null) continue;
                anim.enabled = true;
                // Root motion is off because LateUpdate places visualRoot itself. AlwaysAnimate
                // keeps poses updating when a renderer is off screen, and Rebind resets animators
                // after components were removed.
                anim.applyRootMotion = false;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                anim.Rebind();
            }

            visualModelRenderers = visualRoot.GetComponentsInChildren(typeof(Renderer), true) as Renderer[];
            if (visualModelRenderers != null)
            {
                foreach (Renderer r in visualModelRenderers)
                {
                    if (r != null)
                    {
                        r.enabled = true;
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    }
                }
            }

            // Gnome renderers are hidden only after the model's renderers are enabled.
            SetGnomeVisibility(false);

            // Max health multiplier per mode: 2.0 for 1, 1.8 for 7, 1.4 for 6, 1.6 for 8, 1.5 for
            // 2 and 5, 1.3 for 3, and 1.2 for any other mode.
            float healthMult = mode == 1 ? 2.0f : (mode == 7 ? 1.8f : (mode == 6 ? 1.4f : (mode == 8 ? 1.6f : (mode == 2 || mode == 5 ? 1.5f : (mode == 3 ? 1.3f : 1.2f)))));
            UpdateHealthMultiplier(healthMult);
        }

        /// <summary>
        /// Pairs thirteen humanoid bones of the gnome and the model and stores their rotation
        /// difference at spawn. Later, target rotation = source rotation × offset reproduces the
        /// gnome's ragdoll pose on the model. It needs a PuppetMaster and humanoid avatars on both
        /// sides, otherwise the list stays empty.
        /// </summary>
        private void BuildRagdollBoneMirror()
        {
            boneMirrorPairs.Clear();
            if (targetPlayer == null || targetPlayer.Puppet == null || targetPlayer.Puppet.puppetMaster == null) return;
            if (visualAnim == null || !visualAnim.isHuman) return;

            Animator gnomeAnim = targetPlayer.GetComponentInChildren(typeof(Animator), true) as Animator;
            if (gnomeAnim == null || !gnomeAnim.isHuman) return;

            HumanBodyBones[] mirrorBones = new HumanBodyBones[] {
                HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.Neck, HumanBodyBones.Head,
                HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
                HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm,
                HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg,
                HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg
            };

            for (int i = 0; i < mirrorBones.Length; i++)
            {
                Transform srcBone = gnomeAnim.GetBoneTransform(mirrorBones[i]);
                Transform dstBone = visualAnim.GetBoneTransform(mirrorBones[i]);
                if (srcBone != null && dstBone != null)
                {
                    BoneMirrorPair p = new BoneMirrorPair();
                    p.sourceBone = srcBone;
                    p.targetBone = dstBone;
                    // Inverse(src) × dst is the offset such that src × offset = dst, so the
                    // model's spawn pose maps onto whatever pose the gnome takes later.
                    p.rotOffset = Quaternion.Inverse(srcBone.rotation) * dstBone.rotation;
                    boneMirrorPairs.Add(p);
                }
            }
        }

        private void SyncRagdollPoseFromGnome()
        {
            if (targetPlayer == null) return;

            RootMotion.Dynamics.PuppetMaster puppet = targetPlayer.Puppet != null ? targetPlayer.Puppet.puppetMaster : null;
            if (puppet != null && puppet.muscles != null && puppet.muscles.Length > 0 && puppet.muscles[0] != null && puppet.muscles[0].rigidbody != null)
            {
                Rigidbody hipsRb = puppet.muscles[0].rigidbody;
                // Lowered 0.35 m times the scale below the hips rigidbody so the model's feet sit
                // near the ground.
                visualRoot.transform.position = hipsRb.position - Vector3.up * (0.35f * modelScale);
                if (boneMirrorPairs.Count == 0)
                {
                    // Without bone pairs the whole model takes the hips rotation; with pairs the
                    // per-bone rotations below set the pose instead.
                    visualRoot.transform.rotation = hipsRb.rotation;
                }
            }
            else
            {
                visualRoot.transform.position = targetPlayer.Center - Vector3.up * 0.25f;
                visualRoot.transform.rotation = Quaternion.Euler(80f, GetSyncedPlayerRotation().eulerAngles.y, 0f);
                return;
            }

            if (boneMirrorPairs.Count > 0)
            {
                for (int i = 0; i < boneMirrorPairs.Count; i++)
                {
                    BoneMirrorPair p = (BoneMirrorPair)boneMirrorPairs[i];
                    if (p.sourceBone != null && p.targetBone != null)
                    {
                        p.targetBone.rotation = p.sourceBone.rotation * p.rotOffset;
                    }
                }

                // Pair 0 is Hips, the first entry of mirrorBones, whenever both rigs have a hips
                // bone. Copying its position keeps the model's pelvis on the gnome's.
                BoneMirrorPair root = (BoneMirrorPair)boneMirrorPairs[0];
                if (root.sourceBone != null && root.targetBone != null)
                {
                    root.targetBone.position = root.sourceBone.position;
                }
            }
        }

        /// <summary>
        /// Finds the first component under the player's root whose type name contains Stamina,
        /// Movement or Controller and that has a stamina field or a writable stamina property. It
        /// returns at once when a component is already cached, so the search runs once per handler,
        /// not once per spawn.
        /// </summary>
        private void CacheStaminaComponent()
        {
            if (targetPlayer == null || cachedStaminaComp != null) return;
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            Component[] comps = targetPlayer.transform.root.GetComponentsInChildren(typeof(MonoBehaviour), true);
            foreach (Component c in comps)
            {
                if (c == null) continue;
                Type t = c.GetType();
                if (t.Name.IndexOf("Stamina", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.Name.IndexOf("Movement", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.Name.IndexOf("Controller", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    FieldInfo cf = t.GetField("stamina", flags) ?? t.GetField("currentStamina", flags) ?? t.GetField("_stamina", flags) ?? t.GetField("_currentStamina", flags);
                    PropertyInfo cp = t.GetProperty("Stamina", flags) ?? t.GetProperty("CurrentStamina", flags) ?? t.GetProperty("stamina", flags);
                    if (cf != null || (cp != null && cp.CanWrite))
                    {
                        cachedStaminaComp = c;
                        cachedCurStaminaField = cf;
                        cachedCurStaminaProp = cp;
                        cachedMaxStaminaField = t.GetField("maxStamina", flags) ?? t.GetField("MaxStamina", flags) ?? t.GetField("_maxStamina", flags);
                        cachedMaxStaminaProp = t.GetProperty("MaxStamina", flags) ?? t.GetProperty("maxStamina", flags);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets current stamina to its maximum each frame in modes 3 and 4. The maximum falls back
        /// to 100 when it is missing or not positive. Members of a type other than float are
        /// skipped, and any reflection exception is swallowed so Update keeps running.
        /// </summary>
        private void RefillInfiniteStamina()
        {
            if (cachedStaminaComp == null) return;
            try
            {
                float maxVal = 100f;
                if (cachedMaxStaminaField != null && cachedMaxStaminaField.FieldType == typeof(float)) maxVal = (float)cachedMaxStaminaField.GetValue(cachedStaminaComp);
                else if (cachedMaxStaminaProp != null && cachedMaxStaminaProp.PropertyType == typeof(float)) maxVal = (float)cachedMaxStaminaProp.GetValue(cachedStaminaComp);
                if (maxVal <= 0f) maxVal = 100f;

                if (cachedCurStaminaField != null && cachedCurStaminaField.FieldType == typeof(float)) cachedCurStaminaField.SetValue(cachedStaminaComp, maxVal);
                else if (cachedCurStaminaProp != null && cachedCurStaminaProp.CanWrite && cachedCurStaminaProp.PropertyType == typeof(float)) cachedCurStaminaProp.SetValue(cachedStaminaComp, maxVal);
            }
            catch { }
        }

        /// <summary>
        /// Reads the laser setup from the first component named Fairy in the instance by private
        /// field name. Defaults are restored first, so a prefab without a Fairy leaves no laser
        /// parts from an earlier spawn.
        /// </summary>
        private void ExtractNativeFairyLaserComponents(GameObject root)
        {
            fairyLaserEyesVfx = null;
            fairyLaserStart = null;
            fairyLaserStartFeedback = null;
            fairyLaserLoopFeedback = null;
            fairyMaxLaserDst = 14f;

            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            Component[] comps = root.GetComponentsInChildren(typeof(MonoBehaviour), true);
            
            foreach (Component c in comps)
            {
                if (c == null || c.GetType().Name != "Fairy") continue;
                Type fairyType = c.GetType();

                FieldInfo fEyes = fairyType.GetField("laserEyes", flags);
                if (fEyes != null) fairyLaserEyesVfx = fEyes.GetValue(c) as Component;

                FieldInfo fStart = fairyType.GetField("laserStart", flags);
                if (fStart != null) fairyLaserStart = fStart.GetValue(c) as Transform;

                FieldInfo fStartFb = fairyType.GetField("laserStartFeedback", flags);
                if (fStartFb != null) fairyLaserStartFeedback = fStartFb.GetValue(c) as Component;

                FieldInfo fLoopFb = fairyType.GetField("laserLoopFeedback", flags);
                if (fLoopFb != null) fairyLaserLoopFeedback = fLoopFb.GetValue(c) as Component;

                FieldInfo fMaxDst = fairyType.GetField("maxLaserDst", flags);
                if (fMaxDst != null && fMaxDst.FieldType == typeof(float))
                {
                    float v = (float)fMaxDst.GetValue(c);
                    if (v > 0.5f) fairyMaxLaserDst = v;
                }

                FieldInfo fBlockLayers = fairyType.GetField("laserBlockLayers", flags);
                if (fBlockLayers != null && fBlockLayers.FieldType == typeof(LayerMask))
                {
                    fairyLaserBlockLayers = (LayerMask)fBlockLayers.GetValue(c);
                }

                // Hide the Fairy's text object
                FieldInfo fText = fairyType.GetField("text", flags);
                if (fText != null)
                {
                    object txtObj = fText.GetValue(c);
                    GameObject txtGo = txtObj as GameObject;
                    if (txtGo != null) txtGo.SetActive(false);
                    else if (txtObj is Component) ((Component)txtObj).gameObject.SetActive(false);
                }

                if (fairyLaserEyesVfx != null)
                {
                    // The eye effect object is activated now so Play works later without being
                    // blocked by an inactive object.
                    fairyLaserEyesVfx.gameObject.SetActive(true);
                    Type vfxType = fairyLaserEyesVfx.GetType();
                    vfxPlayMethod = vfxType.GetMethod("Play", flags, null, Type.EmptyTypes, null);
                    vfxStopMethod = vfxType.GetMethod("Stop", flags, null, Type.EmptyTypes, null);
                    vfxSetVector3Method = vfxType.GetMethod("SetVector3", flags, null, new Type[] { typeof(string), typeof(Vector3) }, null);
                }

                // Only the first Fairy component is used.
                break;
            }

            // Disable all canvases on the model
            Component[] canvases = root.GetComponentsInChildren(typeof(Canvas), true);
            // Every canvas of the instance is turned off, not only the Fairy text, so no
            // world-space UI from the prefab shows over the player.
            foreach (Component cv in canvases)
            {
                if (cv != null) cv.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Collects float, bool and trigger parameters over all animators. The main speed float is
        /// the last float whose name equals NormalizedSpeed or contains speed. For modes 3 and up,
        /// the triggers found replace attackTriggers unless AiAttackAction already supplied them;
        /// this relies on ExtractAiAttackActionSettings running first in SpawnVisualInstance.
        /// </summary>
        private void DetectAnimatorParameters(int mode)
        {
            speedFloatParam = "NormalizedSpeed";
            allSpeedFloatParams.Clear();
            hasFlyingBool = false;
            ArrayList discoveredTriggers = new ArrayList();

            for (int i = 0; i < allVisualAnimators.Count; i++)
            {
                Animator anim = allVisualAnimators[i] as Animator;
                if (anim == null || anim.runtimeAnimatorController == null) continue;

                foreach (AnimatorControllerParameter param in anim.parameters)
                {
                    if (param.type == AnimatorControllerParameterType.Float)
                    {
                        if (!allSpeedFloatParams.Contains(param.name)) allSpeedFloatParams.Add(param.name);
                        if (param.name.Equals("NormalizedSpeed", StringComparison.OrdinalIgnoreCase) || param.name.IndexOf("speed", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            speedFloatParam = param.name;
                        }
                    }
                    else if (param.type == AnimatorControllerParameterType.Bool && param.name.Equals("Flying", StringComparison.OrdinalIgnoreCase))
                    {
                        hasFlyingBool = true;
                    }
                    else if (param.type == AnimatorControllerParameterType.Trigger)
                    {
                        if (!discoveredTriggers.Contains(param.name)) discoveredTriggers.Add(param.name);
                    }
                }
            }

            if (mode >= 3 && discoveredTriggers.Count > 0 && !attackTriggersConfigured)
            {
                attackTriggers = discoveredTriggers.ToArray(typeof(string)) as string[];
            }
        }

        /// <summary>
        /// Hides only the gnome body. The search starts at the handController field read by
        /// reflection when it holds a component, and renderers under a StealableObject or
        /// InteractableObject are skipped so carried items stay visible.
        /// </summary>
        private void CacheGnomeBodyOnly()
        {
            if (targetPlayer == null) return;

            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo handCtrlField = typeof(PlayerNetworking).GetField("handController", flags);
            Component handCtrl = handCtrlField != null ? handCtrlField.GetValue(targetPlayer) as Component : null;
            Transform searchRoot = handCtrl != null ? handCtrl.transform : targetPlayer.transform;

            ArrayList gnomeRenderers = new ArrayList();
            Renderer[] renderers = searchRoot.GetComponentsInChildren(typeof(Renderer), true) as Renderer[];
            if (renderers != null)
            {
                foreach (Renderer r in renderers)
                {
                    if (r == null) continue;
                    if (r.GetComponentInParent(typeof(StealableObject)) != null) continue;
                    if (r.GetComponentInParent(typeof(InteractableObject)) != null) continue;
                    gnomeRenderers.Add(r);
                }
            }
            gnomeBodyRenderers = gnomeRenderers.ToArray(typeof(Renderer)) as Renderer[];
        }

        /// <summary>
        /// The local player reads the controller transform directly. A remote player uses the
        /// networked Position, falling back to the transform when that is at the origin, and
        /// smooths it. A jump of more than 4 m snaps instead of sliding, for example after a
        /// teleport.
        /// </summary>
        private Vector3 GetSyncedPlayerPosition()
        {
            if (targetPlayer == null) return Vector3.zero;

            if (targetPlayer.IsLocalPlayer)
            {
                return controllerTransform != null ? controllerTransform.position : targetPlayer.transform.position;
            }

            Vector3 remotePos = targetPlayer.Position;
            if (remotePos.sqrMagnitude <= 0.001f)
            {
                remotePos = controllerTransform != null ? controllerTransform.position : targetPlayer.transform.position;
            }

            if (!hasSmoothedRemotePos || Vector3.Distance(smoothedRemotePos, remotePos) > 4.0f)
            {
                smoothedRemotePos = remotePos;
                hasSmoothedRemotePos = true;
            }
            else
            {
                float dt = Mathf.Max(0.0001f, UnityEngine.Time.deltaTime);
                // At 60 fps, dt × 18 ≈ 0.3, so each frame covers about 30% of the remaining
                // horizontal gap.
                smoothedRemotePos.x = Mathf.Lerp(smoothedRemotePos.x, remotePos.x, dt * 18.0f);
                smoothedRemotePos.z = Mathf.Lerp(smoothedRemotePos.z, remotePos.z, dt * 18.0f);
                // Small height changes under 0.25 m use the slower factor 8, which damps step
                // jitter; larger ones catch up at 18.
                float yLerpSpeed = Mathf.Abs(remotePos.y - smoothedRemotePos.y) < 0.25f ? 8.0f : 18.0f;
                smoothedRemotePos.y = Mathf.Lerp(smoothedRemotePos.y, remotePos.y, dt * yLerpSpeed);
            }
            return smoothedRemotePos;
        }

        /// <summary>
        /// Returns yaw only. The local player follows the camera's yaw, or the controller's yaw
        /// without a camera; remote players use the networked rotation.
        /// </summary>
        private Quaternion GetSyncedPlayerRotation()
        {
            if (targetPlayer == null) return Quaternion.identity;

            if (targetPlayer.IsLocalPlayer)
            {
                Camera playerCam = myCamera != null ? myCamera : Camera.main;
                if (playerCam != null)
                {
                    return Quaternion.Euler(0f, playerCam.transform.eulerAngles.y, 0f);
                }
                else if (controllerTransform != null)
                {
                    return Quaternion.Euler(0f, controllerTransform.eulerAngles.y, 0f);
                }
            }

            return Quaternion.Euler(0f, targetPlayer.Rotation.eulerAngles.y, 0f);
        }

        /// <summary>
        /// Humanoid models use avatar bones, and the left hand stands in for a missing right hand.
        /// Otherwise the first transform whose name matches a head-like word becomes the head, or
        /// the first neck or face match if none does. A humanoid with no head bone still runs the
        /// name search.
        /// </summary>
        private void FindHeadAndHandBones()
        {
            headBone = null;
            rightHandBone = null;

            if (visualAnim != null && visualAnim.isHuman)
            {
                headBone = visualAnim.GetBoneTransform(HumanBodyBones.Head);
                rightHandBone = visualAnim.GetBoneTransform(HumanBodyBones.RightHand) ?? visualAnim.GetBoneTransform(HumanBodyBones.LeftHand);
                if (headBone != null) return;
            }

            Transform neckTrans = null;
            Component[] allTrans = visualRoot.GetComponentsInChildren(typeof(Transform), true);
            foreach (Transform t in allTrans)
            {
                if (t == null) continue;
                string tName = t.name.ToLowerInvariant();

                if (headBone == null)
                {
                    if (tName == "head" || tName.EndsWith(":head") || tName.EndsWith("_head") || tName.EndsWith(".head") ||
                        tName.Contains("head") || tName.Contains("skull") || tName.Contains("beak") || tName.Contains("snout"))
                    {
                        headBone = t;
                    }
                }

                if (rightHandBone == null)
                {
                    if (tName.Contains("hand") || tName.Contains("palm") || tName.Contains("wrist"))
                    {
                        rightHandBone = t;
                    }
                }

                if (neckTrans == null)
                {
                    if (tName.Contains("neck") || tName.Contains("face"))
                    {
                        neckTrans = t;
                    }
                }
            }

            if (headBone == null) headBone = neckTrans;
        }

        /// <summary>
        /// Disables and then destroys primitive meshes and helper objects named hitbox, trigger,
        /// bounds or cube, plus boombox meshes outside mode 1. Targets are collected first and
        /// destroyed after the loop, so the loop never meets an object destroyed earlier in the
        /// same pass.
        /// </summary>
        private void CleanExtraMeshes(GameObject root, int mode)
        {
            if (root == null) return;

            ArrayList destroyTargets = new ArrayList();
            Component[] allTrans = root.GetComponentsInChildren(typeof(Transform), true);

            foreach (Transform t in allTrans)
            {
                if (t == null || t.gameObject == root) continue;
                string tName = t.name.ToLowerInvariant();

                // Keep the boombox mesh for Brarerix
                bool isBoombox = tName.Contains("boombox") || tName.Contains("musicbox") || tName.Contains("jukebox") || tName.Contains("radio");
                if (mode == 1 && isBoombox) continue;

                bool isStrayCube = false;
                MeshFilter mf = t.GetComponent(typeof(MeshFilter)) as MeshFilter;
                MeshRenderer mr = t.GetComponent(typeof(MeshRenderer)) as MeshRenderer;

                if (mr != null && mf != null && mf.sharedMesh != null)
                {
                    string meshName = mf.sharedMesh.name.ToLowerInvariant();
                    if (meshName == "cube" || meshName == "sphere" || meshName == "capsule" ||
                        tName.Contains("hitbox") || tName.Contains("trigger") || tName.Contains("bounds") || tName.Contains("cube"))
                    {
                        isStrayCube = true;
                    }
                }

                if (isBoombox || isStrayCube)
                {
                    Component[] childRenderers = t.GetComponentsInChildren(typeof(Renderer), true);
                    foreach (Renderer child in childRenderers)
                    {
                        if (child != null) child.enabled = false;
                    }

                    // Objects are destroyed only if they or a child carry a mesh or skinned mesh
                    // renderer. Other matches stay, with their renderers disabled.
                    if (mr != null || t.GetComponentInChildren(typeof(MeshRenderer), true) != null || t.GetComponentInChildren(typeof(SkinnedMeshRenderer), true) != null)
                    {
                        destroyTargets.Add(t.gameObject);
                    }
                }
            }

            foreach (object o in destroyTargets)
            {
                GameObject go = o as GameObject;
                // DestroyImmediate removes the objects before SpawnVisualInstance collects
                // animators, audio and renderers later in the same call.
                if (go != null) UnityEngine.Object.DestroyImmediate(go);
            }
        }

        /// <summary>
        /// Modes 2 and 3 use fixed trigger names and timings. Other modes start from Attack, 0.3 s
        /// and 0.85 s, then take trigger names, delay, cooldown, radius, range and knockback from
        /// the first component named AiAttackAction. Knockback is at least 15; the radius and range
        /// keep their previous values when no field is found.
        /// </summary>
        private void ExtractAiAttackActionSettings(GameObject prefab, int mode)
        {
            speedFloatParam = "NormalizedSpeed";
            cachedKnockbackForce = 16f;
            attackTriggersConfigured = false;

            if (mode == 2) // Seal uses the slap trigger
            {
                attackTriggers = new string[] { "Slap" };
                attackHitDelay = 0.3f;
                attackCooldown = 1.1f;
                return;
            }

            if (mode == 3) // Fairy uses its attack trigger
            {
                attackTriggers = new string[] { "Attack" };
                attackHitDelay = 0.1f;
                attackCooldown = 0.2f;
                return;
            }

            if (prefab == null) return;

            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            attackTriggers = new string[] { "Attack" };
            attackHitDelay = 0.3f;
            attackCooldown = 0.85f;

            Component[] comps = prefab.GetComponentsInChildren(typeof(MonoBehaviour), true);
            foreach (Component c in comps)
            {
                if (c == null || c.GetType().Name != "AiAttackAction") continue;
                Type t = c.GetType();

                FieldInfo triggersField = t.GetField("attackTriggersRandom", flags);
                // Only a non-empty list replaces the triggers. Entries that are not strings become
                // null.
                if (triggersField != null && triggersField.GetValue(c) is IList && ((IList)triggersField.GetValue(c)).Count > 0)
                {
                    IList list = (IList)triggersField.GetValue(c);
                    string[] parsed = new string[list.Count];
                    for (int i = 0; i < list.Count; i++) parsed[i] = list[i] as string;
                    attackTriggers = parsed;
                    attackTriggersConfigured = true;
                }

                ReadFloatField(c, t, flags, new string[] { "hitDelay", "attackDelay", "damageDelay", "delay" }, ref attackHitDelay);
                ReadFloatField(c, t, flags, new string[] { "cooldown", "attackCooldown", "duration" }, ref attackCooldown);
                ReadFloatField(c, t, flags, new string[] { "hitRadius", "radius", "attackRadius" }, ref cachedAttackRadius);
                ReadFloatField(c, t, flags, new string[] { "hitRange", "range", "attackRange", "distance" }, ref cachedAttackRange);

                float parsedKb = 0f;
                ReadFloatField(c, t, flags, new string[] { "knockback", "knockbackForce", "force", "pushForce" }, ref parsedKb);
                cachedKnockbackForce = Mathf.Max(15f, parsedKb);

                break;
            }
        }

        /// <summary>
        /// Tries the names in order and keeps the first float field above 0.01. Zero, negative and
        /// missing values leave target as it was, so the caller's default stands.
        /// </summary>
        private void ReadFloatField(object obj, Type t, BindingFlags flags, string[] names, ref float target)
        {
            foreach (string nm in names)
            {
                FieldInfo fi = t.GetField(nm, flags);
                if (fi != null && fi.FieldType == typeof(float))
                {
                    float v = (float)fi.GetValue(obj);
                    if (v > 0.01f) { target = v; break; }
                }
            }
        }

        /// <summary>
        /// Makes the instance visual only. Components are removed with DestroyImmediate so later
        /// searches in the same frame no longer see them.
        /// </summary>
        private void StripAllPhysicsAndAiComponents(GameObject root, int mode)
        {
            Component[] monoBehaviours = root.GetComponentsInChildren(typeof(MonoBehaviour), true);
            foreach (Component c in monoBehaviours)
            {
                if (c == null) continue;
                string tName = c.GetType().Name;
                // MMF_Player components survive, so the laser feedbacks read from the Fairy can
                // still be played.
                if (tName == "Transform" || tName == "Animator" || tName == "MMF_Player") continue;
                UnityEngine.Object.DestroyImmediate(c);
            }

            Component[] joints = root.GetComponentsInChildren(typeof(Joint), true);
            // Joints go before rigidbodies, because Unity will not remove a Rigidbody while a
            // Joint on it still depends on it.
            foreach (Component c in joints) { Joint j = c as Joint; if (j != null) UnityEngine.Object.DestroyImmediate(j); }
            
            Component[] rbs = root.GetComponentsInChildren(typeof(Rigidbody), true);
            foreach (Component c in rbs) { Rigidbody r = c as Rigidbody; if (r != null) UnityEngine.Object.DestroyImmediate(r); }
            
            Component[] cols = root.GetComponentsInChildren(typeof(Collider), true);
            foreach (Component c in cols) { Collider col = c as Collider; if (col != null) UnityEngine.Object.DestroyImmediate(col); }

            Component[] particles = root.GetComponentsInChildren(typeof(ParticleSystem), true);
            foreach (Component c in particles)
            {
                ParticleSystem ps = c as ParticleSystem;
                // A stop action of None keeps particle systems from disabling or destroying their
                // objects when they stop.
                if (ps != null) { var main = ps.main; main.stopAction = ParticleSystemStopAction.None; }
            }

            // The relay is added after the strip, so it is not itself removed.
            soundRelay = root.AddComponent(typeof(BrarerixSoundRelay)) as BrarerixSoundRelay;
            soundRelay.Init(root, mode);

            Component[] anims = root.GetComponentsInChildren(typeof(Animator), true);
            foreach (Component c in anims)
            {
                Animator anim = c as Animator;
                if (anim == null) continue;
                // Each animator object gets one proxy that hands animation events to the relay.
                // The check prevents a second proxy.
                if (anim.gameObject.GetComponent(typeof(BrarerixAnimEventProxy)) == null)
                {
                    BrarerixAnimEventProxy proxy = anim.gameObject.AddComponent(typeof(BrarerixAnimEventProxy)) as BrarerixAnimEventProxy;
                    proxy.relay = soundRelay;
                }
            }
        }

        /// <summary>
        /// Gnome max health from before any multiplier, read once and reused, so repeated skin
        /// changes always scale from the same base instead of compounding.
        /// </summary>
        private float originalMaxHealth = -1f;
        private bool healthModified = false;

        /// <summary>
        /// Sets max health to base × multiplier wherever it is called. Only the host rescales
        /// current health, by the same ratio it had to the old maximum. Example: base 100,
        /// multiplier 2, current 50 of 100 gives max 200 and current 100; going back to 1 turns 100
        /// of 200 into 50 of 100.
        /// </summary>
        private void UpdateHealthMultiplier(float multiplier)
        {
            if (targetPlayer == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;
            
            bool wantModified = multiplier > 1.01f;
            // A reset to 1 when health was never changed does nothing, so a skinless player's
            // health is never touched.
            if (wantModified == healthModified && !wantModified) return;

            bool isServer = NetworkManager.Singleton.IsServer;
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            object healthObj = null;

            Type curType = targetPlayer.GetType();
            // Walks the player type and its base types for a health field or property, then falls
            // back to the first child component whose type name contains Health.
            while (curType != null && curType != typeof(object))
            {
                FieldInfo fHealthBase = curType.GetField("healthBase", flags) ?? curType.GetField("HealthBase", flags) ?? curType.GetField("health", flags);
                if (fHealthBase != null)
                {
                    healthObj = fHealthBase.GetValue(targetPlayer);
                    if (healthObj != null) break;
                }
                PropertyInfo pHealthBase = curType.GetProperty("HealthBase", flags) ?? curType.GetProperty("Health", flags);
                if (pHealthBase != null)
                {
                    try { healthObj = pHealthBase.GetValue(targetPlayer); } catch { }
                    if (healthObj != null) break;
                }
                curType = curType.BaseType;
            }

            if (healthObj == null)
            {
                Component[] comps = targetPlayer.GetComponentsInChildren(typeof(Component), true);
                foreach (Component c in comps)
                {
                    if (c != null && c.GetType().Name.IndexOf("Health", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        healthObj = c;
                        break;
                    }
                }
            }

            if (healthObj == null) return;

            Type healthType = healthObj.GetType();
            FieldInfo fMaxHealth = healthType.GetField("maxHealth", flags) ?? healthType.GetField("MaxHealth", flags) ?? healthType.GetField("_maxHealth", flags);
            PropertyInfo pMaxHealth = healthType.GetProperty("MaxHealth", flags) ?? healthType.GetProperty("maxHealth", flags);

            float oldMax = 0f;
            if (fMaxHealth != null && fMaxHealth.FieldType == typeof(float))
                oldMax = (float)fMaxHealth.GetValue(healthObj);
            else if (pMaxHealth != null && pMaxHealth.PropertyType == typeof(float))
            {
                try { oldMax = (float)pMaxHealth.GetValue(healthObj); } catch { }
            }

            // A base of 100 is assumed when the maximum cannot be read.
            if (originalMaxHealth <= 0f) originalMaxHealth = oldMax > 0f ? oldMax : 100f;
            if (oldMax <= 0f) oldMax = originalMaxHealth;

            float newMax = originalMaxHealth * multiplier;

            if (fMaxHealth != null && fMaxHealth.FieldType == typeof(float))
                fMaxHealth.SetValue(healthObj, newMax);
            else if (pMaxHealth != null && pMaxHealth.CanWrite && pMaxHealth.PropertyType == typeof(float))
            {
                try { pMaxHealth.SetValue(healthObj, newMax); } catch { }
            }

            if (isServer)
            {
                string[] curFields = new string[] { "currentHealth", "CurrentHealth", "_currentHealth", "health", "Health", "n_health" };
                foreach (string fName in curFields)
                {
                    FieldInfo fCur = healthType.GetField(fName, flags);
                    if (fCur != null)
                    {
                        if (fCur.FieldType == typeof(float))
                        {
                            float curVal = (float)fCur.GetValue(healthObj);
                            // Mathf.Min caps the result at the new maximum when current health was
                            // above the old one.
                            fCur.SetValue(healthObj, Mathf.Min(newMax, newMax * (curVal / oldMax)));
                            break;
                        }
                        else if (fCur.GetValue(healthObj) != null)
                        {
                            object netVal = fCur.GetValue(healthObj);
                            PropertyInfo pVal = netVal.GetType().GetProperty("Value", flags);
                            if (pVal != null && pVal.PropertyType == typeof(float) && pVal.CanWrite)
                            {
                                float curVal = (float)pVal.GetValue(netVal);
                                pVal.SetValue(netVal, Mathf.Min(newMax, newMax * (curVal / oldMax)));
                                break;
                            }
                        }
                    }
                }
            }

            healthModified = wantModified;
        }

        /// <summary>
        /// Turns the cached gnome renderers on or off; it does nothing before CacheGnomeBodyOnly
        /// has run.
        /// </summary>
        private void SetGnomeVisibility(bool visible)
        {
            if (gnomeBodyRenderers == null) return;
            for (int i = 0; i < gnomeBodyRenderers.Length; i++)
            {
                if (gnomeBodyRenderers[i] != null) gnomeBodyRenderers[i].enabled = visible;
            }
        }

        /// <summary>
        /// Runs every LateUpdate to undo any outside code that hides the instance or its renderers.
        /// </summary>
        private void EnsureVisualModelAliveAndVisible()
        {
            if (visualRoot != null && !visualRoot.activeSelf) visualRoot.SetActive(true);
            if (visualModelRenderers != null)
            {
                for (int i = 0; i < visualModelRenderers.Length; i++)
                {
                    if (visualModelRenderers[i] != null && !visualModelRenderers[i].enabled) visualModelRenderers[i].enabled = true;
                }
            }
        }

        /// <summary>
        /// True if dead, inside a forced stun window, or when the puppet is in any state other than
        /// Alive. Most input and pose code checks this first.
        /// </summary>
        private bool IsPlayerRagdolledOrDead()
        {
            if (targetPlayer == null) return false;
            if (targetPlayer.IsDead) return true;
            if (UnityEngine.Time.time < forcedStunUntil) return true;
            if (targetPlayer.Puppet != null && targetPlayer.Puppet.state != RootMotion.Dynamics.PuppetMaster.State.Alive) return true;
            return false;
        }

        /// <summary>
        /// Players in skin mode 1 are never grabbed, tied or knocked back. The plugin's mode table
        /// decides this, so it holds for every peer.
        /// </summary>
        private static bool IsEntityKnockbackImmune(GameEntityBase entity)
        {
            PlayerNetworking playerOwner = entity as PlayerNetworking;
            return playerOwner != null && BrarerixPlugin.GetPlayerSkinMode(playerOwner.OwnerClientId) == 1;
        }


        /// <summary>
        /// Host-only grab and tie for the player whose client id is given. origin and direction are
        /// the sender's camera position and forward. Results are announced with
        /// BroadcastPunchConfirm.
        /// </summary>
        public static void ExecuteServerBibiAction(ulong bibiClientId, int cmdType, Vector3 origin, Vector3 direction)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;

            PlayerNetworking bibiPlayer = null;
            GameEntityBase[] allEntities = UnityEngine.Object.FindObjectsByType<GameEntityBase>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (GameEntityBase e in allEntities)
            {
                PlayerNetworking pn = e as PlayerNetworking;
                if (pn != null && pn.OwnerClientId == bibiClientId) { bibiPlayer = pn; break; }
            }
            if (bibiPlayer == null) return;

            // A held entity that has died or become immune is dropped before the command, so R
            // then grabs anew and T searches for a new target.
            GameEntityBase grabbedTarget = bibiGrabbedTargets.ContainsKey(bibiClientId) ? bibiGrabbedTargets[bibiClientId] as GameEntityBase : null;
            if (grabbedTarget != null)
            {
                if (grabbedTarget.IsDead || IsEntityKnockbackImmune(grabbedTarget))
                {
                    bibiGrabbedTargets.Remove(bibiClientId);
                    grabbedTarget = null;
                }
            }

            if (cmdType == 1) // R: grab, or release the grabbed target
            {
                if (grabbedTarget != null)
                {
                    // Release the grabbed target
                    bibiGrabbedTargets.Remove(bibiClientId);
                    BrarerixPlugin.BroadcastPunchConfirm(bibiClientId);
                    return;
                }
                
                // Grab the nearest target within 3 m in front
                GameEntityBase target = FindNearestEntityInFront(bibiPlayer, allEntities, origin, direction, 3.0f);
                if (target != null && !IsEntityKnockbackImmune(target))
                {
                    bibiGrabbedTargets[bibiClientId] = target;
                    ForceEntityRagdollAndVelocity(target, Vector3.up * 2.0f);
                    BrarerixPlugin.BroadcastPunchConfirm(bibiClientId);
                }
            }
            else if (cmdType == 2) // T: tie up
            {
                // T ties the held entity when there is one, otherwise the nearest one in front.
                // Tying a held entity also releases it.
                GameEntityBase target = grabbedTarget ?? FindNearestEntityInFront(bibiPlayer, allEntities, origin, direction, 3.0f);
                if (target != null && !IsEntityKnockbackImmune(target))
                {
                    if (grabbedTarget == target) bibiGrabbedTargets.Remove(bibiClientId);
                    // The tie lasts 6 s of host time; UpdateServerBibiGrabAndTie keeps it down
                    // until then.
                    bibiTiedTimers[target] = UnityEngine.Time.time + 6.0f;
                    TryInvokeTieOrRestrainOnEntity(target, bibiPlayer);
                    ForceEntityRagdollAndVelocity(target, Vector3.down * 1.5f);
                    BrarerixPlugin.BroadcastPunchConfirm(bibiClientId);
                }
            }
        }

        /// <summary>
        /// Returns the closest living entity within maxDist whose center lies inside a cone around
        /// direction. A dot of 0.35 allows about 69.5° off the forward axis. bestDist shrinks with
        /// each match, so the nearest one wins.
        /// </summary>
        private static GameEntityBase FindNearestEntityInFront(PlayerNetworking self, GameEntityBase[] allEntities, Vector3 origin, Vector3 direction, float maxDist)
        {
            GameEntityBase best = null;
            float bestDist = maxDist;
            Vector3 forward = direction.normalized;

            foreach (GameEntityBase e in allEntities)
            {
                if (e == null || e == self || e.IsDead) continue;
                Vector3 toE = e.Center - origin;
                float d = toE.magnitude;
                if (d > bestDist) continue;
                float dot = Vector3.Dot(forward, toE.normalized);
                if (dot < 0.35f) continue; // Cone front angle
                bestDist = d;
                best = e;
            }
            return best;
        }

        /// <summary>
        /// Players are ragdolled and pushed through their own RPC. Other entities get
        /// OnReceiveVelocity, a direct velocity on a non-kinematic Rigidbody, and a parameterless
        /// ForceRagdoll found by reflection. Immune players are skipped.
        /// </summary>
        private static void ForceEntityRagdollAndVelocity(GameEntityBase entity, Vector3 vel)
        {
            if (entity == null || IsEntityKnockbackImmune(entity)) return;
            PlayerNetworking pn = entity as PlayerNetworking;
            if (pn != null)
            {
                pn.ForceRagdoll();
                pn.AddVelocityRpc(vel);
            }
            else
            {
                entity.OnReceiveVelocity(vel);
                Rigidbody rb = entity.GetComponent(typeof(Rigidbody)) as Rigidbody;
                if (rb != null && !rb.isKinematic) rb.linearVelocity = vel;
                MethodInfo mi = entity.GetType().GetMethod("ForceRagdoll", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (mi != null && mi.GetParameters().Length == 0) { try { mi.Invoke(entity, null); } catch { } }
            }
        }

        /// <summary>
        /// Calls every method on the victim's root hierarchy whose name starts with Tie, Bind,
        /// Restrain, Capture, Web or Stun, if it takes nothing, a 6 s float, true, or a component
        /// that is passed the grabbing player. Players are skipped, and each failure is swallowed
        /// so the rest are still tried.
        /// </summary>
        private static void TryInvokeTieOrRestrainOnEntity(GameEntityBase victim, PlayerNetworking bibi)
        {
            if (victim == null || victim is PlayerNetworking) return;
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            Component[] comps = victim.transform.root.GetComponentsInChildren(typeof(Component), true);
            foreach (Component c in comps)
            {
                if (c == null) continue;
                foreach (MethodInfo m in c.GetType().GetMethods(flags))
                {
                    string mName = m.Name;
                    if (!mName.StartsWith("Tie", StringComparison.OrdinalIgnoreCase) &&
                        !mName.StartsWith("Bind", StringComparison.OrdinalIgnoreCase) &&
                        !mName.StartsWith("Restrain", StringComparison.OrdinalIgnoreCase) &&
                        !mName.StartsWith("Capture", StringComparison.OrdinalIgnoreCase) &&
                        !mName.StartsWith("Web", StringComparison.OrdinalIgnoreCase) &&
                        !mName.StartsWith("Stun", StringComparison.OrdinalIgnoreCase)) continue;

                    ParameterInfo[] pInfos = m.GetParameters();
                    try
                    {
                        if (pInfos.Length == 0) m.Invoke(c, null);
                        else if (pInfos.Length == 1 && pInfos[0].ParameterType == typeof(float)) m.Invoke(c, new object[] { 6.0f });
                        else if (pInfos.Length == 1 && pInfos[0].ParameterType == typeof(bool)) m.Invoke(c, new object[] { true });
                        else if (pInfos.Length == 1 && typeof(Component).IsAssignableFrom(pInfos[0].ParameterType) && bibi != null) m.Invoke(c, new object[] { bibi });
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Runs on the host for each mode-5 handler. Update calls it before the local-player check,
        /// so the host drives remote BIBI players too.
        /// </summary>
        private void UpdateServerBibiGrabAndTie()
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer || targetPlayer == null) return;
            ulong bibiClientId = targetPlayer.OwnerClientId;

            // Host pulls the grabbed target to a point in front of BIBI
            if (bibiGrabbedTargets.ContainsKey(bibiClientId))
            {
                GameEntityBase grabbed = bibiGrabbedTargets[bibiClientId] as GameEntityBase;
                // The grab ends when the target is gone, dead or immune, or when the grabber is
                // ragdolled or dead.
                if (grabbed == null || grabbed.IsDead || IsPlayerRagdolledOrDead() || IsEntityKnockbackImmune(grabbed))
                {
                    bibiGrabbedTargets.Remove(bibiClientId);
                }
                else
                {
                    Vector3 bibiPos = GetSyncedPlayerPosition();
                    Quaternion bibiRot = GetSyncedPlayerRotation();
                    Vector3 targetGrabPos = bibiPos + Vector3.up * (0.95f * modelScale) + (bibiRot * Vector3.forward) * (0.95f * modelScale);
                    // Velocity proportional to the gap: a target 0.5 m from the hold point gets 7
                    // m/s toward it, and the pull fades as it arrives.
                    Vector3 delta = (targetGrabPos - grabbed.Center) * 14.0f;
                    ForceEntityRagdollAndVelocity(grabbed, delta);
                }
            }

            // Host keeps tied entities ragdolled and pressed down until their time runs out
            if (bibiTiedTimers.Count > 0)
            {
                // Expired keys are collected and removed after the loop, because a Hashtable
                // cannot be changed while its keys are being enumerated.
                ArrayList removeKeys = new ArrayList();
                float ct = UnityEngine.Time.time;
                foreach (object keyObj in bibiTiedTimers.Keys)
                {
                    GameEntityBase tied = keyObj as GameEntityBase;
                    if (tied == null || tied.IsDead || IsEntityKnockbackImmune(tied) || ct >= (float)bibiTiedTimers[tied]) { removeKeys.Add(keyObj); continue; }
                    ForceEntityRagdollAndVelocity(tied, Vector3.down * 0.5f);
                }
                for (int i = 0; i < removeKeys.Count; i++) bibiTiedTimers.Remove(removeKeys[i]);
            }
        }

        /// <summary>
        /// Starts the eye effect and both the start and loop feedbacks once per firing.
        /// </summary>
        private void StartFairyLaser()
        {
            if (isFiringLaser) return;
            isFiringLaser = true;

            if (fairyLaserEyesVfx != null)
            {
                fairyLaserEyesVfx.gameObject.SetActive(true);
            }

            try
            {
                vfxPlayMethod?.Invoke(fairyLaserEyesVfx, null);
            }
            catch { }

            PlayMMF(fairyLaserStartFeedback, "PlayFeedbacks");
            PlayMMF(fairyLaserLoopFeedback, "PlayFeedbacks");
        }

        /// <summary>
        /// Stops the effect and the loop feedback. Only the local owner sends the off state, so
        /// remote copies do not send it back.
        /// </summary>
        private void StopFairyLaser()
        {
            if (!isFiringLaser) return;
            isFiringLaser = false;

            try
            {
                vfxStopMethod?.Invoke(fairyLaserEyesVfx, null);
            }
            catch { }

            PlayMMF(fairyLaserLoopFeedback, "StopFeedbacks");
            
            if (targetPlayer != null && targetPlayer.IsLocalPlayer)
            {
                BrarerixPlugin.SendFairyLaserStateNetwork(targetPlayer.OwnerClientId, false, Vector3.zero, Vector3.zero);
            }
        }

        /// <summary>
        /// Network entry point for other players' lasers. Turning off is done inline rather than
        /// through StopFairyLaser, so no off message is sent back out.
        /// </summary>
        public void SetRemoteLaserState(bool active, Vector3 targetPos)
        {
            currentLaserTargetPos = targetPos;
            if (active && !isFiringLaser)
            {
                StartFairyLaser();
            }
            else if (!active && isFiringLaser)
            {
                isFiringLaser = false;
                try
                {
                    vfxStopMethod?.Invoke(fairyLaserEyesVfx, null);
                }
                catch { }
                PlayMMF(fairyLaserLoopFeedback, "StopFeedbacks");
            }
        }

        /// <summary>
        /// Aims the beam each frame: its length is the distance to the target point, capped at
        /// fairyMaxLaserDst, and it is cut short at the first hit on the block layers. A target on
        /// top of the origin falls back to full length straight ahead.
        /// </summary>
        private void UpdateFairyLaserVisual()
        {
            if (!isFiringLaser || fairyLaserEyesVfx == null) return;

            Vector3 startOrigin = fairyLaserStart != null ? fairyLaserStart.position : (headBone != null ? headBone.position : visualRoot.transform.position);
            Vector3 dir = currentLaserTargetPos - startOrigin;
            float dist = dir.magnitude;
            if (dist < 0.001f)
            {
                dir = visualRoot.transform.forward;
                dist = fairyMaxLaserDst;
            }
            else
            {
                dir = dir / dist;
                dist = Mathf.Min(fairyMaxLaserDst, dist);
            }

            Vector3 endPoint = startOrigin + dir * dist;
            RaycastHit visHit;
            // The ray starts 0.25 m out so it does not hit geometry at the origin.
            if (Physics.Raycast(startOrigin + dir * 0.25f, dir, out visHit, fairyMaxLaserDst, fairyLaserBlockLayers))
            {
                endPoint = visHit.point;
            }

            if (vfxSetVector3Method != null)
            {
                try
                {
                    // End is given in the effect's local space, which is how the effect's own
                    // transform places it.
                    vfxSetVector3Method.Invoke(fairyLaserEyesVfx, new object[] { "End", fairyLaserEyesVfx.transform.InverseTransformPoint(endPoint) });
                }
                catch { }
            }
        }

        /// <summary>
        /// Host-only beam damage along the segment from originPos to targetPos. Entities within
        /// 0.95 m of the segment take 50 damage and knockback unless immune. Example: origin
        /// (0,0,0), target (0,0,10), center (0.5,0,4) gives t = 4, closest point (0,0,4), distance
        /// 0.5, so it is hit.
        /// </summary>
        public static void ExecuteServerFairyLaserBeam(ulong shooterClientId, Vector3 originPos, Vector3 targetPos)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;

            PlayerNetworking shooterPlayer = null;
            GameEntityBase[] allEntities = UnityEngine.Object.FindObjectsByType<GameEntityBase>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (GameEntityBase e in allEntities)
            {
                PlayerNetworking pn = e as PlayerNetworking;
                if (pn != null && pn.OwnerClientId == shooterClientId) { shooterPlayer = pn; break; }
            }

            Vector3 diff = targetPos - originPos;
            float len = diff.magnitude;
            if (len < 0.05f) return;

            Vector3 fwd = diff / len;
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            foreach (GameEntityBase e in allEntities)
            {
                if (e == null || e == shooterPlayer || e.IsDead) continue;

                float t = Vector3.Dot(e.Center - originPos, fwd);
                // Skips entities more than 0.2 m behind the origin or more than 0.8 m past the
                // end.
                if (t <= -0.2f || t > len + 0.8f) continue;

                Vector3 closest = originPos + fwd * Mathf.Clamp(t, 0f, len);
                if (Vector3.Distance(closest, e.Center) > 0.95f) continue;

                ApplyEntityDamage(e, 50.0f);
                if (!IsEntityKnockbackImmune(e))
                {
                    ForceEntityRagdollAndVelocity(e, fwd * 10.0f + Vector3.up * 3.5f);
                }
            }

            // A second pass sweeps a 0.45 m sphere along the beam and calls a parameterless Kill
            // on HealthBase objects that do not belong to any entity. Parts of the shooter are
            // skipped.
            RaycastHit[] wallHits = Physics.SphereCastAll(originPos + fwd * 0.25f, 0.45f, fwd, len);
            for (int k = 0; k < wallHits.Length; k++)
            {
                Collider c = wallHits[k].collider;
                if (c == null) continue;
                if (shooterPlayer != null && c.transform.IsChildOf(shooterPlayer.transform.root)) continue;

                Component hb = c.GetComponentInParent(typeof(HealthBase));
                if (hb != null)
                {
                    if (shooterPlayer != null && hb.transform.IsChildOf(shooterPlayer.transform.root)) continue;
                    if (hb.GetComponentInParent(typeof(GameEntityBase)) != null) continue;
                    MethodInfo killMethod = hb.GetType().GetMethod("Kill", flags, null, Type.EmptyTypes, null);
                    if (killMethod != null) { try { killMethod.Invoke(hb, null); } catch { } }
                }
            }
        }

        /// <summary>
        /// Calls a parameterless method by name on a feedback component. A null component, a
        /// missing method or a throwing call does nothing.
        /// </summary>
        private void PlayMMF(Component player, string methodName)
        {
            if (player == null) return;
            try
            {
                MethodInfo mi = player.GetType().GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (mi != null)
                {
                    mi.Invoke(player, null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Entity tick. The host's grab and tie upkeep runs for every player first; everything
        /// after the local-player check reads this machine's input. Each ability returns early so
        /// one key press never triggers two actions.
        /// </summary>
        private void Update()
        {
            if (currentMode == 0 || targetPlayer == null) return;
            
            if (currentMode == 5)
            {
                UpdateServerBibiGrabAndTie();
            }

            if (!targetPlayer.IsLocalPlayer) return;

            // Update rebuilds a missing model for the local player; LateUpdate does the same for
            // everyone.
            if (visualRoot == null && activePrefab != null)
            {
                SpawnVisualInstance(targetPlayer, currentMode, activePrefab, modelScale);
            }

            // Infinite stamina for Fairy (3) and Seagull (4)
            if (currentMode == 3 || currentMode == 4)
            {
                RefillInfiniteStamina();
            }

            // SEAGULL: jetpack lift while Space is held
            if (currentMode == 4 && UnityEngine.Input.GetKey(KeyCode.Space) && !IsPlayerRagdolledOrDead() && playerRigidbody != null)
            {
                // Raises upward speed toward 5.5 m/s at 28 m/s² while Space is held, and never
                // lowers a faster climb. Example: at 60 fps from 0, one frame adds 0.47 m/s.
                Vector3 v = playerRigidbody.linearVelocity;
                if (v.y < 5.5f)
                {
                    v.y = Mathf.MoveTowards(v.y, 5.5f, UnityEngine.Time.deltaTime * 28.0f);
                    playerRigidbody.linearVelocity = v;
                }
            }

            // Random ambient voice line
            if (UnityEngine.Time.time >= nextAmbientVoiceTime && soundRelay != null && !IsPlayerRagdolledOrDead())
            {
                nextAmbientVoiceTime = UnityEngine.Time.time + UnityEngine.Random.Range(9.0f, 18.0f);
                int voiceIndex = soundRelay.GetRandomVoiceIndex();
                // Played here and sent by index, so every peer picks the same line.
                PlayVoicePhrase(voiceIndex);
                BrarerixPlugin.SendVoiceNetwork(targetPlayer.OwnerClientId, voiceIndex);
            }

            // FAIRY: hold R to fire the laser
            if (currentMode == 3)
            {
                if (UnityEngine.Input.GetKey(KeyCode.R) && !IsPlayerRagdolledOrDead())
                {
                    Camera playerCam = myCamera != null ? myCamera : Camera.main;
                    Vector3 camPos = playerCam != null ? playerCam.transform.position : GetSyncedPlayerPosition() + Vector3.up * 0.7f;
                    Vector3 camFwd = playerCam != null ? playerCam.transform.forward : GetSyncedPlayerRotation() * Vector3.forward;

                    // The target defaults to full range along the camera and moves to the first
                    // blocking hit. The ray starts 0.4 m ahead of the camera.
                    currentLaserTargetPos = camPos + camFwd * fairyMaxLaserDst;
                    RaycastHit hit;
                    if (Physics.Raycast(camPos + camFwd * 0.4f, camFwd, out hit, fairyMaxLaserDst, fairyLaserBlockLayers))
                    {
                        currentLaserTargetPos = hit.point;
                    }

                    if (!isFiringLaser) StartFairyLaser();

                    // The beam starts at the Fairy's laser origin when it exists, so the synced
                    // beam leaves the model and not the camera.
                    Vector3 actualStart = fairyLaserStart != null ? fairyLaserStart.position : (headBone != null ? headBone.position : camPos);

                    // Sync the laser to other clients every 50 ms
                    if (UnityEngine.Time.time >= nextLaserNetSyncTime)
                    {
                        nextLaserNetSyncTime = UnityEngine.Time.time + 0.05f;
                        BrarerixPlugin.SendFairyLaserStateNetwork(targetPlayer.OwnerClientId, true, actualStart, currentLaserTargetPos);
                    }

                    // Host applies beam damage
                    if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && UnityEngine.Time.time >= nextLaserDamageTickTime)
                    {
                        nextLaserDamageTickTime = UnityEngine.Time.time + 0.15f;
                        ExecuteServerFairyLaserBeam(targetPlayer.OwnerClientId, actualStart, currentLaserTargetPos);
                    }
                }
                else if (isFiringLaser)
                {
                    StopFairyLaser();
                }
                // Mode 3 returns here, so R drives only the laser and never the standard attack.
                return;
            }

            // BIBI: R grabs or releases, T ties up
            if (currentMode == 5 && !IsPlayerRagdolledOrDead())
            {
                bool triggerR = UnityEngine.Input.GetKeyDown(KeyCode.R);
                bool triggerT = UnityEngine.Input.GetKeyDown(KeyCode.T);

                if (triggerR || triggerT)
                {
                    int cmd = triggerR ? 1 : 2; // 1 = grab/release, 2 = tie
                    Camera playerCam = myCamera != null ? myCamera : Camera.main;
                    Vector3 camPos = playerCam != null ? playerCam.transform.position : GetSyncedPlayerPosition() + Vector3.up * 0.7f;
                    Vector3 camFwd = playerCam != null ? playerCam.transform.forward : GetSyncedPlayerRotation() * Vector3.forward;

                    // R plays the first trigger and T the last, so a model with two triggers shows
                    // different animations for grab and tie.
                    string cleanTrig = (attackTriggers != null && attackTriggers.Length > 0) ? attackTriggers[cmd == 1 ? 0 : (attackTriggers.Length - 1)] : "Attack";
                    PlayRemoteAttackTrigger(cleanTrig);
                    BrarerixPlugin.SendAttackAnimNetwork(targetPlayer.OwnerClientId, cleanTrig);
                    // Only the request goes out; ExecuteServerBibiAction on the host decides what
                    // is grabbed or tied.
                    BrarerixPlugin.SendBibiActionNetwork(targetPlayer.OwnerClientId, cmd, camPos, camFwd);
                }
                return;
            }

            // DOG: lunge on T
            if (currentMode == 8 && UnityEngine.Input.GetKeyDown(KeyCode.T) && UnityEngine.Time.time >= nextDogLungeTime && !IsPlayerRagdolledOrDead())
            {
                nextDogLungeTime = UnityEngine.Time.time + 1.4f;
                Camera playerCam = myCamera != null ? myCamera : Camera.main;
                Vector3 lungeForward = playerCam != null ? playerCam.transform.forward : (GetSyncedPlayerRotation() * Vector3.forward);
                lungeForward.y = 0f;
                // Looking straight up or down leaves no flat direction, so the model's forward is
                // used instead.
                if (lungeForward.sqrMagnitude < 0.001f) lungeForward = visualRoot.transform.forward;
                lungeForward.Normalize();

                if (playerRigidbody != null)
                {
                    // Sets velocity rather than adding to it, so each lunge has the same 13.5 m/s
                    // forward and 5.2 m/s up, whatever the speed before.
                    playerRigidbody.linearVelocity = lungeForward * 13.5f + Vector3.up * 5.2f;
                }

                string lungeTrig = (attackTriggers != null && attackTriggers.Length > 0) ? attackTriggers[0] : "Jump";
                PlayRemoteAttackTrigger(lungeTrig);
                BrarerixPlugin.SendAttackAnimNetwork(targetPlayer.OwnerClientId, lungeTrig);
                StartCoroutine(DelayedAttackHitCoroutine());
                return;
            }

            // Standard attack on R
            if (UnityEngine.Input.GetKeyDown(KeyCode.R) && UnityEngine.Time.time >= nextAttackTime && !IsPlayerRagdolledOrDead())
            {
                // Whatever the prefab says, attacks are at least 0.4 s apart.
                nextAttackTime = UnityEngine.Time.time + Mathf.Max(0.4f, attackCooldown);
                TriggerCharacterAttack();
            }
        }

        public void PlayVoicePhrase(int idx)
        {
            if (soundRelay != null) soundRelay.PlayVoice(idx);
        }

        /// <summary>
        /// Picks a random trigger, plays it locally, mirrors it to other players, then schedules
        /// the hit message after attackHitDelay.
        /// </summary>
        private void TriggerCharacterAttack()
        {
            string trig = currentMode == 2 ? "Slap" : "Attack";
            if (attackTriggers != null && attackTriggers.Length > 0)
            {
                trig = attackTriggers[UnityEngine.Random.Range(0, attackTriggers.Length)];
            }

            PlayRemoteAttackTrigger(trig);
            BrarerixPlugin.SendAttackAnimNetwork(targetPlayer.OwnerClientId, trig);

            StartCoroutine(DelayedAttackHitCoroutine());
        }

        /// <summary>
        /// Also the receiver for attack animations sent by other players. An empty name falls back
        /// to Slap in mode 2 and Attack otherwise.
        /// </summary>
        public void PlayRemoteAttackTrigger(string triggerName)
        {
            if (soundRelay != null) soundRelay.PlayAttackVocal();
            
            string safeTrig = string.IsNullOrEmpty(triggerName) ? (currentMode == 2 ? "Slap" : "Attack") : triggerName;

            for (int i = 0; i < allVisualAnimators.Count; i++)
            {
                Animator anim = allVisualAnimators[i] as Animator;
                if (anim == null) continue;

                // Animators are turned off during ragdoll, so they are enabled again here or the
                // trigger would not play.
                anim.enabled = true;
                anim.SetTrigger(safeTrig);
            }
        }

        public void PlayConfirmedPunchImpactSound()
        {
            if (soundRelay != null) soundRelay.PlayPunchImpact();
        }

        /// <summary>
        /// The hit is sent after the delay so it lines up with the animation. It uses the camera
        /// position at that moment, knockback is at least 14, and mode 2 asks for a stun.
        /// </summary>
        private IEnumerator DelayedAttackHitCoroutine()
        {
            yield return new WaitForSeconds(attackHitDelay);
            if (targetPlayer == null) yield break;

            Camera playerCam = myCamera != null ? myCamera : Camera.main;
            Vector3 camPos = playerCam != null ? playerCam.transform.position : GetSyncedPlayerPosition() + Vector3.up * 0.7f;
            Vector3 camFwd = playerCam != null ? playerCam.transform.forward : GetSyncedPlayerRotation() * Vector3.forward;
            BrarerixPlugin.SendAttackHitNetwork(targetPlayer.OwnerClientId, camPos, camFwd, attackDamage, Mathf.Max(14.0f, cachedKnockbackForce), currentMode == 2);
        }

        /// <summary>
        /// Finds the health object by field walk, then by component name, and calls the first
        /// method named in the list that takes one float or int. Ints are rounded, for example 25.4
        /// becomes 25. It stops after the first call that does not throw.
        /// </summary>
        private static void ApplyEntityDamage(GameEntityBase entity, float damageAmount)
        {
            if (entity == null || damageAmount <= 0f) return;
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            object healthObj = null;

            Type curType = entity.GetType();
            while (curType != null && curType != typeof(object))
            {
                FieldInfo fHealthBase = curType.GetField("healthBase", flags) ?? curType.GetField("HealthBase", flags) ?? curType.GetField("health", flags);
                if (fHealthBase != null)
                {
                    healthObj = fHealthBase.GetValue(entity);
                    if (healthObj != null) break;
                }
                curType = curType.BaseType;
            }

            if (healthObj == null)
            {
                foreach (Component c in entity.GetComponentsInChildren(typeof(Component), true))
                {
                    if (c != null && c.GetType().Name.IndexOf("Health", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        healthObj = c;
                        break;
                    }
                }
            }

            if (healthObj == null) return;

            string[] damageMethods = new string[] { "TakeDamage", "Damage", "DecreaseHealth", "ApplyDamage", "Hit", "TakeDamageRpc", "DamageRpc" };
            foreach (string methodName in damageMethods)
            {
                foreach (MethodInfo m in healthObj.GetType().GetMethods(flags))
                {
                    if (m.Name != methodName) continue;
                    ParameterInfo[] pInfos = m.GetParameters();
                    if (pInfos.Length != 1) continue;
                    Type pType = pInfos[0].ParameterType;
                    if (pType != typeof(float) && pType != typeof(int)) continue;
                    try
                    {
                        m.Invoke(healthObj, new object[] { pType == typeof(int) ? (object)Mathf.RoundToInt(damageAmount) : (object)damageAmount });
                        return;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Players are ragdolled and get forcedStunUntil set on the host's handler for them. Other
        /// entities get the first method with Stun in its name that takes nothing or the duration.
        /// </summary>
        private static void ApplyEntityStun(GameEntityBase entity, float duration)
        {
            if (entity == null) return;
            PlayerNetworking pn = entity as PlayerNetworking;
            if (pn != null)
            {
                pn.ForceRagdoll();
                BrarerixGnomeVisualHandler vh = pn.GetComponent(typeof(BrarerixGnomeVisualHandler)) as BrarerixGnomeVisualHandler;
                if (vh != null) vh.forcedStunUntil = UnityEngine.Time.time + duration;
            }
            else
            {
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                foreach (Component c in entity.transform.root.GetComponentsInChildren(typeof(Component), true))
                {
                    if (c == null) continue;
                    foreach (MethodInfo m in c.GetType().GetMethods(flags))
                    {
                        if (m.Name.IndexOf("Stun", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            ParameterInfo[] pInfos = m.GetParameters();
                            try
                            {
                                if (pInfos.Length == 0) { m.Invoke(c, null); return; }
                                if (pInfos.Length == 1 && pInfos[0].ParameterType == typeof(float)) { m.Invoke(c, new object[] { duration }); return; }
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Host-only melee hit. The hit sphere sits 0.7 × range ahead of the origin with radius 0.7
        /// × attackRadius + 0.6. Example with the defaults 1.8 and 1.6: center 1.26 m ahead, radius
        /// 1.72 m. Range and radius come from the attacker's handler on the host.
        /// </summary>
        public static void ExecuteServerHit(ulong attackerClientId, Vector3 origin, Vector3 direction, float damage, float knockback, bool applyStun)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;

            PlayerNetworking attackerPlayer = null;
            GameEntityBase[] allEntities = UnityEngine.Object.FindObjectsByType<GameEntityBase>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (GameEntityBase e in allEntities)
            {
                PlayerNetworking pn = e as PlayerNetworking;
                if (pn != null && pn.OwnerClientId == attackerClientId) { attackerPlayer = pn; break; }
            }

            BrarerixGnomeVisualHandler vh = attackerPlayer != null ? attackerPlayer.GetComponent(typeof(BrarerixGnomeVisualHandler)) as BrarerixGnomeVisualHandler : null;
            float attackRange = vh != null ? vh.cachedAttackRange : 1.8f;
            float attackRadius = vh != null ? vh.cachedAttackRadius : 1.6f;
            Vector3 hitCenter = origin + direction.normalized * (attackRange * 0.7f);
            bool hitAnyone = false;
            foreach (GameEntityBase e in allEntities)
            {
                if (e == null || e == attackerPlayer || e.IsDead) continue;
                float dist = Vector3.Distance(hitCenter, e.Center);
                if (dist > attackRadius * 0.7f + 0.6f) continue;
                hitAnyone = true;
                ApplyEntityDamage(e, damage);
                // A stun hit uses a fixed push of 10 forward and 3 up, and ApplyEntityStun ignores
                // immunity; the push itself still skips immune players.
                if (applyStun)
                {
                    ApplyEntityStun(e, 3.0f);
                    ForceEntityRagdollAndVelocity(e, direction.normalized * 10.0f + Vector3.up * 3.0f);
                }
                else if (!IsEntityKnockbackImmune(e))
                {
                    ForceEntityRagdollAndVelocity(e, direction.normalized * Mathf.Max(14.0f, knockback) + Vector3.up * 4.5f);
                }
            }

            // The confirm goes out only when at least one entity was inside the sphere.
            if (hitAnyone) BrarerixPlugin.BroadcastPunchConfirm(attackerClientId);
        }

        /// <summary>
        /// Places the model for every player, local and remote, after movement has run, so it
        /// doesn't lag a frame behind.
        /// </summary>
        private void LateUpdate()
        {
            if (currentMode == 0 || targetPlayer == null) return;

            if (visualRoot == null)
            {
                if (activePrefab != null) SpawnVisualInstance(targetPlayer, currentMode, activePrefab, modelScale);
                if (visualRoot == null) return;
            }

            EnsureVisualModelAliveAndVisible();
            SetGnomeVisibility(false);

            bool isRagdolled = IsPlayerRagdolledOrDead();
            if (isRagdolled != wasRagdolled)
            {
                wasRagdolled = isRagdolled;
                // Animators are off while ragdolled so they don't fight the mirrored bone
                // rotations.
                for (int i = 0; i < allVisualAnimators.Count; i++)
                {
                    Animator a = allVisualAnimators[i] as Animator;
                    if (a != null) a.enabled = !isRagdolled;
                }
            }

            if (isRagdolled)
            {
                StopFairyLaser();
                SyncRagdollPoseFromGnome();
                // The task list follows the hand only in mode 1; other modes restore it.
                if (targetPlayer.IsLocalPlayer) { ApplyHeadBoneCameraPosition(); UpdateTaskListHeight(currentMode == 1); }
                return;
            }

            float finalYaw = GetSyncedPlayerRotation().eulerAngles.y;
            Vector3 curPos = GetSyncedPlayerPosition();

            // Only yaw is used, so the model stays upright whatever the camera pitch.
            visualRoot.transform.position = curPos;
            visualRoot.transform.rotation = Quaternion.Euler(0f, finalYaw, 0f);

            if (allVisualAnimators.Count > 0) UpdateLocomotionAnimation(curPos);

            if (targetPlayer.IsLocalPlayer)
            {
                ApplyHeadBoneCameraPosition();
                UpdateTaskListHeight(currentMode == 1);
            }

            if (currentMode == 3 && isFiringLaser)
            {
                UpdateFairyLaserVisual();
            }
        }

        /// <summary>
        /// Speed is horizontal movement per second over 2.2, clamped to 1; for example 1.1 m/s
        /// gives 0.5. For the local player any WASD key forces 1 so the walk starts at once. The
        /// result eases at dt × 10.
        /// </summary>
        private void UpdateLocomotionAnimation(Vector3 curPos)
        {
            float dt = Mathf.Max(0.0001f, UnityEngine.Time.deltaTime);
            Vector3 diff = (curPos - lastWorldPos) / dt;
            lastWorldPos = curPos;

            float yVel = diff.y;
            diff.y = 0f;
            float targetSpeed = Mathf.Clamp01(diff.magnitude / 2.2f);

            if (targetPlayer.IsLocalPlayer)
            {
                float axisH = (UnityEngine.Input.GetKey(KeyCode.D) ? 1f : 0f) - (UnityEngine.Input.GetKey(KeyCode.A) ? 1f : 0f);
                float axisV = (UnityEngine.Input.GetKey(KeyCode.W) ? 1f : 0f) - (UnityEngine.Input.GetKey(KeyCode.S) ? 1f : 0f);
                if (Mathf.Abs(axisH) > 0.01f || Mathf.Abs(axisV) > 0.01f)
                {
                    targetSpeed = 1.0f;
                }
            }

            smoothedSpeed = Mathf.Lerp(smoothedSpeed, targetSpeed, dt * 10.0f);

            // Flying while Space is held, or when off the ground and moving vertically
            bool hitGround = Physics.Raycast(curPos + Vector3.up * 0.45f, Vector3.down, 0.75f);
            bool actuallyFlying = (targetPlayer.IsLocalPlayer && UnityEngine.Input.GetKey(KeyCode.Space)) || (!hitGround && Mathf.Abs(yVel) > 0.45f);

            for (int i = 0; i < allVisualAnimators.Count; i++)
            {
                Animator anim = allVisualAnimators[i] as Animator;
                if (anim == null || anim.runtimeAnimatorController == null) continue;

                if (!anim.enabled) anim.enabled = true;

                // SEAGULL: drive the Flying bool
                if (currentMode == 4 && hasFlyingBool)
                {
                    anim.SetBool("Flying", actuallyFlying);
                }

                // The main float gets the smoothed speed. Every other float gets it as is when its
                // name contains norm, and three times it otherwise.
                anim.SetFloat(speedFloatParam, smoothedSpeed);
                
                for (int j = 0; j < allSpeedFloatParams.Count; j++)
                {
                    string fp = allSpeedFloatParams[j] as string;
                    if (string.IsNullOrEmpty(fp) || fp == speedFloatParam) continue;
                    anim.SetFloat(fp, fp.IndexOf("norm", StringComparison.OrdinalIgnoreCase) >= 0 ? smoothedSpeed : smoothedSpeed * 3.0f);
                }
            }
        }

        /// <summary>
        /// Restores the gnome when the component goes away: stops the laser, moves the task list
        /// back, resets max health, shows the body and destroys the instance.
        /// </summary>
        private void OnDestroy()
        {
            StopFairyLaser();
            UpdateTaskListHeight(false);
            UpdateHealthMultiplier(1.0f);
            SetGnomeVisibility(true);
            if (visualRoot != null) UnityEngine.Object.Destroy(visualRoot);
        }
    }
}
