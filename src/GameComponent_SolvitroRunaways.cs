using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace PrinoLor;

/// <summary>
/// Keeps track of branded slaves who ran away. After a random number of days
/// a non-hostile faction brings each one back to the colony. When Castes is
/// installed, it is told about the return one tick after he arrives.
/// </summary>
public class GameComponent_SolvitroRunaways : GameComponent
{
    /// <summary>
    /// Null when no game is running, so every caller must tolerate a missing component.
    /// </summary>
    public static GameComponent_SolvitroRunaways Instance => Current.Game?.GetComponent<GameComponent_SolvitroRunaways>();

    /// <summary>
    /// Records are checked every 250 ticks, not every tick; due ticks may be overshot by up to that
    /// much.
    /// </summary>
    private const int CheckInterval = 250;

    /// <summary>
    /// Pawns whose return is still ahead of them. Patches read this to keep
    /// them out of redressing and quest pawn selection.
    /// </summary>
    private static readonly HashSet<Pawn> pending = new HashSet<Pawn>();

    /// <summary>
    /// Saved with the game; the static pending set is rebuilt from this list on load and must
    /// always hold exactly these pawns.
    /// </summary>
    private List<RunawayRecord> records = new List<RunawayRecord>();

    public static bool IsPending(Pawn pawn)
    {
        return pawn != null && pending.Contains(pawn);
    }

    /// <summary>
    /// The game constructs a fresh component for every new or loaded game, so static state left
    /// over from the previous game is cleared here.
    /// </summary>
    public GameComponent_SolvitroRunaways(Game game)
    {
        pending.Clear();
        Siblings.ClearQueue();
    }

    public void Register(Pawn pawn, Faction origin, SlaveInteractionModeDef mode, Map map)
    {
        // A pawn already waiting is not registered twice, which keeps the record list free of
        // duplicates.
        if (!ModsConfig.IdeologyActive || pawn == null || IsPending(pawn))
            return;

        PrinoLorSettings settings = PrinoLorMod.Settings;

        // Fled to a hostile settlement: he is a fugitive inside it now, not
        // wandering back out. No record — otherwise a delivery would bounce
        // between waiting for that community to be friendly and being sent
        // home, teleporting him between the two.
        Faction refuge = pawn.Faction;
        if (refuge != null && refuge.HostileTo(Faction.OfPlayer))
        {
            Find.LetterStack.ReceiveLetter(
                "PrinoLor_RunawayKeptLabel".Translate(pawn.Named("PAWN")),
                "PrinoLor_RunawayKeptText".Translate(pawn.Named("PAWN"), refuge.Named("FACTION")),
                LetterDefOf.NegativeEvent,
                null, refuge);
            return;
        }

        // No usable faction of his own: any non-hostile one may find him.
        if (refuge == null || refuge.IsPlayer || refuge.defeated || refuge.Hidden)
            refuge = Find.FactionManager.RandomNonHostileFaction();

        // Without a finder, or when the chance roll fails, the pawn is simply gone and no record
        // is kept.
        if (!settings.returnRunaways || refuge == null || !Rand.Chance(settings.returnChance))
        {
            Messages.Message("PrinoLor_RunawayGoneMessage".Translate(pawn.Named("PAWN")),
                MessageTypeDefOf.NegativeEvent, true);
            return;
        }

        int min = settings.returnDelayMinDays;
        // A maximum below the minimum collapses to the minimum, so the range is never inverted.
        // Example: min 3, max 1 gives exactly 3 days.
        int max = settings.returnDelayMaxDays < min ? min : settings.returnDelayMaxDays;

        // ForcefullyKeptPawns.Add returns false when the pawn was already kept, so pinnedByUs
        // marks only pins this component placed, and only those are undone later.
        records.Add(new RunawayRecord
        {
            pawn = pawn,
            origin = origin,
            finder = refuge,
            mode = mode,
            map = map,
            dueTick = Find.TickManager.TicksGame + Rand.RangeInclusive(min, max) * GenDate.TicksPerDay,
            pinnedByUs = Find.WorldPawns.ForcefullyKeptPawns.Add(pawn)
        });
        pending.Add(pawn);

        Messages.Message("PrinoLor_RunawaySearchMessage".Translate(pawn.Named("PAWN"), refuge.Named("FACTION")),
            MessageTypeDefOf.NeutralEvent, true);
    }

    public override void GameComponentTick()
    {
        // Queued joins mature on their own clock, whether or not anyone is
        // running away right now.
        Siblings.Tick();

        // Runs only on ticks divisible by CheckInterval; an empty list skips even that check.
        if (records.Count == 0 || Find.TickManager.TicksGame % CheckInterval != 0)
            return;

        int now = Find.TickManager.TicksGame;
        // Backwards, because a delivery or a drop removes the record from the
        // list we are walking.
        for (int i = records.Count - 1; i >= 0; i--)
        {
            RunawayRecord r = records[i];

            // Losing Ideology mid-game drops every record rather than leaving pawns half restored.
            if (r.pawn == null || r.pawn.Destroyed || r.pawn.Dead || r.pawn.Discarded || !ModsConfig.IdeologyActive)
            {
                Drop(i);
                continue;
            }

            // Keep him pinned while he waits in the world, in case something
            // released him.
            if (r.pinnedByUs && r.pawn.IsWorldPawn())
                Find.WorldPawns.ForcefullyKeptPawns.Add(r.pawn);

            if (now < r.dueTick)
                continue;

            switch (RunawayDelivery.TryDeliver(r))
            {
                case DeliveryResult.Delivered:
                    pending.Remove(r.pawn);
                    // Castes hears of him on the next tick, once his arrival
                    // has settled.
                    Siblings.CastesNotifyJoinedNextTick(r.pawn, Siblings.ReasonRunawayReturned);
                    // The pin this component placed is released, as in Drop.
                    if (r.pinnedByUs)
                        Find.WorldPawns.ForcefullyKeptPawns.Remove(r.pawn);
                    records.RemoveAt(i);
                    break;
                case DeliveryResult.Retry:
                    // Retry waits half a day before trying again. Example: with 60000 ticks a day,
                    // the next attempt comes 30000 ticks later.
                    r.dueTick = now + GenDate.TicksPerDay / 2;
                    break;
                default:
                    Drop(i);
                    break;
            }
        }
    }

    /// <summary>
    /// Removes a record and undoes its bookkeeping: the pending entry, and the world pin only if
    /// this component placed it.
    /// </summary>
    private void Drop(int index)
    {
        RunawayRecord r = records[index];
        if (r.pawn != null)
        {
            pending.Remove(r.pawn);
            if (r.pinnedByUs)
                Find.WorldPawns.ForcefullyKeptPawns.Remove(r.pawn);
        }
        records.RemoveAt(index);
    }

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_Collections.Look(ref records, "runaways", LookMode.Deep);
        if (Scribe.mode == LoadSaveMode.PostLoadInit)
        {
            if (records == null)
                records = new List<RunawayRecord>();
            // Records whose pawn failed to resolve on load are discarded before pending is rebuilt
            // from the rest.
            records.RemoveAll(r => r == null || r.pawn == null);
            pending.Clear();
            foreach (RunawayRecord r in records)
                pending.Add(r.pawn);
        }
    }
}
