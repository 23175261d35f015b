/*
 * Checks how JcampParameters reads raw JCAMP values. Keys match regardless of case and of a
 * leading ##$, and arrays are addressed by the indices in their (first..last) declaration. Text
 * loses its angle brackets, and a malformed number throws only from Numbers, while ArrayValue
 * returns null for it.
 */
using PelbeTor.Core.IO;

namespace PelbeTor.Core.Tests.Model;

public class JcampParametersTests
{
    [Fact]
    public void ArraysAreIndexedFromTheirDeclarationAndTextLosesItsBrackets()
    {
        var p = JcampParameters.FromValues(new Dictionary<string, string>
        {
            ["##$P"] = "(0..31)\n" + string.Join(" ", Enumerable.Range(0, 32).Select(i => i == 30 ? "1100" : "0")),
            ["D"] = "(1..3) 0.1 0.2 0.3",
            ["gpnam"] = "(0..7)\n<sine.100> <sine.100> <sine.100> <sine.100> <sine.100> <sine.100> <SMSQ10.100> <sine.100>",
            ["PULPROG"] = "<stebpgp1s1d>",
            ["TE"] = "298.1",
            ["BAD"] = "(0..1) 1 x"
        });

        Assert.Equal(1100, p.ArrayValue("P", 30));
        Assert.Equal(.2, p.ArrayValue("D", 2));      // first declared index is 1
        Assert.Null(p.ArrayValue("D", 0));
        Assert.Equal("SMSQ10.100", p.TextArrayValue("GPNAM", 6));
        Assert.Equal("stebpgp1s1d", p.Text("pulprog"));
        Assert.Equal(298.1, p.Scalar("TE"));
        // Scalar gives null for a parameter that holds an array.
        Assert.Null(p.Scalar("D"));
        Assert.Null(p.Text("MISSING"));
        Assert.Throws<FormatException>(() => p.Numbers("BAD"));
        Assert.Null(p.ArrayValue("BAD", 0));
    }
}
