/*
 * Opens a SlaveHarm frame around each game method that hands out thoughts about a pawn's
 * execution, organ harvest, death or downing, or the gene tracker's death notice. Each prefix
 * pushes a frame and passes it to its finalizer as Harmony state. The finalizer pops it and
 * returns the incoming exception unchanged, so the stack unwinds even when the patched method
 * throws. The gate prefix runs last among prefixes and, while a protected frame is open, skips
 * TryGainMemory whenever ShouldSuppress agrees.
 */
using System;
using HarmonyLib;
using RimWorld;
using Verse;

namespace PrinoLor;

/// <summary>
/// Drops a memory while a protected victim's frame is open and the gate says so.
/// </summary>
[HarmonyPatch(typeof(MemoryThoughtHandler), "TryGainMemory", new Type[] { typeof(Thought_Memory), typeof(Pawn) })]
[HarmonyPriority(Priority.Last)]
public static class Patch_SlaveHarmGate
{
    // Returning false skips the original method, so the memory is never added; with no frame or an
    // unprotected frame, the original runs as usual.
    public static bool Prefix(MemoryThoughtHandler __instance, Thought_Memory newThought)
    {
        SlaveHarm.Frame frame = SlaveHarm.Top;
        if (frame == null || !frame.protectedVictim)
            return true;
        return !SlaveHarm.ShouldSuppress(__instance.pawn, newThought, frame.victim);
    }
}

[HarmonyPatch(typeof(ThoughtUtility), "GiveThoughtsForPawnExecuted")]
public static class Frame_Executed
{
    public static void Prefix(Pawn victim, out SlaveHarm.Frame __state)
    {
        // Protection here comes from IsProtected alone, whoever carried out the execution.
        __state = SlaveHarm.Push(victim);
    }

    /// <summary>
    /// The incoming exception, null on success, is returned unchanged, so no error is swallowed or
    /// replaced.
    /// </summary>
    public static Exception Finalizer(Exception __exception, SlaveHarm.Frame __state)
    {
        SlaveHarm.Pop(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(ThoughtUtility), "GiveThoughtsForPawnOrganHarvested")]
public static class Frame_OrganHarvested
{
    public static void Prefix(Pawn victim, out SlaveHarm.Frame __state)
    {
        __state = SlaveHarm.Push(victim);
    }

    public static Exception Finalizer(Exception __exception, SlaveHarm.Frame __state)
    {
        SlaveHarm.Pop(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(PawnDiedOrDownedThoughtsUtility), "TryGiveThoughts",
    new Type[] { typeof(Pawn), typeof(DamageInfo?), typeof(PawnDiedOrDownedThoughtsKind) })]
public static class Frame_DiedOrDowned
{
    public static void Prefix(Pawn victim, DamageInfo? dinfo, PawnDiedOrDownedThoughtsKind thoughtsKind,
        out SlaveHarm.Frame __state)
    {
        // For example, a protected slave who is downed rather than killed gets an unprotected
        // frame, because CausedByColony is false for downing.
        __state = SlaveHarm.Push(victim);
        // Only harm done by the colony is covered.
        if (__state.protectedVictim && !SlaveHarm.CausedByColony(dinfo, thoughtsKind))
            __state.protectedVictim = false;
    }

    public static Exception Finalizer(Exception __exception, SlaveHarm.Frame __state)
    {
        SlaveHarm.Pop(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(Pawn_GeneTracker), "Notify_PawnDied")]
public static class Frame_GenesDied
{
    public static void Prefix(Pawn_GeneTracker __instance, DamageInfo? dinfo, out SlaveHarm.Frame __state)
    {
        __state = SlaveHarm.Push(__instance.pawn);
        // Every gene-tracker death is judged as a plain death, so only an execution, a surgical
        // cut or a colony instigator keeps the frame protected.
        if (__state.protectedVictim && !SlaveHarm.CausedByColony(dinfo, PawnDiedOrDownedThoughtsKind.Died))
            __state.protectedVictim = false;
    }

    public static Exception Finalizer(Exception __exception, SlaveHarm.Frame __state)
    {
        SlaveHarm.Pop(__state);
        return __exception;
    }
}
