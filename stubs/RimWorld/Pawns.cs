// A stand-in of the game's things, pawns, health and stats for this mod. Not the game: plain state and rules.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    /// <summary>
    /// Things, pawns, health and stats are kept here as plain fields and small rules: spawning only
    /// adds or removes a thing in its map's list, and a pawn builds its health, guest, needs and
    /// gene trackers in its constructor so they can point back to it.
    /// </summary>
    public enum ThingCategory { Item, Pawn, Building }

    public class ThingDef : Def
    {
        public ThingCategory category;
        public Type thingClass = typeof(ThingWithComps);
        public RaceProperties race;
        public float marketValue = 1f;
        public List<StatModifier> statBases = new List<StatModifier>();
    }

    public class RaceProperties
    {
        public bool humanlike;
        public BodyDef body;

        public bool Humanlike => humanlike;
    }

    public class BodyPartDef : Def
    {
        public float hitPoints = 10f;
    }

    public class BodyPartRecord
    {
        public BodyPartDef def;
    }

    public class BodyDef : Def
    {
        public BodyPartRecord corePart;
    }

    public interface IThingHolder
    {
        IThingHolder ParentHolder { get; }
    }

    public class Thing : IExposable, ILoadReferenceable
    {
        private static int nextId = 1;

        public ThingDef def;
        public int thingIDNumber = nextId++;
        public IntVec3 Position = IntVec3.Invalid;
        public Map mapIndexOrState;
        public IThingHolder holdingOwner;
        protected Faction factionInt;
        private bool destroyed;

        public virtual Faction Faction => factionInt;
        public Map Map => mapIndexOrState;
        public bool Spawned => mapIndexOrState != null;
        public bool Destroyed => destroyed;
        public bool Discarded => destroyed && !Spawned && holdingOwner == null;
        public IThingHolder ParentHolder => holdingOwner;
        /// <summary>
        /// Only the thing's own spawn counts in this stub, while the game also returns true when
        /// any holder the thing sits in is spawned.
        /// </summary>
        public bool SpawnedOrAnyParentSpawned => Spawned;
        public virtual string LabelShort => def?.label ?? "thing";
        public float MarketValue => def.marketValue;

        public virtual void SpawnSetup(Map map, IntVec3 cell)
        {
            mapIndexOrState = map;
            Position = cell;
            if (!map.things.Contains(this)) map.things.Add(this);
        }

        public virtual void DeSpawn()
        {
            mapIndexOrState?.things.Remove(this);
            mapIndexOrState = null;
        }

        public virtual void Destroy()
        {
            if (Spawned) DeSpawn();
            destroyed = true;
        }

        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref Position, "pos", IntVec3.Invalid);
            Scribe_References.Look(ref factionInt, "faction");
            if (Scribe.mode == LoadSaveMode.LoadingVars) nextId = Math.Max(nextId, thingIDNumber + 1);
        }
    }

    public class ThingWithComps : Thing
    {
        /// <summary>Called on each thing a trader's stock generators made, once it is made for that trader.</summary>
        public virtual void PostGeneratedForTrader(TraderKindDef trader, int forTile, Faction forFaction) { }
    }

    public static class MinifyUtility
    {
        /// <summary>
        /// Always returns the thing itself here, while the game unwraps a minified thing to the one
        /// packed inside it.
        /// </summary>
        public static Thing GetInnerIfMinified(this Thing thing) => thing;
    }

    public static class ThingOwnerUtility
    {
        public static bool AnyParentIs<T>(Thing thing) where T : IThingHolder
        {
            for (IThingHolder holder = thing.ParentHolder; holder != null; holder = holder.ParentHolder)
                if (holder is T) return true;
            return false;
        }
    }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;
    }

    public class Building : ThingWithComps { }

    public class PawnKindDef : Def
    {
        public ThingDef race;
    }

    [Flags]
    public enum WorkTags { None = 0, Violent = 1 }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public string name;
        public Pawn_HealthTracker health;
        public Pawn_GuestTracker guest;
        public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
        public Pawn_StoryTracker story = new Pawn_StoryTracker();
        public Pawn_NeedsTracker needs;
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();
        public Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();
        public Pawn_RelationsTracker relations = new Pawn_RelationsTracker();
        public Pawn_GeneTracker genes;
        public List<string> questTags;
        public WorkTags disabledWorkTags;
        public bool teleporting;
        private readonly BillStack billStack = new BillStack();

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
            guest = new Pawn_GuestTracker(this);
            needs = new Pawn_NeedsTracker(this);
            genes = new Pawn_GeneTracker(this);
        }

        public RaceProperties RaceProps => def?.race;
        public override string LabelShort => name ?? kindDef?.label ?? "pawn";
        public bool Dead => health.Dead;
        public BillStack BillStack => billStack;

        public bool IsSlave => guest != null && guest.IsSlave;
        public bool IsPrisoner => guest != null && guest.IsPrisoner;
        public bool IsSlaveOfColony => IsSlave && Faction != null && Faction.IsPlayer;
        public bool IsPrisonerOfColony => IsPrisoner && guest.HostFaction != null && guest.HostFaction.IsPlayer;
        public bool IsColonist => Faction != null && Faction.IsPlayer && RaceProps.Humanlike && !IsSlave;
        public Faction SlaveFaction => guest?.SlaveFaction;

        /// <summary>The faction the pawn belongs to at heart: a slave's is the one he was taken from.</summary>
        public Faction HomeFaction => IsSlave && SlaveFaction != null ? SlaveFaction : Faction;

        public bool WorkTagIsDisabled(WorkTags w) => (disabledWorkTags & w) != 0;

        /// <summary>
        /// Only sets the faction field here and ignores recruiter, while the game's SetFaction does
        /// much more bookkeeping when a pawn changes faction.
        /// </summary>
        public void SetFaction(Faction newFaction, Pawn recruiter = null) => factionInt = newFaction;

        /// <summary>Leaves the map for the world, joining his faction's caravan when allowed. A colony slave who leaves on his own
        /// is free again, of the faction he was taken from.</summary>
        public void ExitMap(bool allowedToJoinOrCreateCaravan = false)
        {
            if (allowedToJoinOrCreateCaravan)
            {
                Caravan caravan = Current.Game.caravans.FirstOrDefault(c => c.Faction == Faction);
                if (caravan == null) Current.Game.caravans.Add(caravan = new Caravan { faction = Faction });
                caravan.AddPawn(this);
                return;
            }
            if (IsSlaveOfColony && !CaravanUtility.IsCaravanMember(this) && !QuestUtility.IsQuestLodger(this) && !ThingOwnerUtility.AnyParentIs<ActiveTransporterInfo>(this))
            {
                Faction origin = SlaveFaction;
                guest.SetNoGuestStatus();
                SetFaction(origin);
            }
            DeSpawn();
            Find.WorldPawns.PassToWorld(this);
        }

        /// <summary>Called on a pawn as the trade goes through, before he changes hands.</summary>
        public void PreTraded(TradeAction action, Pawn playerNegotiator, ITrader trader)
        {
            if (action == TradeAction.PlayerSells && Spawned) DeSpawn();
        }

        /// <summary>Dies: a caravan hears of it, then the thoughts about the death and the genes' part are handed out.</summary>
        public void Kill(DamageInfo? dinfo)
        {
            // No corpse is made and the pawn is not despawned in this stub, while the game's Kill
            // despawns the pawn and leaves a corpse in its place.
            health.Dead = true;
            if (holdingOwner is Caravan caravan) caravan.Notify_MemberDied(this);
            PawnDiedOrDownedThoughtsUtility.TryGiveThoughts(this, dinfo, PawnDiedOrDownedThoughtsKind.Died);
            genes?.Notify_PawnDied(dinfo);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref kindDef, "kindDef");
            Scribe_Values.Look(ref name, "name");
            Scribe_Deep.Look(ref health, "healthTracker", this);
            Scribe_Deep.Look(ref guest, "guest", this);
            Scribe_Deep.Look(ref equipment, "equipment");
            Scribe_Values.Look(ref ageTracker.ageBiologicalYears, "age");
        }
    }

    public class Pawn_AgeTracker
    {
        public int ageBiologicalYears = 30;

        public int AgeBiologicalYears => ageBiologicalYears;
        public bool Adult => ageBiologicalYears >= 18;
    }

    public class Pawn_EquipmentTracker : IExposable
    {
        private List<ThingWithComps> equipment = new List<ThingWithComps>();

        public List<ThingWithComps> AllEquipmentListForReading => equipment;
        public void AddEquipment(ThingWithComps eq) => equipment.Add(eq);
        public void Remove(ThingWithComps eq) => equipment.Remove(eq);
        public void ExposeData() => Scribe_Collections.Look(ref equipment, "equipment", LookMode.Deep);
    }

    public class Pawn_ApparelTracker
    {
        public readonly List<Thing> lockedApparel = new List<Thing>();

        public void UnlockAll() => lockedApparel.Clear();
    }

    public class PawnRelationDef : Def
    {
        public float importance;
    }

    public class DirectPawnRelation
    {
        public PawnRelationDef def;
        public Pawn otherPawn;
    }

    public class Pawn_RelationsTracker
    {
        public readonly List<DirectPawnRelation> DirectRelations = new List<DirectPawnRelation>();

        public void AddDirectRelation(PawnRelationDef def, Pawn other) => DirectRelations.Add(new DirectPawnRelation { def = def, otherPawn = other });
    }

    public class Pawn_HealthTracker : IExposable
    {
        public Pawn pawn;
        public HediffSet hediffSet;
        public bool Dead;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            hediffSet = new HediffSet();
        }

        public void AddHediff(Hediff hediff, BodyPartRecord part = null)
        {
            if (part != null) hediff.Part = part;
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }

        public Hediff AddHediff(HediffDef def, BodyPartRecord part = null)
        {
            Hediff hediff = HediffMaker.MakeHediff(def, pawn, part);
            AddHediff(hediff, part);
            return hediff;
        }

        /// <summary>Whether the part would be destroyed by a hediff of this severity, on top of the harm it already has.</summary>
        public bool WouldDieAfterAddingHediff(HediffDef def, BodyPartRecord part, float severity)
        {
            // The game asks whether the whole pawn would die once the hediff is added, while this
            // stub only sums bad severities on that one part against its hit points: 6 already
            // there plus 4 new on a 10-point part gives true.
            if (part == null || !def.isBad) return false;
            float harmed = hediffSet.hediffs.Where(h => h.Part == part && h.def.isBad).Sum(h => h.Severity);
            return harmed + severity >= part.def.hitPoints;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref Dead, "dead");
            Scribe_Collections.Look(ref hediffSet.hediffs, "hediffs", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
                foreach (Hediff hediff in hediffSet.hediffs) hediff.pawn = pawn;
        }
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();

        public bool HasHediff(HediffDef def) => hediffs.Any(h => h.def == def);
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
        public bool PartIsMissing(BodyPartRecord part) => hediffs.Any(h => h is Hediff_MissingPart && h.Part == part);
    }

    public class HediffStage
    {
        public float minSeverity;
        public List<StatModifier> statFactors;
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public List<HediffCompProperties> comps;
        public List<HediffStage> stages;
        public bool isBad = true;
    }

    public class HediffCompProperties
    {
        public Type compClass;
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord partRecord = null)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.Part = partRecord;
            hediff.PostMake();
            return hediff;
        }
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        public float severityInt = 1f;
        private BodyPartRecord part;

        public BodyPartRecord Part { get => part; set => part = value; }

        public virtual float Severity { get => severityInt; set => severityInt = value; }

        public HediffStage CurStage => def.stages?.LastOrDefault(s => s.minSeverity <= Severity);

        public virtual string LabelInBrackets => null;
        public string LabelBase => def.label;
        public string LabelBaseCap => LabelBase.CapitalizeFirst();
        public string Label => LabelInBrackets.NullOrEmpty() ? LabelBase : LabelBase + " (" + LabelInBrackets + ")";
        public string LabelCap => Label.CapitalizeFirst();
        public virtual string TipStringExtra => null;

        /// <summary>What the health tab shows on hovering the hediff.</summary>
        public string GetTooltip() => LabelCap + (TipStringExtra.NullOrEmpty() ? "" : "\n\n" + TipStringExtra);

        public virtual void PostMake() { }

        public virtual void CopyFrom(Hediff other) => severityInt = other.severityInt;

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref def, "def");
            Scribe_Values.Look(ref severityInt, "severity");
            string partName = part?.def.defName;
            Scribe_Values.Look(ref partName, "part");
            if (Scribe.mode == LoadSaveMode.PostLoadInit && partName != null) part = pawn.RaceProps.body.corePart.def.defName == partName ? pawn.RaceProps.body.corePart : null;
        }

        public T TryGetComp<T>() where T : HediffComp => (this as HediffWithComps)?.comps?.OfType<T>().FirstOrDefault();
    }

    public class Hediff_MissingPart : Hediff { }

    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();

        public override void PostMake() => InitializeComps();

        private void InitializeComps()
        {
            comps = new List<HediffComp>();
            foreach (HediffCompProperties props in def.comps ?? new List<HediffCompProperties>())
            {
                HediffComp comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comps.Add(comp);
            }
        }

        public override string LabelInBrackets => Join(comps.Select(c => c.CompLabelInBracketsExtra), ", ");
        public override string TipStringExtra => Join(comps.Select(c => c.CompTipStringExtra), "\n");

        private static string Join(IEnumerable<string> parts, string separator)
        {
            string joined = string.Join(separator, parts.Where(p => !p.NullOrEmpty()));
            return joined.Length == 0 ? null : joined;
        }

        public override void CopyFrom(Hediff other)
        {
            base.CopyFrom(other);
            if (other is HediffWithComps withComps)
                for (int i = 0; i < comps.Count && i < withComps.comps.Count; i++) comps[i].CopyFrom(withComps.comps[i]);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
            foreach (HediffComp comp in comps) comp.CompExposeData();
        }
    }

    public class HediffComp
    {
        public HediffWithComps parent;

        public virtual string CompLabelInBracketsExtra => null;
        public virtual string CompTipStringExtra => null;
        public virtual void CompExposeData() { }
        public virtual void CopyFrom(HediffComp other) { }
    }

    public class HediffCompProperties_Infecter : HediffCompProperties
    {
        public HediffCompProperties_Infecter() => compClass = typeof(HediffComp_Infecter);
    }

    /// <summary>Gives the wound a chance to become infected (the stand-in rolls no infections).</summary>
    public class HediffComp_Infecter : HediffComp { }

    public class DamageDef : Def
    {
        public HediffDef hediff;
        public bool execution;
    }

    public struct DamageInfo
    {
        public DamageDef Def { get; }
        public Thing Instigator { get; }

        /// <summary>
        /// The amount is dropped in this stub, so no damage amount can be read back, unlike the
        /// game's DamageInfo.
        /// </summary>
        public DamageInfo(DamageDef def, float amount, Thing instigator = null)
        {
            Def = def;
            Instigator = instigator;
        }
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        /// <summary>
        /// Only x and z are kept here, while the game's IntVec3 also has a y.
        /// </summary>
        public int x, z;

        public IntVec3(int x, int z) { this.x = x; this.z = z; }

        public static IntVec3 Invalid => new IntVec3(-1000, -1000);
        public bool IsValid => x != -1000;

        public bool Equals(IntVec3 o) => x == o.x && z == o.z;
        public override bool Equals(object o) => o is IntVec3 c && Equals(c);
        public override int GetHashCode() => x * 397 ^ z;
        public override string ToString() => "(" + x + ", " + z + ")";

        public static IntVec3 FromString(string s)
        {
            string[] p = s.Trim('(', ')').Split(',');
            return new IntVec3(int.Parse(p[0]), int.Parse(p[1]));
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class StatModifier
    {
        public StatDef stat;
        public float value;
    }

    public class StatDef : Def
    {
        public Type workerClass = typeof(StatWorker);
        public float defaultBaseValue;
        public float maxValue = 9999999f;
        private StatWorker worker;

        public StatWorker Worker => worker ??= NewWorker<StatWorker>(workerClass, w => w.stat = this);
    }

    public enum ToStringNumberSense { Absolute, Offset, Factor }

    public struct StatRequest
    {
        public Thing Thing { get; private set; }

        public static StatRequest For(Thing thing) => new StatRequest { Thing = thing };
    }

    public class StatWorker
    {
        public StatDef stat;

        /// <summary>The thing's base value of the stat: its def's, or the stat's default.</summary>
        public virtual float GetValueUnfinalized(StatRequest req, bool applyPostProcess = true) =>
            req.Thing?.def?.statBases.FirstOrDefault(m => m.stat == stat)?.value ?? stat.defaultBaseValue;

        /// <summary>
        /// Only the upper cap applies here, while the game's GetValue also clamps to the stat's
        /// minimum and runs its post-processing.
        /// </summary>
        public float GetValue(StatRequest req, bool applyPostProcess = true) => Math.Min(GetValueUnfinalized(req, applyPostProcess), stat.maxValue);

        public virtual string GetExplanationUnfinalized(StatRequest req, ToStringNumberSense numberSense) =>
            "Base value: " + GetValueUnfinalized(req).ToString("0.##");

        /// <summary>The stats report's explanation: how the value was reached, and the final value.</summary>
        public string GetExplanationFull(StatRequest req, ToStringNumberSense numberSense, float value) =>
            GetExplanationUnfinalized(req, numberSense) + "\n\nFinal value: " + value.ToString("0.##");

        /// <summary>The stat's tooltip in the inspect pane.</summary>
        public virtual string GetExplanationForTooltip(StatRequest req) => GetExplanationFull(req, ToStringNumberSense.Absolute, GetValue(req));
    }

    /// <summary>How fast a slave's suppression falls: the stat's base value for a slave, none for anyone else.</summary>
    public class StatWorker_SuppressionFallRate : StatWorker
    {
        public override float GetValueUnfinalized(StatRequest req, bool applyPostProcess = true) => BaseRate(req);

        private float BaseRate(StatRequest req) => req.Thing is Pawn pawn && pawn.IsSlave ? base.GetValueUnfinalized(req) : 0f;

        /// <summary>The base rate before any factor, then the factors' lines.</summary>
        public override string GetExplanationUnfinalized(StatRequest req, ToStringNumberSense numberSense) =>
            "Slave base rate: " + BaseRate(req).ToString("0.##");

        public override string GetExplanationForTooltip(StatRequest req) =>
            "Suppression falls by " + GetValueUnfinalized(req).ToString("0.##") + " a day.";
    }

    public static class StatExtension
    {
        public static float GetStatValue(this Thing thing, StatDef stat) => stat.Worker.GetValue(StatRequest.For(thing));
    }
}
