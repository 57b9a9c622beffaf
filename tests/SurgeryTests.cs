/*
 * Checks the branding and rebranding surgeries. Offered requires a recipe to be both available now
 * and ever completable on the pawn. The tests check who may receive each surgery and that
 * finishing a bill sets the brand owner and adds one burn. A second branding adds nothing more,
 * and a burn that would kill is skipped.
 */
using System.Linq;
using PrinoLor;
using RimWorld;
using Verse;
using Xunit;

namespace PrinoLor.Tests;

public class SurgeryTests
{
    private static RecipeDef Brand => DefDatabase<RecipeDef>.GetNamed("PrinoLor_BrandSlave");
    private static RecipeDef Rebrand => DefDatabase<RecipeDef>.GetNamed("PrinoLor_RebrandSlave");

    private static bool Offered(RecipeDef recipe, Pawn pawn) =>
        recipe.Worker.AvailableOnNow(pawn) && ((Recipe_Surgery)recipe.Worker).CompletableEver(pawn);

    private static Hediff Burn(Pawn pawn) => pawn.health.hediffSet.GetFirstHediffOfDef(DamageDefOf.Burn.hediff);

    [Fact]
    public void BrandSurgeryBrandsAnUnbrandedColonySlaveOnce()
    {
        Map map = TestGame.Start();
        Pawn doctor = TestGame.Colonist(map), slave = TestGame.Slave(map, "Ann", TestGame.AddFaction("Pirates"));
        // A colonist is no slave, so brand surgery is not offered for them.
        Assert.False(Offered(Brand, doctor));
        Assert.True(Offered(Brand, slave));

        new Bill(Brand).Finish(slave, doctor);
        Assert.Same(Faction.OfPlayer, slave.BrandOf().owner);
        Assert.Equal(10f, Burn(slave).Severity);
        Assert.Same(ThingDefOf.Human.race.body.corePart, Burn(slave).Part);
        // The brand burn is a severity 10 burn on the core body part, and it carries no infection
        // comp.
        Assert.Empty(((HediffWithComps)Burn(slave)).comps.OfType<HediffComp_Infecter>());
        Assert.Equal("Colonist has branded Ann.", Messages.Shown.Last().text);
        Assert.False(Offered(Brand, slave));

        // Finishing a second bill on a pawn already branded must not add a second brand or a
        // second burn.
        new Bill(Brand).Finish(slave, doctor);
        Assert.Single(slave.health.hediffSet.hediffs, h => h.def == SolvitroDefOf.PrinoLor_SlaveBrand);
        Assert.Single(slave.health.hediffSet.hediffs, h => h.def == DamageDefOf.Burn.hediff);

        ModsConfig.IdeologyActive = false;
        Assert.False(Offered(Brand, TestGame.Slave(map, "Bob", null)));
    }

    [Fact]
    public void RebrandSurgeryTakesOverAnotherFactionsBrand()
    {
        Map map = TestGame.Start();
        Faction pirates = TestGame.AddFaction("Pirates");
        Pawn doctor = TestGame.Colonist(map), slave = TestGame.Slave(map, "Ann", pirates);
        Assert.False(Offered(Rebrand, slave));
        BrandUtility.Brand(slave, pirates);
        Assert.True(Offered(Rebrand, slave));
        Bill bill = new Bill(Rebrand);
        slave.BillStack.AddBill(bill);
        // Once a rebrand bill is queued the recipe is no longer offered, so the same slave cannot
        // get a second bill.
        Assert.False(Rebrand.Worker.AvailableOnNow(slave));

        bill.Finish(slave, doctor);
        Assert.Same(Faction.OfPlayer, slave.BrandOf().owner);
        Assert.Single(slave.health.hediffSet.hediffs, h => h.def == SolvitroDefOf.PrinoLor_SlaveBrand);
        Assert.Equal(10f, Burn(slave).Severity);
        Assert.Equal("Colonist has rebranded Ann with the colony's mark.", Messages.Shown.Last().text);
        Assert.False(Offered(Rebrand, slave));
    }

    [Fact]
    public void BurnThatWouldKillIsNotAdded()
    {
        Map map = TestGame.Start();
        Pawn slave = TestGame.Slave(map, "Ann", null);
        // An existing severity 35 cut on the core part means one more burn could kill. The brand
        // is still applied, but without the burn.
        slave.health.AddHediff(DamageDefOf.SurgicalCut.hediff, ThingDefOf.Human.race.body.corePart).Severity = 35f;
        new Bill(Brand).Finish(slave, TestGame.Colonist(map));
        Assert.True(slave.IsBranded());
        Assert.Null(Burn(slave));
    }
}
