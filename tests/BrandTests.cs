using System.IO;
using System.Linq;
using PrinoLor;
using RimWorld;
using Verse;
using Xunit;

namespace PrinoLor.Tests;

public class BrandTests
{
    [Fact]
    public void BrandNamesItsOwnerThroughRenameSaveLoadAndCopy()
    {
        Map map = TestGame.Start();
        Faction pirates = TestGame.AddFaction("Pirates"), traders = TestGame.AddFaction("Traders");
        Pawn slave = TestGame.Slave(map, "Ann", pirates);
        BrandUtility.Brand(slave, pirates);
        BrandUtility.Brand(slave, traders);
        Hediff brand = slave.health.hediffSet.hediffs.Single(h => h.def == SolvitroDefOf.PrinoLor_SlaveBrand);
        Assert.Equal("slave brand (Traders)", brand.Label);
        Assert.Contains("Branded by Traders.", brand.GetTooltip());
        // The label follows the owner faction's current name, so renaming the faction after
        // branding changes it.
        traders.Name = "Merchants";
        Assert.Equal("slave brand (Merchants)", brand.Label);

        Hediff copy = HediffMaker.MakeHediff(SolvitroDefOf.PrinoLor_SlaveBrand, TestGame.Colonist(map));
        // CopyFrom passes on the owner as the same Faction object, not a copy.
        copy.CopyFrom(brand);
        Assert.Same(traders, copy.TryGetComp<HediffComp_BrandOwner>().owner);

        // After a save and reload, the owner resolves to the faction object that is in the loaded
        // game's faction list.
        string save = Path.GetTempFileName();
        GameDataSaveLoader.SaveGame(save);
        Game loaded = GameDataSaveLoader.LoadGame(save);
        Pawn back = loaded.maps[0].mapPawns.AllPawns.Single(p => p.LabelShort == "Ann");
        Assert.Equal("Merchants", back.BrandOf().owner.Name);
        Assert.Contains(loaded.factionManager.AllFactionsListForReading, f => f == back.BrandOf().owner);

        // With the owner faction removed before saving, the reference loads as null. The label
        // then shows Traders again, not the faction's later name Merchants.
        loaded.factionManager.Remove(back.BrandOf().owner);
        GameDataSaveLoader.SaveGame(save);
        back = GameDataSaveLoader.LoadGame(save).maps[0].mapPawns.AllPawns.Single(p => p.LabelShort == "Ann");
        Assert.Null(back.BrandOf().owner);
        Assert.Equal("slave brand (Traders)", back.health.hediffSet.GetFirstHediffOfDef(SolvitroDefOf.PrinoLor_SlaveBrand).Label);
    }

    [Fact]
    public void BrandLowersSuppressionFallRateAndExplainsIt()
    {
        Map map = TestGame.Start();
        Pawn slave = TestGame.Slave(map, "Ann", TestGame.AddFaction("Pirates"));
        StatWorker worker = StatDefOf.SlaveSuppressionFallRate.Worker;
        StatRequest req = StatRequest.For(slave);
        float unbranded = worker.GetValue(req);
        string unbrandedTip = worker.GetExplanationForTooltip(req);
        BrandUtility.Brand(slave, Faction.OfPlayer);

        Assert.Equal(unbranded * 0.8f, worker.GetValue(req), 5);
        Assert.Equal("Slave base rate: 0.2\n   Slave brand: x80%\n\nFinal value: 0.16", worker.GetExplanationFull(req, ToStringNumberSense.Absolute, worker.GetValue(req)));
        Assert.EndsWith("\n   Slave brand: x80%", worker.GetExplanationForTooltip(req));
        Assert.DoesNotContain("brand", unbrandedTip);
    }

    [Fact]
    public void BrandedThoughtIsForSlavesWithIdeologyOnly()
    {
        Map map = TestGame.Start();
        ThoughtDef branded = DefDatabase<ThoughtDef>.GetNamed("PrinoLor_Branded");
        Pawn slave = TestGame.Slave(map, "Ann", TestGame.AddFaction("Pirates"));
        BrandUtility.Brand(slave, Faction.OfPlayer);
        Assert.Contains(branded, slave.needs.mood.thoughts.ActiveSituationalThoughts());

        ModsConfig.IdeologyActive = false;
        Assert.DoesNotContain(branded, slave.needs.mood.thoughts.ActiveSituationalThoughts());
        ModsConfig.IdeologyActive = true;
        slave.guest.SetNoGuestStatus();
        Assert.DoesNotContain(branded, slave.needs.mood.thoughts.ActiveSituationalThoughts());
    }
}
