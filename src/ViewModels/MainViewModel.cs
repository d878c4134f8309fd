/*
 * Holds the state and commands behind the player's main window. It loads albums and playlists from
 * DataManager, tracks the current song and playback position, and records which list, detail view
 * and side panel is showing. Bound commands call private methods that change the collections and
 * then write both lists back through SaveData. Playback drives the MediaElement that the view
 * assigns to Player, a 200 ms DispatcherTimer that copies the player position into
 * CurrentPosition, and a CsvPlaybackEngine that is started, paused, resumed, seeked and stopped in
 * step with the media. Next, previous and end-of-media pick the following song from the open album
 * or playlist detail. When that song is a video, only CurrentSong and IsPlaying change and no
 * Player call is made.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ToyPlayer.Models;
using ToyPlayer.Services;
using System.Threading.Tasks;

namespace ToyPlayer.ViewModels
{
    /// <summary>
    /// Each property setter raises PropertyChanged through OnPropertyChanged so WPF bindings
    /// refresh. Only CurrentPosition compares the old and new values, so assigning the same value
    /// to any other property still raises a notification.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        // トライアル制限設定
        private const bool IS_TRIAL_VERSION = true; // トライアル版の場合はtrue
        /// <summary>
        /// CheckTrialLimit rejects any addition that would push the total above this number. The
        /// total counts only songs held in albums; the copies held in playlists are not counted.
        /// </summary>
        private const int TRIAL_MAX_SONGS = 5; // トライアル版での最大登録曲数

        /// <summary>
        /// Created in the constructor but not started there. PlaySong and the resume branch of
        /// TogglePlay start it. StopSong stops it, and so does PlaySong when the video window is
        /// open.
        /// </summary>
        private DispatcherTimer? _timer;
        /// <summary>
        /// True only while Timer_Tick writes the player's position into CurrentPosition. The setter
        /// then skips seeking the player and the CSV engine; without this guard every tick would
        /// seek the media back onto itself.
        /// </summary>
        private bool _isUpdatingPosition = false;
        private bool _isShuffleMode = false;
        private bool _isLoopMode = false;
        /// <summary>
        /// These two flags, together with SelectedAlbum and SelectedPlaylist, decide which song
        /// list PlayNext, PlayPrevious and OnMediaEnded step through. The album is checked first.
        /// </summary>
        private bool _isAlbumDetailVisible = false;
        private bool _isPlaylistDetailVisible = false;
        private Album? _selectedAlbum;
        private Playlist? _selectedPlaylist;
        /// <summary>
        /// Each panel flag is set by its Open method and cleared by its Close method. The album,
        /// playlist and song delete paths also clear the matching edit or settings flag.
        /// </summary>
        private bool _isCsvPanelOpen = false;
        private bool _isSongSettingsPanelOpen = false;
        private bool _isAlbumEditPanelOpen = false;
        private bool _isPlaylistEditPanelOpen = false;
        private bool _isCreatePlaylistPanelOpen = false;
        /// <summary>
        /// These fields hold the item bound to the open edit panel. The Close methods do not reset
        /// them, so they keep the last edited item after the panel closes.
        /// </summary>
        private Album? _editingAlbum;
        private Playlist? _editingPlaylist;
        private Song? _editingSong;
        private Song? _currentSong;
        private double _currentPosition;
        private double _maxPosition;
        private bool _isPlaying;
        private bool _isVideoWindowOpen = false;
        /// <summary>
        /// Holds the last non-random sort key so the edit-panel Close methods can apply it again.
        /// Null means there is nothing to reapply, either because no sort has been chosen yet or
        /// because the last sort was "Random".
        /// </summary>
        private string? _currentAlbumSortMode = null;
        private string? _currentPlaylistSortMode = null;
        /// <summary>
        /// Built in the constructor from the same ButtplugManager instance that is exposed
        /// publicly, so device connections made in the device window are the ones this engine
        /// drives.
        /// </summary>
        private CsvPlaybackEngine _csvPlaybackEngine;

        /// <summary>
        /// Albums owns the Song objects. AllSongs is a flattened view of those same instances,
        /// rebuilt by UpdateAllSongsList. Playlists hold their own Song copies made by
        /// AddSongToPlaylist.
        /// </summary>
        public ObservableCollection<Album> Albums { get; set; }
        public ObservableCollection<Playlist> Playlists { get; set; }
        public ObservableCollection<Song> AllSongs { get; set; }
        
        public bool IsShuffleMode
        {
            get => _isShuffleMode;
            set { _isShuffleMode = value; OnPropertyChanged(nameof(IsShuffleMode)); }
        }

        public bool IsLoopMode
        {
            get => _isLoopMode;
            set { _isLoopMode = value; OnPropertyChanged(nameof(IsLoopMode)); }
        }
        
        /// <summary>
        /// 0 is the songs view, 1 the albums view and 2 the playlists view. The view starts on
        /// albums. The setter also raises the three Is*View names because they are computed from
        /// this value.
        /// </summary>
        private int _viewMode = 1;
        public int ViewMode
        {
            get => _viewMode;
            set { _viewMode = value; OnPropertyChanged(nameof(ViewMode)); OnPropertyChanged(nameof(IsSongsView)); OnPropertyChanged(nameof(IsAlbumsView)); OnPropertyChanged(nameof(IsPlaylistsView)); }
        }

        /// <summary>
        /// This one instance serves both shuffle selection and the "Random" sort.
        /// </summary>
        private Random _random = new Random();

        public bool IsSongsView => ViewMode == 0;
        public bool IsAlbumsView => ViewMode == 1;
        public bool IsPlaylistsView => ViewMode == 2;



        public bool IsAlbumDetailVisible
        {
            get => _isAlbumDetailVisible;
            set { _isAlbumDetailVisible = value; OnPropertyChanged(nameof(IsAlbumDetailVisible)); }
        }

        public bool IsPlaylistDetailVisible
        {
            get => _isPlaylistDetailVisible;
            set { _isPlaylistDetailVisible = value; OnPropertyChanged(nameof(IsPlaylistDetailVisible)); }
        }

        public Album? SelectedAlbum
        {
            get => _selectedAlbum;
            set { _selectedAlbum = value; OnPropertyChanged(nameof(SelectedAlbum)); }
        }

        public Playlist? SelectedPlaylist
        {
            get => _selectedPlaylist;
            set { _selectedPlaylist = value; OnPropertyChanged(nameof(SelectedPlaylist)); }
        }

        public bool IsCsvPanelOpen
        {
            get => _isCsvPanelOpen;
            set { _isCsvPanelOpen = value; OnPropertyChanged(nameof(IsCsvPanelOpen)); }
        }

        public bool IsSongSettingsPanelOpen
        {
            get => _isSongSettingsPanelOpen;
            set { _isSongSettingsPanelOpen = value; OnPropertyChanged(nameof(IsSongSettingsPanelOpen)); }
        }

        public bool IsAlbumEditPanelOpen
        {
            get => _isAlbumEditPanelOpen;
            set { _isAlbumEditPanelOpen = value; OnPropertyChanged(nameof(IsAlbumEditPanelOpen)); }
        }

        public bool IsPlaylistEditPanelOpen
        {
            get => _isPlaylistEditPanelOpen;
            set { _isPlaylistEditPanelOpen = value; OnPropertyChanged(nameof(IsPlaylistEditPanelOpen)); }
        }

        public bool IsCreatePlaylistPanelOpen
        {
            get => _isCreatePlaylistPanelOpen;
            set { _isCreatePlaylistPanelOpen = value; OnPropertyChanged(nameof(IsCreatePlaylistPanelOpen)); }
        }

        private string _newPlaylistName = "";
        public string NewPlaylistName
        {
            get => _newPlaylistName;
            set { _newPlaylistName = value; OnPropertyChanged(nameof(NewPlaylistName)); }
        }

        public Album? EditingAlbum
        {
            get => _editingAlbum;
            set { _editingAlbum = value; OnPropertyChanged(nameof(EditingAlbum)); }
        }

        public Playlist? EditingPlaylist
        {
            get => _editingPlaylist;
            set { _editingPlaylist = value; OnPropertyChanged(nameof(EditingPlaylist)); }
        }

        public Song? EditingSong
        {
            get => _editingSong;
            set { _editingSong = value; OnPropertyChanged(nameof(EditingSong)); }
        }

        /// <summary>
        /// IsVideoPlaying is computed from CurrentSong, so the setter raises both names; otherwise
        /// bindings on IsVideoPlaying would go stale.
        /// </summary>
        public Song? CurrentSong
        {
            get => _currentSong;
            set
            {
                _currentSong = value;
                OnPropertyChanged(nameof(CurrentSong));
                OnPropertyChanged(nameof(IsVideoPlaying));
            }
        }

        public double CurrentPosition
        {
            get => _currentPosition;
            set
            {
                // Changes of 0.1 s or less are ignored. For example, a stored 12.00 and a tick
                // reporting 12.05 leave the value as it is, while 12.30 is stored and notified.
                // Any value that passes this check and comes from outside Timer_Tick, such as a
                // slider drag, seeks both the MediaElement and the CSV engine to the same second.
                if (Math.Abs(_currentPosition - value) > 0.1)
                {
                    _currentPosition = value;
                    OnPropertyChanged(nameof(CurrentPosition));
                    
                    if (!_isUpdatingPosition && Player != null)
                    {
                        Player.Position = TimeSpan.FromSeconds(value);
                        _csvPlaybackEngine.Seek(value);
                    }
                }
            }
        }

        public double MaxPosition
        {
            get => _maxPosition;
            set { _maxPosition = value; OnPropertyChanged(nameof(MaxPosition)); }
        }

        public bool IsPlaying
        {
            get => _isPlaying;
            set { _isPlaying = value; OnPropertyChanged(nameof(IsPlaying)); }
        }

        public bool IsVideoPlaying
        {
            // This is decided only from the file extension, through the same list IsVideoFile
            // uses.
            get => CurrentSong != null && IsVideoFile(CurrentSong.FilePath);
        }

        public bool IsVideoWindowOpen
        {
            get => _isVideoWindowOpen;
            set { _isVideoWindowOpen = value; OnPropertyChanged(nameof(IsVideoWindowOpen)); }
        }

        /// <summary>
        /// Assigned by the view. Every playback method returns early while it is still null.
        /// </summary>
        public MediaElement? Player { get; set; }

        public ButtplugManager ButtplugManager { get; }

        public ICommand ShowSongsViewCommand { get; }
        public ICommand ShowAlbumsViewCommand { get; }
        public ICommand ShowPlaylistsViewCommand { get; }
        public ICommand ShowAlbumDetailCommand { get; }
        public ICommand ShowPlaylistDetailCommand { get; }
        public ICommand BackToListCommand { get; }
        public ICommand PlaySongCommand { get; }
        public ICommand TogglePlayCommand { get; }
        public ICommand StopSongCommand { get; }
        public ICommand PlayPreviousCommand { get; }
        public ICommand PlayNextCommand { get; }
        public ICommand OpenCsvPanelCommand { get; }
        public ICommand CloseCsvPanelCommand { get; }
        public ICommand OpenSongSettingsPanelCommand { get; }
        public ICommand CloseSongSettingsPanelCommand { get; }
        public ICommand OpenAlbumEditPanelCommand { get; }
        public ICommand CloseAlbumEditPanelCommand { get; }
        public ICommand OpenPlaylistEditPanelCommand { get; }
        public ICommand ClosePlaylistEditPanelCommand { get; }
        public ICommand OpenCreatePlaylistPanelCommand { get; }
        public ICommand CloseCreatePlaylistPanelCommand { get; }
        public ICommand ChangeJacketCommand { get; }
        public ICommand SetAlbumJacketToAllCommand { get; }
        public ICommand DeleteAlbumCommand { get; }
        public ICommand DeleteSongCommand { get; }
        public ICommand MoveSongUpCommand { get; }
        public ICommand MoveSongDownCommand { get; }
        public ICommand MoveSongToAlbumCommand { get; }
        public ICommand CreatePlaylistCommand { get; }
        public ICommand DeletePlaylistCommand { get; }
        public ICommand AddSongToPlaylistCommand { get; }
        public ICommand RemoveSongFromPlaylistCommand { get; }
        public ICommand ToggleShuffleModeCommand { get; }
        public ICommand ToggleLoopModeCommand { get; }
        public ICommand SortAlbumsCommand { get; }
        public ICommand SortPlaylistsCommand { get; }
        public ICommand OpenDeviceConnectionCommand { get; }

        /// <summary>
        /// ButtplugManager must exist before the CsvPlaybackEngine that wraps it, and Albums must
        /// be loaded before UpdateAllSongsList flattens them. The '!' on method groups only
        /// silences nullability warnings; each target method checks for null itself.
        /// </summary>
        public MainViewModel()
        {
            Albums = new ObservableCollection<Album>(DataManager.LoadAlbums());
            Playlists = new ObservableCollection<Playlist>(DataManager.LoadPlaylists());
            AllSongs = new ObservableCollection<Song>();

            // ButtplugManagerとCsvPlaybackEngineの初期化
            ButtplugManager = new ButtplugManager();
            _csvPlaybackEngine = new CsvPlaybackEngine(ButtplugManager);

            UpdateAllSongsList();

            ShowSongsViewCommand = new RelayCommand(() => { ViewMode = 0; ResetDetailViews(); });
            ShowAlbumsViewCommand = new RelayCommand(() => { ViewMode = 1; ResetDetailViews(); });
            ShowPlaylistsViewCommand = new RelayCommand(() => { ViewMode = 2; ResetDetailViews(); });
            ShowAlbumDetailCommand = new RelayCommand<Album>(ShowAlbumDetail!);
            ShowPlaylistDetailCommand = new RelayCommand<Playlist>(ShowPlaylistDetail!);
            BackToListCommand = new RelayCommand(BackToList);
            PlaySongCommand = new RelayCommand<Song>(PlaySong!);
            TogglePlayCommand = new RelayCommand(TogglePlay);
            StopSongCommand = new RelayCommand(StopSong);
            PlayPreviousCommand = new RelayCommand(PlayPrevious);
            PlayNextCommand = new RelayCommand(PlayNext);
            OpenCsvPanelCommand = new RelayCommand<Song>(OpenCsvPanel!);
            CloseCsvPanelCommand = new RelayCommand(CloseCsvPanel);
            OpenSongSettingsPanelCommand = new RelayCommand<Song>(OpenSongSettingsPanel!);
            CloseSongSettingsPanelCommand = new RelayCommand(CloseSongSettingsPanel);
            OpenAlbumEditPanelCommand = new RelayCommand<Album>(OpenAlbumEditPanel!);
            CloseAlbumEditPanelCommand = new RelayCommand(CloseAlbumEditPanel);
            OpenPlaylistEditPanelCommand = new RelayCommand<Playlist>(OpenPlaylistEditPanel!);
            ClosePlaylistEditPanelCommand = new RelayCommand(ClosePlaylistEditPanel);
            OpenCreatePlaylistPanelCommand = new RelayCommand(OpenCreatePlaylistPanel);
            CloseCreatePlaylistPanelCommand = new RelayCommand(CloseCreatePlaylistPanel);
            ChangeJacketCommand = new RelayCommand<Song>(ChangeJacket!);
            SetAlbumJacketToAllCommand = new RelayCommand<Album>(SetAlbumJacketToAll!);
            DeleteAlbumCommand = new RelayCommand<Album>(DeleteAlbum!);
            DeleteSongCommand = new RelayCommand<Song>(DeleteSong!);
            // Up passes -1 and Down passes +1 as the index offset used by MoveSong.
            MoveSongUpCommand = new RelayCommand<Song>(s => MoveSong(s!, -1));
            MoveSongDownCommand = new RelayCommand<Song>(s => MoveSong(s!, 1));
            // These three commands expect an object[] of exactly two items, such as a song and its
            // target album or playlist. Any other shape is ignored by the target method.
            MoveSongToAlbumCommand = new RelayCommand<object>(MoveSongToAlbum!);
            CreatePlaylistCommand = new RelayCommand(CreatePlaylist);
            DeletePlaylistCommand = new RelayCommand<Playlist>(DeletePlaylist!);
            AddSongToPlaylistCommand = new RelayCommand<object>(AddSongToPlaylist!);
            RemoveSongFromPlaylistCommand = new RelayCommand<object>(RemoveSongFromPlaylist!);

            // A 200 ms tick gives five position updates a second to the seek bar bound to
            // CurrentPosition and MaxPosition.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _timer.Tick += Timer_Tick;

            ToggleShuffleModeCommand = new RelayCommand(ToggleShuffleMode);
            ToggleLoopModeCommand = new RelayCommand(ToggleLoopMode);

            SortAlbumsCommand = new RelayCommand<string>(SortAlbums);
            SortPlaylistsCommand = new RelayCommand<string>(SortPlaylists);
            OpenDeviceConnectionCommand = new RelayCommand(OpenDeviceConnection);

            // 全ての番号を正規化
            foreach (var album in Albums)
            {
                // Renumbers DisplayIndex from 1 to n in stored order for every album and every
                // playlist, so the numbers shown at start match the list positions.
                for (int i = 0; i < album.Songs.Count; i++)
                {
                    album.Songs[i].DisplayIndex = i + 1;
                }
            }
            foreach (var playlist in Playlists)
            {
                for (int i = 0; i < playlist.Songs.Count; i++)
                {
                    playlist.Songs[i].DisplayIndex = i + 1;
                }
            }
        }

        /// <summary>
        /// Rebuilds the list in album order from the same Song instances. Every method that changes
        /// which album holds which song calls this afterwards; without it the songs view would show
        /// stale entries.
        /// </summary>
        private void UpdateAllSongsList()
        {
            AllSongs.Clear();
            foreach (var album in Albums)
            {
                foreach (var song in album.Songs)
                {
                    AllSongs.Add(song);
                }
            }
        }

        /// <summary>
        /// The playlist detail flag is left as it is. If both flags end up true, the playback
        /// methods use the album.
        /// </summary>
        private void ShowAlbumDetail(Album? album)
        {
            if (album == null) return;
            SelectedAlbum = album;
            IsAlbumDetailVisible = true;
        }

        private void ShowPlaylistDetail(Playlist? playlist)
        {
            if (playlist == null) return;
            SelectedPlaylist = playlist;
            IsPlaylistDetailVisible = true;
        }

        /// <summary>
        /// Clearing both flags and both selections also means PlayNext, PlayPrevious and
        /// OnMediaEnded find no list and do nothing until a detail view is opened again.
        /// </summary>
        private void BackToList()
        {
            IsAlbumDetailVisible = false;
            IsPlaylistDetailVisible = false;
            SelectedAlbum = null;
            SelectedPlaylist = null;
        }

        private void ResetDetailViews()
        {
            IsAlbumDetailVisible = false;
            IsPlaylistDetailVisible = false;
            SelectedAlbum = null;
            SelectedPlaylist = null;
        }

        /// <summary>
        /// Works in two passes so the trial check covers the whole drop: either all of it is added
        /// or none of it is. Only the top level of a folder is scanned, and non-media paths are
        /// skipped in both passes. For example, with 2 songs already stored, a folder of 3 mp3
        /// files plus 1 loose wav gives 2 + 4 = 6, which is over 5, so nothing is added.
        /// </summary>
        public void HandleDrop(string[] paths)
        {
            int addingCount = 0;
            foreach (var path in paths)
            {
                if (System.IO.Directory.Exists(path))
                {
                    var files = System.IO.Directory.GetFiles(path).Where(f => IsMediaFile(f));
                    addingCount += files.Count();
                }
                else if (System.IO.File.Exists(path) && IsMediaFile(path))
                {
                    addingCount++;
                }
            }
            
            if (!CheckTrialLimit(addingCount))
            {
                return;
            }
            
            foreach (var path in paths)
            {
                if (System.IO.Directory.Exists(path))
                {
                    // Each dropped folder becomes a new album named after the folder, even if an
                    // album with that title already exists. Dropping the same folder twice
                    // therefore makes two albums.
                    var album = new Album { Title = System.IO.Path.GetFileName(path) };
                    var files = System.IO.Directory.GetFiles(path).Where(f => IsMediaFile(f));
                    // The first image file in the folder becomes the jacket for every song in it.
                    // When there is none, the jacket path is an empty string.
                    var jacketPath = System.IO.Directory.GetFiles(path).FirstOrDefault(f => IsImage(f)) ?? "";
                    foreach (var file in files)
                    {
                        album.Songs.Add(new Song
                        {
                            Title = System.IO.Path.GetFileNameWithoutExtension(file),
                            FilePath = file,
                            AlbumTitle = album.Title,
                            JacketPath = jacketPath
                        });
                    }
                    // A folder with no media files adds no album.
                    if (album.Songs.Count > 0)
                    {
                        Albums.Add(album);
                    }
                }
                else if (System.IO.File.Exists(path) && IsMediaFile(path))
                {
                    // Loose files go into an album titled "未分類", which is created on first use and
                    // reused after that. These songs are given no JacketPath.
                    var album = Albums.FirstOrDefault(a => a.Title == "未分類");
                    if (album == null)
                    {
                        album = new Album { Title = "未分類" };
                        Albums.Add(album);
                    }
                    album.Songs.Add(new Song
                    {
                        Title = System.IO.Path.GetFileNameWithoutExtension(path),
                        FilePath = path,
                        AlbumTitle = album.Title
                    });
                }
            }
            UpdateAllSongsList();
            SaveData();
        }

        public void HandleSongJacketDrop(Song song, string[] paths)
        {
            // Only the extension is checked, and the first matching path wins. When no image is
            // among the dropped paths, nothing changes and nothing is saved.
            var imagePath = paths.FirstOrDefault(p => IsImage(p));
            if (imagePath != null)
            {
                song.JacketPath = imagePath;
                SaveData();
            }
        }

        private bool IsMediaFile(string path)
        {
            return IsAudioFile(path) || IsVideoFile(path);
        }

        private bool IsAudioFile(string path)
        {
            // ToLower makes the check case-insensitive, so ".MP3" matches. A path with no
            // extension yields an empty string and is rejected.
            var ext = System.IO.Path.GetExtension(path).ToLower();
            return new[] { ".mp3", ".m4a", ".wav", ".flac", ".aac", ".wma" }.Contains(ext);
        }

        private bool IsVideoFile(string path)
        {
            var ext = System.IO.Path.GetExtension(path).ToLower();
            return new[] { ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".flv", ".webm" }.Contains(ext);
        }

        private bool IsImage(string path)
        {
            var ext = System.IO.Path.GetExtension(path).ToLower();
            return new[] { ".jpg", ".png", ".jpeg", ".bmp", ".gif" }.Contains(ext);
        }

        /// <summary>
        /// While the video window is open, this method only stops the timer and leaves the media
        /// alone. Otherwise CurrentSong is set before Source so IsVideoPlaying updates first, the
        /// media starts, and then CSV playback starts from 0 s. new Uri(string) throws for a
        /// relative path, so FilePath must be absolute.
        /// </summary>
        public async void PlaySong(Song song)
        {
            if (song == null || Player == null) return;

            if (IsVideoWindowOpen)
            {
                _timer?.Stop();
                return;
            }

            CurrentSong = song;
            
            Player.Source = new Uri(song.FilePath);
            Player.Play();

            IsPlaying = true;
            _timer?.Start();

            // CSV再生開始
            await _csvPlaybackEngine.StartPlayback(song, 0);
        }

        private void TogglePlay()
        {
            if (Player == null) return;

            // Pausing leaves the timer running; Timer_Tick does nothing while IsPlaying is false.
            if (IsPlaying)
            {
                Player.Pause();
                IsPlaying = false;
                _csvPlaybackEngine.Pause();
            }
            else
            {
                // This restores the source from CurrentSong when the player has none, then resumes
                // both the media and the CSV engine from where they paused.
                if (CurrentSong != null && Player.Source == null)
                {
                    Player.Source = new Uri(CurrentSong.FilePath);
                }
                Player.Play();
                IsPlaying = true;
                _csvPlaybackEngine.Resume();
                _timer?.Start();
            }
        }

        /// <summary>
        /// The media is rewound before IsPlaying is cleared. The later CurrentPosition = 0 then
        /// also seeks the player and the CSV engine to 0 when the old value differed by more than
        /// 0.1, and only after that is CSV playback stopped and awaited.
        /// </summary>
        private async void StopSong()
        {
            if (Player == null) return;

            Player.Pause();
            Player.Position = TimeSpan.Zero;
            IsPlaying = false;
            CurrentPosition = 0;
            _timer?.Stop();

            // CSV停止・デバイス停止
            await _csvPlaybackEngine.StopPlayback();
        }

        /// <summary>
        /// The list comes from the open album detail first, then from the open playlist detail. If
        /// neither is open, nothing happens. Shuffle draws a uniform index and can pick the current
        /// song again. Without shuffle there is no wraparound: with 4 songs and the current one at
        /// index 3, 3 &lt; 3 is false and playback stays put.
        /// </summary>
        private void PlayNext()
        {
            if (CurrentSong == null) return;

            ObservableCollection<Song>? songsToPlay = null;
            if (IsAlbumDetailVisible && SelectedAlbum != null)
                songsToPlay = SelectedAlbum.Songs;
            else if (IsPlaylistDetailVisible && SelectedPlaylist != null)
                songsToPlay = SelectedPlaylist.Songs;

            if (songsToPlay != null && songsToPlay.Count > 0)
            {
                Song? nextSong = null;

                if (IsShuffleMode)
                {
                    // シャッフル再生
                    int randomIndex = _random.Next(songsToPlay.Count);
                    nextSong = songsToPlay[randomIndex];
                }
                else
                {
                    // 通常の次の曲再生
                    if (songsToPlay.Contains(CurrentSong))
                    {
                        int currentIndex = songsToPlay.IndexOf(CurrentSong);
                        if (currentIndex < songsToPlay.Count - 1)
                        {
                            nextSong = songsToPlay[currentIndex + 1];
                        }
                    }
                }

                if (nextSong != null)
                {
                    // ビデオウィンドウが開いている場合は、ウィンドウ自体を開かずパラメータだけ更新する
                    if (IsVideoWindowOpen)
                    {
                        CurrentSong = nextSong;
                        if (!IsVideoFile(nextSong.FilePath))
                        {
                            IsPlaying = true;
                        }
                        return;
                    }

                    // 次の曲がビデオの場合はウィンドウ制御に任せるため再生をスキップ
                    if (IsVideoFile(nextSong.FilePath))
                    {
                        CurrentSong = nextSong;
                        IsPlaying = true;
                        return;
                    }

                    PlaySong(nextSong);
                }
            }
        }

        /// <summary>
        /// This mirrors PlayNext but steps backward: at index 0 no previous song is chosen. Shuffle
        /// behaves exactly as it does in PlayNext.
        /// </summary>
        private void PlayPrevious()
        {
            if (CurrentSong == null) return;

            ObservableCollection<Song>? songsToPlay = null;
            if (IsAlbumDetailVisible && SelectedAlbum != null)
                songsToPlay = SelectedAlbum.Songs;
            else if (IsPlaylistDetailVisible && SelectedPlaylist != null)
                songsToPlay = SelectedPlaylist.Songs;

            if (songsToPlay != null && songsToPlay.Count > 0)
            {
                Song? prevSong = null;

                if (IsShuffleMode)
                {
                    // シャッフル再生
                    int randomIndex = _random.Next(songsToPlay.Count);
                    prevSong = songsToPlay[randomIndex];
                }
                else
                {
                    // 通常の前の曲再生
                    if (songsToPlay.Contains(CurrentSong))
                    {
                        int currentIndex = songsToPlay.IndexOf(CurrentSong);
                        if (currentIndex > 0)
                        {
                            prevSong = songsToPlay[currentIndex - 1];
                        }
                    }
                }

                if (prevSong != null)
                {
                    // ビデオウィンドウが開いている場合は、ウィンドウ自体を開かずパラメータだけ更新する
                    if (IsVideoWindowOpen)
                    {
                        CurrentSong = prevSong;
                        if (!IsVideoFile(prevSong.FilePath))
                        {
                            IsPlaying = true;
                        }
                        return;
                    }

                    // 前の曲がビデオの場合はウィンドウ制御に任せるため再生をスキップ
                    if (IsVideoFile(prevSong.FilePath))
                    {
                        CurrentSong = prevSong;
                        IsPlaying = true;
                        return;
                    }

                    PlaySong(prevSong);
                }
            }
        }

        /// <summary>
        /// Loop mode takes priority over shuffle and list order and replays the same song. Unlike
        /// PlayNext, this method has no separate branch for an open video window, but PlaySong
        /// itself returns early in that case.
        /// </summary>
        public void OnMediaEnded()
        {
            if (CurrentSong == null) return;

            // ループ再生
            if (IsLoopMode)
            {
                // ビデオの場合はウィンドウ制御に任せるためPlaySongを呼ばない
                if (IsVideoFile(CurrentSong.FilePath))
                {
                    // CurrentSong is set to null and then back to the same song so bound listeners
                    // see two separate changes, before IsPlaying is kept true.
                    var currentSongForLoop = CurrentSong;
                    CurrentSong = null; // Null参照で変更を検知させるトリック
                    CurrentSong = currentSongForLoop;
                    IsPlaying = true; // 再生を維持
                    return;
                }

                PlaySong(CurrentSong);
                return;
            }

            // 単曲ループでない場合は次の曲へ
            ObservableCollection<Song>? songsToPlay = null;
            if (IsAlbumDetailVisible && SelectedAlbum != null)
                songsToPlay = SelectedAlbum.Songs;
            else if (IsPlaylistDetailVisible && SelectedPlaylist != null)
                songsToPlay = SelectedPlaylist.Songs;

            if (songsToPlay != null && songsToPlay.Count > 0)
            {
                Song? nextSong = null;

                if (IsShuffleMode)
                {
                    // シャッフル再生
                    int randomIndex = _random.Next(songsToPlay.Count);
                    nextSong = songsToPlay[randomIndex];
                }
                else
                {
                    // 通常の次の曲再生
                    if (songsToPlay.Contains(CurrentSong))
                    {
                        int currentIndex = songsToPlay.IndexOf(CurrentSong);
                        if (currentIndex < songsToPlay.Count - 1)
                        {
                            nextSong = songsToPlay[currentIndex + 1];
                        }
                    }
                }

                if (nextSong != null)
                {
                    // 次の曲がビデオの場合はウィンドウ制御に任せるため再生をスキップ
                    if (IsVideoFile(nextSong.FilePath))
                    {
                        CurrentSong = nextSong;
                        IsPlaying = true;
                        return;
                    }

                    PlaySong(nextSong);
                }
            }
        }

        /// <summary>
        /// Panel edits write straight into the song's CSV path and format fields. The cache is only
        /// refreshed when the panel closes.
        /// </summary>
        private void OpenCsvPanel(Song song)
        {
            if (song == null) return;
            EditingSong = song;
            IsCsvPanelOpen = true;
        }

        /// <summary>
        /// Rebuilds the song's CsvCacheData from its four path and format pairs before saving.
        /// Without this, playback would keep using the data loaded before the edit.
        /// </summary>
        private void CloseCsvPanel()
        {
            // パネルを閉じる際にCSVデータをプリロード
            if (EditingSong != null)
            {
                EditingSong.CsvCacheData = CsvPlaybackEngine.PreloadCsvData(
                    EditingSong.CsvPath1, EditingSong.CsvFormat1,
                    EditingSong.CsvPath2, EditingSong.CsvFormat2,
                    EditingSong.CsvPath3, EditingSong.CsvFormat3,
                    EditingSong.CsvPath4, EditingSong.CsvFormat4);
            }
            
            IsCsvPanelOpen = false;
            SaveData();
        }

        private void OpenSongSettingsPanel(Song song)
        {
            if (song == null) return;
            EditingSong = song;
            IsSongSettingsPanelOpen = true;
        }

        /// <summary>
        /// Closing this panel saves nothing. The actions taken inside the panel each save on their
        /// own.
        /// </summary>
        private void CloseSongSettingsPanel()
        {
            IsSongSettingsPanelOpen = false;
        }

        private void OpenAlbumEditPanel(Album album)
        {
            if (album == null) return;
            EditingAlbum = album;
            IsAlbumEditPanelOpen = true;
        }

        /// <summary>
        /// The album title may have changed in the panel, so it is copied onto each song's
        /// AlbumTitle before saving. Any remembered sort is then applied again, which saves a
        /// second time.
        /// </summary>
        private void CloseAlbumEditPanel()
        {
            IsAlbumEditPanelOpen = false;
            // 曲のアルバム名を編集後のタイトルに合わせる
            if (EditingAlbum != null)
            {
                foreach (var song in EditingAlbum.Songs)
                {
                    song.AlbumTitle = EditingAlbum.Title;
                }
            }
            SaveData();
            
            // 編集パネル閉じた後に実行済みソートモードを再適用
            if (_currentAlbumSortMode != null)
            {
                SortAlbums(_currentAlbumSortMode);
            }
        }

        private void OpenPlaylistEditPanel(Playlist playlist)
        {
            if (playlist == null) return;
            EditingPlaylist = playlist;
            IsPlaylistEditPanelOpen = true;
        }

        /// <summary>
        /// Any remembered playlist sort is applied again after saving, so a renamed playlist moves
        /// to its sorted place.
        /// </summary>
        private void ClosePlaylistEditPanel()
        {
            IsPlaylistEditPanelOpen = false;
            SaveData();
            
            // 編集パネル閉じた後に実行済みソートモードを再適用
            if (_currentPlaylistSortMode != null)
            {
                SortPlaylists(_currentPlaylistSortMode);
            }
        }

        private void OpenCreatePlaylistPanel()
        {
            // The name is cleared before the panel opens so a name from an earlier attempt does
            // not carry over.
            NewPlaylistName = "";
            IsCreatePlaylistPanelOpen = true;
        }

        private void CloseCreatePlaylistPanel()
        {
            IsCreatePlaylistPanelOpen = false;
        }

        private void ChangeJacket(Song song)
        {
            // A cancelled dialog leaves the jacket unchanged and saves nothing.
            if (song == null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "画像ファイル|*.jpg;*.png;*.jpeg;*.bmp;*.gif" };
            if (dialog.ShowDialog() == true)
            {
                song.JacketPath = dialog.FileName;
                SaveData();
            }
        }

        private void SetAlbumJacketToAll(Album album)
        {
            // An empty album returns before the dialog is shown. Playlist copies of these songs
            // are separate objects and keep their old jacket.
            if (album == null || album.Songs.Count == 0) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "画像ファイル|*.jpg;*.png;*.jpeg;*.bmp;*.gif" };
            if (dialog.ShowDialog() == true)
            {
                foreach (var s in album.Songs)
                {
                    s.JacketPath = dialog.FileName;
                }
                SaveData();
            }
        }

        /// <summary>
        /// Removing the album also removes its songs from AllSongs, but playlist copies of those
        /// songs remain. The detail view is closed only when it was showing this album.
        /// </summary>
        private void DeleteAlbum(Album album)
        {
            if (album == null) return;
            Albums.Remove(album);
            if (SelectedAlbum == album)
            {
                BackToList();
            }
            UpdateAllSongsList();
            IsAlbumEditPanelOpen = false;
            SaveData();
        }

        /// <summary>
        /// Looks up the album that owns the song. A playlist copy belongs to no album, so passing
        /// one changes nothing. When the album becomes empty it is removed, and the detail view
        /// always closes.
        /// </summary>
        private void DeleteSong(Song song)
        {
            if (song == null) return;
            var album = Albums.FirstOrDefault(a => a.Songs.Contains(song));
            if (album != null)
            {
                album.Songs.Remove(song);
                if (album.Songs.Count == 0)
                {
                    Albums.Remove(album);
                    BackToList();
                }
                UpdateAllSongsList();
                IsSongSettingsPanelOpen = false;
                SaveData();
            }
        }

        /// <summary>
        /// Reordering only happens within SelectedAlbum. With 3 songs, moving index 2 down gives 3,
        /// which is not &lt; 3, so nothing moves and nothing is saved.
        /// </summary>
        private void MoveSong(Song song, int direction)
        {
            if (song == null || SelectedAlbum == null) return;
            var songs = SelectedAlbum.Songs;
            int index = songs.IndexOf(song);
            int newIndex = index + direction;
            if (newIndex >= 0 && newIndex < songs.Count)
            {
                songs.Move(index, newIndex);
                SaveData();
            }
        }

        private void MoveSongToAlbum(object parameter)
        {
            // Expects an object[] holding the song followed by the target album. Anything else
            // returns without change.
            if (parameter is not object[] args || args.Length != 2) return;
            if (args[0] is not Song song || args[1] is not Album targetAlbum) return;

            var sourceAlbum = Albums.FirstOrDefault(a => a.Songs.Contains(song));
            if (sourceAlbum == null) return;

            // The song is removed first and then appended. If the target is the source album
            // itself, the song simply moves to the end of it.
            sourceAlbum.Songs.Remove(song);
            song.AlbumTitle = targetAlbum.Title;
            targetAlbum.Songs.Add(song);

            // An album left empty is deleted. BackToList then runs even when a different album was
            // on screen.
            if (sourceAlbum.Songs.Count == 0)
            {
                Albums.Remove(sourceAlbum);
                BackToList(); // 元のアルバムを見ていたなら戻る
            }
            
            UpdateAllSongsList();
            IsSongSettingsPanelOpen = false; // 設定画面は一度閉じる
            SaveData();
        }

        private void CreatePlaylist()
        {
            // Blank or whitespace-only names are ignored and the panel stays open. Duplicate
            // titles are allowed.
            if (string.IsNullOrWhiteSpace(NewPlaylistName)) return;
            var playlist = new Playlist { Title = NewPlaylistName };
            Playlists.Add(playlist);
            CloseCreatePlaylistPanel();
            SaveData();
        }

        private void DeletePlaylist(Playlist playlist)
        {
            // The detail view closes only when it was showing the deleted playlist.
            if (playlist == null) return;
            Playlists.Remove(playlist);
            if (SelectedPlaylist == playlist)
            {
                BackToList();
            }
            IsPlaylistEditPanelOpen = false;
            SaveData();
        }

        /// <summary>
        /// Adds a new Song built from the original's fields, so the playlist entry can be edited
        /// without touching the album copy. CsvCacheData and DisplayIndex are not copied, and
        /// adding the same song twice gives two entries.
        /// </summary>
        private void AddSongToPlaylist(object parameter)
        {
            if (parameter is not object[] args || args.Length != 2) return;
            if (args[0] is not Song song || args[1] is not Playlist playlist) return;

            // 再生情報をコピーして追加
            var newSong = new Song
            {
                Title = song.Title,
                FilePath = song.FilePath,
                AlbumTitle = song.AlbumTitle,
                JacketPath = song.JacketPath,
                CsvPath1 = song.CsvPath1,
                CsvPath2 = song.CsvPath2,
                CsvPath3 = song.CsvPath3,
                CsvPath4 = song.CsvPath4,
                CsvFormat1 = song.CsvFormat1,
                CsvFormat2 = song.CsvFormat2,
                CsvFormat3 = song.CsvFormat3,
                CsvFormat4 = song.CsvFormat4
            };
            playlist.Songs.Add(newSong);
            SaveData();
        }

        /// <summary>
        /// The Song passed in has to be the playlist's own entry; an album's Song is a different
        /// object from its playlist copy.
        /// </summary>
        private void RemoveSongFromPlaylist(object parameter)
        {
            if (parameter is not object[] args || args.Length != 2) return;
            if (args[0] is not Song song || args[1] is not Playlist playlist) return;

            playlist.Songs.Remove(song);
            SaveData();
        }

        /// <summary>
        /// Does nothing while the video window is open or while paused. MaxPosition and
        /// CurrentPosition are written only once the media reports a duration, which it does not do
        /// before the file has opened.
        /// </summary>
        private void Timer_Tick(object? sender, EventArgs e)
        {
            if (IsVideoWindowOpen) return;

            if (Player != null && IsPlaying)
            {
                if (Player.NaturalDuration.HasTimeSpan)
                {
                    MaxPosition = Player.NaturalDuration.TimeSpan.TotalSeconds;
                    // The flag is raised around this write so the CurrentPosition setter does not
                    // seek the player back to the position it just reported.
                    _isUpdatingPosition = true;
                    CurrentPosition = Player.Position.TotalSeconds;
                    _isUpdatingPosition = false;
                }
            }
        }

        private void ToggleShuffleMode()
        {
            IsShuffleMode = !IsShuffleMode;
        }

        private void ToggleLoopMode()
        {
            IsLoopMode = !IsLoopMode;
        }

        // === ソート機能の実装 ===
        private void SortAlbums(string sortType)
        {
            // A null key is ignored. An unknown key is still remembered, and the list is rebuilt
            // in its existing order and saved. "Random" is applied once and then forgotten, so
            // closing the edit panel does not reshuffle.
            if (sortType == null) return;
            _currentAlbumSortMode = sortType;

            // A copy is taken because Albums is cleared before the sorted items are added back.
            var sortedAlbums = Albums.ToList();
            
            switch (sortType)
            {
                case "NameAsc":
                    sortedAlbums = sortedAlbums.OrderBy(a => a.Title).ToList();
                    break;
                case "NameDesc":
                    sortedAlbums = sortedAlbums.OrderByDescending(a => a.Title).ToList();
                    break;
                case "DateAsc":
                    sortedAlbums = sortedAlbums.OrderBy(a => a.LastModified).ToList();
                    break;
                case "DateDesc":
                    sortedAlbums = sortedAlbums.OrderByDescending(a => a.LastModified).ToList();
                    break;
                case "Random":
                    // A fresh random key is drawn for each album, which shuffles the order.
                    sortedAlbums = sortedAlbums.OrderBy(x => _random.Next()).ToList();
                    _currentAlbumSortMode = null; // ランダムは常時適用しない
                    break;
            }
            
            // Clearing and re-adding the albums raises collection change events that the bound
            // list view follows. The new order is what SaveData writes out.
            Albums.Clear();
            foreach (var album in sortedAlbums)
            {
                Albums.Add(album);
            }
            
            SaveData();
        }
        
        private void SortPlaylists(string sortType)
        {
            // Works the same way as SortAlbums, but for Playlists and the remembered playlist sort
            // mode.
            if (sortType == null) return;
            _currentPlaylistSortMode = sortType;

            var sortedPlaylists = Playlists.ToList();
            
            switch (sortType)
            {
                case "NameAsc":
                    sortedPlaylists = sortedPlaylists.OrderBy(p => p.Title).ToList();
                    break;
                case "NameDesc":
                    sortedPlaylists = sortedPlaylists.OrderByDescending(p => p.Title).ToList();
                    break;
                case "DateAsc":
                    sortedPlaylists = sortedPlaylists.OrderBy(p => p.LastModified).ToList();
                    break;
                case "DateDesc":
                    sortedPlaylists = sortedPlaylists.OrderByDescending(p => p.LastModified).ToList();
                    break;
                case "Random":
                    sortedPlaylists = sortedPlaylists.OrderBy(x => _random.Next()).ToList();
                    _currentPlaylistSortMode = null; // ランダムは常時適用しない
                    break;
            }
            
            Playlists.Clear();
            foreach (var playlist in sortedPlaylists)
            {
                Playlists.Add(playlist);
            }
            
            SaveData();
        }

        // === デバイス接続機能 ===
        private void OpenDeviceConnection()
        {
            // Shown as a modal dialog owned by the main window, and given the shared
            // ButtplugManager so a connection made here is the one CSV playback uses.
            var deviceWindow = new DeviceConnectionWindow(ButtplugManager);
            deviceWindow.Owner = System.Windows.Application.Current.MainWindow;
            deviceWindow.ShowDialog();
        }

        /// <summary>
        /// The steps run in order: CSV playback stops first, then the manager disconnects, then it
        /// is told to stop all devices.
        /// </summary>
        public async Task CleanupAsync()
        {
            await _csvPlaybackEngine.StopPlayback();
            await ButtplugManager.DisconnectAsync();
            await ButtplugManager.StopAllDevicesAsync();
        }

        /// <summary>
        /// 動画ウィンドウに再生を渡すときにメインのCSV再生を停止
        /// </summary>
        public Task StopCsvPlaybackAsync() => _csvPlaybackEngine.StopPlayback();

        /// <summary>
        /// Writes full snapshots of both lists each time, so the order in memory is the order that
        /// gets stored.
        /// </summary>
        public void SaveData()
        {
            DataManager.SaveAlbums(Albums.ToList());
            DataManager.SavePlaylists(Playlists.ToList());
        }

        // ==================== トライアル制限関連 ====================

        /// <summary>
        /// トライアル版での曲数制限チェック
        /// </summary>
        private int GetTotalSongCount()
        {
            // Counts only songs held in albums, so playlist copies do not count toward the limit.
            int count = 0;
            foreach (var album in Albums)
            {
                count += album.Songs.Count;
            }
            return count;
        }

        /// <summary>
        /// With 3 songs stored, adding 2 gives 5, which is not over 5, so it is allowed. Adding 3
        /// gives 6, so a message showing the current count of 3 appears and false is returned.
        /// </summary>
        private bool CheckTrialLimit(int additionalSongs = 1)
        {
            int currentCount = GetTotalSongCount();
            int totalCount = currentCount + additionalSongs;

            if (totalCount > TRIAL_MAX_SONGS)
            {
                MessageBox.Show(
                    $"体験版では最大{TRIAL_MAX_SONGS}曲まで登録できます。\n" +
                    $"現在の登録曲数: {currentCount}曲\n\n" +
                    $"完全版では曲数制限がありません。",
                    "体験版制限",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return false;
            }
            return true;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name when none is passed, but every setter here
        /// passes its name explicitly with nameof.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
