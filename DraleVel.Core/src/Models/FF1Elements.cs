/*
 * Holds eight default element names; readonly fixes only the array reference, not its entries.
 */
namespace DraleVel.Models;

public static class FF1Elements
{
    public static readonly string[] DefaultElements = ["Status", "Poi/Stone", "Time/Space", "Death", "Fire", "Ice", "Lit", "Earth"];
}
