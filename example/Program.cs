// The host's part, played by typed commands: BepInEx loads the plug-in, the game loads the content
// and runs a stage, and the player's commands (one a line on standard input) drive the body.
// Plug-in log lines and status go to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Both events are hooked before Boot, so nothing they raise from then on is missed.
        /// Commands then run one per line until standard input ends, and each is echoed behind
        /// "&gt; " first so its output follows its own echo.
        /// </summary>
        public static void Main()
        {
            // Unity names instances "X(Clone)". The suffix is stripped here and in every status
            // line so names print as the prefab's.
            EffectManager.onEffect += (name, at) => Console.WriteLine($"effect {name.Replace("(Clone)", "")} at {at}");
            Chat.onMessage += message => Console.WriteLine("chat: " + message);
            GameHost.Boot(Path.Combine(AppContext.BaseDirectory, "Xenomorph.dll"));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Blank lines, and lines whose first word starts with "#", are skipped without an
                // echo.
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                // Any exception from a command is printed as "error: ..." and the next line is
                // read, for example a missing word (IndexOutOfRangeException) or a number that
                // won't parse. The session only ends at the end of input.
                try { Run(words); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
        }

        /// <summary>
        /// Parses with the invariant culture, so "0.5" means one half whatever the machine's
        /// locale. A comma decimal or a word throws FormatException.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// Reads three floats from words i, i+1 and i+2: for "spawn Foo 1 0 2", V(w, 2) is (1, 0,
        /// 2).
        /// </summary>
        private static Vector3 V(string[] w, int i) => new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));

        private static void Run(string[] w)
        {
            // Every command except start and wait needs a player. Unity's bool test is false for
            // null and for a destroyed object.
            if (w[0] != "start" && w[0] != "wait" && !GameHost.player) throw new InvalidOperationException("start a run first");
            switch (w[0])
            {
                case "start":
                    // Words after the second become key=value pairs: "start Foo a=1 b=0" gives {a:
                    // 1, b: 0}. A pair without "=" or with a non-integer value throws, and a
                    // repeated key makes ToDictionary throw ArgumentException.
                    var loadout = w.Skip(2).Select(p => p.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1]));
                    GameHost.StartRun(w[1], loadout);
                    break;
                case "spawn": GameHost.SpawnMonster(w[1], V(w, 2)); break;
                // Takes two vectors, from words 1 to 3 and words 4 to 6, so the command needs six
                // numbers.
                case "wall": GameHost.AddWall(V(w, 1), V(w, 4)); break;
                // Normalized, so only the direction counts: "aim 0 0 5" and "aim 0 0 1" set the
                // same aim, and all zeros gives a zero vector.
                case "aim": GameHost.playerController.aimDirection = V(w, 1).normalized; break;
                case "move":
                    GameHost.playerInput.SetAxis(0, F(w[1]));
                    GameHost.playerInput.SetAxis(1, F(w[2]));
                    break;
                // Sets the same two axes as move, 0 then 1, from the same two words.
                case "stick":
                    GameHost.playerInput.SetAxis(0, F(w[1]));
                    GameHost.playerInput.SetAxis(1, F(w[2]));
                    break;
                case "press": GameHost.playerInput.SetButton(w[1], true); break;
                case "release": GameHost.playerInput.SetButton(w[1], false); break;
                // The key name is parsed ignoring case. Any third word other than "down" releases
                // the key.
                case "key": Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true), w[2] == "down"); break;
                case "buff":
                    // Tries the name as typed, then with "bd" in front, so "XenoAmbush" also finds
                    // bdXenoAmbush. If neither lookup finds a def, the command fails.
                    var buff = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(w[1])) ?? BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("bd" + w[1]))
                        ?? throw new KeyNotFoundException("No buff named " + w[1]);
                    // Sets the count outright rather than adding to it, so 0 takes the buff away.
                    GameHost.playerBody.SetBuffCount(buff, int.Parse(w[2]));
                    break;
                case "item":
                    var item = ItemCatalog.FindItemIndex(w[1]);
                    if (item == ItemIndex.None) throw new KeyNotFoundException("No item named " + w[1]);
                    // GiveItem adds to the current stack: running "item X 2" twice leaves 4.
                    GameHost.player.inventory.GiveItem(item, int.Parse(w[2]));
                    break;
                case "hurt":
                    // A hit from the world: no attacker, at the victim.
                    var near = GameHost.playerBody ? GameHost.playerBody.transform.position : Vector3.zero;
                    // "player" means the player's body. Any other name picks, among living bodies
                    // whose name without "(Clone)" matches, the one nearest the player's body, or
                    // nearest the origin when the player has no body. No match gives null and the
                    // throw below.
                    var victim = w[1] == "player" ? GameHost.playerBody : UnityEngine.Object.FindObjectsOfType<CharacterBody>()
                        .Where(b => b.name.Replace("(Clone)", "") == w[1] && b.healthComponent.alive).OrderBy(b => (b.transform.position - near).sqrMagnitude).FirstOrDefault();
                    if (!victim) throw new KeyNotFoundException("No living body named " + w[1]);
                    // The damage is the third word parsed as a float; every other DamageInfo field
                    // keeps its default.
                    victim.healthComponent.TakeDamage(new DamageInfo { damage = F(w[2]), position = victim.corePosition });
                    break;
                // Allowed before start; the number of seconds, parsed as a float, goes to
                // PlayerLoop.Run.
                case "wait": PlayerLoop.Run(F(w[1])); break;
                case "stage": GameHost.NextStage(); break;
                case "status": Status(); break;
                default: throw new ArgumentException("unknown command " + w[0]);
            }
        }

        /// <summary>
        /// Prints the player block only when the player has a body. It then lists every other body,
        /// dead ones included, then ragdolled models, live projectiles and recorded GUI lines.
        /// </summary>
        private static void Status()
        {
            var body = GameHost.playerBody;
            if (body)
            {
                // "invincible" reads yes when either the HiddenInvincibility buff or godMode is
                // on. Health prints with at most one decimal and speed with at most two.
                Console.WriteLine($"player {body.name.Replace("(Clone)", "")}{Form(body)} health {body.healthComponent.health:0.#}/{body.healthComponent.fullHealth:0.#}"
                    + $" invincible {(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || body.healthComponent.godMode ? "yes" : "no")}"
                    + $" speed {body.moveSpeed:0.##} at {body.footPosition}");
                Console.WriteLine("  states: " + Machines(body));
                Console.WriteLine("  buffs: " + Buffs(body));
                var slots = body.skillLocator;
                foreach (var (slotName, slot) in new[] { ("primary", slots.primary), ("secondary", slots.secondary), ("utility", slots.utility), ("special", slots.special) })
                {
                    // A slot with no GenericSkill or no def prints "-". The cooldown part appears
                    // only while cooldownRemaining is above zero, as in "stock 0 cooldown 3.2s".
                    Console.WriteLine($"  {slotName}: " + (slot && slot.skillDef ? $"{slot.skillDef.skillName} stock {slot.stock}" + (slot.cooldownRemaining > 0f ? $" cooldown {slot.cooldownRemaining:0.#}s" : "") : "-"));
                }
                var items = GameHost.player.inventory.All.Select(i => ItemCatalog.GetItemDef(i.item).name + " x" + i.count).ToArray();
                if (items.Length > 0) Console.WriteLine("  items: " + string.Join(", ", items));
                // This needs a CharacterModel whose first renderer info is a SkinnedMeshRenderer.
                // Otherwise it throws, Main prints the error and the rest of the status is not
                // printed.
                var model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
                var renderer = (SkinnedMeshRenderer)model.baseRendererInfos[0].renderer;
                Console.WriteLine($"  mesh: {renderer.sharedMesh.name}, {renderer.sharedMesh.vertexCount} vertices");
                Console.WriteLine($"  material: {renderer.sharedMaterial.name} colour {renderer.sharedMaterial.color}");
                Console.WriteLine($"  scale: {model.transform.localScale}");
                // Prints the child name each display asked for next to its actual parent's name,
                // so a display attached somewhere else shows up.
                foreach (var display in model.itemDisplays) Console.WriteLine($"  item display {display.instance.name.Replace("(Clone)", "")} on {display.childName} ({display.instance.transform.parent.name})");
                // The camera line appears only when some rig targets this body's object.
                var rig = CameraRigController.readOnlyInstancesList.FirstOrDefault(r => r.target == body.gameObject);
                if (rig) Console.WriteLine($"  camera at {rig.currentCameraState.position}");
            }
            else Console.WriteLine("player: no body");
            foreach (var other in UnityEngine.Object.FindObjectsOfType<CharacterBody>().Where(b => b != body))
            {
                Console.WriteLine($"body {other.name.Replace("(Clone)", "")} team {TeamComponent.GetObjectTeam(other.gameObject)}"
                    + $" health {other.healthComponent.health:0.#}/{other.healthComponent.fullHealth:0.#}{(other.healthComponent.alive ? "" : " dead")}"
                    + $"{(other.healthComponent.godMode ? " invincible" : "")} at {other.footPosition}");
                Console.WriteLine("  states: " + Machines(other) + "; buffs: " + Buffs(other));
            }
            foreach (var ragdoll in UnityEngine.Object.FindObjectsOfType<RagdollController>().Where(r => r.ragdolled))
            {
                // Uses the first bone that still exists, or the ragdoll's own transform when none
                // does; FirstOrDefault returns null in that case, so ?? applies.
                var bone = ragdoll.bones.FirstOrDefault(b => b) ?? ragdoll.transform;
                Console.WriteLine($"ragdoll {ragdoll.name.Replace("(Clone)", "")} at {bone.position}");
            }
            foreach (var projectile in ProjectileController.Live)
            {
                Console.WriteLine($"projectile {projectile.name.Replace("(Clone)", "")} at {projectile.transform.position}");
            }
            foreach (var drawn in GUI.Drawn) Console.WriteLine("gui: " + drawn);
        }

        // The Life Cycle form the body carries, if any.
        private static string Form(CharacterBody body)
        {
            // The component is found by type name through reflection, so the program needs no
            // reference to that type. Its public field named form is read and printed.
            var form = body.GetComponents<MonoBehaviour>().FirstOrDefault(c => c.GetType().Name == "LifeCycleBody");
            return form ? " form " + form.GetType().GetField("form").GetValue(form) : "";
        }

        /// <summary>
        /// Prints one customName=StateType entry per state machine, with "-" for a machine that has
        /// no state, as in "Body=SomeState Other=-".
        /// </summary>
        private static string Machines(CharacterBody body) =>
            string.Join(" ", body.GetComponents<EntityStateMachine>().Select(m => m.customName + "=" + (m.state?.GetType().Name ?? "-")));

        private static string Buffs(CharacterBody body)
        {
            // A stack count shows only above one, so three stacks print as "name x3". A body with
            // no buffs prints "-".
            var buffs = body.activeBuffs.Select(b => b.buff.name + (b.count > 1 ? " x" + b.count : "")).ToArray();
            return buffs.Length > 0 ? string.Join(", ", buffs) : "-";
        }
    }
}
