// Stand-in for KinematicCharacterController's motor: the capsule's size and grounding reports;
// CharacterMotor does the moving.
using UnityEngine;

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public bool FoundAnyGround;
        public bool IsStableOnGround;
        public Vector3 GroundNormal;
    }

    public class KinematicCharacterMotor : MonoBehaviour
    {
        [SerializeField] private float CapsuleRadius = 0.5f;
        [SerializeField] private float CapsuleHeight = 2f;
        [SerializeField] private float CapsuleYOffset;
        public CharacterGroundingReport GroundingStatus;
        public CharacterGroundingReport LastGroundingStatus;
        internal float ungroundTimer;

        public float Radius => CapsuleRadius;
        public float Height => CapsuleHeight;
        public float YOffset => CapsuleYOffset;

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            CapsuleRadius = radius;
            CapsuleHeight = height;
            CapsuleYOffset = yOffset;
        }

        /// <summary>
        /// This stub sets only the transform and ignores bypassInterpolation, while the library's
        /// motor also updates the position it keeps for its own movement.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true) => transform.SetPositionAndRotation(position, rotation);

        public void ForceUnground(float time = 0.1f)
        {
            ungroundTimer = time;
            GroundingStatus.IsStableOnGround = false;
            GroundingStatus.FoundAnyGround = false;
        }
    }
}
