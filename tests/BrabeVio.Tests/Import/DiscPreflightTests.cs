/*
 * Builds small disc images in memory and checks what DiscPreflight.Check reports for each against
 * the Valrelio 1 catalog entry. It checks the outcome, the serial read from SYSTEM.CNF's boot
 * line, and whether the import may go on.
 */
using System.Text;
using BrabeVio.Models.Games;
using BrabeVio.Services.Import;

namespace BrabeVio.Tests.Import;

public class DiscPreflightTests
{
    private static byte[] Cnf(string text) => Encoding.ASCII.GetBytes(text);

    /// <summary>
    /// "not a disc" is forty zeroed sectors with no volume descriptor. "truncated" claims three
    /// sectors more than the image holds.
    /// </summary>
    private static byte[] Image(string kind) => kind switch
    {
        "not a disc" => new byte[40 * 2048],
        "truncated" => IsoImage.Build([("SYSTEM.CNF", Cnf("BOOT2 = cdrom0:\\SCUS_971.24;1"))], missingSectors: 3),
        "no SYSTEM.CNF" => IsoImage.Build([("README.TXT", Cnf("hello"))]),
        "no boot line" => IsoImage.Build([("SYSTEM.CNF", Cnf("VER = 1.00\r\n"))]),
        "unlisted serial" => IsoImage.Build([("SYSTEM.CNF", Cnf("BOOT2 = cdrom0:\\SLUS_209.99;1"))]),
        // Sixty names fill the root's first sector, so SYSTEM.CNF sits in its second.
        "second root sector" => IsoImage.Build(
            Enumerable.Range(0, 60).Select(i => ($"FILLER{i:D2}.BIN", new byte[1]))
                .Append(("SYSTEM.CNF", Cnf("BOOT2 = cdrom0:\\\\SCUS_971.24")))
                .ToList()),
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// A missing boot line counts the same as a missing SYSTEM.CNF. The serial is reported with a
    /// dash and no dot, so SLUS_209.99 becomes SLUS-20999, and an unlisted one may still proceed.
    /// The last row's boot line has a doubled backslash and no ";1", yet is read.
    /// </summary>
    [Theory]
    [InlineData("not a disc", DiscPreflightOutcome.NotADisc, null, false)]
    [InlineData("truncated", DiscPreflightOutcome.Truncated, null, false)]
    [InlineData("no SYSTEM.CNF", DiscPreflightOutcome.NoSystemFile, null, false)]
    [InlineData("no boot line", DiscPreflightOutcome.NoSystemFile, null, false)]
    [InlineData("unlisted serial", DiscPreflightOutcome.UnknownSerial, "SLUS-20999", true)]
    [InlineData("second root sector", DiscPreflightOutcome.Ok, "SCUS-97124", true)]
    public void ReadsTheSerialOffTheImageOrSaysWhyNot(string kind, DiscPreflightOutcome outcome, string? serial, bool mayProceed)
    {
        using var temp = new TempFolder();
        File.WriteAllBytes(temp["disc.iso"], Image(kind));

        var result = new DiscPreflight().Check(temp["disc.iso"], GameCatalog.Get(GameId.Valrelio1));

        Assert.Equal((outcome, serial, mayProceed), (result.Outcome, result.Serial, result.MayProceed));
    }
}
