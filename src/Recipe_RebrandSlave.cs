/*
 * Surgery that moves an existing foreign brand on a colony slave over to the player's faction and
 * leaves a fresh burn. It adds no hediff of its own, and it is only offered when the brand's owner
 * is not the player.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace PrinoLor;

public class Recipe_RebrandSlave : Recipe_Surgery
{
	public override bool AvailableOnNow(Thing thing, BodyPartRecord part = null)
	{
		if (!ModsConfig.IdeologyActive || thing is not Pawn pawn || !pawn.IsSlaveOfColony)
		{
			return false;
		}
		HediffComp_BrandOwner brand = pawn.BrandOf();
		// Not offered while this recipe is already queued for the pawn, so no second bill is
		// added.
		return brand != null
			&& brand.owner != Faction.OfPlayer
			&& !pawn.BillStack.Bills.Any(b => b.recipe == recipe)
			&& base.AvailableOnNow(thing, part);
	}

	/// <summary>
	/// Unlike AvailableOnNow there is no queued-bill check here, so the bill already queued can
	/// still be completed.
	/// </summary>
	public override bool CompletableEver(Pawn surgeryTarget)
	{
		if (!ModsConfig.IdeologyActive || !base.CompletableEver(surgeryTarget) || !surgeryTarget.IsSlaveOfColony)
		{
			return false;
		}
		HediffComp_BrandOwner brand = surgeryTarget.BrandOf();
		return brand != null && brand.owner != Faction.OfPlayer;
	}

	public override void ApplyOnPawn(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill)
	{
		HediffComp_BrandOwner brand = pawn.BrandOf();
		// Checked again at completion, because the brand may be gone or already the player's by
		// then.
		if (brand == null || brand.owner == Faction.OfPlayer)
		{
			return;
		}
		brand.SetOwner(Faction.OfPlayer);
		pawn.AddFreshBurn(BrandUtility.FreshBurnSeverity);
		if (billDoer != null)
		{
			Messages.Message("PrinoLor_RebrandedMessage".Translate(billDoer.Named("DOCTOR"), pawn.Named("PAWN")), pawn, MessageTypeDefOf.NeutralEvent);
		}
	}
}
