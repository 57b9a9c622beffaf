/*
 * Binds optional static methods from the Castes and Zones mods by reflection and wraps each call
 * so that a missing or failing sibling is ignored. Init resets every binding and version, then
 * looks up each API type by name only when that mod is active; a signature mismatch leaves the
 * delegate null. Calls go through wrappers that check the delegate and catch exceptions, logging
 * only the first one. CastesNotifyJoinedNextTick queues a notice stamped with the current tick,
 * and Tick, driven by the runaways component, sends it on a later tick; that component's
 * constructor clears the queue.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace PrinoLor;

/// <summary>
/// Optional links to the sibling mods Castes and Zones, bound by reflection
/// when they are active. Without them every call quietly does nothing.
/// </summary>
public static class Siblings
{
    public const string CastesId = "solvitro.castes";
    public const string ZonesId = "solvitro.zones";
    /// <summary>
    /// Reason passed to Castes when the runaways component reports a slave brought back home.
    /// </summary>
    public const string ReasonRunawayReturned = "solvitro.slaves.runawayReturned";

    /// <summary>
    /// A custom delegate is needed because Action cannot express the out parameter of the Zones
    /// method.
    /// </summary>
    public delegate bool TryFindDropSpotFn(Map map, Thing thing, out IntVec3 cell);

    private static Action<Pawn, string> castesNotifyJoined;
    private static Action<Pawn, string> castesHintJoinReason;
    private static TryFindDropSpotFn zonesTryFindDropSpot;
    /// <summary>
    /// Set by the first failed call and never cleared, not even by Init, so at most one warning is
    /// ever logged.
    /// </summary>
    private static bool warned;

    /// <summary>
    /// Each entry holds the pawn, the reason and the tick it was queued on.
    /// </summary>
    private static readonly List<(Pawn, string, int)> notifyQueue = new List<(Pawn, string, int)>();

    public static int CastesVersion { get; private set; }

    public static int ZonesVersion { get; private set; }

    /// <summary>
    /// True if either Castes method bound; each wrapper still checks its own delegate before
    /// calling.
    /// </summary>
    public static bool CastesBound => castesNotifyJoined != null || castesHintJoinReason != null;

    public static bool ZonesBound => zonesTryFindDropSpot != null;

    public static void Init()
    {
        castesNotifyJoined = null;
        castesHintJoinReason = null;
        zonesTryFindDropSpot = null;
        CastesVersion = 0;
        ZonesVersion = 0;

        // If a lookup throws, bindings made before the throw stay in place and the rest stay null.
        try
        {
            if (Compat.IsActive(CastesId))
            {
                Type api = AccessTools.TypeByName("SolvitroCastes.CastesApi");
                if (api != null)
                {
                    CastesVersion = ReadVersion(api);
                    castesNotifyJoined = Bind<Action<Pawn, string>>(api, "NotifyJoined", typeof(Pawn), typeof(string));
                    castesHintJoinReason = Bind<Action<Pawn, string>>(api, "HintJoinReason", typeof(Pawn), typeof(string));
                }
            }

            if (Compat.IsActive(ZonesId))
            {
                Type api = AccessTools.TypeByName("SolvitroZones.ZonesApi");
                if (api != null)
                {
                    ZonesVersion = ReadVersion(api);
                    // The third parameter type is made by-ref so that it matches the out IntVec3
                    // in TryFindDropSpotFn.
                    zonesTryFindDropSpot = Bind<TryFindDropSpotFn>(api, "TryFindDropSpot",
                        typeof(Map), typeof(Thing), typeof(IntVec3).MakeByRefType());
                }
            }
        }
        catch (Exception e)
        {
            Log.Warning("[PrinoLor] Binding the other Solvitro mods failed, they stay unlinked: " + e.Message);
        }
    }

    public static string Describe()
    {
        // An active mod whose API did not bind is reported as having no API.
        string castes = Compat.IsActive(CastesId)
            ? (CastesBound ? "Solvitro Castes v" + CastesVersion : "Solvitro Castes (no API yet)")
            : null;
        string zones = Compat.IsActive(ZonesId)
            ? (ZonesBound ? "Solvitro Zones v" + ZonesVersion : "Solvitro Zones (no API yet)")
            : null;

        if (castes == null && zones == null)
            return "PrinoLor_CompatNoSiblings".Translate();
        if (castes == null)
            return zones;
        if (zones == null)
            return castes;
        return castes + ", " + zones;
    }

    public static void CastesNotifyJoined(Pawn pawn, string reason)
    {
        Call(castesNotifyJoined, pawn, reason);
    }

    public static void CastesHintJoinReason(Pawn pawn, string reason)
    {
        Call(castesHintJoinReason, pawn, reason);
    }

    /// <summary>
    /// Queues the join notice so Castes hears of it once the current tick is over.
    /// </summary>
    public static void CastesNotifyJoinedNextTick(Pawn pawn, string reason)
    {
        // Nothing is queued when NotifyJoined did not bind, so the queue never holds notices that
        // could not be sent.
        if (castesNotifyJoined == null || pawn == null || Find.TickManager == null)
            return;
        notifyQueue.Add((pawn, reason, Find.TickManager.TicksGame));
    }

    public static void Tick()
    {
        if (notifyQueue.Count == 0)
            return;

        int now = Find.TickManager.TicksGame;
        for (int i = 0; i < notifyQueue.Count; i++)
        {
            (Pawn pawn, string reason, int queuedTick) = notifyQueue[i];
            // Only entries from strictly older ticks are sent. For example, a notice queued during
            // tick 1000 is skipped at 1000 and sent at 1001.
            if (queuedTick < now)
            {
                // Decrementing i keeps the loop on the entry that moved into this slot after the
                // removal.
                notifyQueue.RemoveAt(i--);
                if (pawn != null && !pawn.Destroyed && !pawn.Dead)
                    CastesNotifyJoined(pawn, reason);
            }
        }
    }

    public static void ClearQueue()
    {
        notifyQueue.Clear();
    }

    public static bool ZonesTryFindDropSpot(Map map, Thing thing, out IntVec3 cell)
    {
        cell = IntVec3.Invalid;
        if (zonesTryFindDropSpot == null || map == null || thing == null)
            return false;

        try
        {
            // A delegate that reports success with an invalid cell is treated as a failure.
            return zonesTryFindDropSpot(map, thing, out cell) && cell.IsValid;
        }
        catch (Exception e)
        {
            WarnOnce(e);
            cell = IntVec3.Invalid;
            return false;
        }
    }

    private static void Call(Action<Pawn, string> fn, Pawn pawn, string reason)
    {
        if (fn == null || pawn == null)
            return;

        try
        {
            fn(pawn, reason);
        }
        catch (Exception e)
        {
            WarnOnce(e);
        }
    }

    private static void WarnOnce(Exception e)
    {
        if (warned)
            return;
        warned = true;
        Log.Warning("[PrinoLor] A call into another Solvitro mod failed (shown once): " + e?.ToString());
    }

    private static int ReadVersion(Type api)
    {
        // A static property named Version is tried before a field; a missing member or a non-int
        // value gives 0.
        object value = AccessTools.Property(api, "Version")?.GetValue(null)
                       ?? AccessTools.Field(api, "Version")?.GetValue(null);
        return value is int version ? version : 0;
    }

    private static T Bind<T>(Type api, string name, params Type[] args) where T : Delegate
    {
        MethodInfo method = AccessTools.Method(api, name, args);
        // An instance method has no target to bind to, so it counts as absent.
        if (method == null || !method.IsStatic)
            return null;

        try
        {
            return (T)Delegate.CreateDelegate(typeof(T), method);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
