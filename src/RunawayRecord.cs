/*
 * Saved state for one runaway: the pawn, its origin and finder factions, interaction mode, map,
 * due tick and a pinned flag.
 */
using RimWorld;
using Verse;

namespace PrinoLor;

public class RunawayRecord : IExposable
{
	public Pawn pawn;
	public Faction origin;
	public Faction finder;
	public SlaveInteractionModeDef mode;
	public Map map;
	public int dueTick;
	public bool pinnedByUs;

	public void ExposeData()
	{
		// Before saving, a map or faction that no longer exists is cleared, so no reference to it
		// is written.
		if (Scribe.mode == LoadSaveMode.Saving)
		{
			if (map != null && !Find.Maps.Contains(map))
			{
				map = null;
			}
			var allFactions = Find.FactionManager.AllFactionsListForReading;
			if (origin != null && !allFactions.Contains(origin))
			{
				origin = null;
			}
			if (finder != null && !allFactions.Contains(finder))
			{
				finder = null;
			}
		}
		Scribe_References.Look(ref pawn, "pawn");
		Scribe_References.Look(ref origin, "origin");
		Scribe_References.Look(ref finder, "finder");
		// The mode is stored by defName, with the text null standing for no mode. On load, renamed
		// defs go through BackCompatibility, and unknown names give null rather than an error.
		string modeName = mode?.defName ?? "null";
		Scribe_Values.Look(ref modeName, "mode", "null");
		if (Scribe.mode == LoadSaveMode.LoadingVars)
		{
			mode = modeName.NullOrEmpty() || modeName == "null"
				? null
				: DefDatabase<SlaveInteractionModeDef>.GetNamedSilentFail(BackCompatibility.BackCompatibleDefName(typeof(SlaveInteractionModeDef), modeName, false));
		}
		Scribe_References.Look(ref map, "map");
		Scribe_Values.Look(ref dueTick, "dueTick");
		Scribe_Values.Look(ref pinnedByUs, "pinnedByUs");
	}
}
