using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace PrinoLor;

/// counts the ticks each pawn has spent as a slave of the colony
public class GameComponent_TimeAsSlave : GameComponent
{
    private List<Pawn> keysWorkingList;

    private List<int> valuesWorkingList;

    private Dictionary<Pawn, int> ticks = new Dictionary<Pawn, int>();

    private readonly HashSet<Pawn> counted = new HashSet<Pawn>();

    private readonly List<Pawn> purgeList = new List<Pawn>();

    public GameComponent_TimeAsSlave(Game game)
    {
    }

    /// null outside a game
    public static GameComponent_TimeAsSlave Instance => Current.Game?.GetComponent<GameComponent_TimeAsSlave>();

    public IReadOnlyCollection<Pawn> TrackedPawns => ticks.Keys;

    public int TicksOf(Pawn pawn) => pawn != null && ticks.TryGetValue(pawn, out int value) ? value : 0;

    public override void GameComponentTick()
    {
        // Counts only every CountInterval ticks and adds CountInterval, so totals advance in steps
        // of 250 ticks.
        if (Find.TickManager.TicksGame % TimeAsSlave.CountInterval == 0 && ModsConfig.IdeologyActive)
        {
            Count(TimeAsSlave.CountInterval);
        }
    }

    /// every living slave of the colony on maps, in caravans and in travelling transporters
    private void Count(int interval)
    {
        List<Pawn> current = PawnsFinder.AllMapsCaravansAndTravellingTransporters_Alive_SlavesOfColony;
        // Guards against a pawn listed twice in the source being counted twice in one pass.
        counted.Clear();
        for (int i = 0; i < current.Count; i++)
        {
            Pawn pawn = current[i];
            if (pawn == null || pawn.Dead || !counted.Add(pawn))
            {
                continue;
            }
            ticks.TryGetValue(pawn, out int value);
            ticks[pawn] = value + interval;
        }
        counted.Clear();
    }

    /// drops null and destroyed pawns, returns how many were dropped
    public int Purge()
    {
        purgeList.Clear();
        // Removal happens after the loop because a dictionary cannot be modified while it is being
        // enumerated.
        foreach (KeyValuePair<Pawn, int> pair in ticks)
        {
            if (pair.Key == null || pair.Key.Destroyed)
            {
                purgeList.Add(pair.Key);
            }
        }
        for (int i = 0; i < purgeList.Count; i++)
        {
            ticks.Remove(purgeList[i]);
        }
        int count = purgeList.Count;
        purgeList.Clear();
        return count;
    }

    public override void ExposeData()
    {
        if (Scribe.mode == LoadSaveMode.Saving)
        {
            // Destroyed pawns cannot be saved as references, so they are dropped before writing.
            Purge();
        }
        Scribe_Collections.Look(ref ticks, "ticks", LookMode.Reference, LookMode.Value, ref keysWorkingList, ref valuesWorkingList);
        if (Scribe.mode == LoadSaveMode.PostLoadInit)
        {
            // A save without this component loads a null dictionary.
            ticks ??= new Dictionary<Pawn, int>();
            // References to pawns that failed to resolve come back null and are dropped here.
            Purge();
        }
    }
}

/// the time as slave line on the slaves tab and its records row, shown only with Ideology;
/// the tab line also follows the showTimeInSlaveTab setting
public static class TimeAsSlave
{
    public const string LineId = "solvitro.slaves.timeAsSlave";

    public const int CountInterval = 250;

    public static int Ticks(Pawn pawn) => GameComponent_TimeAsSlave.Instance?.TicksOf(pawn) ?? 0;

    public static string Label(Pawn pawn) => "PrinoLor_TimeAsSlaveLine".Translate(GenDate.ToStringTicksToPeriod(Ticks(pawn)));

    public static string RecordLabel => "PrinoLor_TimeAsSlaveRecord".Translate().CapitalizeFirst();

    public static string RecordValue(Pawn pawn) => GenDate.ToStringTicksToPeriod(Ticks(pawn));

    public static string RecordTooltip => "PrinoLor_TimeAsSlaveRecordDesc".Translate();

    public static bool ShowsRecordRow(Pawn pawn) => pawn != null && ModsConfig.IdeologyActive;

    /// the registered tab line, shown for slaves only
    internal static readonly SlaveTabLine Line = new SlaveTabLine(
        LineId,
        pawn => Label(pawn),
        _ => "PrinoLor_TimeAsSlaveLineTip".Translate(),
        pawn => ModsConfig.IdeologyActive && (PrinoLorMod.Settings == null || PrinoLorMod.Settings.showTimeInSlaveTab)
    );
}

/// adds the time as slave row below the time records
[HarmonyPatch(typeof(RecordsCardUtility), "DrawTimeRecords")]
public static class Patch_RecordsCardTimeAsSlave
{
    private const float Indent = 8f;

    /// the share of the row's width given to the value
    private const float ValueShare = 0.45f;

    public static void Postfix(Rect leftRect, Pawn pawn, ref float __result)
    {
        if (!TimeAsSlave.ShowsRecordRow(pawn))
        {
            return;
        }
        try
        {
            // The row's height is added to the running y so rows drawn later start below it.
            __result += DrawRow(leftRect, __result, pawn);
        }
        catch (System.Exception e)
        {
            Log.ErrorOnce("[PrinoLor] Records tab row failed: " + e, 7019105);
        }
    }

    private static float DrawRow(Rect column, float curY, Pawn pawn)
    {
        float width = column.width - Indent;
        float valueWidth = width * ValueShare;
        string value = TimeAsSlave.RecordValue(pawn);
        // The row height follows the value text wrapped to its share of the width.
        Rect rect = new Rect(column.x + Indent, column.y + curY, width, Text.CalcHeight(value, valueWidth));
        bool over = Mouse.IsOver(rect);
        if (over)
        {
            Widgets.DrawHighlight(rect);
        }
        Rect label = rect;
        label.width -= valueWidth;
        Widgets.Label(label, TimeAsSlave.RecordLabel);
        Rect figure = rect;
        figure.x = label.xMax;
        figure.width = valueWidth;
        Widgets.Label(figure, value);
        if (over)
        {
            TooltipHandler.TipRegion(rect, new TipSignal(TimeAsSlave.RecordTooltip, 7019106));
        }
        return rect.height;
    }
}
