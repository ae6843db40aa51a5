/*
 * Runs a multi-round directional input challenge. Each round draws a random arrow sequence whose
 * length comes from XenoTuning.LatchRoundInputs. Update reads the owner's movement stick as one of
 * four directions and steps through the sequence on each fresh press. OnGUI draws the arrows and a
 * shrinking timer bar from the same fields. A wrong press or a timeout starts a short pause, after
 * which the same round restarts with a new sequence. Once the last round is cleared, Succeeded
 * becomes true and both Update and OnGUI stop.
 */
using System;
using RoR2;
using UnityEngine;

namespace Xenomorph
{
    /// <summary>Directional QTE: show a sequence of compass directions that must be entered with the
    /// movement input before a timer runs out.</summary>
    public class FacehugMinigame : MonoBehaviour
    {
        public CharacterBody body;

        int round;
        int[] sequence;
        int index;
        float timer;
        float roundTime;
        float pause;
        float flash;
        /// <summary>
        /// -1 means no direction is held; it is compared with each new reading so a held stick
        /// counts as one press only.
        /// </summary>
        int lastDirection = -1;
        public bool Succeeded { get; private set; }

        static Texture2D arrow;
        static Texture2D white;

        void Start() => StartRound();

        void StartRound()
        {
            // Clamping keeps the lookup in range even if round passes the last entry.
            var length = XenoTuning.LatchRoundInputs[Mathf.Clamp(round, 0, XenoTuning.LatchRoundInputs.Length - 1)];
            sequence = new int[length];
            // The do-while rerolls each entry until it differs from the previous one, so
            // consecutive inputs are always a change of direction.
            for (var i = 0; i < length; i++)
                do sequence[i] = UnityEngine.Random.Range(0, 4);
                while (i > 0 && sequence[i] == sequence[i - 1]);
            index = 0;
            // For example, 4 inputs give 1.5 + 0.9 × 4 = 5.1 seconds.
            roundTime = timer = 1.5f + 0.9f * length;
        }

        int ReadDirection()
        {
            // Returns -1 (no input) whenever the body has no local player chain behind it.
            var localUser = body && body.master && body.master.playerCharacterMasterController && body.master.playerCharacterMasterController.networkUser ?
                body.master.playerCharacterMasterController.networkUser.localUser : null;
            var player = localUser != null ? localUser.inputPlayer : null;
            if (player == null) return -1;
            var x = player.GetAxis(0);
            var y = player.GetAxis(1);
            // Below 0.6 on both axes counts as neutral. Otherwise the dominant axis picks 0 up, 1
            // right, 2 down or 3 left, and ties go vertical. For example, x = 0.7 and y = -0.8
            // yields 2.
            if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)) < 0.6f) return -1;
            if (Mathf.Abs(y) >= Mathf.Abs(x)) return y > 0 ? 0 : 2;
            return x > 0 ? 1 : 3;
        }

        void Update()
        {
            if (Succeeded) return;
            flash = Mathf.Max(0, flash - Time.deltaTime);
            var direction = ReadDirection();
            var edge = direction >= 0 && direction != lastDirection;
            // This is updated during pauses too, so a direction held through a pause is not read
            // as a new press.
            lastDirection = direction;
            if (pause > 0)
            {
                pause -= Time.deltaTime;
                if (pause <= 0) StartRound();
                return;
            }
            timer -= Time.deltaTime;
            // The timeout is checked before input, so a press on the expiring frame still misses.
            if (timer <= 0) { Miss(); return; }
            if (!edge) return;
            if (direction != sequence[index]) { Miss(); return; }
            Util.PlaySound("Play_UI_menuClick", body ? body.gameObject : gameObject);
            if (++index < sequence.Length) return;
            Util.PlaySound("Play_bites_LXeno", body ? body.gameObject : gameObject);
            // Clearing the final round sets Succeeded. Otherwise the next, possibly longer,
            // sequence starts with a fresh timer.
            if (++round >= XenoTuning.LatchRoundInputs.Length) Succeeded = true;
            else StartRound();
        }

        void Miss()
        {
            flash = 0.4f;
            pause = 0.7f;
            Util.PlaySound("Play_UI_insufficient_funds", body ? body.gameObject : gameObject);
        }

        static void MakeTextures()
        {
            // The textures are static, so they are built once and shared by every instance.
            if (arrow) return;
            const int s = 64;
            arrow = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[s * s];
            for (var y = 0; y < s; y++)
                for (var x = 0; x < s; x++)
                {
                    var px = (x + 0.5f) / s - 0.5f;
                    var py = (y + 0.5f) / s;
                    // A triangular head near the top and a narrow shaft below make the unrotated
                    // arrow point up, matching direction 0. Rotating by 90° per step gives the
                    // other three directions.
                    var head = py > 0.45f && py < 0.95f && Mathf.Abs(px) < (0.95f - py) * 0.9f;
                    var shaft = py >= 0.08f && py <= 0.5f && Mathf.Abs(px) < 0.12f;
                    pixels[y * s + x] = head || shaft ? new Color(1, 1, 1, 1) : new Color(1, 1, 1, 0);
                }
            arrow.SetPixels32(pixels);
            arrow.Apply();
            white = Texture2D.whiteTexture;
        }

        void OnGUI()
        {
            if (Succeeded || sequence == null) return;
            MakeTextures();
            var tile = Mathf.Round(Screen.height * 0.07f);
            var gap = tile * 0.25f;
            var total = sequence.Length * tile + (sequence.Length - 1) * gap;
            var left = (Screen.width - total) * 0.5f;
            var top = Screen.height * 0.62f;
            var titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(tile * 0.38f), fontStyle = FontStyle.Bold };
            titleStyle.normal.textColor = new Color(0.75f, 1f, 0.35f);
            // Min keeps the counter from exceeding the round total.
            GUI.Label(new Rect(0, top - tile * 0.9f, Screen.width, tile * 0.6f), string.Format("HOLD ON  {0}/{1}", Mathf.Min(round + 1, XenoTuning.LatchRoundInputs.Length), XenoTuning.LatchRoundInputs.Length), titleStyle);
            var restore = GUI.color;
            for (var i = 0; i < sequence.Length; i++)
            {
                // During a pause every tile is red. Otherwise done tiles are green, the current
                // one white and the rest faded.
                GUI.color = pause > 0
                    ? new Color(1, 0.25f, 0.2f, 0.9f)
                    : i < index ? new Color(0.55f, 1, 0.2f, 0.95f)
                    : i == index ? Color.white : new Color(1, 1, 1, 0.35f);
                var rect = new Rect(left + i * (tile + gap), top, tile, tile);
                // The matrix is saved and restored so each tile's rotation does not stack onto the
                // next.
                var saved = GUI.matrix;
                GUIUtility.RotateAroundPivot(sequence[i] * 90f, rect.center);
                GUI.DrawTexture(rect, arrow);
                GUI.matrix = saved;
            }
            // Max guards the division, and the bar empties while paused.
            var fraction = pause > 0 ? 0f : Mathf.Clamp01(timer / Mathf.Max(0.01f, roundTime));
            GUI.color = new Color(0, 0, 0, 0.5f);
            GUI.DrawTexture(new Rect(left, top + tile + gap, total, tile * 0.12f), white);
            GUI.color = Color.Lerp(new Color(1, 0.3f, 0.2f), new Color(0.6f, 1f, 0.25f), fraction);
            GUI.DrawTexture(new Rect(left, top + tile + gap, total * fraction, tile * 0.12f), white);
            GUI.color = restore;
        }
    }
}
