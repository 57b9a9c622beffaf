/*
 * Holds a per-thread stack of frames, each naming the victim of a harm event and whether he is
 * protected, and decides whether a colonist's negative thought about him is dropped. Patches push
 * a frame before the game hands out thoughts and pop it afterwards; the memory gate reads only the
 * top frame. A victim is protected when Ideology is active and he is a humanlike slave, or a
 * branded humanlike outside the player faction.
 */
using System;
using RimWorld;
using Verse;

namespace PrinoLor;

/// <summary>
/// Tracks which pawn is being harmed while the game hands out thoughts about
/// it, so colonists' negative thoughts about harm to slaves can be suppressed.
/// </summary>
public static class SlaveHarm
{
    /// <summary>
    /// Each thread has its own stack, so a frame pushed on one thread is never seen on another.
    /// </summary>
    [ThreadStatic]
    private static Frame top;

    public static Frame Top => top;

    public static bool IsProtected(Pawn pawn)
    {
        return ModsConfig.IdeologyActive && pawn != null && pawn.RaceProps != null && pawn.RaceProps.Humanlike
               && (pawn.IsSlave || pawn.Faction != Faction.OfPlayer && BrandUtility.IsBranded(pawn));
    }

    public static Frame Push(Pawn victim, bool forceProtected = false)
    {
        Frame frame = new Frame { victim = victim };
        // forceProtected protects a victim even when IsProtected would say no.
        frame.protectedVictim = forceProtected || IsProtected(victim);
        frame.previous = top;
        top = frame;
        return frame;
    }

    public static void Pop(Frame frame)
    {
        // This restores the frame's predecessor rather than stepping back by one, so popping an
        // outer frame also drops any inner frames left open.
        if (frame != null)
            top = frame.previous;
    }

    public static bool IsPacifist(Pawn pawn)
    {
        return (pawn.story?.traits?.HasTrait(TraitDefOf.Kind) ?? false) || pawn.WorkTagIsDisabled(WorkTags.Violent);
    }

    public static bool ShouldSuppress(Pawn recipient, Thought thought, Pawn victim)
    {
        try
        {
            if (!PrinoLorMod.Settings.suppressSlaveHarmMood || recipient == null || recipient == victim)
                return false;

            if (recipient.Faction != Faction.OfPlayer || recipient.IsSlave || recipient.RaceProps == null
                || !recipient.RaceProps.Humanlike)
                return false;

            // Only thoughts that hurt mood or opinion.
            ThoughtStage stage = thought?.CurStage;
            // A thought is kept unless its mood or opinion effect is negative. For example, mood
            // -5 with opinion 0 can be suppressed, but mood 0 with opinion +10 cannot.
            if (stage == null || stage.baseMoodEffect >= 0f && stage.baseOpinionOffset >= 0f)
                return false;

            if (IsPacifist(recipient))
                return false;

            if (PrinoLorMod.Settings.keepRelationGrief && victim != null
                && PawnRelationUtility.GetMostImportantRelation(recipient, victim) != null)
                return false;

            return true;
        }
        catch (Exception e)
        {
            // On any error the thought goes through rather than being silenced.
            Log.ErrorOnce("[PrinoLor] mood gate failed, letting the thought through: " + e?.ToString(), 7019102);
            return false;
        }
    }

    public static bool CausedByColony(DamageInfo? dinfo, PawnDiedOrDownedThoughtsKind kind)
    {
        // Banishment always counts as done by the colony; downing and any other non-death kind
        // never does.
        if (kind != PawnDiedOrDownedThoughtsKind.Died)
            return kind == PawnDiedOrDownedThoughtsKind.Banished || kind == PawnDiedOrDownedThoughtsKind.BanishedToDie;

        if (!dinfo.HasValue)
            return false;

        DamageInfo info = dinfo.Value;
        // Execution damage and surgical cuts count no matter who caused them.
        if (info.Def != null && (info.Def.execution || info.Def == DamageDefOf.SurgicalCut))
            return true;

        return info.Instigator != null && info.Instigator.Faction == Faction.OfPlayer;
    }

    public sealed class Frame
    {
        public Pawn victim;
        public bool protectedVictim;
        public Frame previous;
    }
}
