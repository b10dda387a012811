// Stand-in for RootMotion.Dynamics.PuppetMaster, the game's ragdoll library, which can't be had here: its
// muscles (each with the Rigidbody of a bone, the first one the hips) and its State. Only what src/ calls.
using UnityEngine;

namespace RootMotion.Dynamics
{
    public class PuppetMaster : MonoBehaviour
    {
        public enum State { Alive, Dead, Frozen }

        public Muscle[] muscles = new Muscle[0];
    }

    public class Muscle
    {
        public Rigidbody rigidbody;
    }
}
