/*
 * Plays one song's video file in a LibVLC player inside a WPF window. The window adds a seek
 * slider, keyboard shortcuts, fullscreen toggling and a popup control bar that hides after idle
 * time. LibVLC events arrive off the UI thread and are marshalled through the Dispatcher to update
 * buttons, the slider and the shared view model. Every seek, pause and resume made here is
 * mirrored to a CSV playback engine so it stays aligned with the video. The view model picks the
 * next song; this window reloads only when that song is a video and closes otherwise. Closing
 * takes two steps: CloseWindow marks the window as closing and posts PerformClose, which sets a
 * force flag so the Closing handlers let the close through and release the player, LibVLC and the
 * engine.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using ToyPlayer.Models;
using ToyPlayer.Services;
using ToyPlayer.ViewModels;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace ToyPlayer;

/// <summary>
/// VideoPlayerWindow.xaml の相互作用ロジック
/// </summary>
public partial class VideoPlayerWindow : Window
{
    private MainViewModel _viewModel;
    private LibVLC _libVLC;
    private MediaPlayer _mediaPlayer;
    private DispatcherTimer _timer;
    private DispatcherTimer _hideControlsTimer;
    private DispatcherTimer _hideCursorTimer;
    private DispatcherTimer _mousePollingTimer;
    private DispatcherTimer _popupUpdateTimer;
    /// <summary>
    /// Set while TimeChanged writes the slider, so ValueChanged can tell these programmatic updates
    /// from user drags.
    /// </summary>
    private bool _isUpdatingSlider;
    /// <summary>
    /// True from a mouse press on the slider until release. While it is set, TimeChanged leaves the
    /// slider and time text alone and MouseMove seeks live.
    /// </summary>
    private bool _isDraggingSlider;
    /// <summary>
    /// The song this window shows. Previous, Next and EndReached compare the view model's
    /// CurrentSong against it by reference to detect a change.
    /// </summary>
    private Song _currentSong;
    private bool _isFullscreen;
    /// <summary>
    /// Window state and style saved by EnterFullscreen and restored by ExitFullscreen.
    /// </summary>
    private WindowState _previousWindowState;
    private WindowStyle _previousWindowStyle;
    /// <summary>
    /// Set by CloseWindow and never cleared. Event handlers and deferred callbacks check it so
    /// nothing updates the UI or player after shutdown starts.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Guards LoadNewVideo against re-entry and makes EndReached ignore the end of a video that is
    /// being replaced.
    /// </summary>
    private bool _isLoadingNewVideo;
    /// <summary>
    /// OnClosing cancels any close unless this is true. It is set only by PerformClose and by a
    /// failed LibVLC start-up in Window_Loaded.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Receives the seeks, pauses and resumes made in this window so its CSV-driven output follows
    /// the video position.
    /// </summary>
    private CsvPlaybackEngine _csvPlaybackEngine;
    /// <summary>
    /// Win32 call that fills a POINT with the cursor position in screen coordinates and returns
    /// false on failure.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    /// <summary>
    /// Cursor position from the previous poll, compared on each poll to detect movement.
    /// </summary>
    private POINT _lastMousePosition;

    /// <summary>
    /// Sets up state and timers only. LibVLC and the player are created later in Window_Loaded, so
    /// _mediaPlayer stays null until then and the handlers check for that.
    /// </summary>
    public VideoPlayerWindow(MainViewModel viewModel, Song song)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _currentSong = song;
        _csvPlaybackEngine = new CsvPlaybackEngine(viewModel.ButtplugManager);
        UpdateSongInfo(song);

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _timer.Tick += Timer_Tick;

        // Both hide timers are one-shot countdowns. Each Tick handler stops its own timer, and
        // every user activity restarts both with Stop then Start. The controls therefore hide 3 s
        // and the cursor 2 s after the last input.
        _hideControlsTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        _hideControlsTimer.Tick += HideControlsTimer_Tick;

        _hideCursorTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _hideCursorTimer.Tick += HideCursorTimer_Tick;

        // Polls the cursor every 100 ms from construction onward, so movement is noticed even when
        // the window receives no MouseMove event.
        _mousePollingTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _mousePollingTimer.Tick += MousePollingTimer_Tick;
        _mousePollingTimer.Start();

        // Re-anchors the control popup every 50 ms while it is open.
        _popupUpdateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _popupUpdateTimer.Tick += PopupUpdateTimer_Tick;
        _popupUpdateTimer.Start();

        // Seeds the last position so the first poll does not count as movement and show the
        // controls.
        GetCursorPos(out _lastMousePosition);
    }

    private void UpdateSongInfo(Song song)
    {
        Title = "Video Player - " + song.Title;
    }

    /// <summary>
    /// Creates LibVLC once the window exists and attaches the player to the VideoView. It
    /// subscribes to the player's events before LoadVideo starts playback, so the first Playing and
    /// TimeChanged events reach the handlers.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Core.Initialize loads the native LibVLC libraries and must run before any LibVLC
            // object is constructed.
            Core.Initialize();

            _libVLC = new LibVLC();
            _mediaPlayer = new MediaPlayer(_libVLC);

            VideoView.MediaPlayer = _mediaPlayer;

            _mediaPlayer.Playing += MediaPlayer_Playing;
            _mediaPlayer.Paused += MediaPlayer_Paused;
            _mediaPlayer.Stopped += MediaPlayer_Stopped;
            _mediaPlayer.EndReached += MediaPlayer_EndReached;
            _mediaPlayer.EncounteredError += MediaPlayer_EncounteredError;
            _mediaPlayer.TimeChanged += MediaPlayer_TimeChanged;

            LoadVideo(_currentSong);

            UpdateToggleButtons();

            UpdatePopupPosition();
        }
        catch (Exception ex)
        {
            MessageBox.Show("LibVLCの初期化に失敗しました:\n" + ex.Message + "\n\nLibVLCSharpとVideoLAN.LibVLC.Windowsがインストールされているか確認してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            // Sets _forceClose directly so OnClosing lets this Close through instead of cancelling
            // it and re-posting it.
            _forceClose = true;
            Close();
        }
    }

    /// <summary>
    /// Closes the popup and reopens it at Loaded priority, after layout for the new size or
    /// location has run, so the popup is placed against the updated layout. A popup that was closed
    /// stays closed.
    /// </summary>
    private void UpdatePopupPosition()
    {
        if (ControlsPopup == null)
            return;

        bool wasOpen = ControlsPopup.IsOpen;
        ControlsPopup.IsOpen = false;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The window may have begun closing while the reopen was queued.
            if (wasOpen && !_isClosing)
            {
                ControlsPopup.IsOpen = true;
            }
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// While the popup is open, pins it to the bottom of MainGrid. For example, a 720-high grid and
    /// an 80-high panel give a vertical offset of 640.
    /// </summary>
    private void PopupUpdateTimer_Tick(object sender, EventArgs e)
    {
        if (ControlsPopup == null || MainGrid == null || _isClosing)
            return;

        if (ControlsPopup.IsOpen)
        {
            ControlsPopup.VerticalOffset = MainGrid.ActualHeight - ControlsPanel.Height;

            // Clearing and restoring PlacementTarget makes the popup recompute its screen position
            // from the new offset and the window's current location.
            var placementTarget = ControlsPopup.PlacementTarget;
            ControlsPopup.PlacementTarget = null;
            ControlsPopup.PlacementTarget = placementTarget;
        }
    }

    private void Window_LocationChanged(object sender, EventArgs e)
    {
        UpdatePopupPosition();
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdatePopupPosition();
    }

    /// <summary>
    /// Highlights each mode button with a solid brush when its view-model mode is on and clears it
    /// otherwise. It is called after load and after each toggle so the buttons follow the modes.
    /// </summary>
    private void UpdateToggleButtons()
    {
        if (_viewModel == null)
        {
            return;
        }

        ShuffleButton.Background = _viewModel.IsShuffleMode ? new SolidColorBrush(Color.FromRgb(29, 185, 84)) : Brushes.Transparent;
        LoopButton.Background = _viewModel.IsLoopMode ? new SolidColorBrush(Color.FromRgb(29, 185, 84)) : Brushes.Transparent;
    }

    private void Shuffle_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.ToggleShuffleModeCommand.Execute(null);
            UpdateToggleButtons();
        }
    }

    private void Loop_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.ToggleLoopModeCommand.Execute(null);
            UpdateToggleButtons();
        }
    }

    /// <summary>
    /// Switches this window to another song. It records the song here and in the view model at
    /// once, then defers the actual load to a posted Dispatcher call. Calls that arrive while a
    /// load is pending, or after closing began, are dropped.
    /// </summary>
    public void LoadNewVideo(Song song, double startPosition = 0.0)
    {
        if (_isClosing || _isLoadingNewVideo)
            return;

        _isLoadingNewVideo = true;

        _currentSong = song;
        UpdateSongInfo(song);

        if (_viewModel != null)
        {
            _viewModel.CurrentSong = song;
        }

        // The finally block clears _isLoadingNewVideo when LoadVideo returns to this callback.
        // Because LoadVideo is async void, that happens at its first incomplete await, not when
        // playback has fully started.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                LoadVideo(song, startPosition);
            }
            finally
            {
                _isLoadingNewVideo = false;
            }
        }), DispatcherPriority.Normal);
    }

    /// <summary>
    /// Replaces the current media with the song's file and starts both the player and the CSV
    /// engine. For a non-zero start position it also seeks once the media length is known. A
    /// missing file closes the window; any other failure shows a message and leaves the window
    /// open.
    /// </summary>
    private async void LoadVideo(Song song, double startPosition = 0.0)
    {
        if (_isClosing)
        {
            return;
        }

        try
        {
            if (!File.Exists(song.FilePath))
            {
                MessageBox.Show("ファイルが見つかりません:\n" + song.FilePath, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                CloseWindow();
                return;
            }

            // Stops playback, detaches the old media from the player and disposes it before the
            // new media is created.
            if (_mediaPlayer != null && _mediaPlayer.Media != null)
            {
                _mediaPlayer.Stop();

                Media oldMedia = _mediaPlayer.Media;
                _mediaPlayer.Media = null;
                oldMedia?.Dispose();

                Thread.Sleep(200);
            }

            // Only a fresh start resets the shared position. A load with a start position keeps
            // the view model's last values until TimeChanged overwrites them.
            if (_viewModel != null && startPosition == 0.0)
            {
                _viewModel.CurrentPosition = 0.0;
                _viewModel.MaxPosition = 0.0;
            }

            Media media = new Media(_libVLC, song.FilePath, FromType.FromPath);
            _mediaPlayer.Media = media;
            // プレーヤーが自身の参照を持つため、こちらの参照は解放する
            media.Dispose();
            _mediaPlayer.Play();

            if (_csvPlaybackEngine != null)
            {
                // The engine starts from the same start position as the video, given in seconds.
                await _csvPlaybackEngine.StartPlayback(song, startPosition);
            }

            // The seek waits for a positive Length: a 500 ms timer checks for it, seeks once, then
            // stops itself.
            if (startPosition > 0.0)
            {
                DispatcherTimer setPositionTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                setPositionTimer.Tick += delegate
                {
                    // 長さが分かる前に閉じた場合も止める
                    if (_isClosing)
                    {
                        setPositionTimer.Stop();
                    }
                    else if (_mediaPlayer != null && _mediaPlayer.Length > 0)
                    {
                        // Converts seconds to milliseconds and clamps to the length. A start of
                        // 90.5 gives 90500 ms, and for a 60000 ms video the seek goes to 60000.
                        long targetMs = (long)(startPosition * 1000.0);
                        _mediaPlayer.Time = Math.Min(targetMs, _mediaPlayer.Length);
                        setPositionTimer.Stop();
                    }
                };
                setPositionTimer.Start();
            }

            _timer.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show("動画の読み込みに失敗しました:\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// LibVLC raises its events on its own threads, so each player handler moves UI and view-model
    /// changes onto the Dispatcher.
    /// </summary>
    private void MediaPlayer_Playing(object sender, EventArgs e)
    {
        if (_isClosing)
            return;

        Dispatcher.Invoke(delegate
        {
            PlayPauseButton.Content = "⏸";
            if (_viewModel != null)
            {
                if (!_viewModel.IsPlaying)
                {
                    _viewModel.IsPlaying = true;
                }
            }
        });
    }

    private void MediaPlayer_Paused(object sender, EventArgs e)
    {
        if (_isClosing)
            return;

        Dispatcher.Invoke(delegate
        {
            PlayPauseButton.Content = "▶";
            if (_viewModel != null)
            {
                _viewModel.IsPlaying = false;
            }
        });
        // Pauses the CSV engine as well, so a pause reported by the player keeps the engine in
        // step.
        _csvPlaybackEngine?.Pause();
    }

    /// <summary>
    /// Updates the button and view-model state only. Unlike Paused, it does not touch the CSV
    /// engine.
    /// </summary>
    private void MediaPlayer_Stopped(object sender, EventArgs e)
    {
        if (_isClosing)
            return;

        Dispatcher.Invoke(delegate
        {
            PlayPauseButton.Content = "▶";
            if (_viewModel != null)
            {
                _viewModel.IsPlaying = false;
            }
        });
    }

    /// <summary>
    /// Decides what follows the end of a video. In loop mode it restarts the same media and rewinds
    /// the CSV engine to 0. Otherwise it asks the view model for the next song and reloads if that
    /// song is a different video file. It closes the window if the song is not a video, did not
    /// change, or anything throws.
    /// </summary>
    private void MediaPlayer_EndReached(object sender, EventArgs e)
    {
        if (_isClosing || _isLoadingNewVideo)
            return;

        // The work runs on a pool thread, off the LibVLC event thread, and reaches the UI only
        // through Dispatcher.Invoke calls.
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                if (_viewModel == null || _isClosing)
                    return;

                if (_viewModel.IsLoopMode)
                {
                    Dispatcher.Invoke(delegate
                    {
                        if (_mediaPlayer != null)
                        {
                            _mediaPlayer.Stop();
                            Thread.Sleep(100);
                            _mediaPlayer.Play();
                            _csvPlaybackEngine?.Seek(0.0);
                        }
                    });
                }
                else
                {
                    // Captured before the command runs so a change of song can be detected by
                    // reference afterwards.
                    Song currentSongRef = _currentSong;
                    Dispatcher.Invoke(delegate
                    {
                        _viewModel.PlayNextCommand.Execute(null);
                    });

                    Thread.Sleep(150);

                    // A null or unchanged CurrentSong ends in CloseWindow, as does a next song
                    // that is not a video.
                    if (_viewModel.CurrentSong != null && _viewModel.CurrentSong != currentSongRef)
                    {
                        if (IsVideoFile(_viewModel.CurrentSong.FilePath))
                        {
                            Dispatcher.Invoke(delegate
                            {
                                LoadNewVideo(_viewModel.CurrentSong);
                            });
                        }
                        else
                        {
                            Dispatcher.Invoke(delegate
                            {
                                CloseWindow();
                            });
                        }
                    }
                    else
                    {
                        Dispatcher.Invoke(delegate
                        {
                            CloseWindow();
                        });
                    }
                }
            }
            catch (Exception)
            {
                Dispatcher.Invoke(delegate
                {
                    CloseWindow();
                });
            }
        });
    }

    /// <summary>
    /// Matches the lowercased extension against a fixed list. "Clip.MKV" gives ".mkv" and matches;
    /// a path without an extension gives an empty string and does not match.
    /// </summary>
    private bool IsVideoFile(string path)
    {
        string[] videoExtensions = new[] { ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".flv", ".webm" };
        string extension = Path.GetExtension(path).ToLower();
        return videoExtensions.Contains(extension);
    }

    /// <summary>
    /// Any playback error reported by LibVLC shows a message and then closes the window.
    /// </summary>
    private void MediaPlayer_EncounteredError(object sender, EventArgs e)
    {
        if (_isClosing)
            return;

        Dispatcher.Invoke(delegate
        {
            MessageBox.Show("動画の再生中にエラーが発生しました。\nファイルが破損しているか、対応していない形式の可能性があります。", "再生エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            CloseWindow();
        });
    }

    private void MediaPlayer_TimeChanged(object sender, MediaPlayerTimeChangedEventArgs e)
    {
        if (_mediaPlayer == null || _isClosing)
            return;

        // Posted, not invoked: Stop on the UI thread waits for this LibVLC thread, so a blocking
        // Invoke here would deadlock. The player may be gone by the time the update runs.
        Dispatcher.BeginInvoke(new Action(delegate
        {
            if (_mediaPlayer == null)
                return;

            // Skipped while dragging so the user's slider position and preview time are not
            // overwritten.
            if (!_isDraggingSlider)
            {
                long length = _mediaPlayer.Length;
                long time = _mediaPlayer.Time;
                if (length > 0)
                {
                    _isUpdatingSlider = true;
                    // The slider runs from 0 to 100: 30000 ms into a 120000 ms video gives 25.
                    PositionSlider.Value = (double)time / length * 100.0;
                    CurrentTimeText.Text = FormatTime(TimeSpan.FromMilliseconds(time));
                    DurationText.Text = FormatTime(TimeSpan.FromMilliseconds(length));
                    _isUpdatingSlider = false;

                    // The view model receives seconds, and only while it records this window as
                    // open.
                    if (_viewModel != null && _viewModel.IsVideoWindowOpen)
                    {
                        _viewModel.CurrentPosition = time / 1000.0;
                        _viewModel.MaxPosition = length / 1000.0;
                    }
                }
            }
        }));
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
    }

    private void HideControlsTimer_Tick(object sender, EventArgs e)
    {
        HideControls();
        _hideControlsTimer.Stop();
    }

    private void HideCursorTimer_Tick(object sender, EventArgs e)
    {
        Cursor = Cursors.None;
        _hideCursorTimer.Stop();
    }

    /// <summary>
    /// Any change in screen position counts as activity: it shows the controls and cursor and
    /// restarts both hide countdowns.
    /// </summary>
    private void MousePollingTimer_Tick(object sender, EventArgs e)
    {
        if (!GetCursorPos(out POINT currentPos))
            return;

        if (currentPos.X != _lastMousePosition.X || currentPos.Y != _lastMousePosition.Y)
        {
            _lastMousePosition = currentPos;

            ShowControls();
            Cursor = Cursors.Arrow;

            _hideControlsTimer.Stop();
            _hideControlsTimer.Start();
            _hideCursorTimer.Stop();
            _hideCursorTimer.Start();
        }
    }

    /// <summary>
    /// ShowControls and HideControls change the popup and the cursor together. The cursor timer can
    /// still hide the cursor on its own earlier.
    /// </summary>
    private void ShowControls()
    {
        if (ControlsPopup != null)
        {
            ControlsPopup.IsOpen = true;
        }
        Cursor = Cursors.Arrow;
    }

    private void HideControls()
    {
        if (ControlsPopup != null)
        {
            ControlsPopup.IsOpen = false;
        }
        Cursor = Cursors.None;
    }

    /// <summary>
    /// Shows hours only from one hour upward: 3725 s gives "01:02:05" and 125 s gives "02:05".
    /// Hours come from TotalHours, so 26 hours shows as 26 rather than the Hours component 2.
    /// </summary>
    private string FormatTime(TimeSpan time)
    {
        if (time.TotalHours >= 1.0)
        {
            return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
        }
        return $"{(int)time.TotalMinutes:00}:{time.Seconds:00}";
    }

    /// <summary>
    /// A press seeks straight to the clicked point, then captures the mouse so MouseMove keeps
    /// seeking while the button is held. For example, X=150 on a 600-wide slider gives a ratio of
    /// 0.25. With a 200000 ms video, the player and CSV engine go to 50000 ms (50 s) and the slider
    /// to 25.
    /// </summary>
    private void PositionSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        Slider slider = sender as Slider;
        if (slider != null)
        {
            Point clickPoint = e.GetPosition(slider);
            double ratio = clickPoint.X / slider.ActualWidth;

            if (_mediaPlayer != null && _mediaPlayer.Length > 0)
            {
                long targetTimeMs = (long)(_mediaPlayer.Length * ratio);
                _mediaPlayer.Time = targetTimeMs;
                _csvPlaybackEngine?.Seek(targetTimeMs / 1000.0);
                slider.Value = ratio * 100.0;
            }

            _isDraggingSlider = true;
            slider.CaptureMouse();
            // Marking the event handled keeps the Slider from processing the press itself.
            e.Handled = true;
        }
    }

    /// <summary>
    /// On release, the final slider value is applied once more to the player and engine. Dragging
    /// ends even if the sender is not a Slider.
    /// </summary>
    private void PositionSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        Slider slider = sender as Slider;
        if (slider != null)
        {
            if (_isDraggingSlider && _mediaPlayer != null && _mediaPlayer.Length > 0)
            {
                double dragRatio = PositionSlider.Value / 100.0;
                long seekTimeMs = (long)(_mediaPlayer.Length * dragRatio);
                _mediaPlayer.Time = seekTimeMs;
                _csvPlaybackEngine?.Seek(seekTimeMs / 1000.0);
            }
            slider.ReleaseMouseCapture();
        }
        _isDraggingSlider = false;
    }

    private void PositionSlider_MouseMove(object sender, MouseEventArgs e)
    {
        if (_isDraggingSlider)
        {
            Slider slider = sender as Slider;
            if (slider != null)
            {
                Point mousePoint = e.GetPosition(slider);
                // Clamped because mouse moves captured by the slider can report points outside its
                // bounds.
                double ratio = Math.Max(0.0, Math.Min(1.0, mousePoint.X / slider.ActualWidth));
                slider.Value = ratio * 100.0;

                if (_mediaPlayer != null && _mediaPlayer.Length > 0)
                {
                    long previewTimeMs = (long)(_mediaPlayer.Length * ratio);
                    _mediaPlayer.Time = previewTimeMs;
                    _csvPlaybackEngine?.Seek(previewTimeMs / 1000.0);
                }
            }
        }
    }

    /// <summary>
    /// While dragging, shows the time under the thumb. _isUpdatingSlider keeps the programmatic
    /// writes from TimeChanged out of this path.
    /// </summary>
    private void PositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isDraggingSlider && !_isUpdatingSlider && _mediaPlayer != null && _mediaPlayer.Length > 0)
        {
            double previewTimeMs = _mediaPlayer.Length * (PositionSlider.Value / 100.0);
            CurrentTimeText.Text = FormatTime(TimeSpan.FromMilliseconds(previewTimeMs));
        }
    }

    /// <summary>
    /// Activity anywhere over the window shows the controls and cursor and restarts both hide
    /// countdowns, the same as a polled cursor move.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        ShowControls();
        _hideControlsTimer.Stop();
        _hideControlsTimer.Start();
        Cursor = Cursors.Arrow;
        _hideCursorTimer.Stop();
        _hideCursorTimer.Start();
    }

    /// <summary>
    /// Every key press counts as activity first. Escape then leaves fullscreen or closes the
    /// window, Space toggles playback, F11 toggles fullscreen, and Left or Right seek by 5 s.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        ShowControls();
        _hideControlsTimer.Stop();
        _hideControlsTimer.Start();
        Cursor = Cursors.Arrow;
        _hideCursorTimer.Stop();
        _hideCursorTimer.Start();

        Key key = e.Key;
        // Key values at or below Space include Escape and Space. Any other key in that range is
        // ignored and returns here.
        if (key <= Key.Space)
        {
            if (key == Key.Escape)
            {
                if (_isFullscreen)
                {
                    ExitFullscreen();
                }
                else
                {
                    CloseWindow();
                }
            }
            else if (key == Key.Space)
            {
                TogglePlayPause();
            }
            return;
        }
        if (key != Key.F11)
        {
            if (key == Key.Left)
            {
                if (_mediaPlayer != null && _mediaPlayer.Length > 0)
                {
                    // Clamped at 0: at 3000 ms, Left gives -2000 and seeks to 0. The CSV engine
                    // gets the same value in seconds.
                    long newTime = _mediaPlayer.Time - 5000;
                    _mediaPlayer.Time = Math.Max(0L, newTime);
                    _csvPlaybackEngine?.Seek(Math.Max(0L, newTime) / 1000.0);
                }
            }
            else if (key == Key.Right && _mediaPlayer != null && _mediaPlayer.Length > 0)
            {
                // Clamped to the length, so pressing Right near the end seeks to the last position
                // rather than past it.
                long fwdTime = _mediaPlayer.Time + 5000;
                _mediaPlayer.Time = Math.Min(_mediaPlayer.Length, fwdTime);
                _csvPlaybackEngine?.Seek(Math.Min(_mediaPlayer.Length, fwdTime) / 1000.0);
            }
        }
        else
        {
            ToggleFullscreen();
        }
    }

    private void Fullscreen_Click(object sender, RoutedEventArgs e)
    {
        ToggleFullscreen();
    }

    private void ToggleFullscreen()
    {
        if (_isFullscreen)
        {
            ExitFullscreen();
        }
        else
        {
            EnterFullscreen();
        }
    }

    /// <summary>
    /// Saves the current state and style, switches to a borderless maximized window, and starts the
    /// hide timers so the controls and cursor fade after idle time.
    /// </summary>
    private void EnterFullscreen()
    {
        _previousWindowState = WindowState;
        _previousWindowStyle = WindowStyle;

        WindowStyle = WindowStyle.None;
        WindowState = WindowState.Maximized;
        _isFullscreen = true;

        ShowControls();
        _hideControlsTimer.Start();
        _hideCursorTimer.Start();
    }

    /// <summary>
    /// Restores the saved style and state, stops both hide timers and shows the cursor. Any later
    /// activity restarts the timers.
    /// </summary>
    private void ExitFullscreen()
    {
        WindowStyle = _previousWindowStyle;
        WindowState = _previousWindowState;
        _isFullscreen = false;

        ShowControls();
        _hideControlsTimer.Stop();
        _hideCursorTimer.Stop();
        Cursor = Cursors.Arrow;
    }

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        TogglePlayPause();
    }

    /// <summary>
    /// Chooses by the player's IsPlaying, and pauses or resumes the CSV engine alongside the
    /// player.
    /// </summary>
    private void TogglePlayPause()
    {
        if (_mediaPlayer != null)
        {
            if (_mediaPlayer.IsPlaying)
            {
                _mediaPlayer.Pause();
                _csvPlaybackEngine?.Pause();
            }
            else
            {
                _mediaPlayer.Play();
                _csvPlaybackEngine?.Resume();
            }
        }
    }

    /// <summary>
    /// Captures the current song and runs the view-model command. The window reloads only when
    /// CurrentSong changed to another video file. A change to a non-video closes the window, and no
    /// change does nothing.
    /// </summary>
    private void Previous_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null && !_isClosing)
        {
            Song prevSongRef = _currentSong;
            _viewModel.PlayPreviousCommand.Execute(null);

            Thread.Sleep(50);

            if (_viewModel.CurrentSong != null && _viewModel.CurrentSong != prevSongRef)
            {
                if (IsVideoFile(_viewModel.CurrentSong.FilePath))
                {
                    LoadNewVideo(_viewModel.CurrentSong);
                }
                else
                {
                    CloseWindow();
                }
            }
        }
    }

    /// <summary>
    /// Same flow as Previous_Click, using the next-song command.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null && !_isClosing)
        {
            Song nextSongRef = _currentSong;
            _viewModel.PlayNextCommand.Execute(null);

            Thread.Sleep(50);

            if (_viewModel.CurrentSong != null && _viewModel.CurrentSong != nextSongRef)
            {
                if (IsVideoFile(_viewModel.CurrentSong.FilePath))
                {
                    LoadNewVideo(_viewModel.CurrentSong);
                }
                else
                {
                    CloseWindow();
                }
            }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseWindow();
    }

    /// <summary>
    /// Entry point for closing. The first call sets _isClosing and posts PerformClose; later calls
    /// return at once. Posting lets the handler that called this finish before Close runs.
    /// </summary>
    private void CloseWindow()
    {
        if (_isClosing)
            return;

        _isClosing = true;

        Dispatcher.InvokeAsync(new Action(PerformClose), DispatcherPriority.Normal);
    }

    /// <summary>
    /// Sets _forceClose so OnClosing and Window_Closing let this Close proceed and release
    /// resources.
    /// </summary>
    private void PerformClose()
    {
        _forceClose = true;
        Close();
    }

    /// <summary>
    /// Unsubscribes the six LibVLC handlers so no player event reaches this window during teardown.
    /// Any exception is swallowed.
    /// </summary>
    private void CleanupMediaPlayer()
    {
        if (_mediaPlayer != null)
        {
            try
            {
                _mediaPlayer.Playing -= MediaPlayer_Playing;
                _mediaPlayer.Paused -= MediaPlayer_Paused;
                _mediaPlayer.Stopped -= MediaPlayer_Stopped;
                _mediaPlayer.EndReached -= MediaPlayer_EndReached;
                _mediaPlayer.EncounteredError -= MediaPlayer_EncounteredError;
                _mediaPlayer.TimeChanged -= MediaPlayer_TimeChanged;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Without _forceClose, any close request is cancelled and routed through CloseWindow, which
    /// issues it again with the flag set. Returning without calling base.OnClosing also skips
    /// raising the Closing event.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (_forceClose)
        {
            base.OnClosing(e);
            return;
        }

        e.Cancel = true;
        CloseWindow();
    }

    /// <summary>
    /// Releases everything in order: timers first so no tick runs mid-teardown, then handlers,
    /// playback, the VideoView link and the player. LibVLC, which the player was created from, is
    /// disposed after the player. The view model is marked closed before the CSV engine is awaited
    /// to a stop.
    /// </summary>
    private async void Window_Closing(object sender, CancelEventArgs e)
    {
        if (!_forceClose)
        {
            e.Cancel = true;
            return;
        }

        _timer?.Stop();
        _hideControlsTimer?.Stop();
        _hideCursorTimer?.Stop();
        _mousePollingTimer?.Stop();
        _popupUpdateTimer?.Stop();

        if (_mediaPlayer != null)
        {
            try
            {
                CleanupMediaPlayer();

                if (_mediaPlayer.IsPlaying)
                {
                    _mediaPlayer.Stop();
                }

                // The VideoView is detached before Dispose so it no longer refers to the player
                // being released.
                VideoView.MediaPlayer = null;
                Thread.Sleep(100);

                _mediaPlayer.Dispose();
                _mediaPlayer = null;
            }
            catch (Exception)
            {
            }
        }

        if (_libVLC != null)
        {
            try
            {
                _libVLC.Dispose();
                _libVLC = null;
            }
            catch (Exception)
            {
            }
        }

        if (_viewModel != null)
        {
            _viewModel.IsVideoWindowOpen = false;
        }

        if (_csvPlaybackEngine != null)
        {
            await _csvPlaybackEngine.StopPlayback();
        }
    }

    /// <summary>
    /// Matches the Win32 POINT filled by GetCursorPos: two 32-bit integers in the order X, Y, since
    /// C# structs are laid out sequentially by default.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;
    }
}
