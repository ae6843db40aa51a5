using RoR2;
using UnityEngine;

namespace Xenomorph
{
    /// <summary>
    /// Procedural secondary motion for the Xenomorph model: spring-driven tail yaw from
    /// turning and strafing, arm lag from acceleration, and timed tail curl and arm
    /// swings played by skills. The springs read the body's own transform (velocity
    /// and turn rate).
    /// </summary>
    public class XenoSecondaryMotion : MonoBehaviour
    {
        public Transform[] tailBones;
        public Transform leftShoulder;
        public Transform rightShoulder;
        /// <summary>Optional bone twisted along with the sweep curl</summary>
        public Transform spinBone;

        /// <summary>
        /// These tuning values are static, so changing one affects every instance.
        /// </summary>
        public static float tailYawFromTurn = 0.09f; // deg of yaw per deg/s of body turn
        public static float tailYawFromStrafe = 4f;  // deg of yaw per m/s of sideways motion
        public static float tailMaxAngle = 35f;      // combined yaw clamp (deg)
        public static float tailFrequency = 2.2f;    // Hz
        public static float tailDamping = 0.45f;
        public static float armFromAcceleration = 1.1f; // deg of lag per m/s^2
        public static float armMaxAngle = 14f;          // per axis (deg)
        public static float armFrequency = 3f;          // Hz
        public static float armDamping = 0.35f;

        /// <summary>Sweep curl: dips behind for the windup, then snaps forward and holds</summary>
        public static float sweepWindupCurl = -40f;
        public static float sweepCurl = 220f;
        public static float sweepHipTwist = 0.18f;
        /// <summary>Fractions of the sweep duration: windup end, strike end, hold end</summary>
        public static float sweepWindupEnd = 0.3f;
        public static float sweepStrikeEnd = 0.65f;
        public static float sweepHoldEnd = 0.75f;

        /// <summary>
        /// Arms swung back during a cast (deg); added to the overhead angle about the
        /// body's right axis.
        /// </summary>
        public static float armsBackAngle = 70f;

        /// <summary>
        /// Overhead swing: the arms raise, come down to the slam angle, then settle back.
        /// </summary>
        public static float overheadRaise = 150f;  // deg at the top of the raise
        public static float overheadSlam = 25f;    // deg after the slam, before settling
        public static float overheadRaiseEnd = 0.45f; // fraction of the duration spent raising
        public static float overheadSlamEnd = 0.6f;   // fraction at which the slam ends

        /// <summary>
        /// A start of -1 means idle, and each angle function resets it once its swing ends.
        /// </summary>
        private float sweepStart = -1f;
        private float sweepDuration;
        private float overheadStart = -1f;
        private float overheadDuration;
        private float armsBackStart = -1f;
        private float armsBackDuration;

        private Renderer[] renderers;
        private Vector3 lastPosition;
        private Vector3 lastLocalVelocity;
        private Vector3 lastForward;
        private bool hasHistory;

        private struct Spring
        {
            public float value;
            public float velocity;

            /// <summary>
            /// This is a damped spring whose damping is the ratio to critical (1 settles without
            /// overshoot), and velocity updates before position. For example, 2.2 Hz gives w ≈ 13.8
            /// rad/s.
            /// </summary>
            public void Step(float target, float frequency, float damping, float dt, float max)
            {
                float w = 2f * Mathf.PI * frequency;
                velocity += (w * w * (target - value) - 2f * damping * w * velocity) * dt;
                value = Mathf.Clamp(value + velocity * dt, -max, max);
                if (Mathf.Abs(value) >= max) velocity = 0f; // don't coast against the stop
            }
        }

        private Spring tailYaw;
        private Spring armSide;
        private Spring armFore;

        private void Awake()
        {
            renderers = GetComponentsInChildren<Renderer>(true);
        }

        private void OnEnable()
        {
            // Re-enabling starts over: the springs rest, and the next frame only records history.
            hasHistory = false;
            tailYaw = default;
            armSide = default;
            armFore = default;
        }

        private void LateUpdate()
        {
            float frameTime = Time.deltaTime;
            // deltaTime is 0 while paused, and every rate below divides by the real frame time.
            if (frameTime <= 0f) return;
            float dt = Mathf.Min(frameTime, 1f / 30f); // keep springs sane across hitches and pauses

            var t = transform;
            var position = t.position;
            var forward = t.forward;
            var up = t.up;
            if (!hasHistory)
            {
                lastPosition = position;
                lastForward = forward;
                lastLocalVelocity = Vector3.zero;
                hasHistory = true;
                return;
            }

            var localVelocity = t.InverseTransformDirection(position - lastPosition) / frameTime;
            var localAcceleration = (localVelocity - lastLocalVelocity) / frameTime;
            float turnRate = Vector3.SignedAngle(lastForward, forward, up) / frameTime;
            lastPosition = position;
            lastForward = forward;

            // 3600 is 60 m/s squared. Position history was already updated above, so the next
            // frame measures from the new position; the spike's velocity is kept out of history.
            if (localVelocity.sqrMagnitude > 3600f) return; // teleports/knockback spikes inject fake lag
            lastLocalVelocity = localVelocity;
            // 60 m/s² times 1.1 gives a 66° target, already past armMaxAngle, so the spring
            // saturates.
            localAcceleration = Vector3.ClampMagnitude(localAcceleration, 60f);

            // Targets from velocity history: yaw drags behind turning and strafing,
            // arms lag behind the opposite of whatever acceleration they sense.
            tailYaw.Step(localVelocity.x * tailYawFromStrafe - turnRate * tailYawFromTurn,
                tailFrequency, tailDamping, dt, tailMaxAngle);
            armSide.Step(-localAcceleration.x * armFromAcceleration,
                armFrequency, armDamping, dt, armMaxAngle);
            armFore.Step(-localAcceleration.z * armFromAcceleration,
                armFrequency, armDamping, dt, armMaxAngle);

            // This is evaluated before the visibility check, so a finished sweep resets even
            // offscreen.
            float curl = SweepCurl();

            // Bones are only written while something is on screen (the springs keep
            // ticking offscreen so they don't start from stale state).
            if (!IsVisible()) return;

            // Each write pre-multiplies onto the bone's current world rotation. The pose must
            // therefore be rewritten every frame before LateUpdate, or these offsets pile up.
            if (spinBone && curl != 0f)
                spinBone.rotation = Quaternion.AngleAxis(curl * sweepHipTwist, up) * spinBone.rotation;

            // Tail: the chain follows the hips, so apply base-to-tip, each joint fanning
            // on top of the part above it, with the sweep curl on top of the yaw drag.
            if (tailBones != null && tailBones.Length > 0)
            {
                int count = tailBones.Length;
                // The weights (i+1)/weightSum sum to 1, so the tip carries the full yaw: with 4
                // bones they are 10%, 20%, 30% and 40%.
                float weightSum = count * (count + 1) / 2f; // triangular weights of the drag
                // The weights 1 + 0.5*i/count sum to curlSum, so the chain turns by exactly curl.
                // With 5 bones, curlSum is 6, and a 220° curl gives 36.7° at the base and 51.3° at
                // the tip.
                float curlSum = count + 0.5f * (count - 1) / 2f; // 1 .. 1.5 curl weight per bone
                for (int i = 0; i < count; i++)
                {
                    var bone = tailBones[i];
                    if (!bone) continue;
                    float angle = tailYaw.value * (i + 1) / weightSum
                        + curl * (1f + 0.5f * i / count) / curlSum;
                    bone.rotation = Quaternion.AngleAxis(angle, up) * bone.rotation;
                }
            }

            var right = t.right;
            // The arms-back angle is negative, so it offsets the raise when both play.
            float overhead = OverheadAngle() + ArmsBackAngle();
            ApplyArm(leftShoulder, forward, right, overhead);
            ApplyArm(rightShoulder, forward, right, overhead);
        }

        /// <summary>Swings the arms back for the given duration.</summary>
        public void PlayArmsBack(float duration)
        {
            armsBackStart = Time.time;
            // The 0.05 s floor keeps the elapsed fraction finite. Calling again mid-swing restarts
            // the swing.
            armsBackDuration = Mathf.Max(duration, 0.05f);
        }

        private float ArmsBackAngle()
        {
            if (armsBackStart < 0f) return 0f;
            float elapsed = (Time.time - armsBackStart) / armsBackDuration;
            if (elapsed >= 1f)
            {
                armsBackStart = -1f;
                return 0f;
            }
            // ~20% swing-up, ~55% held back, ~25% swing-down.
            float blend = elapsed < 0.2f
                ? Mathf.SmoothStep(0f, 1f, elapsed / 0.2f)
                : elapsed < 0.75f
                    ? 1f
                    : Mathf.SmoothStep(1f, 0f, (elapsed - 0.75f) / 0.25f);
            return -armsBackAngle * blend;
        }

        /// <summary>Plays the overhead arm swing for the given duration.</summary>
        public void PlayOverhead(float duration)
        {
            overheadStart = Time.time;
            overheadDuration = Mathf.Max(duration, 0.05f);
        }

        private float OverheadAngle()
        {
            if (overheadStart < 0f) return 0f;
            float elapsed = (Time.time - overheadStart) / overheadDuration;
            if (elapsed >= 1f)
            {
                overheadStart = -1f;
                return 0f;
            }
            // For a 1 s swing: the arms raise for 0.45 s, slam linearly from 150° to 25° in 0.15
            // s, then settle over the last 0.4 s.
            if (elapsed < overheadRaiseEnd)
                return overheadRaise * Mathf.SmoothStep(0f, 1f, elapsed / overheadRaiseEnd);
            if (elapsed < overheadSlamEnd)
                return Mathf.Lerp(overheadRaise, overheadSlam,
                    (elapsed - overheadRaiseEnd) / (overheadSlamEnd - overheadRaiseEnd));
            // the rest settles back down
            return Mathf.Lerp(overheadSlam, 0f, Mathf.SmoothStep(0f, 1f,
                (elapsed - overheadSlamEnd) / (1f - overheadSlamEnd)));
        }

        public void PlaySweep(float duration)
        {
            sweepStart = Time.time;
            sweepDuration = Mathf.Max(duration, 0.05f);
        }

        private float SweepCurl()
        {
            if (sweepStart < 0f) return 0f;
            float elapsed = (Time.time - sweepStart) / sweepDuration;
            if (elapsed >= 1f)
            {
                sweepStart = -1f;
                return 0f;
            }
            // With the defaults, the tail dips to -40° by 30%, strikes to 220° by 65%, holds until
            // 75%, then unwinds.
            if (elapsed < sweepWindupEnd)
                return sweepWindupCurl * Mathf.SmoothStep(0f, 1f, elapsed / sweepWindupEnd);
            if (elapsed < sweepStrikeEnd)
                return Mathf.Lerp(sweepWindupCurl, sweepCurl,
                    Mathf.SmoothStep(0f, 1f, (elapsed - sweepWindupEnd) / (sweepStrikeEnd - sweepWindupEnd)));
            if (elapsed < sweepHoldEnd) return sweepCurl;
            return Mathf.Lerp(sweepCurl, 0f,
                Mathf.SmoothStep(0f, 1f, (elapsed - sweepHoldEnd) / (1f - sweepHoldEnd)));
        }

        private void ApplyArm(Transform shoulder, Vector3 forward, Vector3 right, float extraFore)
        {
            if (!shoulder) return;
            // Rotate about the body's own axes: side-to-side about its forward axis,
            // fore/back about its right axis.
            shoulder.rotation = Quaternion.AngleAxis(-armSide.value, forward)
                * Quaternion.AngleAxis(-armFore.value - extraFore, right) * shoulder.rotation;
        }

        private bool IsVisible()
        {
            // An empty renderer array returns false, so the bones are then never written.
            if (renderers == null) return true;
            foreach (var r in renderers)
                if (r && r.enabled && r.isVisible) return true;
            return false;
        }
    }
}
