/*
 * Holds a playlist's title and ordered songs, and turns changes in them into property
 * notifications on the playlist itself. It subscribes to the collection and to every song it
 * contains, and it moves those subscriptions whenever songs are added, removed or the whole list
 * is swapped. Each collection change re-raises JacketPath, refreshes LastModified and rewrites
 * every song's 1-based DisplayIndex. JacketPath is the first song's cover, or an empty string when
 * the list is empty.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ToyPlayer.Models
{
    public class Playlist : INotifyPropertyChanged
    {
        private string _title = "";
        private ObservableCollection<Song> _songs = new ObservableCollection<Song>();
        private DateTime _lastModified = DateTime.Now;

        public Playlist()
        {
            // This wires the initial empty collection; lists assigned later are wired by the Songs
            // setter instead.
            _songs.CollectionChanged += Songs_CollectionChanged;
        }
        
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged();
            }
        }

        // 一曲目のジャケットパスを取得するプロパティ
        public string JacketPath => _songs.Count > 0 ? _songs[0].JacketPath : "";

        // 最終更新日時
        public DateTime LastModified
        {
            get => _lastModified;
            set
            {
                _lastModified = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<Song> Songs
        {
            get => _songs;
            set
            {
                if (_songs != null)
                {
                    // This unhooks the outgoing list and each of its songs before replacing the
                    // field, so that list stops driving this playlist's events.
                    _songs.CollectionChanged -= Songs_CollectionChanged;
                    // 各曲のPropertyChangedイベントからも登録解除
                    foreach (var song in _songs)
                    {
                        song.PropertyChanged -= Song_PropertyChanged;
                    }
                }
        
                _songs = value;
        
                if (_songs != null)
                {
                    _songs.CollectionChanged += Songs_CollectionChanged;
                    // 各曲のPropertyChangedイベントを登録
                    foreach (var song in _songs)
                    {
                        song.PropertyChanged += Song_PropertyChanged;
                    }
                }
        
                OnPropertyChanged();
                // Raised by hand because JacketPath is computed: replacing the list can change the
                // first song and so the cover.
                OnPropertyChanged(nameof(JacketPath));
            }
        }
        
        // コレクションの変更を検知してJacketPathを更新
        private void Songs_CollectionChanged(object? sender, 
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A list edit may change the first song, so JacketPath is announced each time;
            // LastModified is set to the current time and notifies through its own setter.
            OnPropertyChanged(nameof(JacketPath));
            LastModified = DateTime.Now;
            
            // 新しいアイテムが追加された場合、PropertyChangedイベントを登録
            if (e.NewItems != null)
            {
                foreach (Song song in e.NewItems)
                {
                    song.PropertyChanged += Song_PropertyChanged;
                }
            }
    
            // アイテムが削除された場合、PropertyChangedイベントの登録を解除
            if (e.OldItems != null)
            {
                foreach (Song song in e.OldItems)
                {
                    song.PropertyChanged -= Song_PropertyChanged;
                }
            }

            // Positions are rewritten for the whole list: inserting a song at the front of two
            // shifts the former songs from 1 and 2 to 2 and 3.
            UpdateSongIndices();
        }

        private void UpdateSongIndices()
        {
            for (int i = 0; i < _songs.Count; i++)
            {
                _songs[i].DisplayIndex = i + 1;
            }
        }
        
        // 各曲のプロパティ変更を検知
        private void Song_PropertyChanged(object? sender, 
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Cover changes matter only for the current first song; the same change on any later
            // song is ignored.
            if (e.PropertyName == nameof(Song.JacketPath) && 
                sender == _songs.FirstOrDefault())
            {
                OnPropertyChanged(nameof(JacketPath));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
