/*
 * Lets the player switch a trader's captive between joining as a slave and joining as a colonist
 * from the trade screen. It also sets a default join status when trader stock is generated. A
 * Harmony prefix replaces the captive trade info with a button drawn by DrawButton. A click runs
 * Toggle, which flips the pawn's join status and clears the Tradeable's private cached prices
 * through field references, so the game prices the row again. TryGetBothPrices briefly swaps the
 * status to read the other price and caches both per Tradeable. Non-recruitable stock given the
 * colonist default is marked and checked again once a trade-with-colony lord takes it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using RimWorld;
using Verse;
using Verse.AI.Group;
using Verse.Sound;

namespace PrinoLor;

/// <summary>A trader's prisoners can be bought to join as a slave or as a
/// colonist. Stands down when Trade as Slave or Colonist is active.</summary>
public static class BuyMode
{
	/// <summary>
	/// Narrowest the join button ever gets; ButtonWidthFor clamps short labels up to this.
	/// </summary>
	public const float ButtonWidth = 140f;

	/// <summary>How far the button grows to fit its text.</summary>
	public const float MaxButtonWidth = 170f;

	/// <summary>
	/// Added to the widest measured label so the text does not touch the button's edges.
	/// </summary>
	private const float LabelPadding = 16f;

	/// <summary>
	/// Subtracted from the button width before truncating, so a cut label still fits inside the
	/// button's border.
	/// </summary>
	private const float TruncateMargin = 8f;

	/// <summary>
	/// Trader kind defName whose stock is left alone: it gets no toggle, no default mode and, in
	/// the trader stock patch, no brand.
	/// </summary>
	private const string RimdeedTrader = "RD_PawnTrader";

	// null until the question has been asked once
	private static bool? standsDown;

	/// <summary>
	/// Labels and font the cached width was measured with; CurrentButtonWidth measures again when
	/// any of them differs.
	/// </summary>
	private static string sizedSlave;
	private static string sizedColonist;
	private static GameFont sizedFont;
	private static float sizedWidth;

	public static bool StandsDown
	{
		get
		{
			// The mod list is searched once and the answer kept for every later draw and patch
			// check.
			standsDown ??= Compat.IsActive(Compat.TradeAsSlaveOrColonist);
			return standsDown.Value;
		}
	}

	/// <summary>
	/// Buying as a slave needs Ideology; without it the toggle and the defaults are off.
	/// </summary>
	public static bool Available => ModsConfig.IdeologyActive && !StandsDown;

	/// <summary>
	/// Also off while the settings object has not been loaded.
	/// </summary>
	public static bool Enabled =>
		Available && PrinoLorMod.Settings != null && PrinoLorMod.Settings.buyModeEnabled;

	/// <summary>
	/// Reaches a private float field on Tradeable by name. A missing field gives null and a
	/// warning, and every caller checks both references for null and turns the feature off instead
	/// of throwing.
	/// </summary>
	private static AccessTools.FieldRef<Tradeable, float> PriceField(string name)
	{
		try
		{
			return AccessTools.FieldRefAccess<Tradeable, float>(name);
		}
		catch (Exception e)
		{
			Log.Warning("[PrinoLor] Tradeable." + name + " not found, buying as slave or colonist is off: " + e.Message);
			return null;
		}
	}

	private static readonly  AccessTools.FieldRef<Tradeable, float> PricePlayerBuy = PriceField("pricePlayerBuy");
	private static readonly  AccessTools.FieldRef<Tradeable, float> PricePlayerSell = PriceField("pricePlayerSell");

	/// <summary>
	/// Both prices per Tradeable. The weak table drops an entry when its Tradeable is collected, so
	/// nothing has to clear it after a trade.
	/// </summary>
	private static readonly  ConditionalWeakTable<Tradeable, BothPrices>  bothPrices = new ConditionalWeakTable<Tradeable, BothPrices>();

	/// <summary>
	/// status is the join status the prices were worked out under; a cached entry is only used
	/// while the pawn still has that status.
	/// </summary>
	private sealed class BothPrices
	{
		public JoinStatus status;
		public float asColonist;
		public float asSlave;
	}

	/// <summary>A humanlike pawn in the trader's stock that is not already a
	/// slave or a prisoner of the colony.</summary>
	public static bool IsTraderStockPawn(Transferable trad, out Pawn pawn)
	{
		pawn = null;
		// Only rows the trader alone holds qualify. Any colony-side thing makes the row the
		// player's, and an empty trader side has no pawn to read.
		if (trad is not Tradeable tradeable || tradeable.thingsColony.Count > 0 || tradeable.thingsTrader.Count == 0)
		{
			return false;
		}
		// Minified things are unwrapped first, and only the first trader-side thing is looked at.
		Pawn p = tradeable.thingsTrader[0].GetInnerIfMinified() as Pawn;
		// Later code reads guest.joinStatus, so pawns without a guest tracker are rejected here.
		if (p == null || p.guest == null || p.RaceProps == null || !p.RaceProps.Humanlike)
		{
			return false;
		}
		if (p.IsSlaveOfColony || p.IsPrisonerOfColony)
		{
			return false;
		}
		pawn = p;
		return true;
	}

	public static bool TraderExcluded(ITrader trader) => TraderExcluded(trader?.TraderKind);

	/// <summary>
	/// A null kind is never excluded.
	/// </summary>
	public static bool TraderExcluded(TraderKindDef kind) => kind != null && kind.defName == RimdeedTrader;

	public static AcceptanceReport CanToggle(Tradeable trad)
	{
		// A rejection without a reason greys the button but shows no message on click.
		if (!Enabled || PricePlayerBuy == null || PricePlayerSell == null)
		{
			return false;
		}
		if (!IsTraderStockPawn(trad, out Pawn pawn))
		{
			return false;
		}
		if (TradeSession.Active && TraderExcluded(TradeSession.trader))
		{
			return false;
		}
		if (!pawn.guest.Recruitable)
		{
			// A string converts to a rejected report carrying that text, which appears in the
			// tooltip and as a message on click. Which text is used depends on whether the pawn
			// currently joins as a slave.
			return WouldJoinAsSlave(pawn)
				? "PrinoLor_BuyModeRefusesColonist".Translate(pawn.Named("PAWN"))
				: "PrinoLor_BuyModeTermsFixed".Translate(pawn.Named("PAWN"));
		}
		return true;
	}

	public static bool Toggle(Tradeable trad)
	{
		if (!CanToggle(trad).Accepted)
		{
			return false;
		}
		// CanToggle has already confirmed the pawn, so the result is not checked again.
		IsTraderStockPawn(trad, out Pawn pawn);
		// A pawn joining as a slave becomes a colonist, and any other status becomes slave.
		pawn.guest.joinStatus = WouldJoinAsSlave(pawn) ? JoinStatus.JoinAsColonist : JoinStatus.JoinAsSlave;
		// Clearing both cached prices makes the next price request use the new status.
		InvalidatePrices(trad);
		// The deal's currency total is recounted so the silver shown matches the new price at
		// once.
		if (TradeSession.Active && TradeSession.deal != null)
		{
			TradeSession.deal.UpdateCurrencyCount();
		}
		return true;
	}

	/// <summary>A negative cached price is worked out again on the next
	/// request.</summary>
	public static void InvalidatePrices(Tradeable trad)
	{
		if (trad == null || PricePlayerBuy == null || PricePlayerSell == null)
		{
			return;
		}
		// -1 marks both prices as not yet worked out.
		PricePlayerBuy(trad) = -1f;
		PricePlayerSell(trad) = -1f;
	}

	public static bool WouldJoinAsSlave(Pawn pawn) => pawn?.guest != null && pawn.guest.joinStatus == JoinStatus.JoinAsSlave;

	/// <summary>What buying would cost each way, cached per join status.</summary>
	public static bool TryGetBothPrices(Tradeable trad, out float asColonist, out float asSlave)
	{
		// Both outputs stay zero whenever false is returned.
		asColonist = asSlave = 0f;
		// Prices depend on the negotiator, so they are only read during an open trade session.
		if (!TradeSession.Active || TradeSession.playerNegotiator == null || PricePlayerBuy == null || PricePlayerSell == null)
		{
			return false;
		}
		if (!IsTraderStockPawn(trad, out Pawn pawn))
		{
			return false;
		}
		JoinStatus status = pawn.guest.joinStatus;
		// A Toggle changes the status, so an old entry misses here and both prices are worked out
		// again.
		if (bothPrices.TryGetValue(trad, out BothPrices cached) && cached.status == status)
		{
			asColonist = cached.asColonist;
			asSlave = cached.asSlave;
			return true;
		}
		bool wouldJoin = WouldJoinAsSlave(pawn);
		float current = trad.GetPriceFor(TradeAction.PlayerBuys);
		float other;
		// The status is swapped only to read the second price. The finally block restores it and
		// clears the cache even if pricing throws, so the pawn never keeps the borrowed status.
		try
		{
			pawn.guest.joinStatus = wouldJoin ? JoinStatus.JoinAsColonist : JoinStatus.JoinAsSlave;
			InvalidatePrices(trad);
			other = trad.GetPriceFor(TradeAction.PlayerBuys);
		}
		finally
		{
			pawn.guest.joinStatus = status;
			InvalidatePrices(trad);
		}
		// Refills the Tradeable's cached price for the real status, because the finally block left
		// it cleared.
		trad.GetPriceFor(TradeAction.PlayerBuys);
		// Example: a pawn joining as a slave with current 300 and other 450 gives asColonist 450
		// and asSlave 300.
		asColonist = wouldJoin ? other : current;
		asSlave = wouldJoin ? current : other;
		bothPrices.AddOrUpdate(trad, new BothPrices { status = status, asColonist = asColonist, asSlave = asSlave });
		return true;
	}

	public static string Tooltip(Tradeable trad)
	{
		if (!IsTraderStockPawn(trad, out Pawn pawn))
		{
			return null;
		}
		bool join = WouldJoinAsSlave(pawn);
		string tip = (join ? "JoinsAsSlaveDesc" : "JoinsAsColonistDesc").Translate();
		// Both prices while buying
		if (TryGetBothPrices(trad, out float asColonist, out float asSlave))
		{
			tip += "\n\n" + "PrinoLor_BuyModePrices".Translate(asColonist.ToStringMoney(), asSlave.ToStringMoney());
		}
		// After the prices comes either what a click would switch to or the reason it cannot.
		AcceptanceReport can = CanToggle(trad);
		if (can.Accepted)
		{
			tip += "\n\n" + (join ? "PrinoLor_BuyModeClickColonist" : "PrinoLor_BuyModeClickSlave").Translate(pawn.Named("PAWN"));
		}
		else if (!can.Reason.NullOrEmpty())
		{
			tip += "\n\n" + can.Reason;
		}
		return tip;
	}

	/// <summary>The button grows with its widest label, so a larger font or
	/// translation widens it up to the maximum.</summary>
	public static float ButtonWidthFor(float widestLabel) => Mathf.Clamp(widestLabel + LabelPadding, ButtonWidth, MaxButtonWidth);

	/// <summary>
	/// Example: a button 140 wide truncates its text to 132.
	/// </summary>
	public static string FitLabel(string label, float buttonWidth) => label.Truncate(buttonWidth - TruncateMargin);

	public static float CurrentButtonWidth()
	{
		// Translations are read on each call, so a change of language is noticed.
		string slave = "JoinsAsSlave".Translate();
		string colonist = "JoinsAsColonist".Translate();
		if (slave != sizedSlave || colonist != sizedColonist || Text.Font != sizedFont)
		{
			sizedSlave = slave;
			sizedColonist = colonist;
			sizedFont = Text.Font;
			sizedWidth = ButtonWidthFor(Mathf.Max(Text.CalcSize(slave).x, Text.CalcSize(colonist).x));
			// Fitted labels depend on the width, so they are dropped whenever it changes.
			fittedLabels.Clear();
		}
		return sizedWidth;
	}

	/// <summary>
	/// Truncated label for each full label, valid only for the current sizedWidth.
	/// </summary>
	private static readonly  Dictionary<string, string> fittedLabels = new Dictionary<string, string>();

	/// <summary>
	/// Pawns given the always-colonist default while not recruitable;
	/// ApplyColonistDefaultUnderTradeLord tries them again. The weak table lets discarded pawns
	/// drop out.
	/// </summary>
	private static readonly  ConditionalWeakTable<Pawn, object> awaitingTradeLord = new ConditionalWeakTable<Pawn, object>();

	/// <summary>
	/// The weak table needs a reference value; only whether a key is present matters.
	/// </summary>
	private static readonly object Waiting = new object();

	internal static void DrawButton(Tradeable trad, Pawn pawn, float x, float height)
	{
		float width = CurrentButtonWidth();
		// The label shows the current status, and a click switches to the other one.
		string full = (WouldJoinAsSlave(pawn) ? "JoinsAsSlave" : "JoinsAsColonist").Translate();
		if (!fittedLabels.TryGetValue(full, out string label))
		{
			fittedLabels[full] = label = FitLabel(full, width);
		}
		AcceptanceReport can = CanToggle(trad);
		Rect rect = new Rect(x, 0f, width, height).ContractedBy(0f, 2f);
		// GUI.color is saved and put back so the grey of a disabled button does not tint whatever
		// is drawn after it.
		Color color = GUI.color;
		if (!can.Accepted)
		{
			GUI.color = Color.gray;
		}
		// The button stays clickable while grey, so a click can show the reason.
		bool press = Widgets.ButtonText(rect, label, true, true, true);
		GUI.color = color;
		if (Mouse.IsOver(rect))
		{
			bool cut = label != full;
			// The delegate builds the text only when the tooltip shows, and a truncated label gets
			// its full text first. The pawn's ID is mixed into a fixed number so each row has its
			// own tooltip ID.
			TooltipHandler.TipRegion(rect, () => cut ? full + "\n\n" + Tooltip(trad) : Tooltip(trad) ?? "", 1528430592 ^ pawn.thingIDNumber);
		}
		if (!press)
		{
			return;
		}
		// can was computed before the click, so its reason matches the state the player saw.
		if (Toggle(trad))
		{
			SoundDefOf.Tick_High.PlayOneShotOnCamera();
		}
		else if (!can.Reason.NullOrEmpty())
		{
			Messages.Message(can.Reason, MessageTypeDefOf.RejectInput, false);
		}
	}

	/// <summary>
	/// Runs for each thing generated for a trader; anything that is not a pawn is ignored.
	/// </summary>
	public static void ApplyDefaultPurchaseMode(Thing thing, TraderKindDef trader)
	{
		if (thing is not Pawn pawn)
		{
			return;
		}
		// Any earlier waiting mark is dropped first, so a pawn generated again starts clean.
		awaitingTradeLord.Remove(pawn);
		PrinoLorSettings settings = PrinoLorMod.Settings;
		if (settings == null || settings.defaultPurchaseMode == PrinoLorSettings.PurchaseVanilla || !Available)
		{
			return;
		}
		if (pawn.Dead || pawn.guest == null || pawn.RaceProps == null || !pawn.RaceProps.Humanlike)
		{
			return;
		}
		if (trader != null && trader.defName == RimdeedTrader)
		{
			return;
		}
		// Always slave makes every pawn join as a slave; always colonist makes recruitable ones
		// join as colonists; vanilla leaves the game's choice.
		if (settings.defaultPurchaseMode == PrinoLorSettings.PurchaseAlwaysSlave)
		{
			pawn.guest.joinStatus = JoinStatus.JoinAsSlave;
			return;
		}
		if (settings.defaultPurchaseMode == PrinoLorSettings.PurchaseAlwaysColonist)
		{
			if (pawn.guest.Recruitable)
			{
				pawn.guest.joinStatus = JoinStatus.JoinAsColonist;
			}
			else
			{
				// The pawn is not recruitable yet, so it is marked and checked again once a
				// trade-with-colony lord owns it.
				awaitingTradeLord.AddOrUpdate(pawn, Waiting);
			}
		}
	}

	/// <summary>
	/// Called after each new lord is made; only trade-with-colony lords are handled.
	/// </summary>
	public static void ApplyColonistDefaultUnderTradeLord(Lord lord)
	{
		if (lord?.ownedPawns == null || lord.LordJob is not LordJob_TradeWithColony)
		{
			return;
		}
		PrinoLorSettings settings = PrinoLorMod.Settings;
		// Settings are read again here, so a change made since the pawn was generated takes
		// effect.
		bool asColonist = settings != null && settings.defaultPurchaseMode == PrinoLorSettings.PurchaseAlwaysColonist && Available;
		foreach (Pawn pawn in lord.ownedPawns)
		{
			if (pawn == null || !awaitingTradeLord.TryGetValue(pawn, out _))
			{
				continue;
			}
			// The mark is removed whether or not the pawn joins, so each marked pawn is tried
			// once.
			awaitingTradeLord.Remove(pawn);
			// These are the same checks IsTraderStockPawn and CanToggle make: no colony slaves or
			// prisoners, and only recruitable pawns become colonists.
			if (asColonist && pawn.guest != null && !pawn.IsSlaveOfColony && !pawn.IsPrisonerOfColony && pawn.guest.Recruitable)
			{
				pawn.guest.joinStatus = JoinStatus.JoinAsColonist;
			}
		}
	}
}

// The button takes the place of the captive trade info
[HarmonyPatch(typeof(TransferableUIUtility), "DrawCaptiveTradeInfo")]
public static class Patch_BuyModeButton
{
	/// <summary>
	/// Keeps the stand-down notice to one log line even if Prepare runs more than once.
	/// </summary>
	private static bool loggedStandDown;

	/// <summary>
	/// Returning false makes Harmony skip this patch, so the vanilla captive info stays when the
	/// other mod is active or Ideology is off.
	/// </summary>
	public static bool Prepare(System.Reflection.MethodBase original)
	{
		if (BuyMode.StandsDown)
		{
			if (!loggedStandDown)
			{
				loggedStandDown = true;
				Log.Message("[PrinoLor] Trade as Slave or Colonist is active, so PrinoLor' buy as slave or colonist stands down.");
			}
			return false;
		}
		return ModsConfig.IdeologyActive;
	}

	/// <summary>
	/// Returning false skips vanilla DrawCaptiveTradeInfo and draws the button in its place; every
	/// other row falls back to vanilla.
	/// </summary>
	public static bool Prefix(Transferable trad, ITrader trader, Rect rect, ref float curX)
	{
		if (!BuyMode.Enabled || BuyMode.TraderExcluded(trader) || !BuyMode.IsTraderStockPawn(trad, out Pawn pawn))
		{
			return true;
		}
		// IsTraderStockPawn has already confirmed that trad is a Tradeable.
		BuyMode.DrawButton((Tradeable)trad, pawn, curX, rect.height);
		return false;
	}
}

/// <summary>
/// Each new lord is checked for pawns still waiting on the colonist default.
/// </summary>
[HarmonyPatch(typeof(LordMaker), nameof(LordMaker.MakeNewLord))]
public static class Patch_BuyModeTradeLord
{
	public static bool Prepare(System.Reflection.MethodBase original) => !BuyMode.StandsDown && ModsConfig.IdeologyActive;

	public static void Postfix(Lord __result) => BuyMode.ApplyColonistDefaultUnderTradeLord(__result);
}

// Without Ideology a bought pawn set to join as a slave joins as a colonist
[HarmonyPatch(typeof(Pawn), nameof(Pawn.PreTraded))]
public static class Patch_BuyAsColonistWithoutIdeology
{
	public static void Prefix(Pawn __instance, TradeAction action)
	{
		// Only on the player's purchase: without Ideology a slave status is turned into colonist
		// before the trade goes through.
		if (action == TradeAction.PlayerBuys && !ModsConfig.IdeologyActive && BuyMode.WouldJoinAsSlave(__instance))
		{
			__instance.guest.joinStatus = JoinStatus.JoinAsColonist;
		}
	}
}
