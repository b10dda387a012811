// Stand-in for the Unity engine's rendering, physics, animation, audio and effects components, which can't be
// had here. Nothing is drawn or heard: renderers keep a flag, colliders are spheres at their object, a Rigidbody
// moves its object by its velocity with gravity (not below y = 0), an Animator keeps its parameters, holds its
// bones in their rest pose and sends the events of a trigger's clip to the scripts on its object, and an
// AudioSource prints a line when a clip starts, pauses or stops. Only what src/ and the example call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<string, Vector3> vectors = new Dictionary<string, Vector3>();

        public bool playing { get; private set; }
        public void Play() { playing = true; }
        public void Stop() { playing = false; }
        public void SetVector3(string name, Vector3 value) { vectors[name] = value; }
        public Vector3 GetVector3(string name) => vectors.TryGetValue(name, out Vector3 v) ? v : Vector3.zero;
    }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Camera : Behaviour
    {
        public float nearClipPlane = 0.3f;

        /// <summary>
        /// Any Camera in the scene counts here, unlike Unity, which returns the first enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => (Camera)Object.FindAnyObjectByType(typeof(Camera));
    }

    public class Canvas : Behaviour
    {
    }

    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

    public class ParticleSystem : Component
    {
        public struct MainModule
        {
            internal ParticleSystem system;
            /// <summary>
            /// Nothing in this stub acts on the stop action, whereas in Unity Destroy removes the
            /// object once the system stops.
            /// </summary>
            public ParticleSystemStopAction stopAction { get => system.stopAction; set => system.stopAction = value; }
        }

        private ParticleSystemStopAction stopAction;
        public MainModule main => new MainModule { system = this };
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool isKinematic;

        public Vector3 position => transform.position;
        public Quaternion rotation => transform.rotation;
    }

    public class Collider : Component
    {
        public float radius = 0.5f;
    }

    public class Joint : Component
    {
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        private const float Gravity = 9.81f;
        private const float GroundFriction = 6f;

        internal static void Step(float dt)
        {
            foreach (Rigidbody rb in Object.FindObjectsByType<Rigidbody>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (rb.isKinematic) continue;
                Vector3 v = rb.linearVelocity;
                v.y -= Gravity * dt;
                Vector3 p = rb.transform.position + v * dt;
                // The ground plane at y = 0 and its friction exist only in this stub; Unity has no
                // built-in ground, and its bodies fall until a collider stops them.
                if (p.y <= 0f)
                {
                    p.y = 0f;
                    v.y = Math.Max(0f, v.y);
                    float keep = Math.Max(0f, 1f - GroundFriction * dt);
                    v.x *= keep;
                    v.z *= keep;
                }
                rb.linearVelocity = v;
                rb.transform.position = p;
            }
        }

        // Each active collider is a sphere of its radius at its object; the hits come sorted by distance.
        private static IEnumerable<RaycastHit> Cast(Vector3 origin, float castRadius, Vector3 direction, float maxDistance)
        {
            Vector3 dir = direction.normalized;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                float r = c.radius + castRadius;
                Vector3 toCenter = c.transform.position - origin;
                float along = Vector3.Dot(toCenter, dir);
                float offSq = toCenter.sqrMagnitude - along * along;
                if (offSq > r * r) continue;
                float dist = along - (float)Math.Sqrt(r * r - offSq);
                // A ray that starts inside a sphere still hits it here, unlike Unity's Raycast,
                // which does not detect a collider that contains its origin.
                if (dist < 0f) dist = Math.Max(0f, along);
                if (dist > maxDistance || along + r < 0f) continue;
                yield return new RaycastHit { point = origin + dir * dist, distance = dist, collider = c };
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = Cast(origin, 0f, direction, maxDistance).OrderBy(h => h.distance).FirstOrDefault();
            // The layer mask only chooses between no hit (zero) and any hit, unlike Unity, which
            // skips each collider whose layer is not in the mask.
            return layerMask != 0 && hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Raycast(origin, direction, out _, maxDistance, -1);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance) =>
            Cast(origin, radius, direction, maxDistance).OrderBy(h => h.distance).ToArray();
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class AnimationEvent
    {
        public string functionName;
        public int intParameter;
    }

    public class AnimationClip : Object
    {
        public AnimationEvent[] events = new AnimationEvent[0];
    }

    // The stand-in's controller: its parameters, and the clip that each trigger plays (the clip named as it).
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion = true;
        public AnimatorCullingMode cullingMode;

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly List<string> triggersToPlay = new List<string>();
        private Dictionary<Transform, (Vector3 position, Quaternion rotation)> restPose;

        public AnimatorControllerParameter[] parameters => runtimeAnimatorController != null ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0];

        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;

        /// <summary>
        /// Bones are found here by the names of their objects, unlike Unity, which maps them
        /// through the humanoid avatar.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) =>
            transform.GetComponentsInChildren(typeof(Transform), true).Cast<Transform>().FirstOrDefault(t => t.name == bone.ToString());

        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetBool(string name, bool value) { values[name] = value; }
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public bool GetBool(string name) => values.TryGetValue(name, out object v) && v is bool b && b;

        public void SetTrigger(string name)
        {
            values[name] = true;
            triggersToPlay.Add(name);
        }

        public void Rebind()
        {
            values.Clear();
            triggersToPlay.Clear();
        }

        // The stand-in's clips hold no motion: each frame an enabled Animator poses its bones as they stood when it
        // first ran, its rest pose.
        private void HoldRestPose()
        {
            if (restPose == null)
            {
                restPose = Enum.GetValues(typeof(HumanBodyBones)).Cast<HumanBodyBones>().Select(GetBoneTransform)
                    .Where(t => t != null).Distinct().ToDictionary(t => t, t => (t.localPosition, t.localRotation));
            }
            foreach (KeyValuePair<Transform, (Vector3 position, Quaternion rotation)> bone in restPose)
            {
                bone.Key.localPosition = bone.Value.position;
                bone.Key.localRotation = bone.Value.rotation;
            }
        }

        // The animation phase of a frame: each enabled Animator holds its bones in their rest pose and plays the clips
        // of the triggers set since the last frame, and each event of those clips calls the method of that name on the
        // scripts of the Animator's object.
        internal static void FireAnimationEvents()
        {
            foreach (Animator anim in Object.FindObjectsByType<Animator>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (anim.enabled) anim.HoldRestPose();
                if (!anim.enabled || anim.runtimeAnimatorController == null) { anim.triggersToPlay.Clear(); continue; }
                List<string> triggers = anim.triggersToPlay.ToList();
                anim.triggersToPlay.Clear();
                foreach (AnimationClip clip in anim.runtimeAnimatorController.animationClips.Where(c => triggers.Contains(c.name)))
                {
                    foreach (AnimationEvent e in clip.events)
                    {
                        foreach (Component script in anim.gameObject.Components.OfType<MonoBehaviour>()) Engine.SendMessage(script, e.functionName, e.intParameter);
                    }
                }
            }
        }
    }

    public class AudioClip : Object
    {
    }

    // The speakers: each clip that starts, pauses or stops prints one line.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public float spatialBlend;

        public bool isPlaying { get; private set; }
        private bool paused;

        private void Say(string what, AudioClip played)
        {
            Console.WriteLine("[Audio] " + (transform.parent != null ? transform.root.name + "/" : "") + gameObject.name + ": " + what + " '" + (played != null ? played.name : "") + "'" + (mute ? " (muted)" : ""));
        }

        public void Play()
        {
            isPlaying = true;
            paused = false;
            Say(loop ? "plays (loop)" : "plays", clip);
        }

        public void PlayOneShot(AudioClip oneShot) { Say("plays", oneShot); }

        public void Pause()
        {
            if (!isPlaying) return;
            isPlaying = false;
            paused = true;
            Say("pauses", clip);
        }

        public void UnPause()
        {
            if (!paused) return;
            isPlaying = true;
            paused = false;
            Say("resumes", clip);
        }

        public void Stop()
        {
            if (!isPlaying && !paused) return;
            isPlaying = false;
            paused = false;
            Say("stops", clip);
        }
    }
}
