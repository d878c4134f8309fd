/*
 * Runs the same list rules against both Album and Playlist as a theory over the two kind names.
 * Make returns the object as INotifyPropertyChanged, its Songs collection and a getter for its
 * JacketPath, so each test body is written only once. DisplayIndex must follow the 1-based
 * position after Add, Remove and Move. JacketPath must track the first song's JacketPath and raise
 * PropertyChanged only when that song changes it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using ToyPlayer.Models;
using Xunit;

namespace ToyPlayer.Tests;

/// <summary>
/// Album and Playlist each keep DisplayIndex and JacketPath in step with their song list.
/// </summary>
public class SongListRulesTests
{
    public static TheoryData<string> Kinds => new() { nameof(Album), nameof(Playlist) };

    private static (INotifyPropertyChanged List, ObservableCollection<Song> Songs, Func<string> Jacket) Make(string kind)
    {
        if (kind == nameof(Album))
        {
            var album = new Album();
            return (album, album.Songs, () => album.JacketPath);
        }
        var playlist = new Playlist();
        return (playlist, playlist.Songs, () => playlist.JacketPath);
    }

    private static Song[] Add(ObservableCollection<Song> songs, params string[] titles)
    {
        // Each song's JacketPath is its title plus ".jpg", so the list's JacketPath shows which
        // song it came from.
        var added = titles.Select(t => new Song { Title = t, JacketPath = t + ".jpg" }).ToArray();
        foreach (var song in added) songs.Add(song);
        return added;
    }

    [Theory]
    [MemberData(nameof(Kinds))]
    public void DisplayIndex_IsRenumberedFromOneAfterAddRemoveAndMove(string kind)
    {
        var (_, songs, _) = Make(kind);
        var added = Add(songs, "a", "b", "c");
        var (a, b, c) = (added[0], added[1], added[2]);
        Assert.Equal(new[] { 1, 2, 3 }, songs.Select(s => s.DisplayIndex));

        songs.Remove(b);
        Assert.Equal((1, 2), (a.DisplayIndex, c.DisplayIndex));

        // After b is removed the order is a, c. Moving index 1 to 0 gives c, a, so c is renumbered
        // 1 and a is renumbered 2.
        songs.Move(1, 0);
        Assert.Equal((1, 2), (c.DisplayIndex, a.DisplayIndex));
    }

    [Theory]
    [MemberData(nameof(Kinds))]
    public void JacketPath_FollowsTheFirstSong(string kind)
    {
        var (list, songs, jacket) = Make(kind);
        // An empty list gives an empty string, not null.
        Assert.Equal("", jacket());
        var added = Add(songs, "a", "b");
        Assert.Equal("a.jpg", jacket());

        var raised = new List<string?>();
        list.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
        added[0].JacketPath = "new.jpg";
        Assert.Equal("new.jpg", jacket());
        Assert.Contains("JacketPath", raised);

        raised.Clear();
        added[1].JacketPath = "other.jpg";
        // A change to a song that is not first must not raise JacketPath on the list.
        Assert.DoesNotContain("JacketPath", raised);

        // Removing the first song hands JacketPath to the new first song, b.
        songs.RemoveAt(0);
        Assert.Equal("other.jpg", jacket());
    }
}
