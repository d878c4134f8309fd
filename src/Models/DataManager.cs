using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ToyPlayer.Models
{
    /// <summary>
    /// Saves and loads albums and playlists as indented JSON in files relative to the current
    /// working directory.
    /// </summary>
    public static class DataManager
    {
        private static readonly string AlbumsFilePath = "albums.json";
        private static readonly string PlaylistsFilePath = "playlists.json";
        
        public static void SaveAlbums(List<Album> albums)
        {
            // Any serialization or write failure is swallowed, so the caller gets no signal that
            // the save did not happen.
            try
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };
                
                var json = JsonSerializer.Serialize(albums, options);
                File.WriteAllText(AlbumsFilePath, json);
            }
            catch (Exception)
            {
            }
        }
        
        public static List<Album> LoadAlbums()
        {
            if (!File.Exists(AlbumsFilePath))
            {
                return new List<Album>();
            }
            
            try
            {
                var json = File.ReadAllText(AlbumsFilePath);
                
                // An empty or whitespace-only file is treated as an empty list instead of an
                // error.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new List<Album>();
                }
                
                var albums = JsonSerializer.Deserialize<List<Album>>(json) ?? new List<Album>();
                return albums;
            }
            catch (Exception)
            {
                // Delete corrupted file
                try { File.Delete(AlbumsFilePath); } catch { }
                return new List<Album>();
            }
        }

        public static void SavePlaylists(List<Playlist> playlists)
        {
            try
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };
                
                var json = JsonSerializer.Serialize(playlists, options);
                // Overwrites the whole file on each call.
                File.WriteAllText(PlaylistsFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        public static List<Playlist> LoadPlaylists()
        {
            if (!File.Exists(PlaylistsFilePath))
            {
                return new List<Playlist>();
            }
            
            try
            {
                var json = File.ReadAllText(PlaylistsFilePath);
                
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new List<Playlist>();
                }
                
                var playlists = JsonSerializer.Deserialize<List<Playlist>>(json) ?? new List<Playlist>();
                return playlists;
            }
            catch (Exception)
            {
                // Delete corrupted file
                try { File.Delete(PlaylistsFilePath); } catch { }
                return new List<Playlist>();
            }
        }
    }
}
