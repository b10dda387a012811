/*
 * Each test drives the fresh scene with simulated key presses or injected network messages, then
 * checks the plugin's static state, model names, health, animator state and console lines. Decoy
 * builds inactive objects that carry only chosen components, to pose as prefab candidates.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BelveVex.Tests
{
    // The rules, branches and error paths that the jobs rest on.
    public class RuleTests : SceneTest
    {
        private static GameObject Decoy(string name, params System.Type[] components)
        {
            // The object is inactive, so only its name and listed components matter to a search.
            GameObject go = new GameObject(name);
            go.SetActive(false);
            foreach (System.Type t in components) go.AddComponent(t);
            return go;
        }

        [Fact]
        public void SecretSkins_KeysDoNothingWhileHiddenAndKJHGTogglesThem()
        {
            Scene.Frame();
            // Every secret key F1 to F7 is pressed, then released on its own frame, while the
            // skins are still hidden; none of them may change the mode.
            for (KeyCode key = KeyCode.F1; key <= KeyCode.F7; key++)
            {
                Scene.Frame(key);
                Scene.Frame();
            }
            // G alone, then F7, must not count as the unlock chord.
            Scene.Frame(KeyCode.G);
            Scene.Frame(KeyCode.F7);
            Assert.Equal(1, BrarerixPlugin.localSkinMode);
            Assert.Equal("CustomSkin_1_0", Model(Local).name);

            // Only the full K, J, H, G chord toggles. The middle frame lacks G and changes
            // nothing, so the two full chords unlock and then hide again. F7 is then ignored once
            // more.
            Scene.Frame(KeyCode.K, KeyCode.J, KeyCode.H, KeyCode.G);
            Scene.Frame(KeyCode.K, KeyCode.J, KeyCode.H);
            Scene.Frame(KeyCode.K, KeyCode.J, KeyCode.H, KeyCode.G);
            Assert.Contains("Secret Characters (F7-F1): UNLOCKED", Output.ToString());
            Assert.Contains("Secret Characters (F7-F1): HIDDEN", Output.ToString());
            Scene.Frame(KeyCode.F7);
            Assert.Equal(1, BrarerixPlugin.localSkinMode);
        }

        [Fact]
        public void PrefabFinding_SkipsWhatIsNoCharacterAndAMissingPrefabLeavesThePlayerAsItIs()
        {
            // With the real Bibi prefab gone, every Bibi-named decoy lacks something. The poster
            // has neither Animator nor SkinnedMeshRenderer, the plush is a StealableObject, the
            // gnome is a PlayerNetworking, and the statue has no Animator. Mode 5 is still
            // recorded, but the model stays the mode-1 one.
            Object.DestroyImmediate(Scene.Prefabs["Bibi"]);
            Decoy("BibiPoster", typeof(MeshRenderer));
            Decoy("BibiPlush", typeof(Animator), typeof(SkinnedMeshRenderer), typeof(StealableObject));
            Decoy("BibiGnome", typeof(Animator), typeof(SkinnedMeshRenderer), typeof(PlayerNetworking));
            Decoy("BibiStatue", typeof(SkinnedMeshRenderer));

            Wear(5);
            Assert.Equal(5, BrarerixPlugin.localSkinMode);
            Assert.Equal("CustomSkin_1_0", Model(Local).name);
            Assert.Equal(200f, Local.healthBase.maxHealth);

            // The prefab list is logged exactly once, because the constructor resets its logged
            // flag.
            Scene.Frames(1f);
            Assert.Equal(1, Count("All AiDirector prefabs: Brarerix | RedcapCannon | Redcap | Boar |"));
        }

        // Wearing mode, attacks a peer in Brarerix and enemy 0, both in reach.
        private PlayerNetworking AttackBrarerixPeerInReach(int mode)
        {
            Wear(mode);
            PlayerNetworking remote = Remote(1, 1);
            // At (0.5, 0, 1.2) the peer stands in front of the local player, and the 0.35 seconds
            // after R give the hit time to land.
            remote.transform.position = new Vector3(0.5f, 0f, 1.2f);
            Scene.Frame(KeyCode.R);
            Scene.Frames(0.35f);
            return remote;
        }

        [Fact]
        public void KnockBack_BrarerixWearersAreHurtButNeverKnockedBack()
        {
            PlayerNetworking remote = AttackBrarerixPeerInReach(7);

            // The peer in Brarerix loses health to 165 but is neither ragdolled nor moved. The
            // enemy, which wears no Brarerix, is ragdolled and flung forward along z faster than
            // 10.
            Assert.Equal(165f, remote.healthBase.currentHealth);
            Assert.False(remote.IsRagdolled);
            Assert.Equal(Vector3.zero, Controller(remote).linearVelocity);
            Assert.True(Enemy.IsRagdolled);
            Assert.True(Enemy.GetComponent<Rigidbody>().linearVelocity.z > 10f);
        }

        [Fact]
        public void Attack_OnlyThePrefabsConfiguredTriggersFireAmongTheAnimatorsOthers()
        {
            // Adds a Death trigger to the controller of the Redcap prefab's animator, so the
            // attack has an extra trigger it must never pick.
            RuntimeAnimatorController controller = ((Animator)Scene.Prefabs["Redcap"].GetComponentInChildren(typeof(Animator), true)).runtimeAnimatorController;
            controller.parameters = controller.parameters.Append(new AnimatorControllerParameter { name = "Death", type = AnimatorControllerParameterType.Trigger }).ToArray();
            Wear(6);
            // Twelve attacks 0.85 seconds apart give the random choice many chances to land on
            // Death.
            for (int i = 0; i < 12; i++)
            {
                Scene.Frame(KeyCode.R);
                Scene.Frames(0.85f);
            }
            Assert.True(ModelAnimator(Local).GetBool("Attack") || ModelAnimator(Local).GetBool("Kick"));
            Assert.False(ModelAnimator(Local).GetBool("Death"));
        }

        [Fact]
        public void Seal_SlapStunsPlayersAndEnemiesForThreeSeconds()
        {
            PlayerNetworking remote = AttackBrarerixPeerInReach(2);

            // The stun deadline lies 2.9 to 3 seconds ahead, and for a stunned player the model
            // animator is switched off.
            Assert.InRange(Enemy.GetComponent<EnemyAi>().stunnedUntil - Time.time, 2.9f, 3f);
            Assert.False(ModelAnimator(remote).enabled);
            Assert.Equal(Vector3.zero, Controller(remote).linearVelocity);
            // At 2.5 seconds the peer is still stunned and not ragdolled; by 3.1 seconds the
            // animator runs again.
            Scene.Frames(2.5f);
            Assert.False(remote.IsRagdolled);
            Assert.False(ModelAnimator(remote).enabled);
            Scene.Frames(0.6f);
            Assert.True(ModelAnimator(remote).enabled);
        }

        [Fact]
        public void Bibi_GrabsOnlyTheNearestInFrontWithinThreeMetresAndNoBrarerix()
        {
            Wear(5);
            // Enemy 0 is behind at z −1.5, enemy 1 is ahead but beyond three metres at 3.6, and
            // the only thing in range in front is a Brarerix wearer at 1.5, so nothing may be
            // grabbed.
            Enemy.transform.position = new Vector3(0f, 0f, -1.5f);
            Scene.Enemies[1].transform.position = new Vector3(0f, 0f, 3.6f);
            PlayerNetworking remote = Remote(1, 1);
            remote.transform.position = new Vector3(0f, 0f, 1.5f);
            Scene.Frame(KeyCode.R);
            Scene.Frames(0.5f);
            Assert.False(Enemy.IsRagdolled);
            Assert.False(Scene.Enemies[1].IsRagdolled);
            Assert.False(remote.IsRagdolled);
            Assert.Equal(0, Count("plays 'bibi_punch_impact'"));

            // Moving the peer aside to x 3 and enemy 1 to z 2.4 leaves enemy 1 as the nearest
            // target in front, so it is grabbed.
            remote.transform.position = new Vector3(3f, 0f, 0f);
            Scene.Enemies[1].transform.position = new Vector3(0f, 0f, 2.4f);
            Scene.Frame(KeyCode.R);
            Scene.Frames(0.5f);
            Assert.True(Scene.Enemies[1].IsRagdolled);
        }

        [Fact]
        public void HostRelay_RebroadcastsAClientsStateButNotItsOwn()
        {
            List<string> relayed = new List<string>();
            Scene.Frames(0.5f);
            // Listeners registered on the host record what it broadcasts under the two message
            // names, each with sender, player id and value.
            Scene.Network.CustomMessagingManager.RegisterNamedMessageHandler("BrarerixSkinModeSync", (sender, reader) =>
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out int mode);
                relayed.Add("skin " + sender + " " + id + " " + mode);
            });
            Scene.Network.CustomMessagingManager.RegisterNamedMessageHandler("BrarerixMusicState", (sender, reader) =>
            {
                reader.ReadValueSafe(out ulong id);
                reader.ReadValueSafe(out bool on);
                relayed.Add("music " + sender + " " + id + " " + on);
            });

            // The messages from client 1 are rebroadcast with the host, sender 0, as sender. The
            // later ones from sender 0 are applied, so player 1 ends at mode 5, but they are not
            // rebroadcast, and exactly two entries are expected.
            Receive("OnSkinSyncReceived", 1, w => { w.WriteValueSafe(1UL); w.WriteValueSafe(4); });
            Receive("OnMusicStateReceived", 1, w => { w.WriteValueSafe(1UL); w.WriteValueSafe(false); });
            Scene.Frame();
            Receive("OnSkinSyncReceived", 0, w => { w.WriteValueSafe(1UL); w.WriteValueSafe(5); });
            Receive("OnMusicStateReceived", 0, w => { w.WriteValueSafe(1UL); w.WriteValueSafe(true); });
            Scene.Frame();

            Assert.Equal(new[] { "skin 0 1 4", "music 0 1 False" }, relayed);
            Assert.Equal(5, BrarerixPlugin.GetPlayerSkinMode(1));
        }

        [Fact]
        public void ShortMessages_AreIgnored()
        {
            // Every payload below stops short of what its handler reads. Player 1 must keep mode 3
            // and music on, the enemy its 100 health, and the peer's visual effect must stay off.
            PlayerNetworking remote = Remote(1, 3);
            Receive("OnSkinSyncReceived", 1, w => w.WriteValueSafe(1UL));
            Receive("OnMusicStateReceived", 1, w => w.WriteValueSafe(1UL));
            Receive("OnAttackHitReceived", 1, w =>
            {
                w.WriteValueSafe(1UL);
                w.WriteValueSafe(new Vector3(0f, 1f, 0f));
                w.WriteValueSafe(Vector3.forward);
                w.WriteValueSafe(40f);
                w.WriteValueSafe(16f);
            });
            Receive("OnFairyLaserStateReceived", 1, w => { w.WriteValueSafe(1UL); w.WriteValueSafe(true); w.WriteValueSafe(Vector3.zero); w.WriteValueSafe(0f); w.WriteValueSafe(0f); });
            Scene.Frame();

            Assert.Equal(3, BrarerixPlugin.GetPlayerSkinMode(1));
            Assert.True(BrarerixPlugin.GetPlayerMusicEnabled(1));
            Assert.Equal(100f, Enemy.healthBase.currentHealth);
            Assert.False(((UnityEngine.VFX.VisualEffect)Model(remote).GetComponentInChildren(typeof(UnityEngine.VFX.VisualEffect), true)).playing);
        }

        [Fact]
        public void Trackers_AreClearedWhenListeningStops()
        {
            Remote(1, 4);
            Receive("OnMusicStateReceived", 1, w => { w.WriteValueSafe(1UL); w.WriteValueSafe(false); });
            // Shutting the network down and stepping a frame must empty both trackers. The getters
            // then fall back to mode 0 and music on.
            Scene.Network.Shutdown();
            Scene.Frame();

            Assert.Empty(BrarerixPlugin.playersSkinMode);
            Assert.Empty(BrarerixPlugin.playersMusicEnabled);
            Assert.Equal(0, BrarerixPlugin.GetPlayerSkinMode(1));
            Assert.True(BrarerixPlugin.GetPlayerMusicEnabled(1));
        }

        [Fact]
        public void SoundRelay_LeavesOutLoopingMusicAndAModelWithoutClipsStaysSilent()
        {
            Scene.Frame();
            // The mode-1 prefab yields two voice lines, one attack vocal and one punch impact.
            Assert.Contains("[SoundRelay] Mode 1: 2 voice lines, 1 attack vocals, 1 punch impacts", Output.ToString());

            // Without Bibi's Sounds child, mode 5 finds no clips. An attack and 20 seconds of
            // frames must then play nothing and log no error.
            Object.DestroyImmediate(Scene.Prefabs["Bibi"].transform.Find("Sounds").gameObject);
            Wear(5);
            Scene.Frame(KeyCode.R);
            Scene.Frames(20f);
            Assert.Contains("[SoundRelay] Mode 5: 0 voice lines, 0 attack vocals, 0 punch impacts", Output.ToString());
            Assert.Equal(0, Count("CustomSkin_5_0: plays"));
            Assert.DoesNotContain("[Error]", Output.ToString());
        }

        [Fact]
        public void Following_RemoteModelIsSmoothedAndSnapsAfterATeleport()
        {
            PlayerNetworking remote = Remote(1, 1);
            remote.transform.position = new Vector3(4f, 0f, 0f);
            Scene.Frame();
            // After one frame the model has only moved part of the way toward x 4, landing between
            // 3.1 and 3.9; one second later it has caught up to two decimals.
            float x = Model(remote).transform.position.x;
            Assert.InRange(x, 3.1f, 3.9f);
            Scene.Frames(1f);
            Assert.Equal(4f, Model(remote).transform.position.x, 2);

            // A six-unit jump counts as a teleport, and the model snaps to x 10 in one frame.
            remote.transform.position = new Vector3(10f, 0f, 0f);
            Scene.Frame();
            Assert.Equal(10f, Model(remote).transform.position.x, 2);
        }
    }
}
