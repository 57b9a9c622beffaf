// Stand-ins of the other mods that this mod binds by name, for the game's stand-in: not those mods.
// Each keeps to the members that the mod binds and does its own small work.
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace WarCrimesExpanded2
{
    public static class WCE2_ThoughtHelper
    {
        public static readonly ThoughtDef Tortured = new ThoughtDef { defName = "WCE2_KnowTortured", label = "knew of torture", stages = { new ThoughtStage { label = "knew of torture", baseMoodEffect = -6f } } };

        /// <summary>The colony learns that the victim was tortured.</summary>
        public static void WCE2_GiveThoughtsForPawnTortured(Pawn victim, Pawn torturer) => ThoughtUtility.GiveToColonyPawns(Tortured, victim);
    }
}

namespace Hospitality.Utilities
{
    public static class SpawnGroupUtility
    {
        /// <summary>A living, free humanlike world pawn of a faction friendly to the player may come as a guest.</summary>
        public static bool ValidGuest(Pawn pawn) =>
            !pawn.Dead && pawn.RaceProps.Humanlike && Find.WorldPawns.GetSituation(pawn) == WorldPawnSituation.Free
            && pawn.Faction != null && !pawn.Faction.IsPlayer && !pawn.Faction.HostileTo(Faction.OfPlayer);
    }
}

namespace SolvitroCastes
{
    public static class CastesApi
    {
        public static int Version => 2;

        /// <summary>Who joined the colony and why, in the order told.</summary>
        public static readonly List<(Pawn pawn, string reason)> Joined = new List<(Pawn, string)>();
        public static readonly Dictionary<Pawn, string> JoinReasonHints = new Dictionary<Pawn, string>();

        public static void NotifyJoined(Pawn pawn, string reason) => Joined.Add((pawn, reason));

        public static void HintJoinReason(Pawn pawn, string reason) => JoinReasonHints[pawn] = reason;
    }
}

namespace SolvitroZones
{
    public static class ZonesApi
    {
        public static int Version => 1;

        /// <summary>The cells of each map's drop zone.</summary>
        public static readonly Dictionary<Map, List<IntVec3>> DropZones = new Dictionary<Map, List<IntVec3>>();

        public static bool TryFindDropSpot(Map map, Thing thing, out IntVec3 cell)
        {
            cell = DropZones.TryGetValue(map, out List<IntVec3> zone) ? zone.FirstOrDefault(c => c.Standable(map)) : IntVec3.Invalid;
            return zone != null && zone.Any(c => c.Standable(map));
        }
    }
}
