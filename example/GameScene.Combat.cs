// The scene's combat part: Cain's three halberd abilities on the main stance, with their animations,
// hit boxes, VFX prefabs, steps and numbers set as the Unity project's assets would hold them; and what
// the screen shows of combat (ability states, damage numbers, camera shake, enemies by pool slot).
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using static Example.Art;

namespace Example
{
    public sealed partial class GameScene
    {
        /// <summary>
        /// The property ID is resolved once. PoolSlot reads this float from an NPC's sprite
        /// material to tell whether the NPC is flashing white.
        /// </summary>
        private static readonly int WhiteOverwrite = Shader.PropertyToID("_WhiteOverwrite");

        /// <summary>
        /// Build calls this only after BuildPlayer has created MainStance, which this fills with
        /// its three ability slots.
        /// </summary>
        partial void BuildCombat()
        {
            Set(MainStance, "NormalAttack", BuildHalberdSlash());
            Set(MainStance, "ActiveAbility1", BuildBlazingCrescent());
            Set(MainStance, "ActiveAbility2", BuildBlazingLunge());
        }

        private CainHalberdSlashActiveAbility BuildHalberdSlash()
        {
            // With a 0.3 cooldown, the slash is nearly always ready again by the time a swing has
            // played.
            var ability = Ability<CainHalberdSlashActiveAbility>("Halberd Slash", "Two alternating swings while held.", 0.3f);
            // There are two swing animations of five frames each. At 0.07 s per frame, each swing
            // lasts 0.35 s.
            var swings = new[] { Animation("cain_slash_a", 5, 0.07f, false), Animation("cain_slash_b", 5, 0.07f, false) };
            Set(ability, "_animationSeries", swings);
            // Each array below is indexed by swing: entry 0 belongs to swing A and entry 1 to
            // swing B. A trigger frame of 2 is the third sprite, 0.14 s into the swing. Frame 4,
            // the last one, is where the swing can be interrupted.
            Set(ability, "_triggerFrames", new[] { Frame(swings[0], 2), Frame(swings[1], 2) });
            Set(ability, "_interruptibleFrames", new[] { Frame(swings[0], 4), Frame(swings[1], 4) });
            // Both steps point along +x, start on each swing's frame 1, and use velocity 3 for
            // 0.06 s.
            Set(ability, "_steps", Steps(Step(new Vector2(1f, 0f), Frame(swings[0], 1), 3f, 0.06f), Step(new Vector2(1f, 0f), Frame(swings[1], 1), 3f, 0.06f)));
            // Each VFX entry pairs an unflipped prefab with a mirrored one at the same offset.
            // Swing A uses a plain mesh slash; swing B uses the composite slash with embers.
            Set(ability, "_VFXes", VFXes(
                VFX(MeshVFX("HalberdSlashA", false), MeshVFX("HalberdSlashA", true), new Vector3(0.6f, 0.4f, 0f)),
                VFX(ComplexVFX("HalberdSlashB", false), ComplexVFX("HalberdSlashB", true), new Vector3(0.6f, 0.4f, 0f))));
            Set(ability, "_hitImpactStutterDuration", 0.08f);
            // The hit boxes are trigger colliders kept under the inactive prefab holder. Swing B's
            // box is larger and sits further out (offset 0.9 against 0.8).
            Set(ability, "_hitBoxColliders", new[] { HitBox("HalberdHitBoxA", new Vector3(1.6f, 1f, 1.2f)), HitBox("HalberdHitBoxB", new Vector3(1.8f, 1f, 1.4f)) });
            Set(ability, "_hitBoxOffsets", new[] { new Vector3(0.8f, 0f, 0f), new Vector3(0.9f, 0f, 0f) });
            // Swing B hits 1.5 times as hard as swing A, and _impactShakeMultipliers scales its
            // shake by the same 1.5.
            Set(ability, "_damageMultipliers", new[] { 1f, 1.5f });
            Set(ability, "_minMaxImpactShakeMagnitude", new Vector2(0.05f, 0.2f));
            Set(ability, "_minMaxImpactShakeDuration", new Vector2(0.1f, 0.25f));
            Set(ability, "_unitsToMaxImpactShake", 4);
            Set(ability, "_impactShakeMultipliers", new[] { 1f, 1.5f });
            return ability;
        }

        private CainBlazingCrescentActiveAbility BuildBlazingCrescent()
        {
            // The charge animation has 3 frames of 0.1 s. The release animation has 5 frames of
            // 0.07 s.
            var ability = Ability<CainBlazingCrescentActiveAbility>("Blazing Crescent", "Hold to charge, let go to slash; charged, it burns.", 2f);
            var charge = Animation("cain_crescent_charge", 3, 0.1f, false);
            var release = Animation("cain_crescent_release", 5, 0.07f, false);
            Set(ability, "_chargeAnimation", charge);
            Set(ability, "_releaseAnimation", release);
            Set(ability, "_hitImpactStutterDuration", 0.1f);
            // Damage lands on release frame 2, one frame after the step starts on frame 1.
            Set(ability, "_triggerFrame", Frame(release, 2));
            Set(ability, "_step", Step(new Vector2(1f, 0f), Frame(release, 1), 4f, 0.08f));
            // The thresholds are ordered: 0.25 is the least charge that may be released, and 0.75
            // enters charged mode.
            SetCharge(ability, 0.25f, 0.75f, 1.5f);
            Set(ability, "_slashVFX", VFX(ComplexVFX("CrescentSlash", false), ComplexVFX("CrescentSlash", true), new Vector3(0.8f, 0.4f, 0f)));
            Set(ability, "_sparksVFX", VFX(ParticleVFX("CrescentSparks", false), ParticleVFX("CrescentSparks", true), new Vector3(1f, 0.3f, 0f)));
            // The charged-mode indicator sits 1 unit up, over the unit, with a 0.05 s play delay.
            // The other VFX sit ahead of it.
            Set(ability, "_chargedModeIndicatorVFX", VFX(MeshVFX("CrescentCharged", false, 0.05f), MeshVFX("CrescentCharged", true, 0.05f), new Vector3(0f, 1f, 0f)));
            Set(ability, "_nonChargedSlashVFX", VFX(MeshVFX("CrescentSlashWeak", false), MeshVFX("CrescentSlashWeak", true), new Vector3(0.8f, 0.4f, 0f)));
            Set(ability, "_hitBoxPrefab", HitBox("CrescentHitBox", new Vector3(2.4f, 1f, 2f)));
            Set(ability, "_hitBoxOffset", new Vector3(1f, 0f, 0f));
            // Each map is a Vector2 pair: 0.5 to 1.5 for fire and 1 to 2 for physical.
            Set(ability, "_chargeToFireDamageMultiplierMap", new Vector2(0.5f, 1.5f));
            Set(ability, "_chargeToPhysicalDamageMultiplierMap", new Vector2(1f, 2f));
            SetShake(ability, new Vector2(0.1f, 0.3f), new Vector2(0.15f, 0.3f), 4);
            return ability;
        }

        private CainBlazingLungeActiveAbility BuildBlazingLunge()
        {
            // This ability has the longest cooldown of the three, 2.5 s. Its animations are built
            // with the same frame counts and timings as Blazing Crescent's.
            var ability = Ability<CainBlazingLungeActiveAbility>("Blazing Lunge", "Hold to charge, let go to lunge; charged, it pierces and burns.", 2.5f);
            var charge = Animation("cain_lunge_charge", 3, 0.1f, false);
            var release = Animation("cain_lunge_release", 5, 0.07f, false);
            Set(ability, "_chargeAnimation", charge);
            Set(ability, "_releaseAnimation", release);
            // Trigger and step both fall on release frame 1, so the lunge hits as it starts
            // moving.
            Set(ability, "_triggerFrame", Frame(release, 1));
            Set(ability, "_unchargedStep", Step(new Vector2(1f, 0f), Frame(release, 1), 6f, 0.1f));
            // A charged step doubles the velocity of an uncharged one (12 against 6) and lasts
            // 0.15 s instead of 0.1 s.
            Set(ability, "_chargedStep", Step(new Vector2(1f, 0f), Frame(release, 1), 12f, 0.15f));
            SetCharge(ability, 0.25f, 0.75f, 1.5f);
            Set(ability, "_slashVFX", VFX(MeshVFX("LungeSlash", false), MeshVFX("LungeSlash", true), new Vector3(1f, 0.4f, 0f)));
            Set(ability, "_fireBlastVFX", VFX(ComplexVFX("LungeFireBlast", false), ComplexVFX("LungeFireBlast", true), new Vector3(1.5f, 0.4f, 0f)));
            Set(ability, "_chargedModeIndicatorVFX", VFX(MeshVFX("LungeCharged", false, 0.05f), MeshVFX("LungeCharged", true, 0.05f), new Vector3(0f, 1f, 0f)));
            // There are two hit boxes: a small one, 1.4 long at offset 0.8, and a large one, 3
            // long at offset 1.6, for the piercing lunge.
            Set(ability, "_smallHitBoxPrefab", HitBox("LungeSmallHitBox", new Vector3(1.4f, 1f, 1f)));
            Set(ability, "_smallHitBoxOffset", new Vector3(0.8f, 0f, 0f));
            Set(ability, "_hitBoxPrefab", HitBox("LungeHitBox", new Vector3(3f, 1f, 1.4f)));
            Set(ability, "_hitBoxOffset", new Vector3(1.6f, 0f, 0f));
            Set(ability, "_chargeToFireDamageMultiplierMap", new Vector2(0.5f, 1.5f));
            // Piercing scales from 1 to 2.5, higher than Crescent's physical top of 2. Fire uses
            // the same 0.5 to 1.5 as Crescent.
            Set(ability, "_chargeToPiercingDamageMultiplierMap", new Vector2(1f, 2.5f));
            SetShake(ability, new Vector2(0.1f, 0.35f), new Vector2(0.15f, 0.35f), 3);
            return ability;
        }

        /// <summary>
        /// The name goes both on the Unity object and on the Name field. The icon texture name is
        /// derived from it, so "Blazing Crescent" gives icon_blazing_crescent.
        /// </summary>
        private static T Ability<T>(string name, string description, float cooldown) where T : BaseActiveAbility
        {
            var ability = ScriptableObject.CreateInstance<T>();
            ability.name = name;
            Set(ability, "Name", name);
            Set(ability, "Description", description);
            Set(ability, "Icon", Sprite("icon_" + name.ToLowerInvariant().Replace(' ', '_')));
            Set(ability, "CooldownTime", cooldown);
            return ability;
        }

        /// <summary>
        /// The fields are written by name on whatever ability is passed, so the concrete ability
        /// type must hold fields with these names.
        /// </summary>
        private static void SetCharge(BaseActiveAbility ability, float minToRelease, float toChargedMode, float speed)
        {
            Set(ability, "_minChargeToRelease", minToRelease);
            Set(ability, "_chargeToEnterChargedMode", toChargedMode);
            Set(ability, "_chargeSpeed", speed);
        }

        private static void SetShake(BaseActiveAbility ability, Vector2 magnitude, Vector2 duration, int unitsToMax)
        {
            Set(ability, "_minMaxImpactShakeMagnitude", magnitude);
            Set(ability, "_minMaxImpactShakeDuration", duration);
            Set(ability, "_unitsToMaxImpactShake", unitsToMax);
        }

        /// <summary>
        /// Frames are indexed from 0, so Frame(release, 2) is the third sprite. An index past the
        /// frames Art.Animation built throws.
        /// </summary>
        private static Sprite Frame(SpriteAnimationData animation, int index) => animation.Frames[index].Sprite;

        /// <summary>
        /// These must be non-public nested types with exactly these names. GetNestedType gives null
        /// for any name it does not find.
        /// </summary>
        private static readonly Type StepType = typeof(BaseActiveAbility).GetNestedType("Step", BindingFlags.NonPublic);
        private static readonly Type VFXType = typeof(BaseActiveAbility).GetNestedType("VFX", BindingFlags.NonPublic);
        private static readonly Type TiledFrameType = typeof(MeshVFX).GetNestedType("TiledOffsetFrame", BindingFlags.NonPublic);

        /// <summary>
        /// The step's fields are written in this order, onto a new instance of the nested Step
        /// type.
        /// </summary>
        private static object Step(Vector2 direction, Sprite frame, float velocity, float duration)
            => Serialized(StepType, ("Direction", direction), ("StepFrame", frame), ("Velocity", velocity), ("Duration", duration));

        /// <summary>
        /// The fields being filled are typed arrays of the nested type, which an object[] cannot
        /// fill. ArrayOf builds the right array type.
        /// </summary>
        private static Array Steps(params object[] steps) => ArrayOf(StepType, steps);

        private static object VFX(GameObject prefab, GameObject flipped, Vector3 offset)
            => Serialized(VFXType, ("Prefab", prefab), ("PrefabFlipped", flipped), ("Offset", offset));

        private static Array VFXes(params object[] vfxes) => ArrayOf(VFXType, vfxes);

        /// <summary>An instance of one of the game's [Serializable] classes with its fields set.</summary>
        private static object Serialized(Type type, params (string field, object value)[] fields)
        {
            // Passing true lets a non-public parameterless constructor be used.
            var instance = Activator.CreateInstance(type, true);
            foreach (var (field, value) in fields)
            {
                Set(instance, field, value);
            }

            return instance;
        }

        /// <summary>
        /// Array.Copy casts each element into the typed array, so an item of any other type makes
        /// the copy fail. An empty items array gives an empty typed array.
        /// </summary>
        private static Array ArrayOf(Type type, object[] items)
        {
            var array = Array.CreateInstance(type, items.Length);
            Array.Copy(items, array, items.Length);
            return array;
        }

        /// <summary>
        /// The returned GameObject serves as a prefab: it stays under the inactive holder, and the
        /// abilities receive it through their hit box fields.
        /// </summary>
        private GameObject HitBox(string name, Vector3 size)
        {
            var box = Component<BoxCollider>(name, _prefabs);
            box.isTrigger = true;
            box.size = size;
            return box.gameObject;
        }

        /// <summary>A tiled-sheet slash: four frames, a white-to-fire colour gradient, a growing scale and a drift forward.</summary>
        private GameObject MeshVFX(string name, bool flipped, float delay = 0f, Transform parent = null)
        {
            // side mirrors the x of the drift direction and of both scales, so the flipped prefab
            // is a horizontal mirror of the plain one.
            float side = flipped ? -1f : 1f;
            // Flipped variants get a "Flipped" suffix. The parent is the prefab holder unless
            // ComplexVFX passes its own transform.
            var renderer = Component<MeshRenderer>(flipped ? name + "Flipped" : name, parent ?? _prefabs);
            renderer.sharedMaterial = Material(name + "Material");
            // An x tiling of 0.25 shows one quarter of the sheet. The four frame offsets of 0,
            // 0.25, 0.5 and 0.75, at 0.05 s each, step across all four quarters in 0.2 s. That
            // matches the 0.2 s gradient and scale durations.
            renderer.sharedMaterial.SetVector(Shader.PropertyToID("_Albedo_ST"), new Vector4(0.25f, 1f, 0f, 0f));
            var vfx = renderer.gameObject.AddComponent<MeshVFX>();
            Set(vfx, "_direction", new Vector3(side, 0f, 0f));
            Set(vfx, "_velocity", 0.5f);
            Set(vfx, "_playDelay", delay);
            var frames = Enumerable.Range(0, 4).Select(i => Serialized(TiledFrameType, ("Offset", new Vector2(0.25f * i, 0f)), ("Duration", 0.05f))).ToArray();
            Set(vfx, "_frames", ArrayOf(TiledFrameType, frames));
            Set(vfx, "_animationSpeed", 1f);
            Set(vfx, "_colorGradient", Gradient((0f, Color.white), (0.5f, new Color(1f, 0.7f, 0.3f)), (1f, new Color(1f, 0.3f, 0.1f))));
            Set(vfx, "_colorGradientDuration", 0.2f);
            Set(vfx, "_originalScale", new Vector3(0.8f * side, 0.8f, 1f));
            Set(vfx, "_targetScale", new Vector3(1.2f * side, 1.2f, 1f));
            Set(vfx, "_scaleAnimationDuration", 0.2f);
            Set(vfx, "_scaleCurve", Line(0f, 1f));
            // The transform starts at the same scale as _originalScale, so the prefab rests at its
            // start size before it plays.
            renderer.transform.localScale = new Vector3(0.8f * side, 0.8f, 1f);
            return renderer.gameObject;
        }

        /// <summary>Embers: a particle system whose renderer holds the material.</summary>
        private GameObject ParticleVFX(string name, bool flipped, Transform parent = null)
        {
            var particles = Component<ParticleSystem>(flipped ? name + "Flipped" : name, parent ?? _prefabs);
            particles.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = Material(name + "Material");
            var vfx = particles.gameObject.AddComponent<ParticleSystemVFX>();
            // The VFX drives the particle system on its own GameObject.
            Set(vfx, "_particleSystem", particles);
            return particles.gameObject;
        }

        /// <summary>A slash and its embers played together, the whole growing.</summary>
        private GameObject ComplexVFX(string name, bool flipped)
        {
            // Both children are built with the same flipped flag and parented under this object,
            // so they are mirrored and scaled along with it.
            float side = flipped ? -1f : 1f;
            var vfx = Component<ComplexVFX>(flipped ? name + "Flipped" : name, _prefabs);
            var children = new BaseVFX[]
            {
                MeshVFX(name + "Slash", flipped, 0f, vfx.transform).GetComponent<MeshVFX>(),
                ParticleVFX(name + "Embers", flipped, vfx.transform).GetComponent<ParticleSystemVFX>(),
            };
            Set(vfx, "_childrenVFX", children);
            Set(vfx, "_originalScale", new Vector3(side, 1f, 1f));
            Set(vfx, "_targetScale", new Vector3(1.3f * side, 1.3f, 1f));
            Set(vfx, "_scaleAnimationDuration", 0.25f);
            // The curve starts at 0 with an out-slope of 2 and ends at 1 with a slope of 0. The
            // growth is fast at first and eases into the target scale.
            Set(vfx, "_scaleCurve", new AnimationCurve(new Keyframe(0f, 0f, 0f, 2f), new Keyframe(1f, 1f, 0f, 0f)));
            vfx.transform.localScale = new Vector3(side, 1f, 1f);
            return vfx.gameObject;
        }

        /// <summary>
        /// The lines are written in a fixed order: abilities, then damage numbers (only when there
        /// are any), camera shake (only when there is some), pool slots, and visible mesh VFX.
        /// </summary>
        partial void DescribeCombat(StringBuilder screen)
        {
            var stance = Player.ActiveCombatStance;
            // The order is the normal attack, then ability 1, then ability 2, each with its name
            // and state.
            screen.AppendLine("abilities: " + string.Join(", ", new[] { stance.NormalAttack, stance.ActiveAbility1, stance.ActiveAbility2 }.Select(ability => $"{ability.Name} {AbilityState(ability)}")));

            var numbers = DamageNumbers;
            if (numbers.Length > 0)
            {
                // The null-conditionals mean a label with no Image, or an Image with no sprite,
                // prints an empty icon name instead of throwing.
                screen.AppendLine("damage numbers: " + string.Join("; ", numbers.Select(number =>
                    Invariant($"\"{number.text}\" {number.color} icon {number.GetComponentInChildren<UnityEngine.UI.Image>()?.sprite?.name} at {number.rectTransform.anchoredPosition} alpha {number.color.a:F2}"))));
            }

            float magnitude = CameraHandler.Singleton.ShakeHandler.Magnitude;
            var offset = CameraHandler.Singleton.TrackingHandler.ExternalOffset;
            // The shake line is written only while the magnitude is above zero or the tracking
            // offset is non-zero.
            if (magnitude > 0f || offset != Vector3.zero)
            {
                screen.AppendLine(Invariant($"camera shake {magnitude:F3} offset {offset}"));
            }

            // The slot is the index in NPCs, which BuildNPCPool filled in the same order as "NPC
            // 0" through "NPC 9".
            screen.AppendLine("pool: " + string.Join(", ", NPCs.Select((npc, slot) => $"{slot} {PoolSlot(npc)}")));

            var vfxShown = FindShownVFX();
            if (vfxShown.Length > 0)
            {
                screen.AppendLine("vfx: " + string.Join(", ", vfxShown));
            }
        }

        private static string AbilityState(BaseActiveAbility ability)
        {
            var states = ability.StateMachineHandler;
            // The current state is compared with each named state in turn. If it matches none of
            // the three, First throws.
            return new[] { "Ready", "Active", "Cooldown" }.First(state => states.CurrentState == states.TryGetState(state));
        }

        private static string PoolSlot(MeleeNPC npc)
        {
            // Checking for inactive comes first, so a slot returned to the pool reads "pooled"
            // whatever its Alive value.
            if (!npc.gameObject.activeInHierarchy)
            {
                return "pooled";
            }

            if (!npc.Alive)
            {
                return $"{npc.NPCData.Name} dead{(npc.Reusable ? " reusable" : "")}";
            }

            // The NPC counts as flashing while _WhiteOverwrite is above zero.
            bool flashing = npc.GraphicsHandler.SpriteRenderer.material.GetFloat(WhiteOverwrite) > 0f;
            return $"{npc.NPCData.Name} {npc.Health}{(flashing ? " flash" : "")}";
        }

        private static string[] FindShownVFX()
        {
            var overridingColor = Shader.PropertyToID("_OverridingColor");
            // FindObjectsOfType skips inactive objects, so prefabs under the inactive holder are
            // never listed. Every MeshVFX built here sits on a MeshRenderer, so GetComponent finds
            // one.
            return UnityEngine.Object.FindObjectsOfType<MeshVFX>().Select(vfx =>
                $"{vfx.name} scale {vfx.transform.localScale} colour {vfx.GetComponent<MeshRenderer>().material.GetColor(overridingColor)}").ToArray();
        }
    }
}
