/*
 * Stores one song's metadata and file locations, up to four CSV slots, an attached cache, and a
 * display number. Each CSV slot pairs a path with a CsvFormatType. Every setter assigns the value
 * and then raises PropertyChanged with its own name, even when the value is unchanged, so bindings
 * and any owning Album or Playlist see each edit. DisplayIndex is written from outside when the
 * owning list renumbers its songs, and it is left out of JSON.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using ToyPlayer.Services;

namespace ToyPlayer.Models
{
    public class Song : INotifyPropertyChanged
    {
        private string _title = "";
        private string _filePath = "";
        private string _albumTitle = "";
        private string _jacketPath = "";

        /// <summary>
        /// The four CSV paths start empty; each one pairs by number with the format field of the
        /// same slot below.
        /// </summary>
        private string _csvPath1 = "";
        private string _csvPath2 = "";
        private string _csvPath3 = "";
        private string _csvPath4 = "";

        /// <summary>
        /// The slot defaults differ: slot 1 expects the paired CYCLONE SA / UFO SA layout, slot 2
        /// PISTON SA, slot 3 UFO_TW and slot 4 TimeRotor. Funscript is never a default and must be
        /// set explicitly.
        /// </summary>
        private CsvFormatType _csvFormat1 = CsvFormatType.A10CycloneSA_UFOSA;
        private CsvFormatType _csvFormat2 = CsvFormatType.A10PistonSA;
        private CsvFormatType _csvFormat3 = CsvFormatType.UFO_TW;
        private CsvFormatType _csvFormat4 = CsvFormatType.TimeRotor;
        /// <summary>
        /// This stays zero until an Album or Playlist renumbers its songs, which assigns 1-based
        /// positions.
        /// </summary>
        private int _displayIndex = 0;

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged();
            }
        }
        
        public string FilePath
        {
            get => _filePath;
            set
            {
                _filePath = value;
                OnPropertyChanged();
            }
        }
        
        public string AlbumTitle
        {
            get => _albumTitle;
            set
            {
                _albumTitle = value;
                OnPropertyChanged();
            }
        }
        
        public string JacketPath
        {
            get => _jacketPath;
            set
            {
                // An Album or Playlist holding this song listens for this property name and
                // re-raises its own JacketPath when this song is first in its list.
                _jacketPath = value;
                OnPropertyChanged();
            }
        }
        
        public string CsvPath1
        {
            get => _csvPath1;
            set
            {
                _csvPath1 = value;
                OnPropertyChanged();
            }
        }
        
        public string CsvPath2
        {
            get => _csvPath2;
            set
            {
                _csvPath2 = value;
                OnPropertyChanged();
            }
        }
        
        public string CsvPath3
        {
            get => _csvPath3;
            set
            {
                _csvPath3 = value;
                OnPropertyChanged();
            }
        }
        
        public string CsvPath4
        {
            get => _csvPath4;
            set
            {
                _csvPath4 = value;
                OnPropertyChanged();
            }
        }

        public CsvFormatType CsvFormat1
        {
            get => _csvFormat1;
            set
            {
                _csvFormat1 = value;
                OnPropertyChanged();
            }
        }
        
        public CsvFormatType CsvFormat2
        {
            get => _csvFormat2;
            set
            {
                _csvFormat2 = value;
                OnPropertyChanged();
            }
        }
        public CsvFormatType CsvFormat3
        {
            get => _csvFormat3;
            set
            {
                _csvFormat3 = value;
                OnPropertyChanged();
            }
        }

        public CsvFormatType CsvFormat4
        {
            get => _csvFormat4;
            set
            {
                _csvFormat4 = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills name with the calling property, so the Title setter raises
        /// "Title" without a string literal.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// 曲に直接紐づくCSVキャッシュ
        /// </summary>
        private CsvCache? _csvCacheData;
        /// <summary>
        /// This has no JsonIgnore, so unlike DisplayIndex, System.Text.Json includes it when a Song
        /// is serialized.
        /// </summary>
        public CsvCache? CsvCacheData
        {
            get => _csvCacheData;
            set
            {
                _csvCacheData = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The number is excluded from JSON because it is recomputed from list position on each
        /// collection change. A song object held in several lists keeps the number from whichever
        /// list renumbered last.
        /// </summary>
        [JsonIgnore]
        public int DisplayIndex
        {
            get => _displayIndex;
            set
            {
                _displayIndex = value;
                OnPropertyChanged();
            }
        }
    }
}
