using System.Text;
using DraleVel.Services;
using DraleVel.Types;

namespace DraleVel.Tests.Core;

/// <summary>
/// An ASM ("Disch 1.0") project's working ROM built as Run and Publish build it: through the
/// serializer's PrepareForRun, which runs the embedded ca65/ld65 (here the stubs/cc65 stand-ins)
/// under Wasmtime.
/// </summary>
public class AsmBuildTests : IDisposable
{
    /// <summary>
    /// Seven assembled banks plus nine .dat banks make the sixteen banks of the ROM.
    /// </summary>
    private static readonly string[] AssembledBanks = ["01", "09", "0B", "0C", "0D", "0E", "0F"];
    private static readonly string[] DatBanks = ["00", "02", "03", "04", "05", "06", "07", "08", "0A"];
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void BuildsWorkingRom()
    {
        var project = MakeAsmProject();

        Assert.True(new DischSerializationExtension().PrepareForRun(project, DateTime.UtcNow, out string message), message);

        var rom = File.ReadAllBytes(project.WorkingRomPath);
        // A 16-byte header followed by sixteen banks.
        Assert.Equal(16 + 16 * TestGame.BankSize, rom.Length);
        Assert.Equal(TestGame.Header, rom[..16]);
        foreach (string bank in DatBanks)
        {
            // Bank 0A, for example, starts at 16 + 10·BankSize.
            int start = 16 + Convert.ToInt32(bank, 16) * TestGame.BankSize;
            // Each .dat bank is filled with 0x40 plus its index (bank 05 with 0x45), so a
            // misplaced bank shows up as a wrong value.
            Assert.All(rom[start..(start + TestGame.BankSize)], b => Assert.Equal(0x40 + Convert.ToInt32(bank, 16), b));
        }
        Assert.StartsWith("Built ", message);
    }

    [Fact]
    public void MissingBankFileFails()
    {
        var project = MakeAsmProject();
        File.Delete(Path.Combine(project.AsmRoot, "bank_0C.asm"));
        var serializer = new DischSerializationExtension();

        Assert.False(serializer.PrepareForRun(project, DateTime.UtcNow, out string message));
        // A missing source fails at the ca65 step, before any linking.
        Assert.StartsWith("ca65 failed on bank_0C.asm: ", message); // the rest is the assembler's own (stand-in) text

        // Restoring the source moves the failure to the missing .dat, which is reported as a build
        // failure rather than a ca65 one.
        File.WriteAllText(Path.Combine(project.AsmRoot, "bank_0C.asm"), "; bank 0C\n");
        File.Delete(Path.Combine(project.AsmRoot, "bank_05.dat"));
        Assert.False(serializer.PrepareForRun(project, DateTime.UtcNow, out message), message);
        Assert.StartsWith("Build failed: ", message);
        Assert.Contains("bank_05.dat", message);
    }

    private Project MakeAsmProject()
    {
        var project = new Project { Name = "Quest", ProjectFolder = _temp.File("Quest"), Type = ProjectType.Asm };
        Directory.CreateDirectory(project.AsmRoot);
        File.WriteAllBytes(Path.Combine(project.AsmRoot, "nesheader.bin"), TestGame.Header);
        File.WriteAllText(Path.Combine(project.AsmRoot, "nes.cfg"), "MEMORY {}\n");
        foreach (string bank in AssembledBanks)
            File.WriteAllText(Path.Combine(project.AsmRoot, $"bank_{bank}.asm"), $"; bank {bank}\n", Encoding.ASCII);
        foreach (string bank in DatBanks)
            File.WriteAllBytes(Path.Combine(project.AsmRoot, $"bank_{bank}.dat"),
                Enumerable.Repeat((byte)(0x40 + Convert.ToInt32(bank, 16)), TestGame.BankSize).ToArray());
        return project;
    }
}
