/*
 * Code-behind for the main window. It hands the window's media element to the view model, keeps
 * video tracks out of that element by sending them to a separate video window, and turns mouse,
 * drag-and-drop and click events into view-model updates and saves. CurrentSong and IsPlaying
 * changes arrive through PropertyChanged. When the track is a video and no video window is open,
 * the handler stops the main player and CSV playback, zeroes the position and opens the video
 * window. That window's Closed event clears IsVideoWindowOpen and may restart audio. Closing the
 * main window waits for the view model's asynchronous cleanup.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ToyPlayer.ViewModels;
using ToyPlayer.Models;

namespace ToyPlayer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Press point of a drag, in window coordinates from GetPosition(null). The album-song and
        /// playlist-song drag paths share it, and only one press can be in progress at a time.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// True while DragDrop.DoDragDrop runs. DoDragDrop blocks until the drop or cancel, and
        /// this guard keeps MouseMove events raised during that loop from starting a nested drag.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Album song pressed by its handle glyph. It is null when the press landed anywhere else,
        /// which stops SongItem_MouseMove from starting a drag.
        /// </summary>
        private Song _draggedSong;
        /// <summary>
        /// Playlist counterpart of _draggedSong. It travels under the "PlaylistSong" key, so the
        /// album list's drop handler ignores it, and the reverse also holds.
        /// </summary>
        private Song _draggedPlaylistSong;
        /// <summary>
        /// Song waiting for the user to pick a playlist. AddToPlaylist_Click sets it, and each of
        /// the three ways of closing the selection panel clears it.
        /// </summary>
        private Song _pendingSongForPlaylist;
        /// <summary>
        /// The one video window. It is reused while loaded and set back to null in
        /// VideoPlayerWindow_Closed.
        /// </summary>
        private VideoPlayerWindow _videoPlayerWindow;
        private MainViewModel _viewModel;

        public MainWindow()
        {
            // Must run first so that MainPlayer exists before it is handed to the view model
            // below.
            InitializeComponent();
            _viewModel = new MainViewModel();
            DataContext = _viewModel;
            // MediaElementをViewModelに渡す
            _viewModel.Player = MainPlayer;
            
            // CurrentSong変更時の動画再生に対応
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            
            // 体験版メッセージを必ず表示
            ShowTrialVersionMessageAlways();
        }

        /// <summary>
        /// 体験版メッセージを必ず表示
        /// </summary>
        private void ShowTrialVersionMessageAlways()
        {
            // The dialog is modal, so the constructor waits here until it is dismissed, before the
            // window is shown.
            MessageBox.Show(
                "体験版をご利用いただきありがとうございます。\n\n" +
                "体験版では最大5曲まで登録できます。\n" +
                "完全版では曲数制限なしでご利用いただけます。",
                "体験版",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Set by a press on the position slider and cleared on mouse up. PositionSlider_MouseMove
        /// seeks only while it is true.
        /// </summary>
        private bool _isDraggingMainSlider;
        /// <summary>
        /// Set once cleanup has run, so the second Close issued from Window_Closing passes through
        /// instead of being cancelled again.
        /// </summary>
        private bool _isCleanedUp;

        /// <summary>
        /// The close waits for CleanupAsync, so no toy keeps running after the window is gone.
        /// </summary>
        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Second pass, caused by the queued Close below: return without cancelling, so the
            // window actually closes.
            if (_isCleanedUp) return;
            // The first close is cancelled because an async void handler hands control back to WPF
            // at its first await. Without this, the window would close before CleanupAsync
            // finishes.
            e.Cancel = true;
            try
            {
                await _viewModel.CleanupAsync();
            }
            finally
            {
                // Set and the close queued in finally, so the window still closes when
                // CleanupAsync throws.
                _isCleanedUp = true;
                // Closing の処理中は閉じられないため、イベントの後で閉じる
                _ = Dispatcher.BeginInvoke(new Action(Close));
            }
        }

        /// <summary>
        /// Reacts to two view-model properties. Both branches queue the same work: stop the main
        /// player and CSV playback, reset the slider, and open the video window. The second branch
        /// covers a play started when CurrentSong did not change, so the first branch never ran.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
             if (e.PropertyName == nameof(MainViewModel.CurrentSong))
             {
                 var vm = (MainViewModel)sender;
                 if (vm.CurrentSong != null && IsVideoFile(vm.CurrentSong.FilePath))
                 {
                     // Queued at Loaded priority so it runs after the property setter and this
                     // handler return. Later changes made in the same call, such as IsPlaying
                     // right after CurrentSong in SongItem_DoubleClick, are then already applied
                     // when IsVideoWindowOpen is checked.
                     Dispatcher.BeginInvoke(new Action(() =>
                     {
                         // メインウィンドウでは動画を再生しない（VideoPlayerWindowで再生する）
                         // メインウィンドウのMediaElementを停止して音声を聞こえなくする
                         if (!vm.IsVideoWindowOpen)
                         {
                             if (vm.Player != null)
                             {
                                 // Stopping and clearing Source keeps the main element from
                                 // playing the video's sound alongside the video window.
                                 vm.Player.Stop();
                                 vm.Player.Source = null;
                             }
                             // メインのCSV再生も止める（デバイスは動画ウィンドウ側で駆動）
                             _ = vm.StopCsvPlaybackAsync();
                             // Zeroing both values resets the main slider, since the main window
                             // no longer tracks this media.
                             vm.CurrentPosition = 0;
                             vm.MaxPosition = 0;

                             OpenOrUpdateVideoPlayerWindow(vm, vm.CurrentSong);
                         }
                     }), System.Windows.Threading.DispatcherPriority.Loaded);
                 }
             }
             else if (e.PropertyName == nameof(MainViewModel.IsPlaying))
             {
                 var vm = (MainViewModel)sender;
                 // While the video window is open it drives playback, so play and pause changes
                 // are left to it.
                 if (vm.IsVideoWindowOpen) return;

                 // Handles playback started on a video track that was already current, for example
                 // after the video window was closed and play was pressed again.
                 if (vm.IsPlaying && vm.CurrentSong != null && IsVideoFile(vm.CurrentSong.FilePath))
                 {
                      // A single double-click can queue this callback and the CurrentSong one. The
                      // recheck inside means only the first callback to run opens the window.
                      Dispatcher.BeginInvoke(new Action(() =>
                      {
                          // CurrentSong側の処理で既に開いていれば何もしない
                          if (vm.IsVideoWindowOpen) return;
                          if (vm.Player != null)
                          {
                              vm.Player.Stop();
                              vm.Player.Source = null;
                          }
                          // The returned task is discarded, so the window is opened without
                          // waiting for CSV playback to stop.
                          _ = vm.StopCsvPlaybackAsync();
                          vm.CurrentPosition = 0;
                          vm.MaxPosition = 0;
                          OpenOrUpdateVideoPlayerWindow(vm, vm.CurrentSong);
                      }), System.Windows.Threading.DispatcherPriority.Loaded);
                 }
             }
        }

        /// <summary>
        /// Creates a window when none exists or the last one is no longer loaded. Otherwise it
        /// loads the song into the existing window and brings that window to the front.
        /// </summary>
        private void OpenOrUpdateVideoPlayerWindow(MainViewModel vm, Song song)
        {
            // VideoPlayerWindowが開いていない場合のみ新規作成
            if (_videoPlayerWindow == null || !_videoPlayerWindow.IsLoaded)
            {
                // Each new window gets its own Closed subscription, and the handler clears the
                // field. A closed window therefore never gets LoadNewVideo calls.
                _videoPlayerWindow = new VideoPlayerWindow(vm, song);
                _videoPlayerWindow.Closed += VideoPlayerWindow_Closed;
                // Set before Show so that PropertyChanged callbacks queued meanwhile see the
                // window as open and do nothing.
                vm.IsVideoWindowOpen = true;
                _videoPlayerWindow.Show();
            }
            else
            {
                // Reusing the window switches the video without a second window and without
                // another IsVideoWindowOpen change.
                _videoPlayerWindow.LoadNewVideo(song);
                _videoPlayerWindow.Activate();
            }
        }

        /// <summary>
        /// Maps the click's X position linearly onto the slider range and seeks there. Example:
        /// Minimum 0, Maximum 200, ActualWidth 400, click at X 100 gives ratio 0.25 and value 50.
        /// </summary>
        private void PositionSlider_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Slider slider)
            {
                var position = e.GetPosition(slider);
                var ratio = position.X / slider.ActualWidth;
                var value = slider.Minimum + (slider.Maximum - slider.Minimum) * ratio;
                ((MainViewModel)DataContext).CurrentPosition = value;
                slider.Value = value;
                _isDraggingMainSlider = true;
                // Mouse capture keeps MouseMove and MouseUp coming to this slider even when the
                // pointer leaves it during the drag.
                slider.CaptureMouse();
                // Marking the press handled stops later handlers on the route from acting on it.
                e.Handled = true;
            }
        }

        private void PositionSlider_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDraggingMainSlider)
            {
                if (sender is Slider slider)
                {
                    var position = e.GetPosition(slider);
                    // The ratio is clamped to 0..1 so that dragging past either end pins the value
                    // to the ends. Example: width 400, X −30 gives Minimum, and X 450 gives 1.125,
                    // clamped to 1, which gives Maximum.
                    var ratio = Math.Max(0, Math.Min(1, position.X / slider.ActualWidth));
                    var value = slider.Minimum + (slider.Maximum - slider.Minimum) * ratio;
                    slider.Value = value;
                    ((MainViewModel)DataContext).CurrentPosition = value;
                }
            }
        }

        /// <summary>
        /// Commits the slider's last value as the position, releases capture and ends the drag. The
        /// flag is cleared even when the sender is not a slider.
        /// </summary>
        private void PositionSlider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Slider slider)
            {
                if (_isDraggingMainSlider)
                {
                    ((MainViewModel)DataContext).CurrentPosition = slider.Value;
                }
                slider.ReleaseMouseCapture();
            }
            _isDraggingMainSlider = false;
        }

        /// <summary>
        /// Marks the video window closed. If an audio track became current while the video played
        /// and IsPlaying is still true, it starts that track in the main player, whose source may
        /// have been cleared when the video took over.
        /// </summary>
        private void VideoPlayerWindow_Closed(object sender, EventArgs e)
        {
            if (_viewModel != null)
            {
            _viewModel.IsVideoWindowOpen = false;

            // 動画を閉じた時、現在のトラックが音声なら再生を開始
            if (_viewModel.CurrentSong != null && !IsVideoFile(_viewModel.CurrentSong.FilePath))
            {
                if (_viewModel.IsPlaying)
                {
                    _viewModel.PlaySong(_viewModel.CurrentSong);
                }
            }
            }

            // Dropping the reference makes the next open create a new window.
            _videoPlayerWindow = null;
        }

        /// <summary>
        /// Every dropped path is passed on unfiltered; HandleDrop decides what to accept.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            // ウィンドウ全体でのドロップを受け取る
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                ((MainViewModel)DataContext).HandleDrop(files);
            }
        }

        private void SongItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListViewItem item)
            {
                var song = item.Content as Song;
                if (song != null)
                {
                    var viewModel = (MainViewModel)DataContext;

                    // A video is started by setting CurrentSong and then IsPlaying, so the
                    // PropertyChanged handler opens the video window. An audio track instead goes
                    // through PlaySong to the main player.
                    if (IsVideoFile(song.FilePath))
                    {
                        // 動画ファイルの場合は直接設定してから再生
                        viewModel.CurrentSong = song;
                        viewModel.IsPlaying = true;
                    }
                    else
                    {
                        // 音声ファイルの場合は通常の再生
                        viewModel.PlaySong(song);
                    }
                }
            }
        }

        private void OpenVideoPlayer_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (MainViewModel)DataContext;
            // Only opens the window when the current track is a video. With no song or an audio
            // track, the click does nothing.
            if (viewModel.CurrentSong != null && IsVideoFile(viewModel.CurrentSong.FilePath))
            {
                OpenOrUpdateVideoPlayerWindow(viewModel, viewModel.CurrentSong);
            }
        }

        private bool IsVideoFile(string path)
        {
            // Compares the lowercased extension with a fixed list. Example: "Clip.MP4" gives
            // ".mp4", which is true, and "track.mp3" or a name with no extension gives false. A
            // null path makes GetExtension return null and ToLower throw, so callers must pass a
            // non-null path.
            var extension = System.IO.Path.GetExtension(path).ToLower();
            var videoExtensions = new[] { ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".flv", ".webm" };
            return videoExtensions.Contains(extension);
        }

        /// <summary>
        /// End of media is passed to the view model, which decides what plays next.
        /// </summary>
        private void MainPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).OnMediaEnded();
        }

        /// <summary>
        /// Only a press on the handle glyph text arms a drag. Any other press clears _draggedSong,
        /// so clicks that select a row never start a drag.
        /// </summary>
        private void SongItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListViewItem item)
            {
                var dragHandle = e.OriginalSource as FrameworkElement;
                if (dragHandle is TextBlock text && text.Text == "☰")
                {
                    // Window-relative, like the position read in SongItem_MouseMove, so the two
                    // can be subtracted.
                    _dragStartPoint = e.GetPosition(null);
                    _draggedSong = item.Content as Song;
                }
                else
                {
                    _draggedSong = null;
                }
            }
        }

        private void SongItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && _draggedSong != null && !_isDragging)
            {
                Point position = e.GetPosition(null);
                Vector diff = _dragStartPoint - position;

                // The drag starts once either axis passes the system minimum. Example: if both
                // minimums were 4, a move of 3 right and 5 down would start it through the Y test
                // alone.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    _isDragging = true;
                    DataObject dragData = new DataObject("Song", _draggedSong);
                    // Blocks until the drop finishes or is cancelled. The two fields below are
                    // reset whatever the result.
                    DragDrop.DoDragDrop(sender as DependencyObject, dragData, DragDropEffects.Move);
                    _isDragging = false;
                    _draggedSong = null;
                }
            }
        }

        private void SongItem_DragOver(object sender, DragEventArgs e)
        {
            // Only album-song drags, under the "Song" key, show a move cursor. File drops and
            // playlist-song drags are refused here.
            if (e.Data.GetDataPresent("Song"))
            {
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Reorders within SelectedAlbum.Songs. Dropping a song on itself, or when either song is
        /// missing from that list (IndexOf gives −1), changes nothing and saves nothing. Example:
        /// in [A,B,C,D], dropping A on C gives oldIndex 0 and newIndex 2.
        /// </summary>
        private void SongItem_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("Song"))
            {
                var item = sender as ListViewItem;
                if (item != null)
                {
                    var draggedSong = e.Data.GetData("Song") as Song;
                    var targetSong = item.Content as Song;

                    if (draggedSong != null && targetSong != null && draggedSong != targetSong)
                    {
                        var viewModel = (MainViewModel)DataContext;
                        if (viewModel.SelectedAlbum != null)
                        {
                            var songs = viewModel.SelectedAlbum.Songs;
                            int oldIndex = songs.IndexOf(draggedSong);
                            int newIndex = songs.IndexOf(targetSong);

                            if (oldIndex >= 0 && newIndex >= 0)
                            {
                                songs.Move(oldIndex, newIndex);
                                // Saved only after an actual move, so drops that change nothing do
                                // not write data.
                                viewModel.SaveData();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Allows a copy for any file drop. The image type is checked only at drop time, by the
        /// drop handlers.
        /// </summary>
        private void Jacket_PreviewDragOver(object sender, DragEventArgs e)
        {
            // ジャケット画像ドロップ時のイベント処理
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void SongJacket_Drop(object sender, DragEventArgs e)
        {
            var border = sender as System.Windows.Controls.Border;
            if (border != null)
            {
                // The target song comes from the border's Tag, not from the selection. All dropped
                // paths go to HandleSongJacketDrop, which does its own filtering.
                var song = border.Tag as Song;
                if (song != null && e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    ((MainViewModel)DataContext).HandleSongJacketDrop(song, files);
                }
            }
        }

        private void AlbumJacket_Drop(object sender, DragEventArgs e)
        {
            // アルバムのジャケット画像を更新（収録曲すべて）
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var viewModel = (MainViewModel)DataContext;
                if (viewModel.SelectedAlbum != null)
                {
                    var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    // Takes the first path ending in .jpg, .png or .jpeg, in any letter case.
                    // Example: ["a.txt","B.PNG","c.jpg"] gives "B.PNG". If there is no image,
                    // nothing changes.
                    var imageFile = files.FirstOrDefault(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || 
                                                             f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || 
                                                             f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase));
                    if (imageFile != null)
                    {
                        // アルバム内のすべての曲のジャケットを更新
                        foreach (var song in viewModel.SelectedAlbum.Songs)
                        {
                            // Every song in the album gets the same path, then one SaveData stores
                            // them all.
                            song.JacketPath = imageFile;
                        }
                        viewModel.SaveData();
                    }
                }
            }
        }

        private void AlbumGridJacket_Drop(object sender, DragEventArgs e)
        {
            // アルバム一覧のジャケット画像ドロップ時の処理
            var button = sender as Button;
            if (button != null)
            {
                // Uses the album bound to the button's Tag, so any album in the grid can be
                // changed, not just SelectedAlbum.
                var album = button.Tag as Album;
                if (album != null)
                {
                    // ファイルドロップの場合 - 画像ファイルかチェック
                    if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    {
                        var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                        var imageFile = files.FirstOrDefault(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || 
                                                                 f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || 
                                                                 f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase));
                        if (imageFile != null)
                        {
                            // アルバム内のすべての曲のジャケットを更新
                            foreach (var song in album.Songs)
                            {
                                song.JacketPath = imageFile;
                            }
                            ((MainViewModel)DataContext).SaveData();
                        }
                    }
                    // Marked handled even when no image was found, so the drop goes no further
                    // along the route.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// First step of a two-step add: it remembers the song and shows the playlist picker.
        /// PlaylistSelectionItem_Click completes the add.
        /// </summary>
        private void AddToPlaylist_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                var song = button.Tag as Song;
                if (song != null)
                {
                    _pendingSongForPlaylist = song;
                    PlaylistSelectionPanel.Visibility = Visibility.Visible;
                }
            }
        }

        private void PlaylistSelectionItem_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                var playlist = button.Tag as Playlist;
                // Does nothing unless a song is pending, so the panel stays open and nothing is
                // added without one.
                if (playlist != null && _pendingSongForPlaylist != null)
                {
                    ((MainViewModel)DataContext).AddSongToPlaylistCommand.Execute(new object[] { _pendingSongForPlaylist, playlist });
                    PlaylistSelectionPanel.Visibility = Visibility.Collapsed;
                    _pendingSongForPlaylist = null;
                }
            }
        }

        private void ClosePlaylistSelection_Click(object sender, RoutedEventArgs e)
        {
            PlaylistSelectionPanel.Visibility = Visibility.Collapsed;
            _pendingSongForPlaylist = null;
        }

        private void PlaylistSelection_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 画面外（背景）をクリックしたら閉じる
            if (e.Source == sender)
            {
                PlaylistSelectionPanel.Visibility = Visibility.Collapsed;
                _pendingSongForPlaylist = null;
            }
        }

        private void RemoveFromPlaylist_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                var song = button.Tag as Song;
                if (song != null)
                {
                    var viewModel = (MainViewModel)DataContext;
                    // Removes from the selected playlist only. With no playlist selected, the
                    // click does nothing.
                    if (viewModel.SelectedPlaylist != null)
                    {
                        viewModel.RemoveSongFromPlaylistCommand.Execute(new object[] { song, viewModel.SelectedPlaylist });
                    }
                }
            }
        }

        private void MoveToAlbumButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                var song = button.Tag as Song;
                if (song != null)
                {
                    // DataContextから現在選択されているアルバムを取得
                    var selectedAlbum = button.DataContext as Album;
                    if (selectedAlbum != null)
                    {
                        var viewModel = (MainViewModel)DataContext;
                        viewModel.MoveSongToAlbumCommand.Execute(new object[] { song, selectedAlbum });
                        viewModel.CloseSongSettingsPanelCommand.Execute(null);
                    }
                }
            }
        }

        // Overlay clicked - close settings panel if clicked outside
        private void Overlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Closes only the first open panel in this order: CSV, album edit, song settings,
            // playlist edit, create playlist. With several open, each background click closes one
            // more.
            if (e.Source == sender)
            {
                var viewModel = (MainViewModel)DataContext;
                if (viewModel.IsCsvPanelOpen)
                {
                    viewModel.CloseCsvPanelCommand.Execute(null);
                }
                else if (viewModel.IsAlbumEditPanelOpen)
                {
                    viewModel.CloseAlbumEditPanelCommand.Execute(null);
                }
                else if (viewModel.IsSongSettingsPanelOpen)
                {
                    viewModel.CloseSongSettingsPanelCommand.Execute(null);
                }
                else if (viewModel.IsPlaylistEditPanelOpen)
                {
                    viewModel.ClosePlaylistEditPanelCommand.Execute(null);
                }
                else if (viewModel.IsCreatePlaylistPanelOpen)
                {
                    viewModel.CloseCreatePlaylistPanelCommand.Execute(null);
                }
            }
        }

        // Panel clicked - prevent closing
        private void Panel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled stops it from bubbling further to ancestor handlers.
            e.Handled = true;
        }

        // ドラッグオーバー用の汎用イベント
        private void TextBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Handled on the tunnelling preview pass, so the copy effect is set before the text
            // box's own drag handling sees the event.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        // CSV入力欄へのドロップ
        private void CsvPath1_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Takes the first .csv or .funscript path in any letter case. Example:
                // ["x.txt","a.FUNSCRIPT","b.csv"] gives "a.FUNSCRIPT". If neither type is present,
                // the box is left unchanged.
                var csvFile = files.FirstOrDefault(f =>
                    f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".funscript", StringComparison.OrdinalIgnoreCase));
                if (csvFile != null)
                {
                    CsvPath1Box.Text = csvFile;

                    // funscriptファイルの場合、フォーマット形式を自動的に.funscriptに設定
                    if (csvFile.EndsWith(".funscript", StringComparison.OrdinalIgnoreCase))
                    {
                        var vm = (MainViewModel)DataContext;
                        if (vm.EditingSong != null)
                        {
                            // The format is set on EditingSong only when a song is being edited.
                            // The path text is set either way.
                            vm.EditingSong.CsvFormat1 = Models.CsvFormatType.Funscript;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Slot 2 copy of CsvPath1_Drop: it fills CsvPath2Box and sets CsvFormat2 for .funscript
        /// files.
        /// </summary>
        private void CsvPath2_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var csvFile = files.FirstOrDefault(f =>
                    f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".funscript", StringComparison.OrdinalIgnoreCase));
                if (csvFile != null)
                {
                    CsvPath2Box.Text = csvFile;

                    // funscriptファイルの場合、フォーマット形式を自動的に.funscriptに設定
                    if (csvFile.EndsWith(".funscript", StringComparison.OrdinalIgnoreCase))
                    {
                        var vm = (MainViewModel)DataContext;
                        if (vm.EditingSong != null)
                        {
                            vm.EditingSong.CsvFormat2 = Models.CsvFormatType.Funscript;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Slot 3 copy of CsvPath1_Drop: it fills CsvPath3Box and sets CsvFormat3 for .funscript
        /// files.
        /// </summary>
        private void CsvPath3_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var csvFile = files.FirstOrDefault(f =>
                    f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".funscript", StringComparison.OrdinalIgnoreCase));
                if (csvFile != null)
                {
                    CsvPath3Box.Text = csvFile;

                    // funscriptファイルの場合、フォーマット形式を自動的に.funscriptに設定
                    if (csvFile.EndsWith(".funscript", StringComparison.OrdinalIgnoreCase))
                    {
                        var vm = (MainViewModel)DataContext;
                        if (vm.EditingSong != null)
                        {
                            vm.EditingSong.CsvFormat3 = Models.CsvFormatType.Funscript;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Slot 4 copy of CsvPath1_Drop: it fills CsvPath4Box and sets CsvFormat4 for .funscript
        /// files.
        /// </summary>
        private void CsvPath4_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var csvFile = files.FirstOrDefault(f =>
                    f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".funscript", StringComparison.OrdinalIgnoreCase));
                if (csvFile != null)
                {
                    CsvPath4Box.Text = csvFile;

                    // funscriptファイルの場合、フォーマット形式を自動的に.funscriptに設定
                    if (csvFile.EndsWith(".funscript", StringComparison.OrdinalIgnoreCase))
                    {
                        var vm = (MainViewModel)DataContext;
                        if (vm.EditingSong != null)
                        {
                            vm.EditingSong.CsvFormat4 = Models.CsvFormatType.Funscript;
                        }
                    }
                }
            }
        }

        // ===== プレイリスト楽曲のドラッグ＆ドロップ並び替え用イベント =====

        private void PlaylistSongItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same handle-only arming as the album list, but for playlist rows and
            // _draggedPlaylistSong. It shares _dragStartPoint with the album path.
            if (sender is ListViewItem item)
            {
                var dragHandle = e.OriginalSource as FrameworkElement;
                if (dragHandle is TextBlock text && text.Text == "☰")
                {
                    _dragStartPoint = e.GetPosition(null);
                    _draggedPlaylistSong = item.Content as Song;
                }
                else
                {
                    _draggedPlaylistSong = null;
                }
            }
        }

        private void PlaylistSongItem_MouseMove(object sender, MouseEventArgs e)
        {
            // Shares _isDragging with the album path, so no drag of either kind starts while
            // another is in progress.
            if (e.LeftButton == MouseButtonState.Pressed && _draggedPlaylistSong != null && !_isDragging)
            {
                Point position = e.GetPosition(null);
                Vector diff = _dragStartPoint - position;

                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    _isDragging = true;
                    // A separate data key keeps playlist rows and album rows from accepting each
                    // other's drags.
                    DataObject dragData = new DataObject("PlaylistSong", _draggedPlaylistSong);
                    DragDrop.DoDragDrop(sender as DependencyObject, dragData, DragDropEffects.Move);
                    _isDragging = false;
                    _draggedPlaylistSong = null;
                }
            }
        }

        private void PlaylistSongItem_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("PlaylistSong"))
            {
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Reorders within SelectedPlaylist.Songs under the same rules as the album drop. Example:
        /// in [A,B,C,D], dropping D on B gives oldIndex 3 and newIndex 1. A song not found in the
        /// list stops the move and the save.
        /// </summary>
        private void PlaylistSongItem_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("PlaylistSong"))
            {
                var item = sender as ListViewItem;
                if (item != null)
                {
                    var draggedSong = e.Data.GetData("PlaylistSong") as Song;
                    var targetSong = item.Content as Song;

                    if (draggedSong != null && targetSong != null && draggedSong != targetSong)
                    {
                        var viewModel = (MainViewModel)DataContext;
                        if (viewModel.SelectedPlaylist != null)
                        {
                            var songs = viewModel.SelectedPlaylist.Songs;
                            int oldIndex = songs.IndexOf(draggedSong);
                            int newIndex = songs.IndexOf(targetSong);

                            if (oldIndex >= 0 && newIndex >= 0)
                            {
                                songs.Move(oldIndex, newIndex);
                                viewModel.SaveData();
                            }
                        }
                    }
                }
            }
        }

        // スクロールビューアのマウスホイール処理（設定パネル等で使用）
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = sender as System.Windows.Controls.ScrollViewer;
            if (scrollViewer != null)
            {
                // Scrolls by the raw wheel delta. Example: offset 300 and one notch up (Delta
                // +120) gives 180. Marking it handled keeps inner controls from scrolling as well.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }
    }
}
