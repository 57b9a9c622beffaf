/*
 * Wraps several game actions in SlaveHarm frames so that code running inside them can see which
 * pawn is being harmed: surgery failure checks, a player's sale of pawns, and history event
 * records. Each frame patch pushes in a Prefix, carries the frame through __state and pops it in a
 * Finalizer, so the pop runs even when the original method throws. A gift arrival fills a
 * per-thread queue of gifted pawns, and the history event prefix takes one pawn from it per
 * SoldSlave event. The gibbet cage and death thought preview patches instead remove thoughts from
 * what the game produced.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI;

namespace PrinoLor;

[HarmonyPatch(typeof(Recipe_Surgery), "CheckSurgeryFail")]
public static class Frame_SurgeryFail
{
    /// <summary>
    /// Runs on every surgery failure check, whether or not the patient is protected, and always
    /// hands the pushed frame to the Finalizer.
    /// </summary>
    public static void Prefix(Pawn patient, out SlaveHarm.Frame __state)
    {
        // forceProtected is false here, unlike the sale patch, so only a patient who is protected
        // himself has the frame protect him.
        __state = SlaveHarm.Push(patient, forceProtected: false);
    }

    /// <summary>
    /// Being a Finalizer, it pops the frame even if the check throws, and returning the exception
    /// unchanged lets it propagate.
    /// </summary>
    public static Exception Finalizer(Exception __exception, SlaveHarm.Frame __state)
    {
        SlaveHarm.Pop(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(Tradeable_Pawn), "ResolveTrade")]
public static class Frame_SoldSlave
{
    /// <summary>
    /// __state starts null, so the Finalizer receives null when no frame was pushed.
    /// </summary>
    public static void Prefix(Tradeable_Pawn __instance, out SlaveHarm.Frame __state)
    {
        __state = null;
        // Only player sales push a frame; any other trade action, or a tradeable with no colony
        // things, leaves __state null.
        if (__instance.ActionToDo != TradeAction.PlayerSells || __instance.thingsColony == null)
        {
            return;
        }
        foreach (Thing thing in __instance.thingsColony)
        {
            // Only the first protected pawn found is framed, so with several protected pawns in
            // one tradeable the rest get no frame.
            if (thing is Pawn sold && SlaveHarm.IsProtected(sold))
            {
                __state = SlaveHarm.Push(sold, forceProtected: true);
                return;
            }
        }
    }

    public static Exception Finalizer(Exception __exception, SlaveHarm.Frame __state)
    {
        SlaveHarm.Pop(__state);
        return __exception;
    }
}

/// <summary>
/// Collects gifted pawns before the arrival runs, so that SoldSlave history events raised during it
/// can be paired with a pawn.
/// </summary>
[HarmonyPatch(typeof(TransportersArrivalAction_GiveGift), "Arrived")]
public static class Frame_GiftArrived
{
    // humanlike pawns in the gift that do not belong to the receiving faction, in arrival order
    [ThreadStatic]
    internal static Queue<Pawn> soldInGift;

    public static void Prefix(
        List<ActiveTransporterInfo> transporters,
        Settlement ___settlement,
        out Queue<Pawn> __state
    )
    {
        // The previous queue is saved and restored by the Finalizer, so a nested arrival on the
        // same thread gets its own queue and the outer one resumes afterwards.
        __state = soldInGift;
        Queue<Pawn> soldPawns = new Queue<Pawn>();
        Faction colonyFaction = ___settlement?.Faction;
        if (transporters != null)
        {
            foreach (ActiveTransporterInfo transporter in transporters)
            {
                if (transporter?.innerContainer == null)
                {
                    continue;
                }
                foreach (Thing thing in transporter.innerContainer)
                {
                    // Animals are skipped. A pawn whose home faction is the receiving settlement's
                    // faction is skipped too, and with no settlement a pawn with no home faction
                    // is skipped.
                    if (thing is Pawn pawn && pawn.RaceProps.Humanlike && pawn.HomeFaction != colonyFaction)
                    {
                        soldPawns.Enqueue(pawn);
                    }
                }
            }
        }
        soldInGift = soldPawns;
    }

    public static Exception Finalizer(Exception __exception, Queue<Pawn> __state)
    {
        soldInGift = __state;
        return __exception;
    }
}

/// <summary>
/// Frames the pawn a history event concerns while the event is recorded.
/// </summary>
[HarmonyPatch(typeof(HistoryEventsManager), "RecordEvent")]
public static class Frame_HistoryEvent
{
    public static void Prefix(HistoryEvent historyEvent, out SlaveHarm.Frame __state)
    {
        __state = null;
        try
        {
            if (historyEvent.def == null)
            {
                return;
            }
            // Each SoldSlave event during a gift arrival takes the next queued pawn, so with two
            // gifted pawns the first and second events frame them in arrival order. Once the queue
            // is empty, the event falls through to the argument lookup.
            if (
                historyEvent.def == HistoryEventDefOf.SoldSlave
                && Frame_GiftArrived.soldInGift != null
                && Frame_GiftArrived.soldInGift.Count > 0
            )
            {
                __state = SlaveHarm.Push(Frame_GiftArrived.soldInGift.Dequeue(), forceProtected: false);
                return;
            }
            // The victim is taken from a Victim pawn argument, else from the inner pawn of a
            // Subject corpse, else from the Doer for blinding and scarification events.
            Pawn victim = null;
            if (historyEvent.args.TryGetArg(HistoryEventArgsNames.Victim, out Pawn v))
            {
                victim = v;
            }
            else if (historyEvent.args.TryGetArg(HistoryEventArgsNames.Subject, out Corpse corpse))
            {
                victim = corpse?.InnerPawn;
            }
            else if (
                historyEvent.def == HistoryEventDefOf.GotBlinded
                || historyEvent.def == HistoryEventDefOf.GotScarified
            )
            {
                if (historyEvent.args.TryGetArg(HistoryEventArgsNames.Doer, out Pawn doer))
                {
                    victim = doer;
                }
            }
            // Non-humanlike victims, and events with none of these arguments, push no frame.
            if (victim != null && victim.RaceProps != null && victim.RaceProps.Humanlike)
            {
                __state = SlaveHarm.Push(victim, forceProtected: false);
            }
        }
        catch (Exception err)
        {
            // A failure is logged once under a fixed key and the event is still recorded; __state
            // stays null unless Push had already returned.
            Log.ErrorOnce("[PrinoLor] history event frame failed: " + err, 7019103);
        }
    }

    public static Exception Finalizer(Exception __exception, SlaveHarm.Frame __state)
    {
        SlaveHarm.Pop(__state);
        return __exception;
    }
}

/// the gibbet cage's observed thought is judged on the pawn whose corpse is inside it
[HarmonyPatch(typeof(Building_GibbetCage), "GiveObservedThought")]
public static class Patch_GibbetCage
{
    public static void Postfix(Building_GibbetCage __instance, Pawn observer, ref Thought_Memory __result)
    {
        if (__result == null)
        {
            return;
        }
        // Only a non-null thought about a protected pawn's caged corpse is removed, and only when
        // ShouldSuppress approves it for this observer.
        Pawn hanged = __instance.Corpse?.InnerPawn;
        if (hanged != null && SlaveHarm.IsProtected(hanged) && SlaveHarm.ShouldSuppress(observer, __result, hanged))
        {
            __result = null;
        }
    }
}

/// marks the calls made while building the mood thoughts list string
[HarmonyPatch]
public static class Patch_ThoughtPreviewScope
{
    /// <summary>
    /// Nesting depth per thread, above zero only while a patched BuildMoodThoughtsListString call
    /// is running.
    /// </summary>
    [ThreadStatic]
    internal static int depth;

    public static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        // GetMethods without binding flags returns public methods, so every public overload with
        // this name is patched.
        foreach (System.Reflection.MethodInfo method in typeof(PawnDiedOrDownedThoughtsUtility).GetMethods())
        {
            if (method.Name == "BuildMoodThoughtsListString")
            {
                yield return method;
            }
        }
    }

    public static void Prefix()
    {
        depth++;
    }

    /// <summary>
    /// Decrementing in a Finalizer keeps depth balanced when the method throws.
    /// </summary>
    public static Exception Finalizer(Exception __exception)
    {
        depth--;
        return __exception;
    }
}

[HarmonyPatch(typeof(PawnDiedOrDownedThoughtsUtility), "GetThoughts")]
public static class Patch_ThoughtPreview
{
    public static void Postfix(
        Pawn victim,
        DamageInfo? dinfo,
        PawnDiedOrDownedThoughtsKind thoughtsKind,
        List<IndividualThoughtToAdd> outIndividualThoughts,
        List<ThoughtToAddToAll> outAllColonistsThoughts
    )
    {
        // GetThoughts calls made outside list string building are left alone, and so is every call
        // when the setting is off.
        if (Patch_ThoughtPreviewScope.depth <= 0 || !PrinoLorMod.Settings.suppressSlaveHarmMood)
        {
            return;
        }
        if (!SlaveHarm.IsProtected(victim) || !SlaveHarm.CausedByColony(dinfo, thoughtsKind))
        {
            return;
        }
        // Each individual thought is checked through ShouldSuppress against the pawn that would
        // receive it.
        outIndividualThoughts?.RemoveAll(t => SlaveHarm.ShouldSuppress(t.addTo, t.thought, victim));
        // Colony-wide thoughts are removed when their first stage lowers mood. For example, a
        // first stage of -3 is removed, while a stage of 0, or a def without stages, is kept.
        outAllColonistsThoughts?.RemoveAll(t =>
            t.thoughtDef?.stages != null && t.thoughtDef.stages.Count > 0 && t.thoughtDef.stages[0].baseMoodEffect < 0
        );
    }
}
