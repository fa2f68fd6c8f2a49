// Stand-in for Unity's Animator and its types: the controller, the played state and the bone lookup are kept as values.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftToes = 19,
        RightToes = 20,
        LeftEye = 21,
        RightEye = 22,
        Jaw = 23,
        UpperChest = 54,
        LastBone = 55,
    }

    public struct AnimatorStateInfo
    {
        internal string m_Name;

        public bool IsName(string name) => m_Name != null && (m_Name == name || m_Name.EndsWith("." + name));
    }

    public sealed class Animator : Behaviour
    {
        string m_State;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public bool isInitialized => runtimeAnimatorController != null && isActiveAndEnabled;

        // A humanoid when the object holds a child named after a bone (GetBoneTransform finds it by that name).
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null || GetBoneTransform(HumanBodyBones.Head) != null;

        public bool applyRootMotion { get; set; }

        public void Play(string stateName) => m_State = stateName;

        /// <summary>
        /// Layer and normalizedTime are ignored and only the state name is kept, unlike Unity,
        /// where they pick the layer and the start point.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) => m_State = stateName;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_Name = m_State };

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string bone = humanBoneId.ToString();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == bone) return t;
            }
            return null;
        }

        public void Rebind()
        {
        }

        /// <summary>
        /// Does nothing here, unlike Unity, which evaluates the animator over deltaTime.
        /// </summary>
        public void Update(float deltaTime)
        {
        }
    }
}
