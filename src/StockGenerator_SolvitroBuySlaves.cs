/*
 * Behaves as StockGenerator_BuySlaves and adds only a parameterless constructor.
 */
using RimWorld;
using Verse;

namespace PrinoLor;

public class StockGenerator_SolvitroBuySlaves : StockGenerator_BuySlaves
{
    public StockGenerator_SolvitroBuySlaves() { }
}
