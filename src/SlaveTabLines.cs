using System;
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace PrinoLor;

/// one line on the slaves tab's pawn column. A null or empty label leaves the line out,
/// tooltip and visible are optional, and prisonersToo also shows it on a prisoner the
/// colony holds.
public sealed class SlaveTabLine
{
    public readonly string id;

    public readonly Func<Pawn, string> label;

    public readonly Func<Pawn, string> tooltip;

    public readonly Func<Pawn, bool> visible;

    public readonly bool prisonersToo;

    public SlaveTabLine(
        string id,
        Func<Pawn, string> label,
        Func<Pawn, string> tooltip = null,
        Func<Pawn, bool> visible = null,
        bool prisonersToo = false
    )
    {
        this.id = id;
        this.label = label;
        this.tooltip = tooltip;
        this.visible = visible;
        this.prisonersToo = prisonersToo;
    }
}

/// what the slaves tab column shows, add your own line with SlaveTabLines.Add; ids must be
/// stable and unique, since adding a line with an existing id replaces it.
public static class SlaveTabLines
{
    /// <summary>
    /// The mod's own line is registered first, so it is drawn before any line added later.
    /// </summary>
    private static readonly List<SlaveTabLine> lines = new List<SlaveTabLine> { TimeAsSlave.Line };

    /// the registered lines, in the order they are drawn
    public static IReadOnlyList<SlaveTabLine> All => lines;

    /// registering over an existing id replaces the line rather than doubling it
    public static void Add(SlaveTabLine line)
    {
        // A line without an id or label is ignored rather than rejected with an exception.
        if (line == null || line.id == null || line.label == null)
        {
            return;
        }
        int index = lines.FindIndex(l => l.id == line.id);
        if (index >= 0)
        {
            // replacing in place keeps the line's position
            lines[index] = line;
        }
        else
        {
            lines.Add(line);
        }
    }

    public static bool Remove(string id) => lines.RemoveAll(l => l.id == id) > 0;

    /// the colony's own slaves and, where asked, the prisoners it holds
    public static bool Shows(SlaveTabLine line, Pawn pawn)
    {
        if (line == null || pawn?.guest == null)
        {
            return false;
        }
        // Slaves count only when the player's faction owns them; prisoners only when the player
        // holds them.
        bool isSlave = pawn.guest.IsSlave && pawn.Faction != null && pawn.Faction.IsPlayer;
        bool isPrisoner = pawn.guest.IsPrisoner && pawn.guest.HostFaction != null && pawn.guest.HostFaction.IsPlayer;
        if (!isSlave && !(line.prisonersToo && isPrisoner))
        {
            return false;
        }
        return line.visible == null || line.visible(pawn);
    }

    /// the labels the lines would show for a pawn, the same text the column draws
    public static List<string> LabelsFor(Pawn pawn)
    {
        List<string> labels = new List<string>();
        // Each line is isolated in its own try, so one failing line does not hide the rest.
        foreach (SlaveTabLine line in lines)
        {
            try
            {
                if (!Shows(line, pawn))
                {
                    continue;
                }
                string label = line.label(pawn);
                if (!label.NullOrEmpty())
                {
                    labels.Add(label);
                }
            }
            catch (Exception e)
            {
                LogOnce(line, e);
            }
        }
        return labels;
    }

    internal static void Draw(Listing_Standard listing, Pawn pawn)
    {
        if (listing == null || pawn == null)
        {
            return;
        }
        for (int i = 0; i < lines.Count; i++)
        {
            SlaveTabLine line = lines[i];
            try
            {
                if (!Shows(line, pawn))
                {
                    continue;
                }
                string text = line.label(pawn);
                if (text.NullOrEmpty())
                {
                    continue;
                }
                Rect rect = listing.Label(text);
                // Only a line with a tooltip is highlighted on hover.
                if (line.tooltip != null && Mouse.IsOver(rect))
                {
                    Widgets.DrawHighlight(rect);
                    string tip = line.tooltip(pawn);
                    if (!tip.NullOrEmpty())
                    {
                        TooltipHandler.TipRegion(rect, tip);
                    }
                }
            }
            catch (Exception e)
            {
                LogOnce(line, e);
            }
        }
    }

    private static void LogOnce(SlaveTabLine line, Exception e) =>
        Log.ErrorOnce(
            "[PrinoLor] Slave tab line " + line?.id + " failed: " + e,
            7019104 ^ (line?.id?.GetHashCode() ?? 0)
        );
}
