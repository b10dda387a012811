/*
 * Tests a skin plug-in by stepping a shared scene fixture frame by frame. A test feeds key presses
 * to Scene.Frame or Scene.Frames and then checks several results: the spawned model, named
 * CustomSkin_<mode>_<client>; the player's health and stamina; the enemy; and the log text in
 * Output. Network traffic is checked in both directions. Handlers registered on the
 * CustomMessagingManager capture what the plug-in sends, and Receive passes hand-written payloads
 * from client 1 into the plug-in's handlers. After the first frame, the local player (client 0)
 * already wears mode 1.
 */
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Feedbacks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;

namespace BelveVex.Tests
{
    // One short test for each thing the plug-in does, through the plug-in as the example loads it.
    public class JobTests : SceneTest
    {
        [Fact]
        public void Load_LogsTheVersion()
        {
            // No frame is stepped here, so the version line must already be in Output from the
            // load alone.
            Assert.Contains("Skin Mod v28.0.0 loaded!", Output.ToString());
        }

        [Fact]
        public void F8_TogglesBrarerixAndBackToNormal()
        {
            // Both renderers are captured before the first frame, so the same objects can be
            // checked again after the skin is put on and taken off.
            Renderer gnome = (Renderer)Local.handController.GetComponentInChildren(typeof(SkinnedMeshRenderer), true);
            Renderer heldItem = (Renderer)Local.handController.Find("HeldItem").GetComponent(typeof(Renderer));
            Scene.Frame();

            // One frame puts client 0 in mode 1. The model sits on the controller, the player's
            // own skinned mesh is hidden, the held item stays visible, and max health goes from
            // 100 to 200.
            GameObject model = Model(Local);
            Assert.Equal("CustomSkin_1_0", model.name);
            Assert.Equal(Controller(Local).position, model.transform.position);
            Assert.False(gnome.enabled);
            Assert.True(heldItem.enabled);
            Assert.Equal(200f, Local.healthBase.maxHealth);
            // The model must carry no physics parts and only the plug-in's own behaviours, and its
            // Cube child is gone while Boombox is kept.
            Assert.Empty(model.GetComponentsInChildren(typeof(Rigidbody), true));
            Assert.Empty(model.GetComponentsInChildren(typeof(Collider), true));
            Assert.Empty(model.GetComponentsInChildren(typeof(Joint), true));
            Assert.All(model.GetComponentsInChildren(typeof(MonoBehaviour), true), c => Assert.StartsWith("Brarerix", c.GetType().Name));
            Assert.Null(model.transform.Find("Cube"));
            Assert.NotNull(model.transform.Find("Boombox"));

            // Health keeps its ratio when max health changes rather than being clamped, so 160 of
            // 200 becomes 80 of 100 when F8 turns the skin off. The model is checked only after
            // one more frame.
            Local.healthBase.currentHealth = 160f;
            Scene.Frame(KeyCode.F8);
            Scene.Frame();
            Assert.Null(Model(Local));
            Assert.True(gnome.enabled);
            Assert.Equal(100f, Local.healthBase.maxHealth);
            Assert.Equal(80f, Local.healthBase.currentHealth);

            // Turning the skin back on scales health the other way, from 80 of 100 to 160 of 200,
            // and rebuilds the model under the same name.
            Scene.Frame(KeyCode.F8);
            Assert.Equal("CustomSkin_1_0", Model(Local).name);
            Assert.Equal(160f, Local.healthBase.currentHealth);
        }

        // Each secret character comes from its own place in the game: AiDirector entries (Redcap past the
        // "RedcapCannon" decoy, Boar), a ScriptableObject (Seal), Netcode prefabs by component (Fairy, Seagull,
        // Dog past the "DogHouse" decoy) and the loose GameObjects (Bibi).
        [Theory]
        [InlineData(2, "sealman", 0.85f, 150f)]
        [InlineData(3, "fairy", 0.85f, 130f)]
        [InlineData(4, "seagull", 0.9f, 120f)]
        [InlineData(5, "bibi", 0.85f, 150f)]
        [InlineData(6, "redcap", 0.95f, 140f)]
        [InlineData(7, "boar", 0.95f, 180f)]
        [InlineData(8, "dog", 0.95f, 160f)]
        public void SecretSkins_EachKeyWearsItsCharacterAndAgainGoesBackToNormal(int mode, string prefab, float scale, float maxHealth)
        {
            // Each row gives the model's scale, the clip-name prefix on its Sounds child and the
            // max health, which together show which character was loaded.
            Wear(mode);
            GameObject model = Model(Local);
            Assert.Equal("CustomSkin_" + mode + "_0", model.name);
            Assert.Equal(scale, model.transform.localScale.x, 3);
            Assert.StartsWith(prefab + "_", ((AudioSource)model.transform.Find("Sounds").GetComponent(typeof(AudioSource))).clip.name);
            Assert.Equal(maxHealth, Local.healthBase.maxHealth, 3);

            // Keys count down from F8, so mode m toggles with F1 + (8 - m): mode 2 uses F7 and
            // mode 8 uses F1. Pressing the key of the worn mode returns to mode 0, which has no
            // model and the normal max health of 100.
            Scene.Frame(KeyCode.F1 + (8 - mode));
            Scene.Frame();
            Assert.Equal(0, BrarerixPlugin.localSkinMode);
            Assert.Null(Model(Local));
            Assert.Equal(100f, Local.healthBase.maxHealth);
        }

        [Fact]
        public void N_MutesAndPausesTheBoomboxAndARemotePlayersFollowsItsPeer()
        {
            // The boombox is already playing once the model exists.
            Scene.Frame();
            AudioSource boombox = (AudioSource)Model(Local).transform.Find("Boombox").GetComponent(typeof(AudioSource));
            Assert.True(boombox.isPlaying);

            // N turns music off for client 0, which mutes the source and logs a pause of
            // 'boombox_music'. A second N one frame later resumes and unmutes it.
            Scene.Frame(KeyCode.N);
            Assert.False(BrarerixPlugin.GetPlayerMusicEnabled(0));
            Assert.True(boombox.mute);
            Assert.Contains("Boombox: pauses 'boombox_music'", Output.ToString());
            Scene.Frame();
            Scene.Frame(KeyCode.N);
            Assert.True(boombox.isPlaying);
            Assert.False(boombox.mute);

            // Music state is kept per player. A message from client 1 carrying its id and false
            // stops only that peer's boombox, and the local one keeps playing.
            PlayerNetworking remote = Remote(1, 1);
            AudioSource remoteBoombox = (AudioSource)Model(remote).transform.Find("Boombox").GetComponent(typeof(AudioSource));
            Receive("OnMusicStateReceived", 1, w => { w.WriteValueSafe(1UL); w.WriteValueSafe(false); });
            Assert.False(BrarerixPlugin.GetPlayerMusicEnabled(1));
            Assert.False(remoteBoombox.isPlaying);
            Assert.True(boombox.isPlaying);
        }

        [Fact]
        public void Sync_RemotePlayersWearTheirModeAndTheStateIsResentEveryThreeSeconds()
        {
            List<int> sent = new List<int>();
            // The handler is registered after half a second, so a send at the very start is not
            // captured. The next six seconds must hold exactly two sends, both carrying mode 1
            // after the sender id.
            Scene.Frames(0.5f);
            Scene.Network.CustomMessagingManager.RegisterNamedMessageHandler("BrarerixSkinModeSync", (sender, reader) =>
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out int mode);
                sent.Add(mode);
            });
            Scene.Frames(6f);
            Assert.Equal(new[] { 1, 1 }, sent);

            // Client 1 joins in mode 4. Modes are tracked per client, a new peer's music starts
            // on, and the peer's model is placed at (3, 0, 0).
            PlayerNetworking remote = Remote(1, 4);
            Assert.Equal(4, BrarerixPlugin.GetPlayerSkinMode(1));
            Assert.Equal(1, BrarerixPlugin.GetPlayerSkinMode(0));
            Assert.True(BrarerixPlugin.GetPlayerMusicEnabled(1));
            Assert.Equal("CustomSkin_4_1", Model(remote).name);
            Assert.Equal(new Vector3(3f, 0f, 0f), Model(remote).transform.position);
        }

        [Fact]
        public void Following_ModelFollowsThePlayerAndCameraYawDrivesSpeedAndHoldsTheTaskList()
        {
            Scene.Frame();
            // With the camera yawed to 90 degrees and W held for 0.3 seconds, the model copies the
            // controller position and the camera yaw, and NormalizedSpeed rises above 0.9.
            Controller(Local).transform.position = new Vector3(1f, 0f, -2f);
            Scene.Camera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Scene.Frames(0.3f, KeyCode.W);

            GameObject model = Model(Local);
            Assert.Equal(new Vector3(1f, 0f, -2f), model.transform.position);
            Assert.Equal(90f, model.transform.eulerAngles.y, 2);
            Assert.True(ModelAnimator(Local).GetFloat("NormalizedSpeed") > 0.9f);
            // The camera is placed 0.38 in front of the head bone along the model's forward
            // direction.
            Transform head = ModelAnimator(Local).GetBoneTransform(HumanBodyBones.Head);
            Assert.Equal(head.position + model.transform.forward * 0.38f, Scene.Camera.transform.position);
            Transform hand = ModelAnimator(Local).GetBoneTransform(HumanBodyBones.RightHand);
            Transform taskList = ((Component)Local.GetComponentInChildren(typeof(TaskListUI), true)).transform;
            // The task list follows the right-hand bone, offset 0.12 forward and 0.08 up.
            Assert.Equal(hand.position + model.transform.forward * 0.12f + Vector3.up * 0.08f, taskList.position);

            // Turning the skin off puts the task list back at the local position (0.3, 0.9, 0.4).
            Scene.Frame(KeyCode.F8);
            Assert.Equal(new Vector3(0.3f, 0.9f, 0.4f), taskList.localPosition);
        }

        [Fact]
        public void Following_RagdolledModelStopsItsAnimatorsAndFollowsTheHips()
        {
            Scene.Frame();
            // While ragdolled, the model's animator is off and the model sits 0.35 below the first
            // muscle's rigidbody. After 2.1 more seconds the animator is on again and the model is
            // back on the controller.
            Local.ForceRagdoll();
            Scene.Frame();
            Assert.False(ModelAnimator(Local).enabled);
            Vector3 hips = Local.Puppet.puppetMaster.muscles[0].rigidbody.position;
            Assert.Equal(hips - Vector3.up * 0.35f, Model(Local).transform.position);

            Scene.Frames(2.1f);
            Assert.True(ModelAnimator(Local).enabled);
            Assert.Equal(Controller(Local).position, Model(Local).transform.position);
        }

        [Fact]
        public void R_AttackTriggersVocalsHitsTheEnemyAfterTheDelayAndCoolsDown()
        {
            Scene.Frame();
            // R sets the Attack bool and plays the attack vocal at once, but the enemy is
            // untouched until the hit lands within 0.35 seconds.
            Scene.Frame(KeyCode.R);
            Assert.True(ModelAnimator(Local).GetBool("Attack"));
            Assert.Contains("plays 'brarerix_attack'", Output.ToString());
            Assert.Equal(100f, Enemy.healthBase.currentHealth);

            Scene.Frames(0.35f);
            // The hit deals 40 damage (100 to 60), ragdolls the enemy, pushes it along z faster
            // than 10, and plays the impact sound.
            Assert.Equal(60f, Enemy.healthBase.currentHealth);
            Assert.True(Enemy.IsRagdolled);
            Assert.True(Enemy.GetComponent<Rigidbody>().linearVelocity.z > 10f);
            Assert.Contains("plays 'brarerix_punch_impact'", Output.ToString());

            // An R pressed right after the hit is refused by the cooldown, so the vocal count
            // stays at one. R is accepted again after another half second.
            Scene.Frame(KeyCode.R);
            Assert.Equal(1, Count("plays 'brarerix_attack'"));
            Scene.Frames(0.5f);
            Scene.Frame(KeyCode.R);
            Assert.Equal(2, Count("plays 'brarerix_attack'"));
        }

        [Fact]
        public void FairyLaser_HoldRFiresDamagesAndKillsOnTheBeamReleaseStopsAndPeersShowIt()
        {
            Wear(3);
            // The prefab's own laser is kept to prove that firing drives the copy on the model and
            // never the shared prefab.
            Fairy prefab = Scene.Prefabs["Fairy"].GetComponent<Fairy>();
            VisualEffect eyes = (VisualEffect)Model(Local).GetComponentInChildren(typeof(VisualEffect), true);
            MMF_Player[] feedbacks = Model(Local).GetComponentsInChildren(typeof(MMF_Player), true).Cast<MMF_Player>().ToArray();
            // One R press already deals 50 damage. Holding R for half a second keeps the eye
            // effect and every feedback player running, empties the crate's health, and leaves
            // player 0's stamina at 100.
            Scene.Frame(KeyCode.R);
            Assert.Equal(50f, Enemy.healthBase.currentHealth);
            Scene.Frames(0.5f, KeyCode.R);
            Assert.True(eyes.playing);
            Assert.All(feedbacks, f => Assert.True(f.IsPlaying));
            Assert.True(Enemy.healthBase.currentHealth < 100f);
            Assert.Equal(0f, Scene.Crate.currentHealth);
            Assert.Equal(100f, Scene.Players[0].GetComponent<PlayerStamina>().stamina);
            Assert.False(prefab.laserEyes.playing);

            // A single frame without R stops the eyes and the second feedback player.
            Scene.Frame();
            Assert.False(eyes.playing);
            Assert.False(feedbacks[1].IsPlaying);

            PlayerNetworking remote = Remote(1, 3);
            VisualEffect remoteEyes = (VisualEffect)Model(remote).GetComponentInChildren(typeof(VisualEffect), true);
            // Peers see the beam through a message of id, on flag, start point and end point. True
            // starts the remote model's eyes and false stops them.
            Receive("OnFairyLaserStateReceived", 1, w => { w.WriteValueSafe(1UL); w.WriteValueSafe(true); w.WriteValueSafe(new Vector3(3f, 1f, 0f)); w.WriteValueSafe(new Vector3(3f, 1f, 10f)); });
            Assert.True(remoteEyes.playing);
            Receive("OnFairyLaserStateReceived", 1, w => { w.WriteValueSafe(1UL); w.WriteValueSafe(false); w.WriteValueSafe(Vector3.zero); w.WriteValueSafe(Vector3.zero); });
            Assert.False(remoteEyes.playing);
        }

        [Fact]
        public void Bibi_RGrabsAndReleasesTTiesForSixSeconds()
        {
            // R grabs the enemy. Half a second later it is ragdolled, held above 0.1 and nearer
            // than 1.2 along z, and a second R drops it lower.
            Wear(5);
            Scene.Frame(KeyCode.R);
            Scene.Frames(0.5f);
            Vector3 held = Enemy.Position;
            Assert.True(held.z < 1.2f && held.y > 0.1f);
            Assert.True(Enemy.IsRagdolled);

            Scene.Frame(KeyCode.R);
            Scene.Frames(0.5f);
            Assert.True(Enemy.Position.y < held.y);

            // T ties the enemy for about six seconds. At 5.5 seconds it is still ragdolled and not
            // rising, and 2.6 seconds later it has recovered.
            Scene.Frame(KeyCode.T);
            Assert.True(Enemy.GetComponent<EnemyAi>().stunnedUntil > Time.time + 5.9f);
            Scene.Frames(5.5f);
            Assert.True(Enemy.IsRagdolled);
            Assert.True(Enemy.GetComponent<Rigidbody>().linearVelocity.y <= 0f);
            Scene.Frames(2.6f);
            Assert.False(Enemy.IsRagdolled);
        }

        [Fact]
        public void Dog_TLungesForwardHitsAfterTheDelayAndCoolsDown()
        {
            Wear(8);
            // The enemy is set 5.5 ahead. T launches the controller forward faster than 13 and up
            // faster than 4, and 35 damage (100 to 65) lands within 0.35 seconds.
            Enemy.transform.position = new Vector3(0f, 0f, 5.5f);
            Scene.Frame(KeyCode.T);
            Vector3 v = Controller(Local).linearVelocity;
            Assert.True(v.z > 13f && v.y > 4f);

            Scene.Frames(0.35f);
            Assert.Equal(65f, Enemy.healthBase.currentHealth);
            Scene.Frames(0.5f);
            // A T pressed 0.85 seconds after the first is still cooling down and gives no upward
            // launch, while one pressed 0.6 seconds later is accepted.
            Scene.Frame(KeyCode.T);
            Assert.True(Controller(Local).linearVelocity.y < 4f);
            Scene.Frames(0.6f);
            Scene.Frame(KeyCode.T);
            Assert.True(Controller(Local).linearVelocity.y > 4f);
        }

        [Fact]
        public void Seagull_SpaceLiftsAndFliesWithoutRunningOutOfStamina()
        {
            // Holding Space for one second lifts the controller above 1 and sets Flying, and
            // stamina stays at 100.
            Wear(4);
            Scene.Frames(1f, KeyCode.Space);
            Assert.True(Controller(Local).position.y > 1f);
            Assert.True(ModelAnimator(Local).GetBool("Flying"));
            Assert.Equal(100f, Local.GetComponent<PlayerStamina>().stamina);
        }

        [Fact]
        public void VoiceLines_EveryNineToEighteenSecondsSentAndPlayedAlikeByPeers()
        {
            // Each voice message carries the speaker id and then the clip index. Over 32 seconds
            // the test expects two or three of them.
            List<(ulong, int)> sent = new List<(ulong, int)>();
            PlayerNetworking remote = Remote(1, 1);
            Scene.Network.CustomMessagingManager.RegisterNamedMessageHandler("BrarerixVoicePlay", (sender, reader) =>
            {
                reader.ReadValueSafe(out ulong speaker);
                reader.ReadValueSafe(out int idx);
                sent.Add((speaker, idx));
            });
            Scene.Frames(32f);
            Assert.InRange(sent.Count, 2, 3);
            string local = Output.ToString().Split('\n').Last(l => l.Contains("CustomSkin_1_0: plays 'brarerix_voice"));

            // Replaying the last sent index as coming from client 1 must play the same clip on the
            // peer's model. The two log lines then match once the model name is swapped.
            Receive("OnVoicePlayReceived", 1, w => { w.WriteValueSafe(1UL); w.WriteValueSafe(sent.Last().Item2); });
            string peer = Output.ToString().Split('\n').Last(l => l.Contains("CustomSkin_1_1: plays"));
            Assert.Equal(local.Replace("_1_0", "_1_1"), peer);
        }

        [Fact]
        public void AnimationEvents_OfTheStrippedModelReachTheSoundRelay()
        {
            // One R on the mode 1 model must log 'brarerix_voice_1' exactly once and no error. The
            // test reads this as the stripped model's animation events reaching the sound relay.
            Scene.Frame();
            Scene.Frame(KeyCode.R);
            Assert.Equal(1, Count("CustomSkin_1_0: plays 'brarerix_voice_1'"));
            Assert.DoesNotContain("[Error]", Output.ToString());
        }
    }
}
