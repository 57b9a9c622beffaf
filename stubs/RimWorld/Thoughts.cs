// A stand-in of the game's thoughts, memories, history events and surgeries for this mod.
// Not the game: each hands out plain memories from the game's state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Verse;

namespace RimWorld
{
    public class ThoughtStage
    {
        public string label;
        public float baseMoodEffect;
        public float baseOpinionOffset;
    }

    public class ThoughtDef : Def
    {
        public Type thoughtClass = typeof(Thought_Memory);
        public Type workerClass;
        public HediffDef hediff;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
        private ThoughtWorker worker;

        public ThoughtWorker Worker => worker ??= NewWorker<ThoughtWorker>(workerClass, w => w.def = this);
    }

    public struct ThoughtState
    {
        public bool Active { get; private set; }

        public static ThoughtState Inactive => new ThoughtState();
        /// <summary>
        /// The stage index is ignored in this stub, so every active state looks alike; in RimWorld
        /// the state keeps the index and the thought is shown at that stage.
        /// </summary>
        public static ThoughtState ActiveAtStage(int stageIndex) => new ThoughtState { Active = true };
    }

    public abstract class ThoughtWorker
    {
        public ThoughtDef def;

        public ThoughtState CurrentState(Pawn p) => CurrentStateInternal(p);

        protected abstract ThoughtState CurrentStateInternal(Pawn p);
    }

    /// <summary>Active while the pawn has the def's hediff.</summary>
    public class ThoughtWorker_Hediff : ThoughtWorker
    {
        protected override ThoughtState CurrentStateInternal(Pawn p) =>
            p.health.hediffSet.HasHediff(def.hediff) ? ThoughtState.ActiveAtStage(0) : ThoughtState.Inactive;
    }

    public abstract class Thought
    {
        public ThoughtDef def;

        public virtual int CurStageIndex => 0;
        public ThoughtStage CurStage => def.stages.Count > CurStageIndex ? def.stages[CurStageIndex] : null;
        public string LabelCap => (CurStage?.label ?? def.label).CapitalizeFirst();
        public float MoodOffset() => CurStage?.baseMoodEffect ?? 0f;
    }

    public class Thought_Memory : Thought
    {
        public Pawn otherPawn;
    }

    public static class ThoughtMaker
    {
        public static Thought_Memory MakeThought(ThoughtDef def)
        {
            Thought_Memory thought = (Thought_Memory)Activator.CreateInstance(def.thoughtClass);
            thought.def = def;
            return thought;
        }
    }

    public class MemoryThoughtHandler
    {
        public Pawn pawn;
        public readonly List<Thought_Memory> Memories = new List<Thought_Memory>();

        public MemoryThoughtHandler(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Every memory is added here, with no check; RimWorld first checks whether the pawn can
        /// get the thought, and merges or drops memories beyond the def's stack limit.
        /// </summary>
        public void TryGainMemory(Thought_Memory newThought, Pawn otherPawn = null)
        {
            newThought.otherPawn = otherPawn;
            Memories.Add(newThought);
        }

        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null) => TryGainMemory(ThoughtMaker.MakeThought(def), otherPawn);
    }

    public class ThoughtHandler
    {
        public Pawn pawn;
        public MemoryThoughtHandler memories;

        public ThoughtHandler(Pawn pawn)
        {
            this.pawn = pawn;
            memories = new MemoryThoughtHandler(pawn);
        }

        /// <summary>The situational thoughts the pawn has now: each def whose worker says it is active.</summary>
        public List<ThoughtDef> ActiveSituationalThoughts() =>
            DefDatabase<ThoughtDef>.AllDefsListForReading.Where(d => d.workerClass != null && d.Worker.CurrentState(pawn).Active).ToList();
    }

    public class Need_Mood
    {
        public ThoughtHandler thoughts;

        public Need_Mood(Pawn pawn) { thoughts = new ThoughtHandler(pawn); }
    }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood;

        public Pawn_NeedsTracker(Pawn pawn) { mood = new Need_Mood(pawn); }
    }

    public static class ThoughtUtility
    {
        /// <summary>The living humanlike pawns of the colony, on its maps and in its caravans.</summary>
        public static IEnumerable<Pawn> ColonyPawns =>
            Find.Maps.SelectMany(m => m.mapPawns.AllPawns).Concat(Current.Game.caravans.SelectMany(c => c.pawns))
                .Where(p => !p.Dead && p.Faction != null && p.Faction.IsPlayer && p.RaceProps.Humanlike).ToList();

        public static void GiveToColonyPawns(ThoughtDef def, Pawn about)
        {
            foreach (Pawn pawn in ColonyPawns) pawn.needs.mood.thoughts.memories.TryGainMemory(def, about);
        }

        /// <summary>
        /// The executioner and the kind are ignored in this stub, and every colony pawn gets the
        /// same memory; in RimWorld the kind of execution chooses which thoughts are given.
        /// </summary>
        public static void GiveThoughtsForPawnExecuted(Pawn victim, Pawn executioner, PawnExecutionKind kind) =>
            GiveToColonyPawns(ThoughtDefOf.KnowColonistExecuted, victim);

        public static void GiveThoughtsForPawnOrganHarvested(Pawn victim, Pawn billDoer) =>
            GiveToColonyPawns(ThoughtDefOf.KnowColonistOrganHarvested, victim);
    }

    public enum PawnExecutionKind { GenericBrutal, GenericHumane, OrganHarvesting }

    public enum PawnDiedOrDownedThoughtsKind { Downed, Died, Banished, BanishedToDie }

    public struct IndividualThoughtToAdd
    {
        public Thought_Memory thought;
        public Pawn addTo;
        public Pawn otherPawn;

        public IndividualThoughtToAdd(ThoughtDef def, Pawn addTo, Pawn otherPawn)
        {
            thought = ThoughtMaker.MakeThought(def);
            this.addTo = addTo;
            this.otherPawn = otherPawn;
        }
    }

    public struct ThoughtToAddToAll
    {
        public ThoughtDef thoughtDef;
        public Pawn otherPawn;
    }

    public static class PawnDiedOrDownedThoughtsUtility
    {
        public static void TryGiveThoughts(Pawn victim, DamageInfo? dinfo, PawnDiedOrDownedThoughtsKind thoughtsKind)
        {
            List<IndividualThoughtToAdd> individual = new List<IndividualThoughtToAdd>();
            List<ThoughtToAddToAll> all = new List<ThoughtToAddToAll>();
            GetThoughts(victim, dinfo, thoughtsKind, individual, all);
            foreach (IndividualThoughtToAdd t in individual) t.addTo.needs.mood.thoughts.memories.TryGainMemory(t.thought, t.otherPawn);
            foreach (ThoughtToAddToAll t in all) ThoughtUtility.GiveToColonyPawns(t.thoughtDef, t.otherPawn);
        }

        /// <summary>A humanlike death gives each colonist a memory of it, and the loss of one of the colony's pawns weighs on all;
        /// a banishment gives each colonist a memory of it.</summary>
        public static void GetThoughts(Pawn victim, DamageInfo? dinfo, PawnDiedOrDownedThoughtsKind thoughtsKind,
            List<IndividualThoughtToAdd> outIndividualThoughts, List<ThoughtToAddToAll> outAllColonistsThoughts)
        {
            if (!victim.RaceProps.Humanlike || thoughtsKind == PawnDiedOrDownedThoughtsKind.Downed) return;
            ThoughtDef def = thoughtsKind == PawnDiedOrDownedThoughtsKind.Died ? ThoughtDefOf.KnowColonistDied : ThoughtDefOf.ColonistBanished;
            foreach (Pawn pawn in ThoughtUtility.ColonyPawns.Where(p => p != victim))
                outIndividualThoughts.Add(new IndividualThoughtToAdd(def, pawn, victim));
            if (thoughtsKind == PawnDiedOrDownedThoughtsKind.Died && victim.Faction != null && victim.Faction.IsPlayer)
                outAllColonistsThoughts.Add(new ThoughtToAddToAll { thoughtDef = ThoughtDefOf.ColonistLost, otherPawn = victim });
        }

        /// <summary>The mood thoughts a death or banishment would give, as the confirmation dialog lists them.</summary>
        public static string BuildMoodThoughtsListString(Pawn victim, DamageInfo? dinfo, PawnDiedOrDownedThoughtsKind thoughtsKind, string individualThoughtsHeader, string allColonistsThoughtsHeader)
        {
            List<IndividualThoughtToAdd> individual = new List<IndividualThoughtToAdd>();
            List<ThoughtToAddToAll> all = new List<ThoughtToAddToAll>();
            GetThoughts(victim, dinfo, thoughtsKind, individual, all);
            StringBuilder sb = new StringBuilder();
            if (individual.Count > 0) sb.AppendLine(individualThoughtsHeader);
            foreach (IndividualThoughtToAdd t in individual) sb.AppendLine("  " + t.addTo.LabelShort + ": " + t.thought.LabelCap + " " + t.thought.MoodOffset());
            if (all.Count > 0) sb.AppendLine(allColonistsThoughtsHeader);
            foreach (ThoughtToAddToAll t in all) sb.AppendLine("  " + t.thoughtDef.LabelCap + " " + t.thoughtDef.stages[0].baseMoodEffect);
            return sb.ToString();
        }
    }

    public class Pawn_GeneTracker
    {
        public Pawn pawn;
        public string xenotypeName;

        public Pawn_GeneTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Colonists of the dead pawn's xenotype mourn one of their kind.</summary>
        public void Notify_PawnDied(DamageInfo? dinfo, Hediff culprit = null)
        {
            if (xenotypeName == null) return;
            foreach (Pawn kin in ThoughtUtility.ColonyPawns.Where(p => p != pawn && p.genes?.xenotypeName == xenotypeName))
                kin.needs.mood.thoughts.memories.TryGainMemory(ThoughtDefOf.XenokinDied, pawn);
        }
    }

    public class HistoryEventDef : Def
    {
        /// <summary>The memory each colonist gains when the event happens.</summary>
        public ThoughtDef thought;
    }

    public static class HistoryEventArgsNames
    {
        public const string Victim = "VICTIM";
        public const string Subject = "SUBJECT";
        public const string Doer = "DOER";
    }

    public struct SignalArgs
    {
        private readonly NamedArgument[] args;

        public SignalArgs(NamedArgument[] args) { this.args = args; }

        public bool TryGetArg<T>(string name, out T arg)
        {
            foreach (NamedArgument a in args ?? new NamedArgument[0])
                if (a.label == name && a.arg is T t) { arg = t; return true; }
            arg = default;
            return false;
        }
    }

    public struct HistoryEvent
    {
        public HistoryEventDef def;
        public SignalArgs args;

        public HistoryEvent(HistoryEventDef def, params NamedArgument[] args)
        {
            this.def = def;
            this.args = new SignalArgs(args);
        }
    }

    public class HistoryEventsManager
    {
        /// <summary>Hands each colonist the event's memory, about the pawn it names.</summary>
        public void RecordEvent(HistoryEvent historyEvent, bool canApplySelfTookThoughts = true)
        {
            if (historyEvent.def.thought == null) return;
            Pawn about = historyEvent.args.TryGetArg(HistoryEventArgsNames.Victim, out Pawn victim) ? victim
                : historyEvent.args.TryGetArg(HistoryEventArgsNames.Subject, out Corpse corpse) ? corpse.InnerPawn
                : historyEvent.args.TryGetArg(HistoryEventArgsNames.Doer, out Pawn doer) ? doer : null;
            ThoughtUtility.GiveToColonyPawns(historyEvent.def.thought, about);
        }
    }

    public class Building_GibbetCage : Building
    {
        public Corpse corpse;

        public Corpse Corpse => corpse;

        /// <summary>A pawn who sees the cage with a corpse in it remembers the sight.</summary>
        public Thought_Memory GiveObservedThought(Pawn observer)
        {
            if (Corpse == null) return null;
            Thought_Memory thought = ThoughtMaker.MakeThought(ThoughtDefOf.ObservedGibbetCage);
            thought.otherPawn = Corpse.InnerPawn;
            return thought;
        }
    }

    public static class PawnObserver
    {
        /// <summary>The observer looks at the things of his map and remembers what they give him.</summary>
        public static void ObserveSurroundingThings(Pawn observer)
        {
            foreach (Building_GibbetCage cage in observer.Map.things.OfType<Building_GibbetCage>().ToList())
                if (cage.GiveObservedThought(observer) is Thought_Memory thought)
                    observer.needs.mood.thoughts.memories.TryGainMemory(thought, thought.otherPawn);
        }
    }

    public class RecipeDef : Def
    {
        public Type workerClass = typeof(RecipeWorker);
        public HediffDef addsHediff;
        public List<ThingDef> recipeUsers;
        public bool targetsBodyPart = true;
        private RecipeWorker worker;

        public RecipeWorker Worker => worker ??= NewWorker<RecipeWorker>(workerClass, w => w.recipe = this);
    }

    public class Bill
    {
        public RecipeDef recipe;

        public Bill(RecipeDef recipe) { this.recipe = recipe; }

        /// <summary>The doctor has done the work: the bill leaves the patient's stack and its recipe is applied.</summary>
        public void Finish(Pawn patient, Pawn billDoer, BodyPartRecord part = null)
        {
            patient.BillStack.Bills.Remove(this);
            recipe.Worker.ApplyOnPawn(patient, part, billDoer, new List<Thing>(), this);
        }
    }

    public class BillStack
    {
        public readonly List<Bill> Bills = new List<Bill>();

        public void AddBill(Bill bill) => Bills.Add(bill);
    }

    public class RecipeWorker
    {
        public RecipeDef recipe;

        public virtual bool AvailableOnNow(Thing thing, BodyPartRecord part = null) => true;

        public virtual void ApplyOnPawn(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill) { }
    }

    public class Recipe_Surgery : RecipeWorker
    {
        /// <summary>The chance that a surgery fails; a run can set it.</summary>
        public static float FailChance;

        /// <summary>Offered on a living pawn of a race the recipe is for.</summary>
        public override bool AvailableOnNow(Thing thing, BodyPartRecord part = null) =>
            thing is Pawn pawn && !pawn.Dead && (recipe.recipeUsers == null || recipe.recipeUsers.Contains(pawn.def));

        public virtual bool CompletableEver(Pawn surgeryTarget) => !surgeryTarget.Dead;

        /// <summary>Rolls the surgery: a failure cuts the patient and the colony remembers it.</summary>
        protected bool CheckSurgeryFail(Pawn surgeon, Pawn patient, List<Thing> ingredients, BodyPartRecord part, Bill bill)
        {
            if (!Rand.Chance(FailChance)) return false;
            patient.health.AddHediff(DamageDefOf.SurgicalCut.hediff, patient.RaceProps.body.corePart).Severity = 5f;
            foreach (Pawn pawn in ThoughtUtility.ColonyPawns.Where(p => p != patient))
                pawn.needs.mood.thoughts.memories.TryGainMemory(ThoughtDefOf.BotchedSurgery, patient);
            Messages.Message(surgeon.LabelShort + " failed the surgery on " + patient.LabelShort + ".", patient, MessageTypeDefOf.NegativeEvent);
            return true;
        }

        protected virtual void OnSurgerySuccess(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill) { }
    }

    public class Recipe_AddHediff : Recipe_Surgery
    {
        public override void ApplyOnPawn(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill)
        {
            if (billDoer != null && CheckSurgeryFail(billDoer, pawn, ingredients, part, bill)) return;
            pawn.health.AddHediff(recipe.addsHediff, part);
            OnSurgerySuccess(pawn, part, billDoer, ingredients, bill);
        }
    }
}

namespace Verse
{
    using RimWorld;

    public static class GenRecipe
    {
        /// <summary>Working a humanlike corpse weighs on the worker and on the colony. The stand-in's recipes name no products.</summary>
        public static IEnumerable<Thing> MakeRecipeProducts(RecipeDef recipeDef, Pawn worker, List<Thing> ingredients, Thing dominantIngredient)
        {
            foreach (Corpse corpse in ingredients.OfType<Corpse>().Where(c => c.InnerPawn.RaceProps.Humanlike))
            {
                worker.needs.mood.thoughts.memories.TryGainMemory(ThoughtDefOf.ButcheredHumanlikeCorpse, corpse.InnerPawn);
                foreach (Pawn pawn in ThoughtUtility.ColonyPawns.Where(p => p != worker))
                    pawn.needs.mood.thoughts.memories.TryGainMemory(ThoughtDefOf.KnowButcheredHumanlikeCorpse, corpse.InnerPawn);
            }
            return Enumerable.Empty<Thing>();
        }
    }
}
