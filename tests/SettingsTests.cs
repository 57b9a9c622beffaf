/*
 * Drives the mod's settings window as a user would. Each frame starts UIFrame with a mouse
 * position and an optional click, draws the window, and reads back the controls it recorded. Find
 * and Click look up a control by the start of its label text and click inside its rectangle. The
 * tests check tab switching, checkboxes, radio buttons and sliders, per-tab reset, greying when
 * Ideology is off, clamping and persistence on write, and the compatibility list.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using PrinoLor;
using UnityEngine;
using Verse;
using Xunit;

namespace PrinoLor.Tests;

public class SettingsTests
{
    private static PrinoLorSettings S => PrinoLorMod.Settings;

    /// <summary>
    /// Mouse coordinates of -1 place the pointer away from every control, so a plain Frame() only
    /// reads and changes nothing.
    /// </summary>
    private static UIControl[] Frame(float x = -1f, float y = -1f, bool click = false)
    {
        UIFrame.Begin(x, y, click);
        TestGame.Mod.DoSettingsWindowContents(new Rect(0f, 0f, 800f, 1400f));
        return UIFrame.Controls.ToArray();
    }

    /// <summary>
    /// Finds the first control whose text starts with `text`. With a kind given, it returns the
    /// first control of that kind at or after that label, such as the slider below a slider
    /// caption.
    /// </summary>
    private static UIControl Find(string text, string kind = null)
    {
        UIControl[] frame = Frame();
        int label = System.Array.FindIndex(frame, c => c.text != null && c.text.StartsWith(text));
        return kind == null ? frame[label] : frame.Skip(label).First(c => c.kind == kind);
    }

    /// <summary>
    /// `at` is the fraction across the control's width where the click lands, always at its
    /// vertical middle. On a slider this picks the value: 0.49 of the sell-factor slider yields
    /// 0.65.
    /// </summary>
    private static void Click(string text, string kind = null, float at = 0.5f)
    {
        UIControl c = Find(text, kind);
        Frame(c.rect.x + c.rect.width * at, c.rect.y + c.rect.height / 2f, click: true);
    }

    private static void Open(string tab)
    {
        TestGame.Start();
        // Resets the private static tab index to 0, which shows the Trade tab, so each test opens
        // from the same place. Opening Trade therefore needs no click.
        AccessTools.StaticFieldRefAccess<int>(typeof(PrinoLorMod), "tab") = 0;
        if (tab != "Trade") Click(tab);
    }

    [Fact]
    public void ClicksOnTabsCheckboxesRadiosAndSlidersChangeTheSettings()
    {
        Open("Trade");
        Assert.Contains(Frame(), c => c.kind == "TabSelected" && c.text == "Trade");
        Assert.Contains(Frame(), c => c.kind == "Checkbox" && c.text == "Buy captives as slave or colonist [x]");
        Click("Buy captives as slave or colonist");
        Click("Always as slave");
        Click("Slave sell factor", "Slider", at: 0.49f);
        // The checkbox click turns buy mode off, the radio click picks always-slave, and the
        // slider click sets the sell factor.
        Assert.Equal((false, PrinoLorSettings.PurchaseAlwaysSlave, 0.65f), (S.buyModeEnabled, S.defaultPurchaseMode, S.slaveSellFactor));

        Click("General");
        Assert.Contains(Frame(), c => c.kind == "TabSelected" && c.text == "General");
        Click("Fewest days before return", "Slider", at: 0.4f);
        // The maximum is clicked low, below the minimum just chosen. Both end at 13, so the
        // maximum is held at no less than the minimum.
        Click("Most days before return", "Slider", at: 0.1f);
        Assert.Equal((13, 13), (S.returnDelayMinDays, S.returnDelayMaxDays));
        S.returnRunaways = false;
        Click("Reset this tab");
        Assert.Equal((true, 3, 10), (S.returnRunaways, S.returnDelayMinDays, S.returnDelayMaxDays));
        // Resetting General restores its own defaults (true, 3, 10) but leaves the Trade tab's
        // sell factor at 0.65.
        Assert.Equal(0.65f, S.slaveSellFactor);
    }

    [Fact]
    public void WithoutIdeologyItsFieldsAreGreyedAndKept()
    {
        Open("General");
        ModsConfig.IdeologyActive = false;
        S.returnRunaways = false;
        // Without Ideology, the label of each control that depends on it gains "(needs Ideology)"
        // and is greyed. Clicking one leaves its value unchanged.
        Assert.True(Find("Runaways are brought back (needs Ideology)").greyed);
        Click("Runaways are brought back");
        Assert.False(S.returnRunaways);
        Assert.True(Find("Reset this tab (needs Ideology)").greyed);

        Click("Trade");
        S.allTradersBuySlaves = false;
        S.traderBrandChance = 0.9f;
        Assert.False(Find("Reset this tab").greyed);
        Click("Reset this tab");
        // The Trade reset still works, but it keeps the Ideology-dependent brand chance at 0.9
        // while restoring allTradersBuySlaves.
        Assert.Equal((true, 0.9f), (S.allTradersBuySlaves, S.traderBrandChance));
    }

    [Fact]
    public void WrittenSettingsAreClampedSavedAnnouncedAndReadBack()
    {
        TestGame.Start();
        int changed = 0;
        void Count() => changed++;
        PrinoLorMod.SettingsChanged += Count;
        try
        {
            (S.returnChance, S.returnDelayMinDays, S.returnDelayMaxDays, S.defaultPurchaseMode, S.showTimeInSlaveTab) = (3f, 12, 8, 7, false);
            TestGame.Mod.WriteSettings();
            // Writing clamps the values: the chance to 1, the maximum up to the minimum of 12, the
            // mode to 2. SettingsChanged is raised exactly once.
            Assert.Equal((1f, 12, 2, 1), (S.returnChance, S.returnDelayMaxDays, S.defaultPurchaseMode, changed));
            Assert.True(File.Exists(LoadedModManager.SettingsPath(TestGame.Mod, typeof(PrinoLorSettings))));
            // Building a fresh mod object reads the file back, including the false time-tab flag.
            new PrinoLorMod(TestGame.Content);
            Assert.Equal((1f, 12, 12, 2, false), (S.returnChance, S.returnDelayMinDays, S.returnDelayMaxDays, S.defaultPurchaseMode, S.showTimeInSlaveTab));
        }
        finally
        {
            PrinoLorMod.SettingsChanged -= Count;
            // Restores the static settings from the mod so later tests do not see the clamped
            // values.
            PrinoLorMod.Settings = TestGame.Mod.GetSettings<PrinoLorSettings>();
        }
    }

    [Fact]
    public void CompatTabListsSiblingsAndActiveReplacedMods()
    {
        Open("Compat");
        Assert.Contains(Frame(), c => c.text == "  none active");
        ModLister.SetActive(Compat.EverybodyBuysSlaves, true);
        // Activating the sibling mod adds a line naming it with its package id, in place of "none
        // active". The finally block turns it off again for other tests.
        try { Assert.Contains(Frame(), c => c.text == "  Everybody Buys Slaves (bblkepling.EverybodyBuysSlaves): its buyers are kept beside ours"); }
        finally { ModLister.SetActive(Compat.EverybodyBuysSlaves, false); }
    }
}
