/*
 * Two components overwrite bone local rotations in LateUpdate, after animation has run, so their
 * pose is what gets drawn. Each frame, each component measures horizontal movement from the change
 * in position and eases it into a 0..1 speed. It then advances a phase whose rate rises with that
 * speed and turns the phase into sine-driven angles for each chain of bones. The public Play
 * methods only record a start time and a duration, and LateUpdate reads them every frame to blend
 * the one-shot poses in and out. A HealthComponent found in Start switches both rigs to a limp
 * pose once the body is no longer alive.
 */
using RoR2;
using UnityEngine;

namespace Xenomorph
{
    //  Procedural motion drawn over the model at LateUpdate: a running phase drives the body
    //  curve, tail wave and arm paddle, with bite, lunge and evolve poses layered on top.
    public class BursterMotion : MonoBehaviour
    {
        /// <summary>
        /// Total pitch, in degrees, that the front chain bends by at rest when restRear is 1,
        /// shared equally among its segments.
        /// </summary>
        public static float rearAngle = 38f;
        public static float waveAmplitude = 22f;   // flap swing amplitude at top speed
        public static float waveFrequency = 2.2f;  // flap cycles per second at top speed
        public static float waveLength = 0.9f;     // radians of phase from body root -> tail tip
        public static float idleSway = 4f;         // flap amplitude when standing still

        public Transform[] front;             // root -> tip
        public Transform[] back;              // root -> tip
        public Transform head;
        public Transform jaw;
        public Transform leftArm;
        public Transform rightArm;
        public Transform leftForearm;
        public Transform rightForearm;
        /// <summary>
        /// Scales the rear-up curve while alive; when dead the body bends the other way by half of
        /// rearAngle * (1 - restRear), so a value of 1 leaves a dead body flat.
        /// </summary>
        public float restRear = 1f;
        private Vector3 lastPosition;
        private float speed;
        private float phase;
        /// <summary>
        /// A start of -1 means no bite is playing; Pulse returns 0 for any negative start.
        /// </summary>
        private float biteStart = -1f;
        private float biteDuration;
        private float lungeStart = -1f;
        private float lungeDuration;
        private float evolveStart = -1f;
        private float evolveDuration;
        private RoR2.HealthComponent health;

        /// <summary>
        /// The duration is clamped to at least 0.05 s so that Pulse never divides by zero or by a
        /// tiny number.
        /// </summary>
        public void PlayBite(float duration)
        {
            this.biteStart = Time.time;
            this.biteDuration = UnityEngine.Mathf.Max(0.05f, duration);
        }

        public void PlayLunge(float duration)
        {
            this.lungeStart = Time.time;
            this.lungeDuration = UnityEngine.Mathf.Max(0.05f, duration);
        }

        public void PlayEvolve(float duration)
        {
            this.evolveStart = Time.time;
            this.evolveDuration = UnityEngine.Mathf.Max(0.05f, duration);
        }

        /// <summary>
        /// Looks for a CharacterBody in the parents first, then through a CharacterModel on this
        /// object; if neither is found, health stays null and dead is always false.
        /// </summary>
        private void Start()
        {
            lastPosition = transform.position;
            CharacterBody body = GetComponentInParent<CharacterBody>();
            if (!body)
            {
                CharacterModel model = GetComponent<CharacterModel>();
                body = model ? model.body : null;
            }
            health = body ? body.healthComponent : null;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A zero delta, as when the game is paused, would make the speed division below blow
            // up, so the bones are left as they are.
            if (dt <= 0f)
            {
                return;
            }

            bool dead = health && !health.alive;
            Vector3 frameDelta = transform.position - lastPosition;
            lastPosition = transform.position;
            // Movement along the body's up axis is dropped, and 10 units per second maps to 1; for
            // example 0.1 units in a 0.02 s frame is 5 u/s, which gives a target of 0.5.
            float target = Mathf.Clamp01(Vector3.ProjectOnPlane(frameDelta, transform.up).magnitude / dt / 10f);
            if (dead)
            {
                target = 0f; // limp, not running
            }
            // Speed changes by at most 4 per second, so going from standing to full speed takes
            // 0.25 s.
            speed = Mathf.MoveTowards(speed, target, dt * 4f);
            // The phase runs at 0.6 cycles per second at rest and rises to waveFrequency at top
            // speed; at speed 0.5 that is 1.4 cycles per second.
            phase = phase + dt * Mathf.Lerp(0.6f, waveFrequency, speed) * Mathf.PI * 2f;

            float biteAmount = Pulse(biteStart, biteDuration);
            float lungeAmount = Pulse(lungeStart, lungeDuration);
            // Evolve is a flat on/off for its whole duration rather than a pulse, and once it has
            // run out its start is reset so this check stops running.
            float evolveAmount = evolveStart >= 0f && Time.time - evolveStart < evolveDuration ? 1f : 0f;
            if (evolveStart >= 0f && evolveAmount == 0f)
            {
                evolveStart = -1f;
            }

            // Alive with restRear 1: 38 degrees at rest, 7.6 at the peak of a lunge, plus 10 while
            // evolving; dead with restRear 0: -19.
            float bodyCurve = dead ? -rearAngle * (1f - restRear) * 0.5f : rearAngle * restRear * (1f - 0.8f * lungeAmount) + 10f * evolveAmount;

            if (front != null && front.Length > 0)
            {
                // The curve is split evenly so that the whole chain bends by bodyCurve; for
                // example 38 degrees over 4 segments gives -9.5 each.
                float frontPitch = -bodyCurve / front.Length;
                for (int i = 0; i < front.Length; i++)
                {
                    if (!front[i])
                    {
                        continue;
                    }
                    // Idle sway fades as speed rises and is zero when dead; the i * 0.7 offset
                    // keeps the segments out of step with one another.
                    float frontYaw = Mathf.Sin(phase * 0.5f + i * 0.7f) * idleSway * (1f - speed) * (dead ? 0f : 1f);
                    // A fast 60 rad/s tremor of up to 6 degrees, present only while evolving.
                    float shiver = evolveAmount * Mathf.Sin(Time.time * 60f + i) * 6f;
                    front[i].localRotation = Quaternion.Euler(frontPitch, frontYaw + shiver, 0f);
                }
            }
            if (head)
            {
                // The head takes 60% of the curve and adds nods of up to 35 degrees for a bite and
                // 15 for a lunge.
                head.localRotation = Quaternion.Euler(bodyCurve * 0.6f + 35f * biteAmount + 15f * lungeAmount, 0f, 0f);
            }
            if (jaw)
            {
                // The jaw opens up to 30 degrees, following whichever is largest of the bite, 70%
                // of the lunge, or evolve.
                jaw.localRotation = Quaternion.Euler(30f * Mathf.Max(biteAmount, lungeAmount * 0.7f, evolveAmount), 0f, 0f);
            }

            if (back != null)
            {
                // The amplitude goes from idleSway at rest to waveAmplitude at top speed and drops
                // by 70% at the peak of a lunge.
                float amplitude = dead ? 0f : Mathf.Lerp(idleSway, waveAmplitude, speed) * (1f - 0.7f * lungeAmount);
                for (int i = 0; i < back.Length; i++)
                {
                    if (!back[i])
                    {
                        continue;
                    }
                    // Each segment lags by waveLength radians, so the wave travels from root to
                    // tip; the scale grows along the chain, so 4 segments get 0.4, 0.55, 0.7 and
                    // 0.85.
                    back[i].localRotation = Quaternion.Euler(0f, amplitude * Mathf.Sin(phase - i * waveLength) * (0.4f + 0.6f * i / back.Length), 0f);
                }
            }

            //  Arms paddle in opposite phase; dead, they hang still.
            float paddle = dead ? 0f : Mathf.Sin(phase * 1.5f) * 35f * speed;
            Arm(leftArm, leftForearm, paddle, lungeAmount);
            // The right arm gets the negated paddle, so it swings opposite to the left.
            Arm(rightArm, rightForearm, -paddle, lungeAmount);
        }

        /// <summary>
        /// The upper arm pitches by the paddle and pulls back by up to 50 degrees at the peak of a
        /// lunge; the forearm bends by up to 20 degrees.
        /// </summary>
        private static void Arm(Transform upper, Transform fore, float paddle, float lunge)
        {
            if (upper)
            {
                upper.localRotation = Quaternion.Euler(paddle - 50f * lunge, 0f, 0f);
            }
            if (fore)
            {
                fore.localRotation = Quaternion.Euler(-20f * lunge, 0f, 0f);
            }
        }

        /// <summary>
        /// Returns 0 outside the window from start to start plus duration, eases up to 1 over the
        /// first 33%, then eases back to 0 over the remaining 67%. For example, with a 1 s
        /// duration, 0.165 s in gives SmoothStep of 0.5, which is 0.5.
        /// </summary>
        private static float Pulse(float start, float duration)
        {
            if (start < 0f)
            {
                return 0f;
            }
            float t = (Time.time - start) / duration;
            if (t >= 1f || t < 0f)
            {
                return 0f;
            }
            return t < 0.33f ? Mathf.SmoothStep(0f, 1f, t / 0.33f) : Mathf.SmoothStep(1f, 0f, (t - 0.33f) / 0.67f);
        }
    }

    /// Procedural leg, tail and body motion for the small crawler: an alternating gait that
    /// builds with movement speed, legs flared and tail lowered while gripping or leaping.
    public class FacehuggerMotion : MonoBehaviour
    {
        public static float strideYaw = 22f;
        public static float strideLift = 30f;    // peak swing lift
        public static float strideFrequency = 3.2f; // cycles per second at top speed
        public static float tailAmplitude = 18f;

        /// <summary>
        /// Pitched for the whole-body bob and the attached crouch; it is left alone once the body
        /// is dead.
        /// </summary>
        public Transform body;
        /// <summary>
        /// Set from outside; while it is true the pose is fully attached and speed is forced to 0
        /// every frame.
        /// </summary>
        public bool gripping;
        public Transform[] tail;   // root -> tip
        public Transform[] legs;
        public Transform[] knees;  // same order as legs
        private Vector3[] legDirs; // body-local, read once from the rest pose
        private Vector3 lastPosition;
        private float speed;
        private float phase;
        /// <summary>
        /// A start of -1 means no leap is playing.
        /// </summary>
        private float leapStart = -1f;
        private float leapDuration;
        private RoR2.HealthComponent health;

        /// <summary>
        /// The duration is clamped to at least 0.05 s so the elapsed fraction never divides by
        /// zero.
        /// </summary>
        public void PlayLeap(float duration)
        {
            this.leapStart = Time.time;
            this.leapDuration = UnityEngine.Mathf.Max(0.05f, duration);
        }

        /// <summary>
        /// Health is found only through a CharacterModel on this object. Each leg's direction comes
        /// from its knee's rest local position, flattened onto the horizontal plane, and falls back
        /// to Vector3.right when the knee is missing or sits straight above or below the hip.
        /// </summary>
        private void Start()
        {
            lastPosition = transform.position;
            CharacterModel model = GetComponent<CharacterModel>();
            health = model && model.body ? model.body.healthComponent : null;
            legDirs = new Vector3[legs != null ? legs.Length : 0];
            for (int i = 0; i < legDirs.Length; i++)
            {
                Vector3 dir = knees != null && i < knees.Length && knees[i] ? knees[i].localPosition : Vector3.right;
                dir.y = 0f;
                legDirs[i] = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.right;
            }
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // legDirs is null until Start has run.
            if (dt <= 0f || legDirs == null)
            {
                return;
            }

            bool dead = health && !health.alive;
            Vector3 frameDelta = transform.position - lastPosition;
            lastPosition = transform.position;
            float target = dead ? 0f : Mathf.Clamp01(Vector3.ProjectOnPlane(frameDelta, transform.up).magnitude / dt / 10f);
            // Eases at 5 per second, so going from rest to full speed takes 0.2 s.
            speed = Mathf.MoveTowards(speed, target, dt * 5f);
            // The phase runs from 0.5 cycles per second at rest up to strideFrequency at top
            // speed.
            phase = phase + dt * Mathf.Lerp(0.5f, strideFrequency, speed) * Mathf.PI * 2f;

            // Blend from 0 to 1 into the gripping or leaping pose.
            float attach = gripping ? 1f : 0f;
            if (gripping)
            {
                // Speed is zeroed after the phase has already advanced, so every term scaled by
                // speed vanishes this frame and speed starts easing again from 0 after release.
                speed = 0f;
            }
            else if (leapStart >= 0f)
            {
                float elapsed = (Time.time - leapStart) / leapDuration;
                if (elapsed >= 1f)
                {
                    leapStart = -1f;
                }
                else
                {
                    // The leap pose ramps to 1 over the first quarter and then holds; once elapsed
                    // reaches 1 the leap is cleared and attach stays at 0.
                    attach = elapsed < 0.25f ? Mathf.SmoothStep(0f, 1f, elapsed / 0.25f) : 1f;
                }
            }

            for (int i = 0; i < legDirs.Length; i++)
            {
                if (!legs[i])
                {
                    continue;
                }
                //  Alternating gait: neighbouring legs half a stroke apart, the second set of four offset by one.
                int set = i >= 4 ? 1 : 0;
                // Legs 0 to 3 get offsets of 0, π, 0, π, and legs 4 to 7 get π, 0, π, 0.
                float offset = ((i % 4 + set) % 2) * Mathf.PI;
                float stride = Mathf.Sin(phase + offset);
                float swingYaw = dead ? 0f : stride * strideYaw * speed;
                Vector3 dir = legDirs[i];
                // Each leg yaws by 25 degrees when attached, with the sign set by its quadrant:
                // the side from x and whether it points forward from z.
                float flare = attach * (dir.z > 0f ? -1f : 1f) * Mathf.Sign(dir.x) * 25f;
                // Lift happens only while the cosine is positive, which is half of each cycle, and
                // an attached leg rises by a further 35 degrees; dead legs droop 10 degrees.
                float lift = dead ? -10f : Mathf.Max(0f, Mathf.Cos(phase + offset)) * strideLift * speed + attach * 35f;
                // This horizontal axis is at right angles to the leg direction, so turning about
                // it raises or lowers the leg along its own line.
                Vector3 axis = Vector3.Cross(Vector3.up, dir);
                legs[i].localRotation = Quaternion.AngleAxis(swingYaw + flare, Vector3.up) * Quaternion.AngleAxis(-lift, axis);
                if (knees != null && i < knees.Length && knees[i])
                {
                    // The knee bends 40 degrees when dead; otherwise it bends up to 15 degrees
                    // with speed and by -20 when fully attached.
                    knees[i].localRotation = Quaternion.AngleAxis(dead ? 40f : 15f * speed - 20f * attach, axis);
                }
            }

            if (tail != null)
            {
                // The tail wave goes from 30% of tailAmplitude at rest to the full amount at top
                // speed, and is cut by 60% when attached.
                float wave = dead ? 0f : Mathf.Lerp(tailAmplitude * 0.3f, tailAmplitude, speed) * (1f - 0.6f * attach);
                for (int i = 0; i < tail.Length; i++)
                {
                    if (!tail[i])
                    {
                        continue;
                    }
                    // The tail drops 12 degrees when attached, and each segment lags by 0.9 rad at
                    // half the phase rate.
                    tail[i].localRotation = Quaternion.Euler(-12f * attach, wave * Mathf.Sin(phase * 0.5f - i * 0.9f), 0f);
                }
            }

            if (body && !dead)
            {
                // The body tilts -15 degrees when attached, plus a 2-degree bob at twice the phase
                // rate scaled by speed.
                body.localRotation = Quaternion.Euler(-15f * attach + Mathf.Sin(phase * 2f) * 2f * speed, 0f, 0f);
            }
        }
    }
}
