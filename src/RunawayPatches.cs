/*
 * Harmony patches that turn a branded colony slave into a runaway and keep pending runaways out of
 * the game's reuse paths. The ExitMap prefix records the slave's origin faction, interaction mode
 * and map in a State before he leaves, and the postfix passes that State to the runaways component
 * only if he ended up a free world pawn outside any caravan. The caravan patch collects branded
 * slaves before the last owner's death is handled, then registers each one afterwards. The redress
 * and quest patches only ever turn a true result into false for pending pawns.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using RimWorld.QuestGen;
using Verse;

namespace PrinoLor;

/// <summary>
/// A branded colony slave who walks off the map on his own becomes a runaway.
/// </summary>
[HarmonyPatch(typeof(Pawn), "ExitMap")]
public static class Patch_RunawayExitMap
{
    public static void Prefix(Pawn __instance, out State __state)
    {
        // A null state tells the postfix to do nothing, so every early return below leaves the
        // pawn alone.
        __state = null;
        Pawn pawn = __instance;
        if (!ModsConfig.IdeologyActive || !pawn.IsSlaveOfColony || pawn.guest == null || pawn.guest.Released
            || pawn.teleporting || !pawn.Spawned)
            return;

        // Leaving with a caravan, a quest or a transporter is not running away.
        if (CaravanUtility.IsCaravanMember(pawn) || QuestUtility.IsQuestLodger(pawn)
            || ThingOwnerUtility.AnyParentIs<ActiveTransporterInfo>(pawn)
            || ThingOwnerUtility.AnyParentIs<TravellingTransporters>(pawn))
            return;

        if (!BrandUtility.IsBrandedByPlayer(pawn))
            return;

        // The origin faction, mode and map are read here, while the pawn is still spawned on that
        // map.
        __state = new State
        {
            origin = pawn.SlaveFaction,
            mode = pawn.guest.slaveInteractionMode,
            map = pawn.Map
        };
    }

    public static void Postfix(Pawn __instance, State __state)
    {
        if (__state == null)
            return;

        Pawn pawn = __instance;
        // Only a pawn who ended up a free world pawn outside any caravan was really set loose; any
        // other outcome leaves Register uncalled.
        if (pawn.Dead || pawn.Destroyed || !pawn.IsWorldPawn() || CaravanUtility.IsCaravanMember(pawn))
            return;

        if (Find.WorldPawns.GetSituation(pawn) != WorldPawnSituation.Free)
            return;

        GameComponent_SolvitroRunaways.Instance?.Register(pawn, __state.origin, __state.mode, __state.map);
    }

    public class State
    {
        public Faction origin;
        public SlaveInteractionModeDef mode;
        public Map map;
    }
}

/// <summary>
/// When the last owner of a player caravan dies, its branded slaves are left
/// on their own and become runaways.
/// </summary>
[HarmonyPatch(typeof(Caravan), "Notify_MemberDied")]
public static class Patch_RunawayCaravanDisband
{
    public static void Prefix(Caravan __instance, Pawn member, out List<Pawn> __state)
    {
        __state = null;
        if (!ModsConfig.IdeologyActive || __instance.Faction != Faction.OfPlayer)
            return;

        List<Pawn> pawns = __instance.PawnsListForReading;
        for (int i = 0; i < pawns.Count; i++)
        {
            // If any other pawn still owns the caravan, its slaves keep a keeper and nothing is
            // collected.
            if (pawns[i] != member && __instance.IsOwner(pawns[i]))
                return;
        }

        // The list is built before the death is handled, while the caravan's pawn list still holds
        // these slaves.
        for (int i = 0; i < pawns.Count; i++)
        {
            Pawn pawn = pawns[i];
            if (pawn != member && pawn.IsSlaveOfColony && BrandUtility.IsBrandedByPlayer(pawn))
            {
                if (__state == null)
                    __state = new List<Pawn>();
                __state.Add(pawn);
            }
        }
    }

    public static void Postfix(List<Pawn> __state)
    {
        if (__state == null)
            return;

        foreach (Pawn pawn in __state)
        {
            if (pawn.Dead || pawn.Destroyed || !pawn.IsWorldPawn() || CaravanUtility.IsCaravanMember(pawn))
                continue;

            Faction origin = pawn.SlaveFaction;
            SlaveInteractionModeDef mode = pawn.guest?.slaveInteractionMode;
            // A slave still in the player faction is moved to a random non-colony humanlike
            // faction, or to none. With no faction, Register picks a non-hostile finder; if the
            // chosen faction is hostile, Register keeps him there as a fugitive with no return.
            if (pawn.Faction == Faction.OfPlayer)
            {
                if (Find.FactionManager.TryGetRandomNonColonyHumanlikeFaction(out Faction faction, false, false,
                        TechLevel.Undefined, TechLevel.Undefined, false, false))
                    pawn.SetFaction(faction);
                else
                    pawn.SetFaction(null);
            }

            // The map is null, so delivery later falls back to any player home map.
            GameComponent_SolvitroRunaways.Instance?.Register(pawn, origin, mode, null);
        }
    }
}

/// <summary>
/// A pending runaway is never redressed for reuse.
/// </summary>
[HarmonyPatch(typeof(PawnGenerator), "IsValidCandidateToRedress")]
public static class Patch_RunawayNoRedress
{
    public static void Postfix(Pawn pawn, ref bool __result)
    {
        // This only narrows the result: a pawn already rejected stays rejected.
        if (__result && GameComponent_SolvitroRunaways.IsPending(pawn))
            __result = false;
    }
}

/// <summary>
/// A pending runaway is never picked for a quest.
/// </summary>
[HarmonyPatch(typeof(QuestNode_GetPawn), "IsGoodPawn")]
public static class Patch_RunawayNotForQuests
{
    public static void Postfix(Pawn pawn, ref bool __result)
    {
        if (__result && GameComponent_SolvitroRunaways.IsPending(pawn))
            __result = false;
    }
}
