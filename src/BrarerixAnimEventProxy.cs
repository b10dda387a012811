using UnityEngine;

namespace BelveVex
{
    // Animation events go to the scripts on the Animator's object, and the model's own scripts are stripped:
    // this takes the sound events and hands them to the relay
    public class BrarerixAnimEventProxy : MonoBehaviour
    {
        public BrarerixSoundRelay relay;

        // A relay on this same object takes the event itself
        private bool HasRelay()
        {
            return relay != null && relay.gameObject != gameObject;
        }

        public void PlayVoice(int idx)
        {
            if (HasRelay()) relay.PlayVoice(idx);
        }

        public void PlayAttackVocal()
        {
            if (HasRelay()) relay.PlayAttackVocal();
        }

        public void PlayPunchImpact()
        {
            if (HasRelay()) relay.PlayPunchImpact();
        }
    }
}
