/*
 * Unit checks of the session rules without a process. SessionTracker is fed journal lines built by
 * Journal.Line, and SessionJournalReader polls a file written by the test. SessionReport.For is
 * checked for its time and naming rules, and PlayTime for its length and credit arithmetic. The
 * tracker's clock reports 60 s of run time, which bounds which session-start stamps count as this
 * run's.
 */
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;
using BrabeVio.Services.Session;

namespace BrabeVio.Tests.Session;

/// <summary>The rules the play job rests on: the tracker, the reader's skipping, the report and play time.</summary>
public class SessionRulesTests
{
    /// <summary>
    /// The pid the tracker treats as its own process; a start stamped with another pid is not
    /// pinned.
    /// </summary>
    const int Pid = 4242;

    /// <summary>
    /// gone is what the process check returns: null while the process runs, a reason once it has
    /// exited.
    /// </summary>
    static SessionTracker Tracker(string? gone = null)
        => new(Pid, () => TimeSpan.FromSeconds(60), () => gone, _ => { });

    [Fact]
    public void EveryLineCountsOnceWhicheverSourceBringsItAndASnapshotIsNewOnlyOnChange()
    {
        var tracker = Tracker();
        var start = Journal.Line(5, "session-start", "s1", Pid);
        var title = Journal.Line(40, "title", "s1");
        Assert.True(tracker.Apply(start));
        Assert.True(tracker.Apply(title));
        var first = tracker.Snapshot();

        // The pipe serves the same journal from its beginning.
        Assert.True(tracker.Pin(start));
        // Once pinned to the same start, a line already applied counts as a duplicate and a line
        // from another sid is ignored, so the snapshot object stays the same.
        Assert.False(tracker.Apply(title));
        Assert.False(tracker.Apply(Journal.Line(60, "menu-enter", "other")));
        Assert.Same(first, tracker.Snapshot());

        // A new line yields a new snapshot, and LastT follows its millisecond stamp.
        Assert.True(tracker.Apply(Journal.Line(90, "session-end", "s1")));
        var last = tracker.Snapshot();
        Assert.NotSame(first, last);
        Assert.Equal((3, 90L, true), (last.Lines.Count, last.LastT, last.EndSeen));
    }

    [Theory]
    [InlineData(Pid, 1_000, true)]
    [InlineData(Pid + 1, 1_000, false)]
    [InlineData(null, 1_000, false)]
    // Stamped after gk's 60 s and the 2 s tolerance: an earlier run under the same pid wrote it.
    [InlineData(Pid, 62_500, false)]
    public void OnlyThisGksOwnStartIsPinnedAndItsLinesWaitForIt(int? pid, long t, bool pinned)
    {
        var tracker = Tracker();
        // A start without a pid is never pinned, and an unpinned tracker also refuses the title
        // line that follows.
        Assert.Equal(pinned, tracker.Pin(Journal.Line(t, "session-start", "s1", pid)));
        Assert.Equal(pinned, tracker.Apply(Journal.Line(t + 1, "title", "s1")));
        Assert.Equal(pinned ? "s1" : null, tracker.Snapshot().Sid);
    }

    [Theory]
    [InlineData(null, "new")]
    [InlineData("gk 4242 has exited", "stale")]
    public void ALaterStartReplacesAnEarlierRunsOnlyWhileGkRuns(string? gone, string kept)
    {
        var tracker = Tracker(gone);
        tracker.Apply(Journal.Line(5, "session-start", "stale", Pid));
        tracker.Apply(Journal.Line(50, "session-end", "stale"));
        // The later start comes after a run that has ended. While the process runs it replaces the
        // stale run and clears EndSeen. Once the process is gone, the ended run stands.
        tracker.Apply(Journal.Line(7, "session-start", "new", Pid));

        var snapshot = tracker.Snapshot();
        Assert.Equal(kept, snapshot.Sid);
        Assert.Equal(kept == "stale", snapshot.EndSeen);
    }

    static (SessionJournalReader, List<string>, string) Reader(TempFolder temp)
    {
        var file = Path.Combine(temp.Path, "1.jsonl");
        var log = new List<string>();
        // The reader gets pid 1, a one-minute age, a process check that never reports an exit, and
        // the log list as its sink.
        return (new SessionJournalReader(new SessionJournalLocation(file, "unused"), 1, () => TimeSpan.FromMinutes(1), () => null, log.Add), log, file);
    }

    [Fact]
    public void TheReaderSkipsWhatIsNotAJournalLine()
    {
        using var temp = new TempFolder();
        var (reader, log, file) = Reader(temp);
        // Of these, only the start, menu-enter and race-start lines qualify. Blank lines,
        // non-JSON, an array, a line without a sid, a negative t, a string t and the cut-off
        // fragment are all skipped.
        File.WriteAllText(file,
            "{\"t\":0,\"ev\":\"session-start\",\"sid\":\"s\",\"v\":1,\"pid\":1,\"game\":\"jakx\"}\r\n" +
            "\n\r\n" +
            "not json\n" +
            "[1,2]\n" +
            "{\"t\":1,\"ev\":\"title\"}\n" +
            "{\"t\":-1,\"ev\":\"title\",\"sid\":\"s\"}\n" +
            "{\"t\":\"2\",\"ev\":\"title\",\"sid\":\"s\"}\n" +
            // The remains of a line cut off in front of a whole one.
            "{\"t\":2,\"ev\":\"menu{\"t\":3,\"ev\":\"menu-enter\",\"sid\":\"s\"}\n" +
            "{\"t\":4,\"ev\":\"race-start\",\"sid\":\"s\",\"tr");

        reader.PollFile();
        // The last line has no LF yet: it waits, half-written, for the next pass.
        File.AppendAllText(file, "ack\":\"canyon\"}\n");
        reader.PollFile();

        Assert.Equal(["session-start", "menu-enter", "race-start"], reader.Snapshot.Lines.Select(l => l.Event));
        // The line completed by the append is parsed whole, so its track field reads back.
        Assert.Equal("canyon", reader.Snapshot.Lines[^1].Field("track"));
        // Exactly one skipped line is logged as not a journal object.
        Assert.Single(log, line => line.Contains("not a journal object"));
    }

    [Theory]
    [InlineData("{\"t\":9,\"ev\":\"session-end\",\"sid\":\"s\"}", true)]
    [InlineData("{\"t\":9,\"ev\":\"session-e", false)]
    public void ALastLineWithoutItsLfIsJudgedOnceTheGameIsGone(string tail, bool taken)
    {
        using var temp = new TempFolder();
        var (reader, log, file) = Reader(temp);
        File.WriteAllText(file, "{\"t\":0,\"ev\":\"session-start\",\"sid\":\"s\",\"v\":1,\"pid\":1}\n" + tail);

        reader.PollFile();
        Assert.False(reader.Snapshot.EndSeen);
        // FinishFile judges the unterminated tail: a complete object is taken, while a cut one is
        // logged as cut short and dropped.
        reader.FinishFile();

        Assert.Equal(taken, reader.Snapshot.EndSeen);
        Assert.Equal(!taken, log.Any(line => line.Contains("cut short")));
    }

    /// <summary>
    /// A fixed UTC instant at 10:00:00, so report times can be compared as clock strings.
    /// </summary>
    static readonly DateTime Ten = new(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(89, "10:01:30")]
    [InlineData(95.75, "10:01:35")]
    public void AReportEndsAtItsExitButNeverBeforeItsStartAndSeconds(double exitAfter, string end)
    {
        // The start at 10:00:00.750 reports as 10:00:00. An exit at 89 s is before start plus 90
        // s, so the end is pushed to 10:01:30. An exit at 95.75 s stands and shows as 10:01:35.
        var report = SessionReport.For(GameId.Valrelio2, Ten.AddMilliseconds(750), Ten.AddSeconds(exitAfter), 90, "sid", "desk");
        Assert.Equal(Ten, report.StartedAt);
        Assert.Equal(end, report.EndedAt.ToString("HH:mm:ss"));
        Assert.Equal(("valrelio2", 90L), (report.Game, report.Seconds));
    }

    [Fact]
    public void AReportWithoutAJournalSidGetsALauncherSidAndAShortDeviceName()
    {
        // A null sid gets the launcher prefix, and the 100-character device name is cut to
        // DeviceMaxLength.
        var report = SessionReport.For(GameId.Valrelio1, Ten, Ten, 1, null!, new string('d', 100));
        Assert.StartsWith(SessionReport.LauncherSidPrefix, report.Sid);
        Assert.Equal(SessionReport.DeviceMaxLength, report.Device.Length);
    }

    [Theory]
    [InlineData(null, 0, false, 30)]
    [InlineData(20, 0, false, 20)]
    [InlineData(20, 45_000, true, 45)]
    [InlineData(20, 45_000, false, 20)]
    public void ASessionLastsTheMeasuredLifeWithTheJournalAsAFloorOnceItSawTheStart(int? lifeSeconds, long lastT, bool sawStart, int seconds)
    {
        // Cases: with no measured life the 30 s from start to exit is used; a life of 20 s gives
        // 20. A journal at 45 000 ms raises that to 45 s only when its start was seen.
        var journal = new SessionSnapshot(sawStart ? Journal.Line(0, "session-start", "s", 1) : null!, [], lastT, false);
        var life = lifeSeconds is { } s ? TimeSpan.FromSeconds(s) : (TimeSpan?)null;
        Assert.Equal(TimeSpan.FromSeconds(seconds), PlayTime.SessionLength(Ten, Ten.AddSeconds(30), life, journal));
    }

    [Theory]
    [InlineData(59.9, true, 59)]
    [InlineData(0.9, false, 0)]
    [InlineData(-5, false, 0)]
    public void OnlyWholeSecondsAreCredited(double seconds, bool credited, long total)
    {
        var game = new GameSettings { PlayTimeSeconds = 0 };
        // 59.9 s credits 59 whole seconds. Under one second, or a negative length, credits nothing
        // and leaves LastSession null.
        Assert.Equal(credited, PlayTime.Credit(game, Ten, TimeSpan.FromSeconds(seconds), null));
        Assert.Equal(total, game.PlayTimeSeconds);
        Assert.Equal(credited, game.LastSession is not null);
    }
}
