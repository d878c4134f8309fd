using System.Diagnostics;
using System.Text.Json.Nodes;
using ToyPlayer.Models;
using ToyPlayer.Services;
using Xunit;
using static ToyPlayer.Tests.StandInHarness;

namespace ToyPlayer.Tests;

/// <summary>
/// CsvPlaybackEngine as the program joins it: a ButtplugManager connected to the stand-in, the
/// toy put into a slot, StartPlayback(song); each test reads what the stand-in received.
/// </summary>
public class CsvPlaybackTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("toyplayer-csv").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Script(string name, string content)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Reads a numeric field as a double. A missing field throws, which fails the test.
    /// </summary>
    private static double Number(JsonNode? node, string field) => node![field]!.GetValue<double>();

    [Fact]
    public async Task CycloneSA_OnRotator_TurnsBothRotorsAtTheLineTime()
    {
        await using var harness = await StartAsync();
        await harness.AssignAsync(0, Rotator);
        // For this format the line "5,1,80" means time 5 (played at 0.5 s), direction 1 (Clockwise
        // true) and speed 80 (sent as 0.8 to both rotors).
        var song = new Song { CsvPath1 = Script("cyclone.csv", "5,1,80\n"), CsvFormat1 = CsvFormatType.A10CycloneSA_UFOSA };
        var engine = new CsvPlaybackEngine(harness.Manager);

        var clock = Stopwatch.StartNew();
        await engine.StartPlayback(song);
        var rotations = (await harness.Received("RotateCmd", 1))[0]["Rotations"]!.AsArray();
        // The bound is 0.45 rather than 0.5, leaving room for timer jitter while still proving the
        // engine waited for the line time.
        Assert.True(clock.Elapsed.TotalSeconds >= 0.45, $"sent after {clock.Elapsed.TotalSeconds} s");
        await engine.StopPlayback();

        Assert.Equal(2, rotations.Count);
        Assert.All(rotations, r =>
        {
            Assert.Equal(0.8, Number(r, "Speed"), 6);
            Assert.True(r!["Clockwise"]!.GetValue<bool>());
        });
    }

    [Fact]
    public async Task PistonSA_OnStroker_MovesWithDurationFromSpeedAndDistance()
    {
        await using var harness = await StartAsync();
        await harness.AssignAsync(1, Stroker);
        // The expected moves are position 1.0 in 50 ms for the 200 line, then position 0.0 in 200
        // ms for the 0 line.
        var song = new Song { CsvPath2 = Script("piston.csv", "5,200,100\n10,0,100\n"), CsvFormat2 = CsvFormatType.A10PistonSA };
        var engine = new CsvPlaybackEngine(harness.Manager);

        await engine.StartPlayback(song);
        var moves = (await harness.Received("LinearCmd", 2)).Select(c => c["Vectors"]![0]).ToList();
        await engine.StopPlayback();

        Assert.Equal(1.0, Number(moves[0], "Position"));
        Assert.Equal(50, Number(moves[0], "Duration"));
        Assert.Equal(0.0, Number(moves[1], "Position"));
        Assert.Equal(200, Number(moves[1], "Duration"));
    }

    [Fact]
    public async Task UfoTW_Reversed_SwapsTheRotors()
    {
        await using var harness = await StartAsync();
        await harness.AssignAsync(2, Rotator);
        harness.Manager.DeviceSlots[2].IsChannelReversed = true;
        // Unreversed, the line gives rotor 0 clockwise at 0.3 and rotor 1 counter-clockwise at
        // 0.7. With the slot reversed, the two pairs trade places.
        var song = new Song { CsvPath3 = Script("ufo.csv", "5,1,30,0,70\n"), CsvFormat3 = CsvFormatType.UFO_TW };
        var engine = new CsvPlaybackEngine(harness.Manager);

        await engine.StartPlayback(song);
        var rotations = (await harness.Received("RotateCmd", 1))[0]["Rotations"]!.AsArray();
        await engine.StopPlayback();

        Assert.Equal(0.7, Number(rotations[0], "Speed"), 6);
        Assert.False(rotations[0]!["Clockwise"]!.GetValue<bool>());
        Assert.Equal(0.3, Number(rotations[1], "Speed"), 6);
        Assert.True(rotations[1]!["Clockwise"]!.GetValue<bool>());
    }

    [Fact]
    public async Task TimeRotor_OnVibrator_TimesInSeconds()
    {
        await using var harness = await StartAsync();
        await harness.AssignAsync(3, Vibrator);
        // The line "2,250" means 2 seconds and level 250, sent as 0.25 on both vibrator channels.
        // The vibrator's channels carry ActuatorType Vibrate, and each scalar must repeat it.
        var song = new Song { CsvPath4 = Script("rotor.csv", "2,250\n"), CsvFormat4 = CsvFormatType.TimeRotor };
        var engine = new CsvPlaybackEngine(harness.Manager);

        await engine.StartPlayback(song);
        // The clock starts only after StartPlayback returns, so the 1.9 s bound measures the wait
        // for the line time itself.
        var clock = Stopwatch.StartNew();
        var scalars = (await harness.Received("ScalarCmd", 1))[0]["Scalars"]!.AsArray();
        Assert.True(clock.Elapsed.TotalSeconds >= 1.9, $"sent after {clock.Elapsed.TotalSeconds} s");
        await engine.StopPlayback();

        Assert.Equal(2, scalars.Count);
        Assert.All(scalars, s =>
        {
            Assert.Equal(0.25, Number(s, "Scalar"), 6);
            Assert.Equal("Vibrate", s!["ActuatorType"]!.GetValue<string>());
        });
    }

    [Fact]
    public async Task Funscript_WithoutCache_IsParsedAsJson()
    {
        await using var harness = await StartAsync();
        await harness.AssignAsync(0, Stroker);
        // As every playlist entry is: a copy of the song without its CsvCacheData.
        var song = new Song
        {
            CsvPath1 = Script("moves.funscript", """{"actions":[{"at":500,"pos":0},{"at":900,"pos":100},{"at":1200,"pos":0}]}"""),
            CsvFormat1 = CsvFormatType.Funscript
        };
        var engine = new CsvPlaybackEngine(harness.Manager);

        await engine.StartPlayback(song);
        var moves = (await harness.Received("LinearCmd", 3)).Select(c => c["Vectors"]![0]).ToList();
        await engine.StopPlayback();

        // Each action sets off for the next one's pos, reached at that action's time.
        Assert.Equal(0.95, Number(moves[0], "Position"), 6);
        // With actions at 500, 900 and 1200 ms, the first move heads for pos 100 (expected as
        // 0.95) over 900 - 500 = 400 ms. The second heads for pos 0 (expected as 0.05) over 1200 -
        // 900 = 300 ms. The last action has no next one, so it goes to its own pos 0 (0.05) in 50
        // ms.
        Assert.Equal(400, Number(moves[0], "Duration"));
        Assert.Equal(0.05, Number(moves[1], "Position"), 6);
        Assert.Equal(300, Number(moves[1], "Duration"));
        Assert.Equal(0.05, Number(moves[2], "Position"), 6);
        Assert.Equal(50, Number(moves[2], "Duration"));
    }

    [Fact]
    public async Task StartPosition_SkipsCommandsAtOrBeforeIt()
    {
        await using var harness = await StartAsync();
        await harness.AssignAsync(0, Rotator);
        var song = new Song { CsvPath1 = Script("skip.csv", "5,1,20\n10,1,40\n15,1,60\n"), CsvFormat1 = CsvFormatType.A10CycloneSA_UFOSA };
        var engine = new CsvPlaybackEngine(harness.Manager);

        // Starting at 1.0 s skips the lines at 0.5 s and 1.0 s, because a line exactly at the
        // start is skipped too. Only the 1.5 s line (speed 60, sent as 0.6) may be sent, and
        // Assert.Single checks there is no other RotateCmd.
        await engine.StartPlayback(song, 1.0);
        var first = (await harness.Received("RotateCmd", 1))[0]["Rotations"]![0];
        await engine.StopPlayback();

        Assert.Equal(0.6, Number(first, "Speed"), 6);
        Assert.Single(harness.Server.Commands, c => c.Name == "RotateCmd");
    }

    [Fact]
    public async Task SeekBack_WhileCommandsAreSent_ReplaysThemAll()
    {
        await using var harness = await StartAsync();
        await harness.AssignAsync(0, Rotator);
        const int lines = 1000;
        var song = new Song { CsvPath1 = Script("burst.csv", string.Concat(Enumerable.Repeat("5,1,50\n", lines))), CsvFormat1 = CsvFormatType.A10CycloneSA_UFOSA };
        var engine = new CsvPlaybackEngine(harness.Manager);

        await engine.StartPlayback(song);
        // The seek lands while the loop is still sending the 1000 commands at 0.5 s.
        await harness.Received("RotateCmd", 1);
        // The seek to 0 lands after the first command of the burst but while the rest are still
        // being sent. The test then waits for twice the line count of RotateCmds.
        engine.Seek(0);
        await harness.Received("RotateCmd", 2 * lines);
        await engine.StopPlayback();
    }

    [Fact]
    public async Task WithoutServer_StartPlaybackStillParsesCachesAndReloadsNewerFiles()
    {
        // This manager never connects, so playback can only parse the files. The missing file and
        // the empty CsvPath3 must leave no entry, which is why the cache keys are just 0 and 3.
        var engine = new CsvPlaybackEngine(new ButtplugManager());
        var csv = Script("a.csv", "25,1,80\n");
        var song = new Song
        {
            CsvPath1 = csv,
            CsvPath2 = Path.Combine(_folder, "missing.csv"),
            CsvPath3 = "",
            CsvPath4 = Script("b.csv", "2.5,250\n")
        };

        await engine.StartPlayback(song);
        var cache = song.CsvCacheData!;
        Assert.Equal(new[] { 0, 3 }, cache.Data.Keys.Order());
        // "25,1,80" under the default format becomes time 2.5. "2.5,250" in CsvPath4 also gives
        // 2.5, and the cache records TimeRotor for it even though the song sets no CsvFormat4.
        Assert.Equal(2.5, cache.Data[0][0].Time);
        Assert.Equal(2.5, cache.Data[3][0].Time);
        Assert.Equal(CsvFormatType.TimeRotor, cache.Formats[3]);

        File.WriteAllText(csv, "40,1,80\n");
        File.SetLastWriteTime(csv, DateTime.Now.AddMinutes(1));
        await engine.StartPlayback(song);
        Assert.Equal(4.0, song.CsvCacheData!.Data[0][0].Time);
    }

    [Fact]
    public async Task NextSong_LeavesThePreviousSongsCacheAlone()
    {
        var engine = new CsvPlaybackEngine(new ButtplugManager());
        var first = new Song { CsvPath1 = Script("first.csv", "10,1,80\n") };
        // As the CSV panel does on closing.
        first.CsvCacheData = CsvPlaybackEngine.PreloadCsvData(
            first.CsvPath1, first.CsvFormat1, first.CsvPath2, first.CsvFormat2,
            first.CsvPath3, first.CsvFormat3, first.CsvPath4, first.CsvFormat4);
        var second = new Song { CsvPath1 = Script("second.csv", "30,1,80\n") };

        await engine.StartPlayback(first);
        await engine.StartPlayback(second);

        // Starting the second song must not replace or change the first song's cache: it still
        // holds its single command at time 1.0.
        Assert.Equal(1.0, Assert.Single(first.CsvCacheData!.Data[0]).Time);
    }
}
