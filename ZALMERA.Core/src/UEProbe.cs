/*
 * Maps each probe event name to its bit index in a 64-bit mask and computes the probe mask that
 * applies to an object's class and current state. TryBit answers name lookups from a dictionary
 * built once from the Names table. MaskFor first swaps an import-stub class for its registered
 * canonical class so the class's probe bits come from the real definition.
 */
using System;
using System.Collections.Generic;
using ZALMERA.Core;
using UELib.Core;

namespace ZALMERA.UEScript
{
    // Probe event names by bit index; MaskFor combines a class's and a state's probe masks.
    internal static class UEProbe
    {
        public const ulong All = ulong.MaxValue;

        private static Dictionary<string, int> Build()
        {
            var map = new Dictionary<string, int>(UEPropNameComparer.Instance);
            for (int i = 0; i < Names.Length; i++)
            {
                map[Names[i]] = i;
            }
            return map;
        }

        public static bool TryBit(string eventName, out int bit)
        {
            // Null, empty and unknown names all return false with bit set to 0, so callers must
            // test the result and not rely on the bit.
            bit = 0;
            return !string.IsNullOrEmpty(eventName) && _bit.TryGetValue(eventName, out bit);
        }

        // (class probes | state probes) & state ignore mask; All when neither is known.
        public static ulong MaskFor(UClass cls, UState state)
        {
            UClass canonical = Canonical(cls);
            // With no state, the class stands in as the state, so the class's own ignore mask is
            // applied.
            UState sub = state ?? canonical;
            if (canonical is null && sub is null)
            {
                return All;
            }

            // Example: class probes 0b101, state probes 0b010 and an ignore mask with only bit 0
            // clear give 0b111 & ~1 = 0b110.
            ulong mask = ((ulong)(canonical is null ? 0 : (long)canonical.ProbeMask) | (ulong)(sub is null ? 0 : (long)sub.ProbeMask)) & (ulong)(sub is null ? -1L : (long)sub.IgnoreMask);
            return mask;
        }

        // Object handle -> canonical class: the handle can be an import stub (0 probes) while the canonical class is probed.
        private static UClass Canonical(UClass cls)
        {
            if (cls is null || !UEClassRegistry.IsImportStub(cls))
            {
                return cls;
            }

            // A lookup miss, or a registered class that is itself a stub, leaves the handle as
            // passed in.
            UClass canonical = UEClassRegistry.Shared?.Find(cls.Name);
            return canonical is not null && !UEClassRegistry.IsImportStub(canonical) ? canonical : cls;
        }

        // Event name per probe bit; bit 63 is All.
        private static readonly string[] Names = new[]
        {
            "Spawned", "Destroyed", "GainedChild", "LostChild", "Probe4", "Probe5", "Trigger", "UnTrigger",
            "Timer", "HitWall", "Falling", "Landed", "ZoneChange", "Touch", "UnTouch", "Bump",
            "BeginState", "EndState", "BaseChange", "Attach", "Detach", "ActorEntered", "ActorLeaving", "KillCredit",
            "AnimEnd", "EndedRotation", "InterpolateEnd", "EncroachingOn", "EncroachedBy", "FootZoneChange", "HeadZoneChange", "PainTimer",
            "SpeechTimer", "MayFall", "Probe34", "Die", "Tick", "PlayerTick", "Expired", "Probe39",
            "SeePlayer", "EnemyNotVisible", "HearNoise", "UpdateEyeHeight", "SeeMonster", "SeeFriend", "SpecialHandling", "BotDesireability",
            "Probe48", "Probe49", "Probe50", "Probe51", "Probe52", "Probe53", "Probe54", "Probe55",
            "Probe56", "Probe57", "Probe58", "Probe59", "Probe60", "Probe61", "Probe62", "All",
        };
        /// <summary>
        /// Static initializers run in textual order, so Names must stay declared above this field
        /// or Build would read a null array.
        /// </summary>
        private static readonly Dictionary<string, int> _bit = Build();
    }
}
