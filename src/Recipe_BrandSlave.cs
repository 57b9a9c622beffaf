/*
 * Surgery that brands a colony slave; it is offered only with Ideology and only for a slave who is
 * not already branded.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace PrinoLor;

public class Recipe_BrandSlave : Recipe_AddHediff
{
	public override bool AvailableOnNow(Thing thing, BodyPartRecord part = null)
	{
		return ModsConfig.IdeologyActive && thing is Pawn pawn && pawn.IsSlaveOfColony && base.AvailableOnNow(thing, part);
	}

	public override bool CompletableEver(Pawn surgeryTarget)
	{
		return ModsConfig.IdeologyActive
			&& base.CompletableEver(surgeryTarget)
			&& surgeryTarget.IsSlaveOfColony
			&& !surgeryTarget.IsBranded();
	}

	public override void ApplyOnPawn(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill)
	{
		// Checked again at completion, so a slave branded after the bill was queued is not given a
		// second brand.
		if (pawn.IsBranded())
		{
			return;
		}
		base.ApplyOnPawn(pawn, part, billDoer, ingredients, bill);
	}

	protected override void OnSurgerySuccess(Pawn pawn, BodyPartRecord part, Pawn billDoer, List<Thing> ingredients, Bill bill)
	{
		// The base call adds the brand hediff first; only after that can BrandOf find it and hand
		// ownership to the player.
		base.OnSurgerySuccess(pawn, part, billDoer, ingredients, bill);
		pawn.BrandOf()?.SetOwner(Faction.OfPlayer);
		pawn.AddFreshBurn(BrandUtility.FreshBurnSeverity);
		if (billDoer != null)
		{
			Messages.Message("PrinoLor_BrandedMessage".Translate(billDoer.Named("DOCTOR"), pawn.Named("PAWN")), pawn, MessageTypeDefOf.NeutralEvent);
		}
	}
}
