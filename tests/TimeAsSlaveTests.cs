/*
 * Checks the count of time each pawn spends as a colony slave, and where it is shown. The game
 * component adds time in 250-tick steps for slaves on maps and in caravans. It keeps counts
 * through save and load and drops pawns that were destroyed. Tab draws the pawn's visitor tab and
 * returns its label texts, which include the time line and lines added through SlaveTabLines.
 */
using System;
using System.IO;
using System.Linq;
using PrinoLor;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Xunit;

namespace PrinoLor.Tests;

public class TimeAsSlaveTests
{
    private static void Ticks(int ticks)
    {
        for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
    }

    private static string[] Tab(Pawn pawn, float mouseY = -1f)
    {
        Find.Selector.Select(pawn);
        // The mouse sits at x 10 and the given y. The default -1 keeps it off every label, so no
        // tooltip is recorded.
        UIFrame.Begin(10f, mouseY);
        new ITab_Pawn_Visitor().FillTab(new Rect(0f, 0f, 400f, 600f));
        return UIFrame.Controls.Where(c => c.kind == "Label").Select(c => c.text).ToArray();
    }

    [Fact]
    public void SlavesOnMapsAndInCaravansCountTheirTime()
    {
        Map map = TestGame.Start();
        Pawn ann = TestGame.Slave(map, "Ann", null), bea = TestGame.Slave(map, "Bea", null), pat = TestGame.Spawn(map, "Pat", null);
        pat.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Prisoner);
        bea.ExitMap(allowedToJoinOrCreateCaravan: true);
        GameComponent_TimeAsSlave counter = GameComponent_TimeAsSlave.Instance;
        // At 249 ticks nothing has been counted yet; the 250th tick adds a whole step of 250.
        Ticks(249);
        Assert.Equal(0, counter.TicksOf(ann));
        Ticks(1);
        // The caravan slave Bea counts too, while the prisoner Pat and a plain colonist stay at 0.
        Assert.Equal((250, 250, 0, 0), (counter.TicksOf(ann), counter.TicksOf(bea), counter.TicksOf(pat), counter.TicksOf(TestGame.Colonist(map))));
        ModsConfig.IdeologyActive = false;
        // With Ideology off, Ann's count does not move during the next 250 ticks.
        Ticks(250);
        Assert.Equal(250, counter.TicksOf(ann));
        ModsConfig.IdeologyActive = true;
        Ticks(2 * GenDate.TicksPerDay);

        Pawn gone = TestGame.Slave(map, "Gone", null);
        Ticks(250);
        // Gone is counted for one step and then destroyed, so after the load only Ann and Bea
        // remain tracked.
        gone.Destroy();
        string save = Path.GetTempFileName();
        GameDataSaveLoader.SaveGame(save);
        Game game = GameDataSaveLoader.LoadGame(save);
        Pawn loaded = game.maps[0].mapPawns.AllPawns.Single(p => p.LabelShort == "Ann");
        Assert.Equal(counter.TicksOf(ann), GameComponent_TimeAsSlave.Instance.TicksOf(loaded));
        Assert.Equal(2, GameComponent_TimeAsSlave.Instance.TrackedPawns.Count);
        Pawn beaLoaded = game.worldPawns.AllPawnsAlive.Single(p => p.LabelShort == "Bea");
        int beaTicks = GameComponent_TimeAsSlave.Instance.TicksOf(beaLoaded);
        // Bea lives on as a world pawn after the load and keeps gaining 250 per step.
        Ticks(250);
        Assert.Equal(beaTicks + 250, GameComponent_TimeAsSlave.Instance.TicksOf(beaLoaded));
    }

    [Fact]
    public void VisitorTabShowsTimeAsSlaveAndOtherModsLines()
    {
        Map map = TestGame.Start();
        Pawn ann = TestGame.Slave(map, "Ann", null), pat = TestGame.Spawn(map, "Pat", null);
        pat.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Prisoner);
        Ticks(GenDate.TicksPerDay + 2 * GenDate.TicksPerHour);
        // One day and two hours of ticks shows as "1 days 2 hours". Placing the mouse at y 50
        // hovers the line and records its tooltip.
        Assert.Equal("Time as slave: 1 days 2 hours", Tab(ann, mouseY: 50f).Last());
        Assert.Equal("How long this person has been a slave of the colony.", UIFrame.Tooltips.Single());
        Assert.DoesNotContain(Tab(pat), l => l.StartsWith("Time as slave"));

        SlaveTabLines.Add(new SlaveTabLine("other", p => "Other", prisonersToo: true));
        SlaveTabLines.Add(new SlaveTabLine("broken", p => throw new InvalidOperationException()));
        // Adding a line under a key already in use replaces the first one, so only "Other again"
        // appears.
        SlaveTabLines.Add(new SlaveTabLine("other", p => "Other again", prisonersToo: true));
        SlaveTabLines.Add(new SlaveTabLine("last", p => "Last"));
        try
        {
            Assert.Equal(new[] { "Time as slave: 1 days 2 hours", "Other again", "Last" }, Tab(ann).Skip(2));
            Tab(ann);
            // The line that throws is skipped. Its failure is logged just once over two draws.
            Assert.Single(Log.Lines, l => l.text.Contains("Slave tab line broken failed"));
            // Only lines added with prisonersToo appear on a prisoner's tab.
            Assert.Equal("Other again", Tab(pat).Last());
            SlaveTabLines.Remove("other");
            Assert.DoesNotContain("Other again", Tab(ann));
            PrinoLorMod.Settings.showTimeInSlaveTab = false;
            // With the time line off, the added lines still show and "Last" ends the list.
            Assert.Equal("Last", Tab(ann).Last());
        }
        finally
        {
            SlaveTabLines.Remove("other");
            SlaveTabLines.Remove("broken");
            SlaveTabLines.Remove("last");
        }
        PrinoLorMod.Settings.showTimeInSlaveTab = true;
        ModsConfig.IdeologyActive = false;
        // Without Ideology the time line is left off even when the setting is on.
        Assert.DoesNotContain(Tab(ann), l => l.StartsWith("Time as slave"));
    }

    [Fact]
    public void RecordsCardGainsTheTimeAsSlaveRow()
    {
        Map map = TestGame.Start();
        Pawn ann = TestGame.Slave(map, "Ann", null);
        Ticks(3 * GenDate.TicksPerHour);
        UIFrame.Begin();
        // The card returns a height of 66, and the controls after its first two are the
        // time-as-slave row with "3 hours".
        Assert.Equal(66f, RecordsCardUtility.DrawRecordsCard(new Rect(0f, 0f, 600f, 400f), ann));
        Assert.Equal(new[] { "Time as slave", "3 hours" }, UIFrame.Controls.Skip(2).Select(c => c.text));
    }
}
