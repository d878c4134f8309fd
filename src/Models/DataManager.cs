/*
 * Persists the album and playlist lists as indented JSON in two files and reads them back. Each
 * load turns a missing, blank or unparsable file into an empty list rather than an error, while
 * each save lets failures reach the caller. Loads delete a file only when its content fails to
 * parse as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ToyPlayer.Models
{
    public static class DataManager
    {
        /// <summary>
        /// Both paths are relative, so the files are read and written in the process's current
        /// working directory.
        /// </summary>
        private static readonly string AlbumsFilePath = "albums.json";
        private static readonly string PlaylistsFilePath = "playlists.json";
        
        public static void SaveAlbums(List<Album> albums)
        {
            // A serialization or write failure is thrown to the caller, so a lost save is not
            // taken for a done one.
            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };
            
            var json = JsonSerializer.Serialize(albums, options);
            // WriteAllText creates the file or replaces its whole content, so only the list just
            // serialized remains in it.
            File.WriteAllText(AlbumsFilePath, json);
        }
        
        public static List<Album> LoadAlbums()
        {
            // A first run with no file yet yields an empty list, not an error.
            if (!File.Exists(AlbumsFilePath))
            {
                return new List<Album>();
            }
            
            try
            {
                var json = File.ReadAllText(AlbumsFilePath);
                
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new List<Album>();
                }
                
                // A file holding the JSON literal null deserializes to null, which the fallback
                // turns into an empty list.
                var albums = JsonSerializer.Deserialize<List<Album>>(json) ?? new List<Album>();
                return albums;
            }
            catch (JsonException)
            {
                // Delete corrupted file
                try { File.Delete(AlbumsFilePath); } catch { }
                // Only content the serializer rejects is deleted; a failed delete is ignored and
                // the empty list is still returned.
                return new List<Album>();
            }
            catch (Exception)
            {
                // 読めないだけのファイルは削除しない
                return new List<Album>();
            }
        }

        /// <summary>
        /// As in SaveAlbums, a serialization or write failure is not caught here.
        /// </summary>
        public static void SavePlaylists(List<Playlist> playlists)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };
            
            var json = JsonSerializer.Serialize(playlists, options);
            File.WriteAllText(PlaylistsFilePath, json);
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
            catch (JsonException)
            {
                // Delete corrupted file
                try { File.Delete(PlaylistsFilePath); } catch { }
                return new List<Playlist>();
            }
            catch (Exception)
            {
                // 読めないだけのファイルは削除しない
                return new List<Playlist>();
            }
        }
    }
}
