using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace PrinoLor
{
    public class HediffCompProperties_BrandOwner : HediffCompProperties
    {
        public HediffCompProperties_BrandOwner() => compClass = typeof(HediffComp_BrandOwner);
    }

    public class HediffComp_BrandOwner : HediffComp
    {
        public Faction owner;

        // Kept even when the faction is gone, so the mark still names where it came from
        public string ownerName;

        /// <summary>
        /// The live faction name wins, so a renamed faction shows its new name; the stored name is
        /// the fallback once the faction is gone.
        /// </summary>
        public string OwnerName => owner?.Name ?? ownerName;

        public void SetOwner(Faction faction)
        {
            owner = faction;
            ownerName = faction?.Name;
        }

        public override string CompLabelInBracketsExtra => OwnerName;

        public override string CompTipStringExtra => OwnerName.NullOrEmpty() ? null : "PrinoLor_BrandOwnerTip".Translate(OwnerName);

        public override void CompExposeData()
        {
            base.CompExposeData();
            // A faction no longer in the world is dropped before the reference is saved or resolved,
            // while the name above still names where the mark came from
            if (Scribe.mode == LoadSaveMode.Saving && owner != null && !Find.FactionManager.AllFactionsListForReading.Contains(owner))
                owner = null;
            // References are saved after the check above so a vanished faction is never written or
            // looked up as a reference.
            Scribe_References.Look(ref owner, "owner");
            Scribe_Values.Look(ref ownerName, "ownerName");
        }

        // The brand keeps its owner when a hediff is copied onto another pawn
        public override void CopyFrom(HediffComp other)
        {
            base.CopyFrom(other);
            if (other is HediffComp_BrandOwner mark)
            {
                owner = mark.owner;
                ownerName = mark.ownerName;
            }
        }
    }

    public static class BrandUtility
    {
        /// <summary>Default severity of the burn that goes with a fresh brand.</summary>
        public const float FreshBurnSeverity = 10f;

        public static bool IsBranded(this Pawn pawn) => pawn?.health?.hediffSet != null && pawn.health.hediffSet.HasHediff(SolvitroDefOf.PrinoLor_SlaveBrand);

        public static HediffComp_BrandOwner BrandOf(this Pawn pawn)
        {
            Hediff hediff = pawn?.health?.hediffSet?.GetFirstHediffOfDef(SolvitroDefOf.PrinoLor_SlaveBrand);
            return hediff?.TryGetComp<HediffComp_BrandOwner>();
        }

        /// <summary>Product of the brand's current stage factors on the slave suppression fall rate;
        /// 1 when the pawn has no brand or the stage has no such factors.</summary>
        public static float SuppressionFallFactor(Pawn pawn, out Hediff brand)
        {
            brand = pawn?.health?.hediffSet?.GetFirstHediffOfDef(SolvitroDefOf.PrinoLor_SlaveBrand);
            List<StatModifier> factors = brand?.CurStage?.statFactors;
            // Returns 1 when the stat def is absent so callers can multiply by it with no effect.
            if (factors == null || StatDefOf.SlaveSuppressionFallRate == null) return 1f;
            float factor = 1f;
            foreach (StatModifier modifier in factors)
                if (modifier.stat == StatDefOf.SlaveSuppressionFallRate) factor *= modifier.value;
            return factor;
        }

        public static bool IsBrandedByPlayer(Pawn pawn)
        {
            HediffComp_BrandOwner mark = BrandOf(pawn);
            // Compared by reference, since the player faction is a single object.
            return mark?.owner != null && ReferenceEquals(mark.owner, Faction.OfPlayer);
        }

        public static void Brand(Pawn pawn, Faction owner)
        {
            // A pawn already branded is only re-marked to the new owner, so it never carries two
            // brands and gets no second hediff.
            if (IsBranded(pawn))
            {
                BrandOf(pawn)?.SetOwner(owner);
                return;
            }

            Hediff hediff = HediffMaker.MakeHediff(SolvitroDefOf.PrinoLor_SlaveBrand, pawn);
            hediff.TryGetComp<HediffComp_BrandOwner>()?.SetOwner(owner);
            pawn.health.AddHediff(hediff);
        }

        /// <summary>Adds the burn that goes with the brand to the pawn's core part.</summary>
        public static void AddFreshBurn(this Pawn pawn, float severity = FreshBurnSeverity)
        {
            HediffDef burn = DamageDefOf.Burn?.hediff;
            BodyPartRecord part = pawn.RaceProps?.body?.corePart;
            // Nothing is added when the burn def or core part is absent, or the core part has been
            // removed.
            if (burn == null || part == null || pawn.health.hediffSet.PartIsMissing(part)) return;

            // The wound is never allowed to kill the pawn
            if (pawn.health.WouldDieAfterAddingHediff(burn, part, severity)) return;

            Hediff hediff = HediffMaker.MakeHediff(burn, pawn, part);
            hediff.Severity = severity;
            // The burn never gets infected
            (hediff as HediffWithComps)?.comps?.RemoveAll(c => c is HediffComp_Infecter);
            pawn.health.AddHediff(hediff, part);
        }
    }

    public class ThoughtWorker_Branded : ThoughtWorker_Hediff
    {
        /// <summary>
        /// Only slaves feel this thought, and only with Ideology active; a freed pawn who keeps the
        /// brand gets none.
        /// </summary>
        protected override ThoughtState CurrentStateInternal(Pawn p) => ModsConfig.IdeologyActive && p.IsSlave ? base.CurrentStateInternal(p) : ThoughtState.Inactive;
    }
}
