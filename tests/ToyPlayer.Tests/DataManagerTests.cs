/*
 * Round-trips albums and playlists through DataManager's JSON files, and checks what DataManager
 * does with a corrupt file and with files locked by another handle. DataManager uses albums.json
 * and playlists.json in the current directory. Each test instance therefore switches the process's
 * current directory to its own temporary folder in the constructor and restores the previous one
 * in Dispose. The current directory is shared by the whole process, so the CurrentFolder
 * collection turns off parallel running, keeping these tests apart from every other test
 * collection.
 */
using ToyPlayer.Models;
using ToyPlayer.Services;
using Xunit;

namespace ToyPlayer.Tests;

[CollectionDefinition(nameof(CurrentFolder), DisableParallelization = true)]
public class CurrentFolder
{
}

/// <summary>
/// DataManager keeps albums.json and playlists.json in the current folder: each test runs in a
/// temporary one, and never beside another test.
/// </summary>
[Collection(nameof(CurrentFolder))]
public class DataManagerTests : IDisposable
{
    private readonly string _previous = Directory.GetCurrentDirectory();
    private readonly string _folder = Directory.CreateTempSubdirectory("toyplayer-data").FullName;

    public DataManagerTests() => Directory.SetCurrentDirectory(_folder);

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previous);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void SaveThenLoad_KeepsAlbumsPlaylistsAndCsvCache()
    {
        // CsvPath2 is left unset and must come back as an empty string. CsvFormat2 is set without
        // a path and must still be kept, as must the nested CsvCache with its command values and
        // formats.
        var song = new Song
        {
            Title = "曲A", FilePath = @"C:\music\a.mp3", AlbumTitle = "アルバム", JacketPath = @"C:\music\a.jpg",
            CsvPath1 = @"C:\csv\a.csv", CsvPath4 = @"C:\csv\a.funscript",
            CsvFormat1 = CsvFormatType.UFO_TW, CsvFormat2 = CsvFormatType.TimeRotor, CsvFormat4 = CsvFormatType.Funscript,
            CsvCacheData = new CsvCache
            {
                CsvPath1 = @"C:\csv\a.csv",
                Data = { [0] = new List<CsvCommand> { new() { Time = 0.5, Values = new[] { 1.0, 30, 0, 70 } } } },
                Formats = { [0] = CsvFormatType.UFO_TW }
            }
        };
        var album = new Album { Title = "アルバム" };
        album.Songs.Add(song);
        var playlist = new Playlist { Title = "お気に入り" };
        // The playlist entry is a separate Song holding only a title and CsvPath2, and it must
        // load back with its own CsvPath2.
        playlist.Songs.Add(new Song { Title = "曲A", CsvPath2 = @"C:\csv\b.csv" });

        // As MainViewModel.SaveData does.
        DataManager.SaveAlbums(new List<Album> { album });
        DataManager.SavePlaylists(new List<Playlist> { playlist });
        var loadedAlbum = Assert.Single(DataManager.LoadAlbums());
        var loadedPlaylist = Assert.Single(DataManager.LoadPlaylists());

        Assert.Equal("アルバム", loadedAlbum.Title);
        var loaded = Assert.Single(loadedAlbum.Songs);
        Assert.Equal(("曲A", @"C:\music\a.mp3", "アルバム", @"C:\music\a.jpg"), (loaded.Title, loaded.FilePath, loaded.AlbumTitle, loaded.JacketPath));
        Assert.Equal((@"C:\csv\a.csv", "", @"C:\csv\a.funscript"), (loaded.CsvPath1, loaded.CsvPath2, loaded.CsvPath4));
        Assert.Equal((CsvFormatType.UFO_TW, CsvFormatType.TimeRotor, CsvFormatType.Funscript), (loaded.CsvFormat1, loaded.CsvFormat2, loaded.CsvFormat4));
        var command = Assert.Single(loaded.CsvCacheData!.Data[0]);
        Assert.Equal(0.5, command.Time);
        Assert.Equal(new[] { 1.0, 30, 0, 70 }, command.Values);
        Assert.Equal(CsvFormatType.UFO_TW, loaded.CsvCacheData.Formats[0]);
        Assert.Equal(@"C:\csv\a.csv", loaded.CsvCacheData.CsvPath1);

        Assert.Equal("お気に入り", loadedPlaylist.Title);
        Assert.Equal(@"C:\csv\b.csv", Assert.Single(loadedPlaylist.Songs).CsvPath2);
    }

    [Fact]
    public void CorruptAlbumsFile_LoadsEmptyAndIsDeleted()
    {
        // A JSON array cut off in the middle of its first object.
        File.WriteAllText("albums.json", "[{\"Title\": ");

        // A file that fails to parse gives an empty list and is deleted, so the next start does
        // not meet it again.
        Assert.Empty(DataManager.LoadAlbums());
        Assert.False(File.Exists("albums.json"));
    }

    [Fact]
    public void LockedFiles_SaveThrowsAndLoadKeepsTheFiles()
    {
        DataManager.SaveAlbums(new List<Album> { new() { Title = "アルバム" } });
        DataManager.SavePlaylists(new List<Playlist> { new() { Title = "お気に入り" } });

        // As another program holding the files open.
        using (new FileStream("albums.json", FileMode.Open, FileAccess.Read, FileShare.None))
        using (new FileStream("playlists.json", FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.ThrowsAny<IOException>(() => DataManager.SaveAlbums(new List<Album>()));
            Assert.ThrowsAny<IOException>(() => DataManager.SavePlaylists(new List<Playlist>()));
            // When the files cannot be opened, each load gives an empty list, but unlike the
            // corrupt case the files are kept. Once the handles are closed, the earlier saved
            // album and playlist load again.
            Assert.Empty(DataManager.LoadAlbums());
            Assert.Empty(DataManager.LoadPlaylists());
        }

        Assert.Equal("アルバム", Assert.Single(DataManager.LoadAlbums()).Title);
        Assert.Equal("お気に入り", Assert.Single(DataManager.LoadPlaylists()).Title);
    }
}
