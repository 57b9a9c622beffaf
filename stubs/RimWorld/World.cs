// A stand-in of the game's factions, world, maps, caravans and pawn generation for this mod.
// Not the game: plain state and rules.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld.Planet;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public enum TechLevel { Undefined, Animal, Neolithic, Medieval, Industrial, Spacer, Ultra, Archotech }

    public class FactionDef : Def
    {
        public bool isPlayer;
        public bool humanlikeFaction = true;
        public bool hidden;
        public TechLevel techLevel = TechLevel.Industrial;
        public List<TraderKindDef> visitorTraderKinds;
    }

    public class Ideo
    {
        /// <summary>Whether the ideo's precepts allow slavery.</summary>
        public bool approvesOfSlavery = true;
    }

    public static class IdeoUtility
    {
        public static bool IdeoApprovesOfSlavery(Ideo ideo) => ideo.approvesOfSlavery;
    }

    public class FactionIdeosTracker
    {
        public readonly List<Ideo> ideos = new List<Ideo>();

        public IEnumerable<Ideo> AllIdeos => ideos;
    }

    public class Faction : IExposable, ILoadReferenceable
    {
        private static int nextLoadId;

        public FactionDef def;
        public int loadID = nextLoadId++;
        public bool defeated;
        public bool temporary;
        public FactionIdeosTracker ideos = new FactionIdeosTracker();
        private string name;
        private List<Faction> hostile = new List<Faction>();

        public string Name { get => name; set => name = value; }
        public bool IsPlayer => def.isPlayer;
        public bool Hidden => def.hidden;

        public static Faction OfPlayer => Find.FactionManager.OfPlayer;

        public bool HostileTo(Faction other) => other != null && other != this && (hostile.Contains(other) || other.hostile.Contains(this));

        public void SetHostileTo(Faction other, bool value)
        {
            hostile.Remove(other);
            other.hostile.Remove(this);
            if (value) hostile.Add(other);
        }

        public string GetUniqueLoadID() => "Faction_" + loadID;

        public void ExposeData()
        {
            Scribe_Values.Look(ref def, "def");
            Scribe_Values.Look(ref name, "name");
            Scribe_Values.Look(ref loadID, "loadID");
            Scribe_Values.Look(ref defeated, "defeated");
            Scribe_Collections.Look(ref hostile, "hostileTo", LookMode.Reference);
            if (Scribe.mode == LoadSaveMode.LoadingVars) nextLoadId = Math.Max(nextLoadId, loadID + 1);
            if (Scribe.mode == LoadSaveMode.PostLoadInit) hostile ??= new List<Faction>();
        }
    }

    public class FactionManager : IExposable
    {
        private List<Faction> allFactions = new List<Faction>();

        public List<Faction> AllFactionsListForReading => allFactions;
        public IEnumerable<Faction> AllFactionsVisible => allFactions.Where(f => !f.Hidden);
        public Faction OfPlayer => allFactions.FirstOrDefault(f => f.IsPlayer);

        public void Add(Faction faction) => allFactions.Add(faction);
        public void Remove(Faction faction) => allFactions.Remove(faction);

        public Faction RandomNonHostileFaction(bool allowHidden = false, bool allowDefeated = false, bool allowNonHumanlike = true, TechLevel minTechLevel = TechLevel.Undefined) =>
            allFactions.Where(f => !f.IsPlayer && !f.HostileTo(OfPlayer) && (allowHidden || !f.Hidden) && (allowDefeated || !f.defeated)
                && (allowNonHumanlike || f.def.humanlikeFaction) && f.def.techLevel >= minTechLevel).RandomElementWithFallback();

        public bool TryGetRandomNonColonyHumanlikeFaction(out Faction faction, bool tryMedievalOrBetter, bool allowDefeated = false, TechLevel minTechLevel = TechLevel.Undefined,
            TechLevel maxTechLevel = TechLevel.Undefined, bool allowTemporary = false, bool allowHidden = false)
        {
            List<Faction> candidates = allFactions.Where(f => !f.IsPlayer && f.def.humanlikeFaction && (allowDefeated || !f.defeated) && (allowTemporary || !f.temporary)
                && (allowHidden || !f.Hidden) && f.def.techLevel >= minTechLevel && (maxTechLevel == TechLevel.Undefined || f.def.techLevel <= maxTechLevel)).ToList();
            if (tryMedievalOrBetter && candidates.Any(f => f.def.techLevel >= TechLevel.Medieval)) candidates.RemoveAll(f => f.def.techLevel < TechLevel.Medieval);
            faction = candidates.RandomElementWithFallback();
            return faction != null;
        }

        public void ExposeData() => Scribe_Collections.Look(ref allFactions, "allFactions", LookMode.Deep);
    }

    public enum GuestStatus { Guest, Prisoner, Slave }

    public enum JoinStatus { Undefined, JoinAsColonist, JoinAsSlave }

    public class SlaveInteractionModeDef : Def { }

    public class Pawn_GuestTracker : IExposable
    {
        public Pawn pawn;
        public JoinStatus joinStatus;
        public SlaveInteractionModeDef slaveInteractionMode;
        public bool recruitable = true;
        public bool Released;
        private GuestStatus? status;
        private Faction hostFactionInt;
        private Faction slaveFactionInt;

        public Pawn_GuestTracker(Pawn pawn) { this.pawn = pawn; }

        public bool IsSlave => status == GuestStatus.Slave;
        public bool IsPrisoner => status == GuestStatus.Prisoner;
        public Faction HostFaction => hostFactionInt;
        public Faction SlaveFaction => slaveFactionInt;
        public bool Recruitable => recruitable;

        /// <summary>A slave belongs to his master's faction and remembers the one he was taken from; a prisoner keeps his own.</summary>
        public void SetGuestStatus(Faction newHost, GuestStatus guestStatus = GuestStatus.Guest)
        {
            status = guestStatus;
            hostFactionInt = newHost;
            if (guestStatus == GuestStatus.Slave)
            {
                if (pawn.Faction != newHost) slaveFactionInt = pawn.Faction;
                pawn.SetFaction(newHost);
                slaveInteractionMode ??= SlaveInteractionModeDefOf.Suppress;
            }
        }

        public void SetNoGuestStatus()
        {
            status = null;
            hostFactionInt = null;
            slaveFactionInt = null;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref status, "status");
            Scribe_Values.Look(ref joinStatus, "joinStatus");
            Scribe_Values.Look(ref recruitable, "recruitable", true);
            Scribe_Values.Look(ref slaveInteractionMode, "slaveInteractionMode");
            Scribe_References.Look(ref hostFactionInt, "hostFaction");
            Scribe_References.Look(ref slaveFactionInt, "slaveFaction");
        }
    }

    public class TraitDef : Def { }

    public class Trait
    {
        public TraitDef def;
    }

    public class TraitSet
    {
        public readonly List<Trait> allTraits = new List<Trait>();

        public bool HasTrait(TraitDef def) => allTraits.Any(t => t.def == def);
        public void GainTrait(Trait trait) => allTraits.Add(trait);
    }

    public class Pawn_StoryTracker
    {
        public TraitSet traits = new TraitSet();
    }

    public static class PawnRelationUtility
    {
        /// <summary>The weightiest relation the pawn has to the other, either way round.</summary>
        public static PawnRelationDef GetMostImportantRelation(Pawn me, Pawn other) =>
            me.relations.DirectRelations.Where(r => r.otherPawn == other).Select(r => r.def)
                .Concat(other.relations.DirectRelations.Where(r => r.otherPawn == me).Select(r => r.def))
                .OrderByDescending(d => d.importance).FirstOrDefault();
    }

    public static class QuestUtility
    {
        public const string LodgerTag = "Lodger";

        public static bool IsQuestLodger(Pawn pawn) => pawn.questTags != null && pawn.questTags.Contains(LodgerTag);
    }

    public static class PawnsFinder
    {
        /// <summary>Living slaves of the colony on any map or in any caravan.</summary>
        public static List<Pawn> AllMapsCaravansAndTravellingTransporters_Alive_SlavesOfColony =>
            Find.Maps.SelectMany(m => m.mapPawns.AllPawns).Concat(Current.Game.caravans.SelectMany(c => c.pawns))
                .Where(p => !p.Dead && p.IsSlaveOfColony).ToList();
    }

    public static class PawnGenerator
    {
        /// <summary>How often a new pawn is made by redressing a free world pawn of the kind; a run can set it.</summary>
        public static float RedressChance;

        /// <summary>A pawn of the kind: a world pawn redressed when one may be, else a new one.</summary>
        public static Pawn GeneratePawn(PawnKindDef kind, Faction faction = null)
        {
            if (Rand.Chance(RedressChance) && Find.WorldPawns.AllPawnsAlive.Where(p => IsValidCandidateToRedress(p, kind)).RandomElementWithFallback() is Pawn redressed)
            {
                Find.WorldPawns.RemovePawn(redressed);
                redressed.SetFaction(faction);
                return redressed;
            }
            Pawn pawn = (Pawn)Activator.CreateInstance(kind.race.thingClass);
            pawn.def = kind.race;
            pawn.kindDef = kind;
            // This stub names the pawn with the kind's label plus its thing ID and draws the age
            // evenly from 18 to 60. The game builds names from name makers and draws age from the
            // race's age curve.
            pawn.name = kind.label + " " + pawn.thingIDNumber;
            pawn.ageTracker.ageBiologicalYears = Rand.RangeInclusive(18, 60);
            pawn.SetFaction(faction);
            pawn.guest.joinStatus = ModsConfig.IdeologyActive && kind == PawnKindDefOf.Slave ? JoinStatus.JoinAsSlave : JoinStatus.JoinAsColonist;
            return pawn;
        }

        /// <summary>A free, living world pawn of the kind's race, of no player faction.</summary>
        public static bool IsValidCandidateToRedress(Pawn pawn, PawnKindDef kind) =>
            !pawn.Dead && pawn.def == kind.race && (pawn.Faction == null || !pawn.Faction.IsPlayer) && Find.WorldPawns.GetSituation(pawn) == WorldPawnSituation.Free;
    }
}

namespace RimWorld.QuestGen
{
    public class QuestNode_GetPawn
    {
        /// <summary>A free, living humanlike world pawn.</summary>
        public bool IsGoodPawn(Pawn pawn) =>
            !pawn.Dead && pawn.RaceProps.Humanlike && Find.WorldPawns.GetSituation(pawn) == WorldPawnSituation.Free;

        /// <summary>The pawn a quest is given: one of the good world pawns.</summary>
        public Pawn GetPawn() => Find.WorldPawns.AllPawnsAlive.Where(IsGoodPawn).RandomElementWithFallback();
    }
}

namespace RimWorld.Planet
{
    public enum WorldPawnSituation { None, Free, Dead, CaravanMember, InTravelingTransporter }

    public class WorldPawns : IExposable
    {
        private List<Pawn> pawns = new List<Pawn>();
        private List<Pawn> kept = new List<Pawn>();

        /// <summary>Pawns the world must keep, whatever else happens to them.</summary>
        public HashSet<Pawn> ForcefullyKeptPawns = new HashSet<Pawn>();

        public IEnumerable<Pawn> AllPawnsAlive => pawns.Where(p => !p.Dead);

        public bool Contains(Pawn p) => pawns.Contains(p);

        public void PassToWorld(Pawn pawn)
        {
            if (!pawns.Contains(pawn)) pawns.Add(pawn);
        }

        public void RemovePawn(Pawn pawn)
        {
            pawns.Remove(pawn);
            ForcefullyKeptPawns.Remove(pawn);
        }

        /// <summary>
        /// This stub never reports a pawn as kidnapped, a situation the game's check also returns.
        /// </summary>
        public WorldPawnSituation GetSituation(Pawn p) =>
            !Contains(p) ? WorldPawnSituation.None : p.Dead ? WorldPawnSituation.Dead : CaravanUtility.IsCaravanMember(p) ? WorldPawnSituation.CaravanMember
            : ThingOwnerUtility.AnyParentIs<TravellingTransporters>(p) ? WorldPawnSituation.InTravelingTransporter : WorldPawnSituation.Free;

        public void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.Saving) kept = ForcefullyKeptPawns.ToList();
            Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
            Scribe_Collections.Look(ref kept, "forcefullyKept", LookMode.Reference);
            if (Scribe.mode == LoadSaveMode.PostLoadInit) ForcefullyKeptPawns = new HashSet<Pawn>(kept ?? new List<Pawn>());
        }
    }

    public static class WorldPawnsUtility
    {
        public static bool IsWorldPawn(this Pawn pawn) => Find.WorldPawns.Contains(pawn);
    }

    public class Caravan : IThingHolder, IExposable
    {
        public Faction faction;
        public List<Pawn> pawns = new List<Pawn>();

        public Faction Faction => faction;
        public List<Pawn> PawnsListForReading => pawns;
        public IThingHolder ParentHolder => null;

        /// <summary>An owner is a free humanlike member of the caravan's faction: he can lead it.</summary>
        public bool IsOwner(Pawn p) => p.Faction == faction && !p.Dead && p.RaceProps.Humanlike && !p.IsSlave && !p.IsPrisoner;

        public void AddPawn(Pawn pawn)
        {
            if (pawn.Spawned) pawn.DeSpawn();
            pawn.holdingOwner = this;
            pawns.Add(pawn);
            Find.WorldPawns.PassToWorld(pawn);
        }

        /// <summary>The dead member leaves; a caravan with no owner left breaks up, its pawns left in the world.</summary>
        public void Notify_MemberDied(Pawn member)
        {
            pawns.Remove(member);
            member.holdingOwner = null;
            if (pawns.Any(IsOwner)) return;
            foreach (Pawn pawn in pawns) pawn.holdingOwner = null;
            pawns.Clear();
            Current.Game.caravans.Remove(this);
        }

        /// <summary>Its pawns are world pawns, saved there; after the load each is held by his caravan again.</summary>
        public void ExposeData()
        {
            Scribe_References.Look(ref faction, "faction");
            Scribe_Collections.Look(ref pawns, "pawns", LookMode.Reference);
            if (Scribe.mode == LoadSaveMode.PostLoadInit) foreach (Pawn pawn in pawns) pawn.holdingOwner = this;
        }
    }

    public static class CaravanUtility
    {
        public static bool IsCaravanMember(this Pawn pawn) => pawn.holdingOwner is Caravan;
    }

    public class TravellingTransporters : IThingHolder
    {
        public IThingHolder ParentHolder => null;
    }

    public class Settlement : ITrader
    {
        public Faction faction;
        public TraderKindDef traderKind;
        public TradeCurrency currency = TradeCurrency.Silver;
        public readonly List<Thing> stock = new List<Thing>();

        public Faction Faction => faction;
        public TraderKindDef TraderKind => traderKind;
        public TradeCurrency TradeCurrency => currency;
        public IEnumerable<Thing> Goods => stock;
    }
}

namespace Verse.AI
{
    public class Reachability
    {
        private readonly Map map;

        public Reachability(Map map) { this.map = map; }

        /// <summary>Whether a free colonist on the map can walk to the cell over standable ground.</summary>
        public bool CanReachColony(IntVec3 start)
        {
            if (!start.Standable(map)) return false;
            HashSet<IntVec3> colony = new HashSet<IntVec3>(map.mapPawns.AllPawns.Where(p => p.IsColonist && !p.Dead).Select(p => p.Position));
            HashSet<IntVec3> seen = new HashSet<IntVec3> { start };
            Queue<IntVec3> open = new Queue<IntVec3>(seen);
            while (open.Count > 0)
            {
                IntVec3 c = open.Dequeue();
                if (colony.Contains(c)) return true;
                foreach (IntVec3 n in new[] { new IntVec3(c.x + 1, c.z), new IntVec3(c.x - 1, c.z), new IntVec3(c.x, c.z + 1), new IntVec3(c.x, c.z - 1) })
                    if (n.Standable(map) && seen.Add(n)) open.Enqueue(n);
            }
            return false;
        }
    }
}

namespace Verse
{
    public class MapPawns
    {
        private readonly Map map;

        public MapPawns(Map map) { this.map = map; }

        public IEnumerable<Pawn> AllPawns => map.things.OfType<Pawn>();
    }

    public class Map : IExposable, ILoadReferenceable
    {
        public int uniqueID;
        public int sizeX = 50, sizeZ = 50;
        public bool isPlayerHome = true;
        public bool canEverExit = true;
        /// <summary>Cells no one can stand on.</summary>
        public HashSet<IntVec3> impassable = new HashSet<IntVec3>();
        public List<Thing> things = new List<Thing>();
        public readonly Reachability reachability;
        public readonly MapPawns mapPawns;

        public Map()
        {
            reachability = new Reachability(this);
            mapPawns = new MapPawns(this);
        }

        public bool IsPlayerHome => isPlayerHome;
        public bool CanEverExit => canEverExit;
        public IntVec3 Center => new IntVec3(sizeX / 2, sizeZ / 2);
        public bool InBounds(IntVec3 c) => c.x >= 0 && c.z >= 0 && c.x < sizeX && c.z < sizeZ;

        public string GetUniqueLoadID() => "Map_" + uniqueID;

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID");
            Scribe_Values.Look(ref isPlayerHome, "isPlayerHome", true);
            Scribe_Collections.Look(ref things, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
                foreach (Thing thing in things) thing.mapIndexOrState = this;
        }
    }

    public static class GenGrid
    {
        public static bool Standable(this IntVec3 c, Map map) => map.InBounds(c) && !map.impassable.Contains(c);
    }

    public static class CellFinder
    {
        public const float EdgeRoadChance_Friendly = 0.75f;

        public static bool TryFindRandomEdgeCellWith(Predicate<IntVec3> validator, Map map, float roadChance, out IntVec3 result)
        {
            List<IntVec3> edge = new List<IntVec3>();
            for (int x = 0; x < map.sizeX; x++)
                for (int z = 0; z < map.sizeZ; z++)
                    if ((x == 0 || z == 0 || x == map.sizeX - 1 || z == map.sizeZ - 1) && validator(new IntVec3(x, z))) edge.Add(new IntVec3(x, z));
            result = edge.RandomElementWithFallback(IntVec3.Invalid);
            return result.IsValid;
        }

        /// <summary>The standable cell nearest to the given one.</summary>
        public static IntVec3 StandableCellNear(IntVec3 center, Map map)
        {
            for (int r = 0; r < Math.Max(map.sizeX, map.sizeZ); r++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dz = -r; dz <= r; dz++)
                    {
                        IntVec3 c = new IntVec3(center.x + dx, center.z + dz);
                        if ((Math.Abs(dx) == r || Math.Abs(dz) == r) && c.Standable(map)) return c;
                    }
            return IntVec3.Invalid;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map)
        {
            if (newThing is Pawn pawn) Find.WorldPawns.RemovePawn(pawn);
            newThing.holdingOwner = null;
            newThing.SpawnSetup(map, loc);
            return newThing;
        }
    }

    public enum ThingPlaceMode { Direct, Near }

    public static class GenPlace
    {
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            IntVec3 cell = mode == ThingPlaceMode.Direct ? center : CellFinder.StandableCellNear(center, map);
            if (!cell.IsValid) return false;
            GenSpawn.Spawn(thing, cell, map);
            return true;
        }
    }
}

namespace RimWorld
{
    /// <summary>
    /// TradeDropSpot here only takes the standable cell nearest the map's centre. The game's
    /// version looks first for powered orbital trade beacons.
    /// </summary>
    public static class DropCellFinder
    {
        /// <summary>Where traders drop their goods: the standable cell nearest the map's centre.</summary>
        public static IntVec3 TradeDropSpot(Map map) => CellFinder.StandableCellNear(map.Center, map);
    }

    public static class DropPodUtility
    {
        /// <summary>The things come down on the map near the cell.</summary>
        public static void DropThingsNear(IntVec3 dropCenter, Map map, IEnumerable<Thing> things, int openDelay = 110, bool canInstaDropDuringInit = false,
            bool leaveSlag = false, bool canRoofPunch = true, bool forbid = true, bool allowFogged = true, Faction faction = null)
        {
            // This stub places the things on the map at once and ignores openDelay, leaveSlag,
            // canRoofPunch, forbid and the other flags. The game sends them down in drop pods that
            // land and open later.
            foreach (Thing thing in things.ToList()) GenPlace.TryPlaceThing(thing, dropCenter, map, ThingPlaceMode.Near);
        }
    }

    public class ActiveTransporterInfo : IThingHolder
    {
        public List<Thing> innerContainer = new List<Thing>();

        public IThingHolder ParentHolder => null;
    }
}
