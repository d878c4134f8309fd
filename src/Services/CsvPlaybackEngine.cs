/*
 * Plays timed motion scripts on up to four device slots: per-slot files are parsed into
 * time-stamped CsvCommand lists, cached on the Song, and stepped through by a background loop that
 * advances a wall-clock playhead about every 10 ms. Due commands go to the slot's device through
 * the Buttplug client, and the slot's format decides how values map to linear, rotate or vibrate
 * output depending on what the device supports. Seek, Pause and Resume only change fields that the
 * loop reads on its next tick. StartPlayback stops the previous loop first; StopPlayback cancels
 * and awaits the loop, then stops every device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Buttplug.Client;
using Buttplug.Core.Messages;
using ToyPlayer.Models;
using RotateCommand = Buttplug.Core.Messages.RotateCmd.RotateCommand;
using ScalarSubcommand = Buttplug.Core.Messages.ScalarCmd.ScalarSubcommand;
using VectorCommand = Buttplug.Core.Messages.LinearCmd.VectorCommand;

namespace ToyPlayer.Services
{
    public class CsvPlaybackEngine
    {
        private readonly ButtplugManager _buttplugManager;
        /// <summary>
        /// Created per run in StartPlayback and disposed and nulled by StopPlayback; null means no
        /// loop was started.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Task _playbackTask;
        /// <summary>
        /// Read by the loop on every tick without a lock; while true the playhead stops advancing.
        /// </summary>
        private bool _isPaused = false;
        /// <summary>
        /// Playhead in seconds, compared with CsvCommand.Time to decide which commands are due.
        /// </summary>
        private double _currentTime = 0;
        /// <summary>
        /// Wall-clock reference for the next delta; the loop moves it forward each unpaused tick,
        /// and Resume and seeks reset it so skipped time is not added.
        /// </summary>
        private DateTime _lastUpdateTime;
        
        // CSV data for each slot
        private Dictionary<int, List<CsvCommand>> _csvData = new Dictionary<int, List<CsvCommand>>();
        /// <summary>
        /// Format per slot, kept beside _csvData; ExecuteCommand skips a slot with no entry here.
        /// </summary>
        private Dictionary<int, CsvFormatType> _csvFormats = new Dictionary<int, CsvFormatType>();
        /// <summary>
        /// Last target position per slot on the 0 to 1 scale, used to work out travel distance and
        /// rotation direction; cleared at each StartPlayback.
        /// </summary>
        private Dictionary<int, double> _lastLinearPosition = new Dictionary<int, double>();
        /// <summary>
        /// When the slot's latest piston command arrived; the stop timers compare against it to see
        /// whether a newer command came within 2 seconds.
        /// </summary>
        private Dictionary<int, DateTime> _lastPistonCommandTime = new Dictionary<int, DateTime>();
        /// <summary>
        /// One pending stop timer per slot, cancelled by each later piston command so an older one
        /// cannot fire.
        /// </summary>
        private Dictionary<int, CancellationTokenSource> _pistonStopTimers = new Dictionary<int, CancellationTokenSource>();
        
        /// <summary>
        /// Picks the rotation direction for time-rotor commands.
        /// </summary>
        private Random _random = new Random();

        public CsvPlaybackEngine(ButtplugManager buttplugManager)
        {
            _buttplugManager = buttplugManager;
        }

        public void Pause()
        {
            // Only freezes the playhead; no stop is sent to the devices here.
            _isPaused = true;
        }

        public void Resume()
        {
            if (_isPaused)
            {
                _isPaused = false;
                // Without this reset the first tick after resuming would add the whole paused span
                // to the playhead.
                _lastUpdateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Position is in seconds, on the same scale as CsvCommand.Time. The playback loop applies
        /// it on its next tick, so only the loop's thread writes the clock and the indices.
        /// </summary>
        public void Seek(double position)
        {
            // Several seeks before the next tick collapse to the last one; a seek made while no
            // loop runs is cleared by the StopPlayback inside the next StartPlayback.
            lock (_seekLock)
            {
                _pendingSeek = position;
            }
        }
        
        /// <summary>
        /// Sets each slot's next index to the count of leading commands whose Time is at or before
        /// position, assuming Time ascends. For times 0.0, 0.5, 1.0 and position 0.5 the scan stops
        /// at 1.0 and gives 2, so the command exactly at the seek point is treated as already
        /// played.
        /// </summary>
        private void UpdateCommandIndices(double position)
        {
            foreach (var slotIndex in _csvData.Keys)
            {
                var commands = _csvData[slotIndex];
                int newIndex = 0;
                
                // Find the first command after the seek position
                for (int i = 0; i < commands.Count; i++)
                {
                    if (commands[i].Time > position)
                    {
                        break;
                    }
                    newIndex = i + 1;
                }
                
                _commandIndices[slotIndex] = newIndex;
            }
        }
        
        /// <summary>
        /// Next command to send per slot; written only on the loop's thread.
        /// </summary>
        private Dictionary<int, int> _commandIndices = new Dictionary<int, int>();
        private readonly object _seekLock = new object();
        /// <summary>
        /// Null means no seek is waiting; guarded by _seekLock.
        /// </summary>
        private double? _pendingSeek;

        public async Task StartPlayback(Song song, double startPosition = 0)
        {
            // Awaiting the stop first means the old loop has ended before the dictionaries it
            // reads are replaced, and pause, playhead and pending seek start from a clean state.
            await StopPlayback();

            // Check if we have cached data for this song
            // New dictionaries rather than Clear(): the ones in use may be the previous song's
            // cache, which a reload below would otherwise empty and overwrite.
            _csvData = new Dictionary<int, List<CsvCommand>>();
            _csvFormats = new Dictionary<int, CsvFormatType>();
            // With no remembered position, the first piston or funscript move of the new song
            // measures against its own target.
            _lastLinearPosition.Clear();

            // The cache is used only if it matches the song's four paths and no existing file was
            // written after the cache was built.
            if (song.CsvCacheData != null && 
                song.CsvCacheData.IsValid(song.CsvPath1, song.CsvPath2, song.CsvPath3, song.CsvPath4) &&
                IsCacheValid(song))
            {
                // Use cached data
                _csvData = song.CsvCacheData.Data;
                // The cached dictionaries are used directly, not copied, so this engine and the
                // cache share them until the next StartPlayback.
                _csvFormats = song.CsvCacheData.Formats;
            }
            else
            {
                // Load and cache the data
                LoadCsvData(0, song.CsvPath1, song.CsvFormat1);
                // Slots with an empty, missing or unparsable path stay absent from _csvData, so
                // the loop never visits them.
                LoadCsvData(1, song.CsvPath2, song.CsvFormat2);
                LoadCsvData(2, song.CsvPath3, song.CsvFormat3);
                // The cache built next copies both dictionaries but shares their command lists,
                // and stamps LastModified with the current time, so any file written later
                // invalidates it.
                LoadCsvData(3, song.CsvPath4, song.CsvFormat4);
                
                // Cache the data
                song.CsvCacheData = new CsvCache
                {
                    Data = new Dictionary<int, List<CsvCommand>>(_csvData),
                    Formats = new Dictionary<int, CsvFormatType>(_csvFormats),
                    LastModified = DateTime.Now,
                    CsvPath1 = song.CsvPath1 ?? "",
                    CsvPath2 = song.CsvPath2 ?? "",
                    CsvPath3 = song.CsvPath3 ?? "",
                    CsvPath4 = song.CsvPath4 ?? ""
                };
            }

            // Check if device is connected
            if (!_buttplugManager.IsConnected)
            {
                // Data is still loaded and cached when no device is connected; no loop runs and a
                // later StopPlayback has nothing to cancel.
                return;
            }

            if (_csvData.Count == 0)
            {
                // No slot produced commands, so no loop is started.
                return;
            }

            _cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _cancellationTokenSource.Token;

            // The loop runs on the thread pool; passing the token also cancels the task if the
            // stop comes before it begins.
            _playbackTask = Task.Run(() => PlaybackLoop(startPosition, cancellationToken), cancellationToken);
        }
        
        /// <summary>
        /// Missing or empty paths never invalidate the cache; both sides of the comparison are
        /// local times from File.GetLastWriteTime and DateTime.Now.
        /// </summary>
        private bool IsCacheValid(Song song)
        {
            if (song.CsvCacheData == null) return false;
            
            // Check if files have been modified since caching
            var paths = new[] { song.CsvPath1, song.CsvPath2, song.CsvPath3, song.CsvPath4 };
            foreach (var path in paths)
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    var lastWriteTime = File.GetLastWriteTime(path);
                    // One file saved after the cache was built forces a full reload of all four
                    // slots.
                    if (lastWriteTime > song.CsvCacheData.LastModified)
                    {
                        return false;
                    }
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// Builds a cache without an engine instance, returning null when no slot produced
        /// commands. Funscript slots are parsed as JSON here and in the instance loader alike.
        /// </summary>
        public static CsvCache PreloadCsvData(
            string csvPath1, CsvFormatType format1,
            string csvPath2, CsvFormatType format2,
            string csvPath3, CsvFormatType format3,
            string csvPath4, CsvFormatType format4)
        {
            // Each slot goes through LoadCsvDataStatic, which fills the two dictionaries only for
            // slots that produced commands.
            var data = new Dictionary<int, List<CsvCommand>>();
            var formats = new Dictionary<int, CsvFormatType>();
            
            LoadCsvDataStatic(0, csvPath1, format1, data, formats);
            LoadCsvDataStatic(1, csvPath2, format2, data, formats);
            LoadCsvDataStatic(2, csvPath3, format3, data, formats);
            LoadCsvDataStatic(3, csvPath4, format4, data, formats);
            
            if (data.Count == 0)
                return null;
                
            return new CsvCache
            {
                Data = data,
                Formats = formats,
                LastModified = DateTime.Now,
                CsvPath1 = csvPath1 ?? "",
                CsvPath2 = csvPath2 ?? "",
                CsvPath3 = csvPath3 ?? "",
                CsvPath4 = csvPath4 ?? ""
            };
        }
        
        /// <summary>
        /// Shared parser for both loaders: a missing file or any read or parse failure leaves the
        /// slot out of both dictionaries instead of throwing.
        /// </summary>
        private static void LoadCsvDataStatic(int slotIndex, string csvPath, CsvFormatType format, 
            Dictionary<int, List<CsvCommand>> data, Dictionary<int, CsvFormatType> formats)
        {
            if (string.IsNullOrEmpty(csvPath) || !File.Exists(csvPath))
                return;
                
            try
            {
                var commands = new List<CsvCommand>();
                
                if (format == CsvFormatType.Funscript)
                {
                    var content = File.ReadAllText(csvPath);
                    // Times are stored in seconds (at / 1000). Values are laid out as [next
                    // action's pos, range, ms to next action, inverted flag], so the toy reaches
                    // each pos at its action's time; the last action keeps its own pos and gets 0
                    // as its interval.
                    var funscript = JsonSerializer.Deserialize<FunscriptData>(content);
                    if (funscript?.actions != null)
                    {
                        // For actions at 1000 ms pos 10 and 1500 ms pos 90, the first command gets
                        // Time 1.0 and Values [90, range, 500, flag], and the last gets [90,
                        // range, 0, flag].
                        for (int i = 0; i < funscript.actions.Count; i++)
                        {
                            var action = funscript.actions[i];
                            var command = new CsvCommand
                            {
                                Time = action.at / 1000.0,
                            };
                            
                            // Calculate time to the next point
                            double speed = 0;
                            double pos = action.pos;
                            if (i < funscript.actions.Count - 1)
                            {
                                var nextAction = funscript.actions[i + 1];
                                speed = nextAction.at - action.at;
                                pos = nextAction.pos;
                            }
                            
                            command.Values = new double[] { pos, funscript.range, speed, funscript.inverted == true ? 1 : 0 };
                            commands.Add(command);
                        }
                    }
                }
                else
                {
                    using (var reader = new StreamReader(csvPath))
                    {
                        string lineContent;
                        while ((lineContent = reader.ReadLine()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(lineContent))
                                continue;

                            var values = lineContent.Split(',');
                            if (values.Length == 0) continue;

                            var command = new CsvCommand();
                            // Lines whose first field is not a number, such as a header, are
                            // skipped.
                            if (double.TryParse(values[0], out double time))
                            {
                                // Time-rotor files give seconds directly; other formats give
                                // tenths of a second, so a first field of 25 becomes 2.5 s.
                                command.Time = (format == CsvFormatType.TimeRotor) ? time : time / 10.0;
                                command.Values = new double[values.Length - 1];
                                for (int i = 1; i < values.Length; i++)
                                {
                                    // A value that fails to parse is left at 0, keeping later
                                    // values in their columns.
                                    double.TryParse(values[i], out command.Values[i - 1]);
                                }
                                commands.Add(command);
                            }
                        }
                    }
                }

                // An empty result adds no key, so a slot's presence in data means it has commands.
                if (commands.Count > 0)
                {
                    data[slotIndex] = commands;
                    formats[slotIndex] = format;
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task StopPlayback()
        {
            // Cancel the loop and wait for it to end before stopping devices, so no tick can send
            // a command after the stop.
            if (_cancellationTokenSource != null)
            {
                try
                {
                    _cancellationTokenSource.Cancel();
                }
                catch (Exception)
                {
                }

                if (_playbackTask != null)
                {
                    try
                    {
                        // The loop catches its own cancellation, so this await normally completes;
                        // the catches cover a task that ends canceled or faulted.
                        await _playbackTask;
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected when cancelling
                    }
                    catch (Exception)
                    {
                    }
                }

                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                _playbackTask = null;
            }

            try
            {
                // Runs even when no loop was active, so every StopPlayback tries to halt the
                // devices.
                await _buttplugManager.StopAllDevicesAsync();
            }
            catch (Exception)
            {
            }

            // Reset only after the loop has ended, so the loop cannot overwrite them.
            _isPaused = false;
            _currentTime = 0;
            lock (_seekLock)
            {
                _pendingSeek = null;
            }
        }

        /// <summary>
        /// Instance loader for text formats; it writes into the fresh dictionaries StartPlayback
        /// just set and, unlike the static parser, trims each field.
        /// </summary>
        private void LoadCsvData(int slotIndex, string csvPath, CsvFormatType format)
        {
            if (string.IsNullOrEmpty(csvPath))
            {
                return;
            }

            if (!File.Exists(csvPath))
            {
                return;
            }

            // A funscript is JSON: parsed as PreloadCsvData does.
            if (format == CsvFormatType.Funscript)
            {
                LoadCsvDataStatic(slotIndex, csvPath, format, _csvData, _csvFormats);
                return;
            }

            try
            {
                var commands = new List<CsvCommand>();
                var lines = File.ReadAllLines(csvPath);
                int lineNumber = 0;

                foreach (var line in lines)
                {
                    lineNumber++;
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    var values = line.Split(',').Select(v => v.Trim()).ToArray();
                    if (values.Length == 0)
                        continue;

                    var command = new CsvCommand();
                    
                    // First value is always time
                    if (double.TryParse(values[0], out double time))
                    {
                        // Same time scaling as the static parser: seconds for time-rotor files,
                        // tenths of a second otherwise.
                        command.Time = (format == CsvFormatType.TimeRotor) ? time : time / 10.0;
                        // Blank or non-numeric fields become 0 rather than being dropped, so
                        // column positions hold.
                        command.Values = values.Skip(1).Select(v => double.TryParse(v, out double val) ? val : 0).ToArray();
                        commands.Add(command);
                    }
                }

                if (commands.Count > 0)
                {
                    _csvData[slotIndex] = commands;
                    _csvFormats[slotIndex] = format;
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task PlaybackLoop(double startPosition, CancellationToken token)
        {
            // Resetting pause here overrides a Pause that arrived between StartPlayback and the
            // loop's first run.
            _lastUpdateTime = DateTime.Now;
            _currentTime = startPosition;
            _isPaused = false; // Reset pause state
            
            // Initialize command indices based on start position
            _commandIndices.Clear();
            // Indices start past every command at or before the start position, so starting
            // mid-song does not replay earlier commands.
            UpdateCommandIndices(startPosition);
            
            try
            {
                while (!token.IsCancellationRequested)
                {
                    double? seek;
                    // Reading and clearing under the lock applies each seek exactly once, even if
                    // Seek runs during the tick.
                    lock (_seekLock)
                    {
                        seek = _pendingSeek;
                        _pendingSeek = null;
                    }
                    // Seeks are applied even while paused, so the playhead moves but nothing is
                    // sent until Resume.
                    if (seek.HasValue)
                    {
                        _currentTime = seek.Value;
                        _lastUpdateTime = DateTime.Now;

                        // Update command indices
                        UpdateCommandIndices(seek.Value);
                    }

                    if (!_isPaused)
                    {
                        var now = DateTime.Now;
                        // Advancing by measured wall-clock time keeps the playhead in step with
                        // real time however long the delay or the device calls took.
                        var deltaTime = (now - _lastUpdateTime).TotalSeconds;
                        _lastUpdateTime = now;

                        // Advance playback time
                        _currentTime += deltaTime;

                        // Process each slot's CSV data
                        foreach (var slotIndex in _csvData.Keys.ToList())
                        {
                            // Covers a slot that has data but no index yet, starting it at its
                            // first command.
                            if (!_commandIndices.ContainsKey(slotIndex))
                            {
                                _commandIndices[slotIndex] = 0;
                            }

                            var commands = _csvData[slotIndex];
                            var index = _commandIndices[slotIndex];

                            // Execute all commands that should occur at current time
                            while (index < commands.Count && commands[index].Time <= _currentTime)
                            {
                                // A late tick sends every overdue command in turn: with the
                                // playhead at 1.03 and unsent commands at 1.00, 1.01 and 1.02, all
                                // three go out now, each awaited before the next.
                                await ExecuteCommand(slotIndex, commands[index], index > 0 ? commands[index - 1] : null);
                                index++;
                            }

                            // Stored after the batch so the next tick resumes from the first
                            // command not yet due.
                            _commandIndices[slotIndex] = index;
                        }
                    }

                    // Cancellation makes this delay throw, which ends the loop through the catch
                    // below.
                    await Task.Delay(10, token); // 100Hz update rate
                }
            }
            catch (OperationCanceledException)
            {
                // Expected
            }
            catch (Exception)
            {
            }
        }

        private async Task ExecuteCommand(int slotIndex, CsvCommand command, CsvCommand prevCommand)
        {
            // A command still counts as played when its slot has no device, since the loop
            // advances the index whatever happens here.
            var slot = _buttplugManager.DeviceSlots[slotIndex];
            var device = slot.Device;
            if (device == null)
            {
                return;
            }

            if (!_csvFormats.ContainsKey(slotIndex))
            {
                return;
            }

            var format = _csvFormats[slotIndex];

            // Device errors are swallowed so one failed send does not end the playback loop.
            try
            {
                switch (format)
                {
                    case CsvFormatType.A10CycloneSA_UFOSA:
                        await ExecuteCycloneSA(device, command);
                        break;

                    case CsvFormatType.A10PistonSA:
                        await ExecutePistonSA(device, command, prevCommand, slotIndex);
                        break;

                    case CsvFormatType.UFO_TW:
                        await ExecuteUFOTW(device, command, slot.IsChannelReversed);
                        break;

                    case CsvFormatType.TimeRotor:
                        await ExecuteTimeRotor(device, command);
                        break;

                    case CsvFormatType.Funscript:
                        await ExecuteFunscript(device, command, prevCommand, slotIndex);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Values[0] is the direction, 1 meaning clockwise and anything else counter-clockwise, and
        /// Values[1] is a speed of 0 to 100 scaled to 0 to 1; a row 30,1,50 runs clockwise at 0.5
        /// from 3.0 s.
        /// </summary>
        private async Task ExecuteCycloneSA(ButtplugClientDevice device, CsvCommand command)
        {
            if (command.Values.Length < 2)
            {
                return;
            }

            int direction = (int)command.Values[0];
            double speed = command.Values[1] / 100.0;
            
            // Check device capabilities
            if (device.RotateAttributes.Count > 0)
            {
                var rotateCommands = new List<RotateCommand>();
                bool isClockwise = direction == 1;
                
                for (uint i = 0; i < device.RotateAttributes.Count; i++)
                {
                    rotateCommands.Add(new RotateCommand(speed, isClockwise));
                }
                await device.RotateAsync(rotateCommands);
            }
            else if (device.VibrateAttributes.Count > 0)
            {
                // The vibration fallback keeps the speed and drops the direction, setting every
                // motor to the same level.
                var scalarCommands = new List<ScalarSubcommand>();
                for (uint i = 0; i < device.VibrateAttributes.Count; i++)
                {
                    scalarCommands.Add(new ScalarSubcommand(i, speed, ActuatorType.Vibrate));
                }
                await device.ScalarAsync(scalarCommands);
            }
        }

        private async Task ExecutePistonSA(ButtplugClientDevice device, CsvCommand command, CsvCommand prevCommand, int slotIndex)
        {
            if (command.Values.Length < 2)
            {
                return;
            }

            // Position 0 to 200 maps onto 0 to 1, so 100 is the middle of the stroke; speed is
            // kept raw.
            double position = command.Values[0] / 200.0;
            double speed = command.Values[1];
            
            // Update last command time
            _lastPistonCommandTime[slotIndex] = DateTime.Now;
            
            // Cancel any existing stop timer
            if (_pistonStopTimers.ContainsKey(slotIndex))
            {
                // The previous timer is cancelled so its 2-second stop cannot cut in after this
                // command.
                _pistonStopTimers[slotIndex]?.Cancel();
                _pistonStopTimers[slotIndex]?.Dispose();
            }
            
            // Use linear actuator if available
            if (device.LinearAttributes.Count > 0)
            {
                // Calculate duration based on speed and distance
                double lastPos = _lastLinearPosition.ContainsKey(slotIndex) ? _lastLinearPosition[slotIndex] : position;
                // With no previous position the distance is 0, so the first move gets the 50 ms
                // floor.
                double posDiff = Math.Abs(position - lastPos);
                _lastLinearPosition[slotIndex] = position;

                // Convert speed to duration in ms
                // Lower speed = longer duration
                uint baseDuration;
                // Full-travel time is 20000 / speed ms: speed 50 gives 400 ms, so moving from 0.25
                // to 0.75 takes 400 × 0.5 = 200 ms.
                if (speed > 0)
                {
                    // Invert speed: higher value = faster = shorter duration
                    baseDuration = (uint)(20000.0 / speed);
                }
                else
                {
                    baseDuration = 5000; // Slow default for zero speed
                }
                uint duration = (uint)(baseDuration * posDiff);
                duration = Math.Max(duration, 50); // Minimum 50ms for smoothness

                // Apply the same command to all available linear actuators with calculated duration
                var linearCommands = new List<VectorCommand>();
                for (uint i = 0; i < device.LinearAttributes.Count; i++)
                {
                    linearCommands.Add(new VectorCommand(position, duration));
                }
                await device.LinearAsync(linearCommands);
            }
            // Fallback to vibration if no linear capability
            else if (device.VibrateAttributes.Count > 0)
            {
                // Position is ignored here; speed 0 to 100 becomes the vibration level.
                double vibrationIntensity = speed / 100.0;
                
                // Apply intensity to all vibration motors
                var scalarCommands = new List<ScalarSubcommand>();
                for (uint i = 0; i < device.VibrateAttributes.Count; i++)
                {
                    scalarCommands.Add(new ScalarSubcommand(i, vibrationIntensity, ActuatorType.Vibrate));
                }
                await device.ScalarAsync(scalarCommands);
                
                // Set up timer to stop after 2 seconds of no commands
                var cts = new CancellationTokenSource();
                // Stored so the next piston command can cancel it before it fires.
                _pistonStopTimers[slotIndex] = cts;
                
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(2000, cts.Token);
                        
                        // Check if no new commands have been received
                        if (_lastPistonCommandTime.ContainsKey(slotIndex))
                        {
                            var timeSinceLastCommand = DateTime.Now - _lastPistonCommandTime[slotIndex];
                            // Beside the cancellation, this second check stops the motors only if
                            // no newer command was stamped during the 2 seconds.
                            if (timeSinceLastCommand.TotalSeconds >= 2.0)
                            {
                                // Stop all vibration motors
                                var stopCommands = new List<ScalarSubcommand>();
                                for (uint i = 0; i < device.VibrateAttributes.Count; i++)
                                {
                                    stopCommands.Add(new ScalarSubcommand(i, 0, ActuatorType.Vibrate));
                                }
                                await device.ScalarAsync(stopCommands);
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // Timer was cancelled, which is expected when new commands arrive
                    }
                });
            }
            // Fallback to rotation if neither linear nor vibration is available
            else if (device.RotateAttributes.Count > 0)
            {
                // Just set rotation briefly and then stop
                double lastPos = _lastLinearPosition.ContainsKey(slotIndex) ? _lastLinearPosition[slotIndex] : 0;
                // Rotation direction follows whether the target rose; unlike the linear branch the
                // first comparison is against 0, so any first position above 0 turns clockwise.
                bool clockwise = position > lastPos;
                _lastLinearPosition[slotIndex] = position;
                
                double rotationSpeed = speed / 100.0;
                var rotateCommands = new List<RotateCommand>();
                for (uint i = 0; i < device.RotateAttributes.Count; i++)
                {
                    rotateCommands.Add(new RotateCommand(rotationSpeed, clockwise));
                }
                await device.RotateAsync(rotateCommands);
                
                // Set up timer to stop after 2 seconds of no commands
                var cts = new CancellationTokenSource();
                _pistonStopTimers[slotIndex] = cts;
                
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(2000, cts.Token);
                        
                        // Check if no new commands have been received
                        if (_lastPistonCommandTime.ContainsKey(slotIndex))
                        {
                            var timeSinceLastCommand = DateTime.Now - _lastPistonCommandTime[slotIndex];
                            if (timeSinceLastCommand.TotalSeconds >= 2.0)
                            {
                                // Stop all rotation
                                var stopCommands = new List<RotateCommand>();
                                for (uint i = 0; i < device.RotateAttributes.Count; i++)
                                {
                                    stopCommands.Add(new RotateCommand(0, true));
                                }
                                await device.RotateAsync(stopCommands);
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // Timer was cancelled, which is expected when new commands arrive
                    }
                });
            }
        }

        /// <summary>
        /// Values hold two channels as direction, speed, direction, speed, with speeds 0 to 100
        /// scaled to 0 to 1 and direction 1 meaning clockwise; a reversed slot swaps the channels
        /// before any output.
        /// </summary>
        private async Task ExecuteUFOTW(ButtplugClientDevice device, CsvCommand command, bool isChannelReversed)
        {
            if (command.Values.Length < 4)
            {
                return;
            }

            int direction1 = (int)command.Values[0];
            double speed1 = command.Values[1] / 100.0;
            int direction2 = (int)command.Values[2];
            double speed2 = command.Values[3] / 100.0;

            // Apply reversal if needed
            if (isChannelReversed)
            {
                (direction1, direction2) = (direction2, direction1);
                (speed1, speed2) = (speed2, speed1);
            }

            // Check device capabilities
            if (device.RotateAttributes.Count >= 2)
            {
                // Use both rotation channels independently
                var commands = new List<RotateCommand>
                {
                    new RotateCommand(speed1, direction1 == 1),
                    new RotateCommand(speed2, direction2 == 1)
                };
                await device.RotateAsync(commands);
            }
            else if (device.RotateAttributes.Count == 1)
            {
                // Single rotation channel - use first values
                var commands = new List<RotateCommand>
                {
                    new RotateCommand(speed1, direction1 == 1)
                };
                // A single rotor gets the first channel, which after a swap is the file's second
                // one.
                await device.RotateAsync(commands);
            }
            else if (device.VibrateAttributes.Count > 0)
            {
                // Fallback to vibration
                var scalarCommands = new List<ScalarSubcommand>();
                // Directions are dropped in the vibration fallback; a single motor takes the first
                // channel's speed.
                if (device.VibrateAttributes.Count >= 2)
                {
                    scalarCommands.Add(new ScalarSubcommand(0, speed1, ActuatorType.Vibrate));
                    scalarCommands.Add(new ScalarSubcommand(1, speed2, ActuatorType.Vibrate));
                }
                else
                {
                    scalarCommands.Add(new ScalarSubcommand(0, speed1, ActuatorType.Vibrate));
                }
                await device.ScalarAsync(scalarCommands);
            }
        }

        private async Task ExecuteTimeRotor(ButtplugClientDevice device, CsvCommand command)
        {
            if (command.Values.Length < 1)
            {
                return;
            }

            // Values[0] is on a 0 to 1000 scale, so 500 gives level 0.5 for both vibration and
            // rotation.
            double phaseValue = command.Values[0] / 1000.0;
            
            if (device.VibrateAttributes.Count > 0)
            {
                var scalarCommands = new List<ScalarSubcommand>();
                for (uint i = 0; i < device.VibrateAttributes.Count; i++)
                {
                    scalarCommands.Add(new ScalarSubcommand(i, phaseValue, ActuatorType.Vibrate));
                }
                await device.ScalarAsync(scalarCommands);
            }
            else if (device.RotateAttributes.Count > 0)
            {
                // Each command picks a fresh random direction shared by all rotors.
                bool randomDirection = _random.Next(2) == 0;
                var rotateCommands = new List<RotateCommand>();
                for (uint i = 0; i < device.RotateAttributes.Count; i++)
                {
                    rotateCommands.Add(new RotateCommand(phaseValue, randomDirection));
                }
                await device.RotateAsync(rotateCommands);
            }
        }

        private async Task ExecuteFunscript(ButtplugClientDevice device, CsvCommand command, CsvCommand prevCommand, int slotIndex)
        {
            if (command.Values.Length < 3)
            {
                return;
            }

            // The target comes from pos 0 to 100 mapped into a band of width range centred on the
            // middle: with range 80, pos 0 gives 0.1, pos 50 gives 0.5 and pos 100 gives 0.9, and
            // a range of 0 pins every position to 0.5.
            double pos = command.Values[0];
            double range = command.Values[1];
            double speed = command.Values[2];
            bool inverted = command.Values.Length > 3 && command.Values[3] > 0;

            // Calculate position from funscript data
            double position = (pos / 100.0) * (range / 100.0) + ((100 - range) / 2 / 100.0);
            if (inverted)
            {
                position = 1.0 - position;
            }

            // The speed value holds the time in ms until the next action
            uint duration = (uint)Math.Max(speed, 50);

            // The last action's interval of 0 is raised to the 50 ms floor, so its move is quick
            // rather than instant.
            if (device.LinearAttributes.Count > 0)
            {
                // Build list of commands for all channels
                var linearCommands = new List<VectorCommand>();
                for (uint i = 0; i < device.LinearAttributes.Count; i++)
                {
                    linearCommands.Add(new VectorCommand(position, duration));
                }
                await device.LinearAsync(linearCommands);
            }
            else if (device.VibrateAttributes.Count > 0)
            {
                // Shorter intervals vibrate harder: 400 ms gives 0.5, anything up to 200 ms gives
                // 1.0, and the last action's 0 gives 0.
                double vibrationIntensity = speed > 0 ? Math.Min(1.0, 200.0 / speed) : 0;
                
                var scalarCommands = new List<ScalarSubcommand>();
                for (uint i = 0; i < device.VibrateAttributes.Count; i++)
                {
                    scalarCommands.Add(new ScalarSubcommand(i, vibrationIntensity, ActuatorType.Vibrate));
                }
                await device.ScalarAsync(scalarCommands);
            }
            else if (device.RotateAttributes.Count > 0)
            {
                // Use rotation for position changes
                double lastPos = _lastLinearPosition.ContainsKey(slotIndex) ? _lastLinearPosition[slotIndex] : position;
                // With no previous position the target compares against itself, so the first
                // rotation is counter-clockwise.
                bool clockwise = position > lastPos;
                _lastLinearPosition[slotIndex] = position;

                // Uses the same interval-to-speed curve as the vibration branch.
                double rotationSpeed = speed > 0 ? Math.Min(1.0, 200.0 / speed) : 0;
                
                var rotateCommands = new List<RotateCommand>();
                for (uint i = 0; i < device.RotateAttributes.Count; i++)
                {
                    rotateCommands.Add(new RotateCommand(rotationSpeed, clockwise));
                }
                await device.RotateAsync(rotateCommands);
            }
        }
    }
}
