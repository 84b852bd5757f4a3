/*
 * Checks import rules that need no real disc: how ImportProgressTracker turns extractor log lines
 * into one progress fraction, and how ExtractorExitCodes words an exit code. It also checks that
 * cancelling ProcessRunner.RunAsync ends the whole process tree. The cancel test uses /bin/sh and
 * /proc, so it needs Linux.
 */
using BrabeVio.Models.Games;
using BrabeVio.Models.Import;
using BrabeVio.Services.Import;

namespace BrabeVio.Tests.Import;

public class ImportRulesTests
{
    [Theory]
    // Extract is weighed in bytes against the image: 0-10% of the bar.
    [InlineData(1000, 0, "E:Extracted SYSTEM.CNF (250 bytes)", 0.025)]
    [InlineData(100, 0, "E:Extracted VI1.DGO (500 bytes)", 0.10)]
    // An import has no level count: the levels it extracted size decompile (10-35%).
    [InlineData(1000, 0, "E:Extracted VI1.DGO (500 bytes)|E:Extracted GAME.CGO (500 bytes)|D:Decompiling VI1.DGO", 0.225)]
    // Compile (35-100%) counts each level once, and only its own.
    [InlineData(0, 4, "C:Compiling VI1.DGO|C:Compiling VI1.DGO|C:Compiling GAME.CGO", 0.675)]
    [InlineData(0, 2, "D:Decompiling A.DGO|D:Decompiling B.DGO|C:Compiling A.DGO", 0.675)]
    // No size and no levels: only the stage's start.
    [InlineData(0, 0, "E:Extracted A (500 bytes)|D:Decompiling VI1.DGO", 0.10)]
    public void TheTrackerWeighsEachStageByItsOwnMeasure(long imageBytes, int levels, string script, double fraction)
    {
        var tracker = new ImportProgressTracker(imageBytes, levels);
        foreach (var step in script.Split('|'))
        {
            // The first character picks the stage, and step[2..] skips it and the colon.
            var stage = step[0] switch { 'E' => ExtractorStage.Extract, 'D' => ExtractorStage.Decompile, _ => ExtractorStage.Compile };
            tracker.Observe(stage, step[2..]);
        }

        Assert.Equal(fraction, tracker.Fraction, precision: 6);
    }

    [Theory]
    [InlineData(3990, ExtractorStage.Extract, "error: invalid input game name 'valrelio1'", "does not know Valrelio 1: it was built without 'valrelio1'")]
    [InlineData(3990, ExtractorStage.Extract, "error: unknown argument", "The extractor rejected its arguments.")]
    [InlineData(4003, ExtractorStage.Decompile, "", "not imported for Valrelio 1 by the launcher, so the decompile stage cannot use it")]
    [InlineData(12345, ExtractorStage.Compile, "", "The compile step exited with code 12345, which the launcher does not recognize.")]
    public void AnExitCodeIsSaidInASentence(int code, ExtractorStage stage, string tail, string sentence)
    {
        // The tail line lets code 3990 be worded by its cause. An unknown code falls back to a
        // sentence with the number.
        var said = ExtractorExitCodes.Describe(code, stage, GameCatalog.Get(GameId.Valrelio1), [tail]);

        Assert.Contains(sentence, said);
    }

    [Fact]
    public async Task CancellingARunEndsTheProcessTreeAndThrows()
    {
        using var cts = new CancellationTokenSource();
        var child = new TaskCompletionSource<int>();
        // The shell puts sleep in the background, prints its pid and waits, so cancelling must end
        // the child as well as the shell.
        var run = new ProcessRunner().RunAsync(
            "/bin/sh", ["-c", "sleep 60 & echo $!; wait"], Path.GetTempPath(),
            line => child.TrySetResult(int.Parse(line)), cts.Token);

        // The pid arrives through the line callback, and ten seconds bounds a start that never
        // happens.
        int pid = await child.Task.WaitAsync(TimeSpan.FromSeconds(10));
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(TimeSpan.FromSeconds(10)));
        // Polls up to five seconds for the sleep to be gone.
        Assert.True(SpinWait.SpinUntil(() => !Alive(pid), TimeSpan.FromSeconds(5)), $"sleep ({pid}) outlived the cancel");
    }

    /// <summary>Running, not a zombie waiting for its reaper.</summary>
    private static bool Alive(int pid)
    {
        // The stat line is "pid (name) state ...", so the first character after ") " is the state.
        // 'Z' counts as ended, and so does a missing file once the process is reaped.
        try { return File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1][0] != 'Z'; }
        catch (IOException) { return false; }
    }
}
