using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace PrinoLor;

/// <summary>
/// Brings a runaway back to a player home map. The faction that found him
/// walks him in from the map edge when it is below industrial tech and the
/// map can be left; otherwise he arrives by drop pod at the trade drop spot.
/// His weapons travel with him.
/// </summary>
public static class RunawayDelivery
{
    /// <summary>
    /// Returns Retry when conditions may change (pawn still on a map, no home map), Cancel when the
    /// return can never happen, and Delivered once he has been spawned or dropped.
    /// </summary>
    public static DeliveryResult TryDeliver(RunawayRecord r)
    {
        if (!ModsConfig.IdeologyActive)
            return DeliveryResult.Cancel;

        Pawn pawn = r.pawn;

        if (!pawn.IsWorldPawn())
        {
            // Still loose on a map: wait until he has left it.
            if (pawn.SpawnedOrAnyParentSpawned && pawn.Faction != Faction.OfPlayer && !pawn.IsPrisoner)
                return DeliveryResult.Retry;
            return DeliveryResult.Cancel;
        }

        // Only a free world pawn can be brought back; one held elsewhere, such as by a caravan or
        // as a faction leader, cancels the record.
        if (Find.WorldPawns.GetSituation(pawn) != WorldPawnSituation.Free || pawn.guest == null)
            return DeliveryResult.Cancel;

        // His faction turned hostile since: inside it he stays a runaway,
        // exactly like one who fled to an enemy faction.
        Faction settled = pawn.Faction;
        if (settled != null && settled.HostileTo(Faction.OfPlayer))
        {
            Find.LetterStack.ReceiveLetter(
                "PrinoLor_RunawayKeptLabel".Translate(pawn.Named("PAWN")),
                "PrinoLor_RunawayKeptText".Translate(pawn.Named("PAWN"), settled.Named("FACTION")),
                LetterDefOf.NegativeEvent, null, settled);
            return DeliveryResult.Cancel;
        }

        // The finder must still exist and be friendly; otherwise his own
        // faction, if it still exists and is not defeated, or any non-hostile one takes over.
        List<Faction> living = Find.FactionManager.AllFactionsListForReading;
        Faction finder = r.finder;
        if (finder == null || !living.Contains(finder) || finder.HostileTo(Faction.OfPlayer) || finder.defeated)
            finder = settled != null && !settled.IsPlayer && !settled.Hidden && !settled.defeated && living.Contains(settled)
                ? settled : Find.FactionManager.RandomNonHostileFaction();
        if (finder == null)
            return DeliveryResult.Cancel;

        // The map he left is used only while it still exists and is a player home; otherwise any
        // player home map.
        Map map = r.map != null && Find.Maps.Contains(r.map) && r.map.IsPlayerHome ? r.map : Find.AnyPlayerHomeMap;
        if (map == null)
            return DeliveryResult.Retry;

        // A slave faction that no longer exists is replaced with null, so he returns with no
        // faction.
        Faction origin = r.origin != null && living.Contains(r.origin) ? r.origin : null;
        if (pawn.Faction != origin)
            pawn.SetFaction(origin);

        // Faction must be settled before guest status, as guest status is recorded relative to the
        // pawn's faction.
        pawn.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Slave);

        // Not the mode he ran away under if that one would end his stay.
        SlaveInteractionModeDef mode = r.mode;
        if (mode == null || mode == SlaveInteractionModeDefOf.Execute || mode == SlaveInteractionModeDefOf.Emancipate
            || mode == SlaveInteractionModeDefOf.Imprison)
            mode = SlaveInteractionModeDefOf.Suppress;
        pawn.guest.slaveInteractionMode = mode;

        pawn.apparel?.UnlockAll();

        List<Thing> things = new List<Thing> { pawn };
        if (pawn.equipment != null)
        {
            // ToList copies the list because Remove changes the equipment list during the loop.
            foreach (ThingWithComps equipment in pawn.equipment.AllEquipmentListForReading.ToList())
            {
                pawn.equipment.Remove(equipment);
                things.Add(equipment);
            }
        }

        // Walking in needs a map that can be exited; when no edge cell is found, even one
        // unreachable from the colony, he falls back to a drop pod.
        bool walkIn = finder.def.techLevel < TechLevel.Industrial && map.CanEverExit;
        IntVec3 cell = IntVec3.Invalid;
        if (walkIn
            && !CellFinder.TryFindRandomEdgeCellWith(c => c.Standable(map) && map.reachability.CanReachColony(c),
                map, CellFinder.EdgeRoadChance_Friendly, out cell)
            && !CellFinder.TryFindRandomEdgeCellWith(c => c.Standable(map),
                map, CellFinder.EdgeRoadChance_Friendly, out cell))
            walkIn = false;

        if (walkIn)
        {
            GenSpawn.Spawn(pawn, cell, map);
            // Index 0 is the pawn himself; only his equipment is placed beside him.
            for (int i = 1; i < things.Count; i++)
                GenPlace.TryPlaceThing(things[i], cell, map, ThingPlaceMode.Near);
        }
        else
        {
            DropPodUtility.DropThingsNear(DropCellFinder.TradeDropSpot(map), map, things, 110, false, false, false, false, true, finder);
        }

        Find.LetterStack.ReceiveLetter(
            "PrinoLor_RunawayReturnedLabel".Translate(pawn.Named("PAWN")),
            "PrinoLor_RunawayReturnedText".Translate(pawn.Named("PAWN"), finder.Named("FACTION")),
            LetterDefOf.PositiveEvent, pawn, finder);
        return DeliveryResult.Delivered;
    }
}
