/*
 * Sorts the non-looping clips under a model into voice lines, attack vocals and impacts, and plays
 * them through one 3D AudioSource that Init adds to the root. Before Init the lists are empty and
 * the source is missing, so every Play call does nothing. Voice lines are picked by index:
 * GetRandomVoiceIndex chooses one and PlayVoice plays that same index. Attack vocals and impacts
 * are drawn at random on each call.
 */
using System.Collections;
using UnityEngine;

namespace BelveVex
{
    // Plays the spawned model's own clips once its scripts are stripped: voice lines, attack vocals and punch impacts
    public class BrarerixSoundRelay : MonoBehaviour
    {
        private ArrayList voiceClips = new ArrayList();
        private ArrayList attackVocalClips = new ArrayList();
        private ArrayList punchImpactClips = new ArrayList();
        private AudioSource oneShotSource;

        public void Init(GameObject root, int mode)
        {
            voiceClips.Clear();
            attackVocalClips.Clear();
            punchImpactClips.Clear();

            // Hierarchy order: every peer builds the model from the same prefab and gets the same lists
            foreach (AudioSource asrc in root.GetComponentsInChildren(typeof(AudioSource), true))
            {
                // Looping sources and sources without a clip stay out of all three lists.
                if (asrc == null || asrc.clip == null || asrc.loop) continue;
                string clipStr = asrc.clip.name.ToLowerInvariant();

                // The tests run in this order, so a name containing both "attack" and "hit" counts
                // as an attack vocal, and a name matching none of them is a voice line.
                if (clipStr.Contains("attack")) attackVocalClips.Add(asrc.clip);
                else if (clipStr.Contains("punch") || clipStr.Contains("impact") || clipStr.Contains("hit")) punchImpactClips.Add(asrc.clip);
                else voiceClips.Add(asrc.clip);
            }

            oneShotSource = root.AddComponent(typeof(AudioSource)) as AudioSource;
            oneShotSource.playOnAwake = false;
            oneShotSource.loop = false;
            oneShotSource.spatialBlend = 1f;

            BrarerixPlugin.Instance.LogInfo("[SoundRelay] Mode " + mode.ToString() + ": " + voiceClips.Count + " voice lines, " + attackVocalClips.Count + " attack vocals, " + punchImpactClips.Count + " punch impacts");
        }

        public int GetRandomVoiceIndex()
        {
            // -1 means there are no voice lines; PlayVoice ignores it, as it does any other
            // out-of-range index.
            return voiceClips.Count > 0 ? UnityEngine.Random.Range(0, voiceClips.Count) : -1;
        }

        public void PlayVoice(int idx)
        {
            if (idx < 0 || idx >= voiceClips.Count) return;
            PlayClip(voiceClips[idx] as AudioClip);
        }

        public void PlayAttackVocal()
        {
            PlayRandomClip(attackVocalClips);
        }

        public void PlayPunchImpact()
        {
            PlayRandomClip(punchImpactClips);
        }

        private void PlayRandomClip(ArrayList clips)
        {
            if (clips.Count == 0) return;
            PlayClip(clips[UnityEngine.Random.Range(0, clips.Count)] as AudioClip);
        }

        private void PlayClip(AudioClip clip)
        {
            if (clip != null && oneShotSource != null) oneShotSource.PlayOneShot(clip);
        }
    }
}
