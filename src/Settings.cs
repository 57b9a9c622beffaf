/*
 * Holds the mod's user options, saves and loads them, and keeps them within range. It also draws a
 * tabbed settings window and applies the Harmony patches at startup. The window edits the shared
 * static Settings object directly. On save, WriteSettings clamps the values, writes them, then
 * raises SettingsChanged. Field names link three things: the tab field lists, reflection-based
 * resets and the NeedsDlc table. A field listed in NeedsDlc whose DLC is inactive is drawn grey
 * and cannot be changed or reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;

namespace PrinoLor
{
    public class PrinoLorSettings : ModSettings
    {
        /// <summary>
        /// Purchase modes are stored as plain ints. Clamp relies on PurchaseVanilla being the
        /// lowest and PurchaseAlwaysColonist the highest.
        /// </summary>
        public const int PurchaseVanilla = 0;
        public const int PurchaseAlwaysSlave = 1;
        public const int PurchaseAlwaysColonist = 2;
        /// <summary>
        /// Anti-slavery choices are also ints, clamped between these two values.
        /// </summary>
        public const int AntiSlaveryBuyAnyway = 0;
        public const int AntiSlaveryRefuse = 1;

        /// <summary>
        /// These initializers are the defaults that Reset copies from a fresh instance, so they
        /// must match the defaults passed in ExposeData.
        /// </summary>
        public bool returnRunaways = true;
        public float returnChance = 0.8f;
        public int returnDelayMinDays = 3;
        public int returnDelayMaxDays = 10;

        public bool suppressSlaveHarmMood = true;
        public bool keepRelationGrief = true;

        /// <summary>
        /// A probability from 0 to 1, clamped with Clamp01.
        /// </summary>
        public float traderBrandChance = 0.35f;
        public bool showTimeInSlaveTab = true;

        public bool buyModeEnabled = true;
        public int defaultPurchaseMode = PurchaseVanilla;
        public bool allTradersBuySlaves = true;
        public bool visitorsBuySlaves = true;
        public int antiSlaveryTraders = AntiSlaveryBuyAnyway;
        public bool slaveStockIgnoresColonySize = true;
        /// <summary>
        /// Price factors are kept between 0.3 and 1. The sliders round them to steps of 0.05.
        /// </summary>
        public float slaveSellFactor = 0.6f;
        public float slaveBuyFactor = 0.6f;

        /// <summary>
        /// Every entry must be the exact name of a public field, because Reset finds fields with
        /// GetField. A name with no matching field gives a null FieldInfo and the reset throws.
        /// </summary>
        public static readonly string[] GeneralFields =
        {
            nameof(returnRunaways),
            nameof(returnChance),
            nameof(returnDelayMinDays),
            nameof(returnDelayMaxDays),
            nameof(suppressSlaveHarmMood),
            nameof(keepRelationGrief),
            nameof(showTimeInSlaveTab),
        };

        /// <summary>
        /// These names decide what the trade tab's reset touches and when its reset button is
        /// greyed.
        /// </summary>
        public static readonly string[] TradeFields =
        {
            nameof(traderBrandChance),
            nameof(buyModeEnabled),
            nameof(defaultPurchaseMode),
            nameof(allTradersBuySlaves),
            nameof(visitorsBuySlaves),
            nameof(antiSlaveryTraders),
            nameof(slaveStockIgnoresColonySize),
            nameof(slaveSellFactor),
            nameof(slaveBuyFactor),
        };

        /// <summary>
        /// Each key's default applies when the saved file lacks that key.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref returnRunaways, "returnRunaways", true);
            Scribe_Values.Look(ref returnChance, "returnChance", 0.8f);
            Scribe_Values.Look(ref returnDelayMinDays, "returnDelayMinDays", 3);
            Scribe_Values.Look(ref returnDelayMaxDays, "returnDelayMaxDays", 10);
            Scribe_Values.Look(ref suppressSlaveHarmMood, "suppressSlaveHarmMood", true);
            Scribe_Values.Look(ref keepRelationGrief, "keepRelationGrief", true);
            Scribe_Values.Look(ref traderBrandChance, "traderBrandChance", 0.35f);
            Scribe_Values.Look(ref showTimeInSlaveTab, "showTimeInSlaveTab", true);
            Scribe_Values.Look(ref buyModeEnabled, "buyModeEnabled", true);
            Scribe_Values.Look(ref defaultPurchaseMode, "defaultPurchaseMode", PurchaseVanilla);
            Scribe_Values.Look(ref allTradersBuySlaves, "allTradersBuySlaves", true);
            Scribe_Values.Look(ref visitorsBuySlaves, "visitorsBuySlaves", true);
            Scribe_Values.Look(ref antiSlaveryTraders, "antiSlaveryTraders", AntiSlaveryBuyAnyway);
            Scribe_Values.Look(ref slaveStockIgnoresColonySize, "slaveStockIgnoresColonySize", true);
            Scribe_Values.Look(ref slaveSellFactor, "slaveSellFactor", 0.6f);
            Scribe_Values.Look(ref slaveBuyFactor, "slaveBuyFactor", 0.6f);
            // Values edited by hand or saved out of range are brought back after loading. For
            // example, a saved returnDelayMinDays of 0 becomes 1.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                Clamp();
            }
        }

        /// <summary>
        /// The minimum delay is clamped before the maximum, which is then bounded below by the new
        /// minimum. For example, min 40 and max 20 become min 30 and max 30.
        /// </summary>
        public void Clamp()
        {
            returnChance = Mathf.Clamp01(returnChance);
            returnDelayMinDays = Mathf.Clamp(returnDelayMinDays, 1, 30);
            returnDelayMaxDays = Mathf.Clamp(returnDelayMaxDays, returnDelayMinDays, 60);
            traderBrandChance = Mathf.Clamp01(traderBrandChance);
            defaultPurchaseMode = Mathf.Clamp(defaultPurchaseMode, PurchaseVanilla, PurchaseAlwaysColonist);
            antiSlaveryTraders = Mathf.Clamp(antiSlaveryTraders, AntiSlaveryBuyAnyway, AntiSlaveryRefuse);
            slaveSellFactor = Mathf.Clamp(slaveSellFactor, 0.3f, 1f);
            slaveBuyFactor = Mathf.Clamp(slaveBuyFactor, 0.3f, 1f);
        }

        public void ResetGeneral() => Reset(GeneralFields);

        public void ResetTrade() => Reset(TradeFields);

        // The reset buttons keep to their tab, and skip anything whose DLC is gone
        private void Reset(string[] fields)
        {
            // A new instance carries the field initializer defaults, which are the values copied
            // over.
            PrinoLorSettings fresh = new PrinoLorSettings();
            foreach (string name in fields)
            {
                // A field whose DLC is inactive keeps its stored value.
                if (PrinoLorMod.MissingDlc(name) != null) continue;
                FieldInfo field = typeof(PrinoLorSettings).GetField(name);
                // bool, int and float values are boxed through GetValue and SetValue, so one loop
                // handles every type.
                field.SetValue(this, field.GetValue(fresh));
            }
        }
    }

    public class PrinoLorMod : Mod
    {
        /// <summary>
        /// Assigned in the constructor. Everything else, including the drawing methods, reads
        /// settings through it.
        /// </summary>
        public static PrinoLorSettings Settings;

        /// <summary>
        /// Static, so the scroll position survives between frames.
        /// </summary>
        private static Vector2 scroll;

        private enum Tab { Trade, General, Compat }

        /// <summary>
        /// Static, so the chosen tab stays selected when the window is reopened within a session.
        /// </summary>
        private static Tab tab = Tab.Trade;

        public const string Ideology = "Ideology";

        /// <summary>
        /// Raised after each save so listeners can apply the new values.
        /// </summary>
        public static event Action SettingsChanged;

        /// <summary>
        /// The scroll content height, measured during the previous frame. 900 is only used before
        /// the first measurement.
        /// </summary>
        private static float viewHeight = 900f;

        /// <summary>
        /// A field missing from this table counts as available whatever DLCs are loaded.
        /// </summary>
        public static readonly Dictionary<string, string> NeedsDlc = new Dictionary<string, string>
        {
            { nameof(PrinoLorSettings.buyModeEnabled), Ideology },
            { nameof(PrinoLorSettings.defaultPurchaseMode), Ideology },
            { nameof(PrinoLorSettings.antiSlaveryTraders), Ideology },
            { nameof(PrinoLorSettings.traderBrandChance), Ideology },
            { nameof(PrinoLorSettings.slaveSellFactor), Ideology },
            { nameof(PrinoLorSettings.slaveBuyFactor), Ideology },
            { nameof(PrinoLorSettings.returnRunaways), Ideology },
            { nameof(PrinoLorSettings.returnChance), Ideology },
            { nameof(PrinoLorSettings.returnDelayMinDays), Ideology },
            { nameof(PrinoLorSettings.returnDelayMaxDays), Ideology },
            { nameof(PrinoLorSettings.suppressSlaveHarmMood), Ideology },
            { nameof(PrinoLorSettings.keepRelationGrief), Ideology },
            { nameof(PrinoLorSettings.showTimeInSlaveTab), Ideology },
        };

        public PrinoLorMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<PrinoLorSettings>();
        }

        public override string SettingsCategory() => "PrinoLor";

        public override void WriteSettings()
        {
            // Clamping before base.WriteSettings means the saved file holds only in-range values.
            Settings.Clamp();
            base.WriteSettings();
            // An exception from a handler is logged instead of escaping the save.
            try { SettingsChanged?.Invoke(); }
            catch (Exception ex) { Log.Error("[PrinoLor] Re-applying settings failed: " + ex); }
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            List<TabRecord> tabs = new List<TabRecord>
            {
                new TabRecord("PrinoLor_TabTrade".Translate(), () => tab = Tab.Trade, tab == Tab.Trade),
                new TabRecord("PrinoLor_TabGeneral".Translate(), () => tab = Tab.General, tab == Tab.General),
                new TabRecord("PrinoLor_TabCompat".Translate(), () => tab = Tab.Compat, tab == Tab.Compat),
            };
            Rect tabRect = inRect;
            // Leaves room above the content for the tab row.
            tabRect.yMin += 32f;
            TabDrawer.DrawTabs(tabRect, tabs);

            Rect content = tabRect.ContractedBy(4f);
            // Narrowed by 16 for the vertical scrollbar. The height comes from the last frame's
            // measurement.
            Rect viewRect = new Rect(0f, 0f, content.width - 16f, viewHeight);
            Widgets.BeginScrollView(content, ref scroll, viewRect);

            Listing_Standard list = new Listing_Standard { maxOneColumn = true };
            list.Begin(viewRect);
            switch (tab)
            {
                case Tab.Trade: DoTrade(list); break;
                case Tab.General: DoGeneral(list); break;
                case Tab.Compat: DoCompat(list); break;
            }
            // Measured after drawing and used on the next frame. It is never less than the visible
            // height, so a short tab gets no needless scrolling.
            viewHeight = Mathf.Max(content.height, list.CurHeight + 12f);
            list.End();
            Widgets.EndScrollView();
        }

        /// <summary>
        /// Any DLC name not matched here counts as active.
        /// </summary>
        public static bool DlcActive(string dlc) => dlc switch
        {
            "Royalty" => ModsConfig.RoyaltyActive,
            Ideology => ModsConfig.IdeologyActive,
            "Biotech" => ModsConfig.BiotechActive,
            "Anomaly" => ModsConfig.AnomalyActive,
            "Odyssey" => ModsConfig.OdysseyActive,
            _ => true,
        };

        /// <summary>
        /// Returns the DLC name only when the field is listed in NeedsDlc and that DLC is inactive.
        /// A null field or an unlisted field gives null.
        /// </summary>
        public static string MissingDlc(string field) => field != null && NeedsDlc.TryGetValue(field, out string dlc) && !DlcActive(dlc) ? dlc : null;

        /// <summary>
        /// Returns null as soon as one field is usable, otherwise the first missing DLC. An empty
        /// list gives null. For example, TradeFields includes allTradersBuySlaves, which NeedsDlc
        /// does not list, so the trade reset stays active without Ideology.
        /// </summary>
        public static string MissingDlcForAll(IEnumerable<string> fields)
        {
            string missing = null;
            foreach (string f in fields)
            {
                string dlc = MissingDlc(f);
                if (dlc == null) return null;
                missing ??= dlc;
            }
            return missing;
        }

        public static string WithDlcNote(string label, string dlc) => "PrinoLor_NeedsDlc".Translate(label, dlc);

        private static void Checkbox(Listing_Standard list, string label, ref bool value, string field, string tooltip)
        {
            // With the DLC present, this is an ordinary listing checkbox.
            string dlc = MissingDlc(field);
            if (dlc == null)
            {
                list.CheckboxLabeled(label, ref value, tooltip);
                return;
            }
            label = WithDlcNote(label, dlc);
            // The row is sized to the label with its DLC note, which may wrap onto more lines.
            Rect rect = list.GetRect(Text.CalcHeight(label, list.ColumnWidth));
            if (!tooltip.NullOrEmpty()) TooltipHandler.TipRegion(rect, tooltip);
            Color before = GUI.color;
            GUI.color = ColoredText.SubtleGrayColor;
            // The disabled checkbox is bound to a copy, so the real setting cannot change.
            bool shown = value;
            Widgets.CheckboxLabeled(rect, label, ref shown, true);
            GUI.color = before;
            // Adds the spacing the listing would have added after its own checkbox.
            list.Gap(list.verticalSpacing);
        }

        private static void Heading(Listing_Standard list, string label, string field)
        {
            string dlc = MissingDlc(field);
            if (dlc == null) list.Label(label);
            else Grey(list, WithDlcNote(label, dlc));
        }

        /// <summary>Click ignored when the DLC is missing.</summary>
        private static bool Radio(Listing_Standard list, string label, bool active, string field)
        {
            if (MissingDlc(field) == null) return list.RadioButton(label, active);
            // Drawn in its disabled state. The false return means callers never apply the choice.
            list.RadioButton(label, active, 12f, null, null, true);
            return false;
        }

        private static float Slider(Listing_Standard list, string label, float value, float min, float max, string field, string tooltip = null)
        {
            string dlc = MissingDlc(field);
            // A disabled slider shows only a grey label and returns the value unchanged.
            if (dlc != null)
            {
                Grey(list, WithDlcNote(label, dlc), tooltip);
                return value;
            }
            if (tooltip == null) list.Label(label);
            else list.Label(label, tooltip: tooltip);
            return list.Slider(value, min, max);
        }

        private static bool ResetButton(Listing_Standard list, string[] fields)
        {
            string label = "PrinoLor_ResetTab".Translate();
            // The button is greyed only when no listed field is usable.
            string dlc = MissingDlcForAll(fields);
            if (dlc == null) return list.ButtonText(label);
            Rect rect = list.GetRect(30f);
            Color before = GUI.color;
            GUI.color = ColoredText.SubtleGrayColor;
            // Drawn inactive, and the click result is discarded, so false is returned below.
            Widgets.ButtonText(rect, WithDlcNote(label, dlc), true, true, false);
            GUI.color = before;
            list.Gap(list.verticalSpacing);
            return false;
        }

        private static void Grey(Listing_Standard list, string text, string tooltip = null)
        {
            // Restores GUI.color afterwards, so later widgets are not tinted grey.
            Color before = GUI.color;
            GUI.color = ColoredText.SubtleGrayColor;
            if (tooltip == null) list.Label(text);
            else list.Label(text, tooltip: tooltip);
            GUI.color = before;
        }

        private static void DoTrade(Listing_Standard list)
        {
            PrinoLorSettings s = Settings;
            // Without Ideology, a notice explains why most options below are greyed.
            if (!ModsConfig.IdeologyActive)
            {
                list.Label("PrinoLor_SettingNeedsIdeology".Translate());
                list.GapLine();
            }

            Checkbox(list, "PrinoLor_SettingBuyMode".Translate(), ref s.buyModeEnabled, nameof(s.buyModeEnabled), "PrinoLor_SettingBuyModeTip".Translate());
            // Adds a notice when that other mod is active.
            if (Compat.IsActive(Compat.TradeAsSlaveOrColonist))
                list.Label("PrinoLor_SettingBuyModeStandsDown".Translate());

            Heading(list, "PrinoLor_SettingPurchaseMode".Translate(), nameof(s.defaultPurchaseMode));
            if (Radio(list, "PrinoLor_SettingPurchaseVanilla".Translate(), s.defaultPurchaseMode == PrinoLorSettings.PurchaseVanilla, nameof(s.defaultPurchaseMode)))
                s.defaultPurchaseMode = PrinoLorSettings.PurchaseVanilla;
            if (Radio(list, "PrinoLor_SettingPurchaseSlave".Translate(), s.defaultPurchaseMode == PrinoLorSettings.PurchaseAlwaysSlave, nameof(s.defaultPurchaseMode)))
                s.defaultPurchaseMode = PrinoLorSettings.PurchaseAlwaysSlave;
            if (Radio(list, "PrinoLor_SettingPurchaseColonist".Translate(), s.defaultPurchaseMode == PrinoLorSettings.PurchaseAlwaysColonist, nameof(s.defaultPurchaseMode)))
                s.defaultPurchaseMode = PrinoLorSettings.PurchaseAlwaysColonist;

            list.GapLine();
            // Notes about other installed mods decide which extra explanation lines appear under
            // the buyer checkboxes.
            TraderBuyers.SettingNotes notes = TraderBuyers.Notes;
            Checkbox(list, "PrinoLor_SettingAllTradersBuy".Translate(), ref s.allTradersBuySlaves, nameof(s.allTradersBuySlaves), "PrinoLor_SettingAllTradersBuyTip".Translate());
            if (notes.everybodyBuysTraders)
                list.Label("PrinoLor_SettingAllTradersBuyEverybodyBuys".Translate());
            Checkbox(list, "PrinoLor_SettingVisitorsBuy".Translate(), ref s.visitorsBuySlaves, nameof(s.visitorsBuySlaves), "PrinoLor_SettingVisitorsBuyTip".Translate());
            if (notes.everybodyBuysVisitors)
                list.Label("PrinoLor_SettingVisitorsBuyEverybodyBuys".Translate());
            if (notes.hospitality)
                list.Label("PrinoLor_SettingVisitorsBuyHospitality".Translate());

            Heading(list, "PrinoLor_SettingAntiSlavery".Translate(), nameof(s.antiSlaveryTraders));
            if (Radio(list, "PrinoLor_SettingAntiSlaveryBuy".Translate(), s.antiSlaveryTraders == PrinoLorSettings.AntiSlaveryBuyAnyway, nameof(s.antiSlaveryTraders)))
                s.antiSlaveryTraders = PrinoLorSettings.AntiSlaveryBuyAnyway;
            if (Radio(list, "PrinoLor_SettingAntiSlaveryRefuse".Translate(), s.antiSlaveryTraders == PrinoLorSettings.AntiSlaveryRefuse, nameof(s.antiSlaveryTraders)))
                s.antiSlaveryTraders = PrinoLorSettings.AntiSlaveryRefuse;

            list.GapLine();
            Checkbox(list, "PrinoLor_SettingStockAnySize".Translate(), ref s.slaveStockIgnoresColonySize, nameof(s.slaveStockIgnoresColonySize), "PrinoLor_SettingStockAnySizeTip".Translate());
            // The label shows the current chance as a percentage, taken before the slider moves.
            s.traderBrandChance = Slider(list, "PrinoLor_SettingTraderBrand".Translate(s.traderBrandChance.ToStringPercent()), s.traderBrandChance, 0f, 1f, nameof(s.traderBrandChance));
            list.GapLine();
            // Rounded to steps of 0.05. For example, a slider value of 0.63 gives 12.6, which
            // rounds to 13, so 0.65.
            s.slaveSellFactor = Mathf.Round(Slider(list, "PrinoLor_SettingSellFactor".Translate(s.slaveSellFactor.ToStringPercent()), s.slaveSellFactor, 0.3f, 1f, nameof(s.slaveSellFactor), "PrinoLor_SettingSellFactorTip".Translate()) * 20f) / 20f;
            s.slaveBuyFactor = Mathf.Round(Slider(list, "PrinoLor_SettingBuyFactor".Translate(s.slaveBuyFactor.ToStringPercent()), s.slaveBuyFactor, 0.3f, 1f, nameof(s.slaveBuyFactor), "PrinoLor_SettingBuyFactorTip".Translate()) * 20f) / 20f;

            list.Gap();
            if (ResetButton(list, PrinoLorSettings.TradeFields))
                s.ResetTrade();
        }

        private static void DoGeneral(Listing_Standard list)
        {
            PrinoLorSettings s = Settings;
            if (!ModsConfig.IdeologyActive)
            {
                list.Label("PrinoLor_SettingGeneralNeedsIdeology".Translate());
                list.GapLine();
            }

            Checkbox(list, "PrinoLor_SettingReturn".Translate(), ref s.returnRunaways, nameof(s.returnRunaways), "PrinoLor_SettingReturnTip".Translate());
            s.returnChance = Slider(list, "PrinoLor_SettingReturnChance".Translate(s.returnChance.ToStringPercent()), s.returnChance, 0f, 1f, nameof(s.returnChance));
            // Rounded to whole days. The minimum slider spans 1 to 30 and the maximum slider spans
            // 1 to 60, matching Clamp.
            s.returnDelayMinDays = Mathf.RoundToInt(Slider(list, "PrinoLor_SettingReturnDelayMin".Translate(s.returnDelayMinDays), s.returnDelayMinDays, 1f, 30f, nameof(s.returnDelayMinDays)));
            s.returnDelayMaxDays = Mathf.RoundToInt(Slider(list, "PrinoLor_SettingReturnDelayMax".Translate(s.returnDelayMaxDays), s.returnDelayMaxDays, 1f, 60f, nameof(s.returnDelayMaxDays)));
            // Keeps the maximum delay at or above the minimum while dragging, as Clamp does on
            // save.
            if (s.returnDelayMaxDays < s.returnDelayMinDays) s.returnDelayMaxDays = s.returnDelayMinDays;

            list.GapLine();
            Checkbox(list, "PrinoLor_SettingMood".Translate(), ref s.suppressSlaveHarmMood, nameof(s.suppressSlaveHarmMood), "PrinoLor_SettingMoodTip".Translate());
            Checkbox(list, "PrinoLor_SettingGrief".Translate(), ref s.keepRelationGrief, nameof(s.keepRelationGrief), "PrinoLor_SettingGriefTip".Translate());

            list.GapLine();
            Checkbox(list, "PrinoLor_SettingTimeAsSlave".Translate(), ref s.showTimeInSlaveTab, nameof(s.showTimeInSlaveTab), "PrinoLor_SettingTimeAsSlaveTip".Translate());

            list.Gap();
            if (ResetButton(list, PrinoLorSettings.GeneralFields))
                s.ResetGeneral();
        }

        private static void DoCompat(Listing_Standard list)
        {
            list.Label("PrinoLor_CompatSiblings".Translate());
            list.Label("  " + Siblings.Describe());

            list.GapLine();
            list.Label("PrinoLor_CompatReplaced".Translate());
            // Counts the replaced mods that are active, so a "none active" line appears when the
            // count is zero.
            int found = 0;
            foreach (Compat.ReplacedMod mod in Compat.Replaced)
            {
                if (!Compat.IsActive(mod.packageId)) continue;
                found++;
                list.Label("  " + mod.name + " (" + mod.packageId + "): " + mod.note.Translate());
            }
            if (found == 0)
                list.Label("  " + "PrinoLor_CompatNoneActive".Translate());
        }
    }

    [StaticConstructorOnStartup]
    public static class PrinoLorStartup
    {
        public static readonly HarmonyLib.Harmony Harmony;

        /// <summary>
        /// Runs once at startup.
        /// </summary>
        static PrinoLorStartup()
        {
            // This id identifies the mod's patches.
            Harmony = new HarmonyLib.Harmony("solvitro.slaves");

            int count = 0;
            int failed = 0;
            // Each type marked with HarmonyPatch is patched separately. A failure is logged and
            // counted while the rest still apply.
            foreach (Type t in typeof(PrinoLorStartup).Assembly.GetTypes())
            {
                if (!t.IsDefined(typeof(HarmonyLib.HarmonyPatch), false)) continue;
                try
                {
                    Harmony.CreateClassProcessor(t).Patch();
                    count++;
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.Error("[PrinoLor] Patch " + t.Name + " failed: " + ex);
                }
            }

            // Adds the count that the compatibility patches report, so the log shows one total.
            count += Compat.Apply(Harmony);
            Log.Message("[PrinoLor] " + count + " patches applied" + (failed > 0 ? ", " + failed + " failed" : ""));

            // Runs after all patching is finished.
            Siblings.Init();
        }
    }

    /// <summary>
    /// The game fills these static fields with the defs whose defName matches the field name.
    /// </summary>
    [DefOf]
    public static class SolvitroDefOf
    {
        /// <summary>
        /// Must match the defName of the brand HediffDef exactly.
        /// </summary>
        public static HediffDef PrinoLor_SlaveBrand;

        /// <summary>
        /// Lets the game warn if these fields are read before defs are bound.
        /// </summary>
        static SolvitroDefOf() { DefOfHelper.EnsureInitializedInCtor(typeof(SolvitroDefOf)); }
    }
}
