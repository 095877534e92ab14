/*
 * Records meeting audio by launching an external helper process for each capture stream and
 * talking to it through its standard streams. StartAsync picks a helper in a fixed order: an
 * environment override, then a binary bundled beside the app, then a source checkout, which is run
 * through dotnet or built with swift. It starts the helper and waits up to 30 seconds for it to
 * print READY. For online meetings it also tries to start a best-effort microphone sidecar. Each
 * RecordingSession runs a background pump that reads the helper's stdout lines, reports progress
 * and collects stderr. StopAsync writes "stop" to each helper, waits for it to exit and returns
 * the file paths, so StartAsync must have finished first.
 */
using System.Diagnostics;
using System.Globalization;
using IxleLia.Application.Contracts;
using IxleLia.Domain.Meetings;

namespace IxleLia.Infrastructure.Audio;

public sealed class ExternalProcessAudioRecordingService : IAudioRecordingService
{
    /// <summary>
    /// A static gate shared by every instance of the service. It lets only one swift build run at a
    /// time against a package folder.
    /// </summary>
    private static readonly SemaphoreSlim MacBuildGate = new(1, 1);
    /// <summary>
    /// Holds the primary capture while recording. StopAsync clears it and so do StartAsync's
    /// failure paths, so at most one primary helper is tracked at a time.
    /// </summary>
    private RecordingSession? _activeSession;
    /// <summary>
    /// Set only when the microphone sidecar reached READY. When it is null, StopAsync returns no
    /// microphone path.
    /// </summary>
    private RecordingSession? _activeMicSession;
    private bool _starting;

    public async Task StartAsync(MeetingMode meetingMode, string topic, IProgress<AudioCaptureProgress> progress, CancellationToken cancellationToken)
    {
        // Rejects a second start both while a session is recording and while another start is
        // still launching or building its helper.
        if (_activeSession is not null || _starting)
        {
            throw new InvalidOperationException("A recording session is already active.");
        }

        var recordingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxleLia", "recordings");

        Directory.CreateDirectory(recordingsDirectory);

        // A blank topic falls back to the lowercased mode name. Otherwise each space or invalid
        // file-name character becomes '-', and dashes at either end are trimmed. For example,
        // "Team sync/Q3" becomes "Team-sync-Q3".
        var safeTopic = string.IsNullOrWhiteSpace(topic) ? meetingMode.ToString().ToLowerInvariant() : string.Concat(topic.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ' ' ? '-' : ch)).Trim('-');
        var outputFilePath = Path.Combine(recordingsDirectory, $"{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{safeTopic}.wav");

        progress.Report(new AudioCaptureProgress(0, TimeSpan.Zero, "Preparing audio capture"));

        // This value is passed to the helper unchanged as its --mode argument.
        var captureMode = meetingMode == MeetingMode.OnlineMeeting ? "system" : "microphone";
        // _starting covers the helper's start (and build), so a concurrent start is rejected
        // before the session exists.
        _starting = true;
        RecordingSession session;
        try
        {
            session = await StartHelperSessionAsync(captureMode, outputFilePath, progress, cancellationToken);
        }
        finally
        {
            _starting = false;
        }

        // The session is stored only after the process has started. If locating, building or
        // starting the helper fails, no session is left behind.
        _activeSession = session;

        // The 30-second limit is linked with the caller's token, so either one can end the wait
        // for READY.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);

        try
        {
            await session.WaitUntilReadyAsync(linkedToken.Token);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // The filter matches only when the timeout fired. If the caller cancels, the general
            // catch below handles it and the cancellation is rethrown unchanged.
            _activeSession = null;
            // Passing None ensures the kill-and-wait cleanup is not cut short by the token that
            // has just been cancelled.
            await session.AbortAsync(CancellationToken.None);

            throw new InvalidOperationException(OperatingSystem.IsMacOS()
                ? "Audio capture did not become ready in time. Check Microphone or Screen Recording permission and try again."
                : "Audio capture did not become ready in time. Check device permissions and try again.");
        }
        catch
        {
            _activeSession = null;
            await session.AbortAsync(CancellationToken.None);
            throw;
        }

        if (meetingMode == MeetingMode.OnlineMeeting)
        {
            // The microphone is also captured as a sidecar next to the system audio. Failure here must
            // never break the recording—it only degrades the final "them vs you" labeling.
            var micFilePath = MicSidecarPath(outputFilePath);
            // This outer empty catch swallows start failures for the sidecar, such as a missing
            // helper. In those cases the recording goes on without microphone audio.
            try
            {
                // The sidecar gets a throwaway progress sink, so only the primary stream's levels
                // reach the caller. Its 10-second readiness limit is not linked to the caller's
                // token.
                var micSession = await StartHelperSessionAsync("microphone", micFilePath, new Progress<AudioCaptureProgress>(), cancellationToken);
                using var micTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    await micSession.WaitUntilReadyAsync(micTimeout.Token);
                    _activeMicSession = micSession;
                }
                catch
                {
                    // A sidecar that fails to become ready is killed rather than left running
                    // untracked.
                    await micSession.AbortAsync(CancellationToken.None);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Derives the sidecar name by swapping the extension. For example, "rec-standup.wav" becomes
    /// "rec-standup.mic.wav".
    /// </summary>
    public static string MicSidecarPath(string primaryFilePath)
    {
        return Path.ChangeExtension(primaryFilePath, ".mic.wav");
    }

    public async Task<RecordingOutput> StopAsync(CancellationToken cancellationToken)
    {
        if (_activeSession is null)
        {
            throw new InvalidOperationException("No active recording session exists.");
        }

        // Both fields are cleared before any helper is stopped. Even if a stop throws, the service
        // is free for a new StartAsync.
        var session = _activeSession;
        var micSession = _activeMicSession;
        _activeSession = null;
        _activeMicSession = null;

        string? micFilePath = null;
        // The microphone is stopped first. Any exception from it, cancellation included, just
        // leaves the microphone path null.
        if (micSession is not null)
        {
            try
            {
                micFilePath = await micSession.StopAsync(cancellationToken);
            }
            catch
            {
                // A broken/partial mic sidecar just means that audio source is unavailable for this meeting.
                micFilePath = null;
            }
        }

        // Failures of the primary stream are not caught. They reach the caller, and in that case
        // no RecordingOutput is returned.
        var primaryFilePath = await session.StopAsync(cancellationToken);

        return new RecordingOutput(primaryFilePath, micFilePath);
    }

    /// <summary>
    /// The order matters here. The start info may trigger a swift build, the process is then
    /// started, and the session wrapper begins reading both output pipes at once.
    /// </summary>
    private static async Task<RecordingSession> StartHelperSessionAsync(string cliMode, string outputFilePath, IProgress<AudioCaptureProgress> progress, CancellationToken cancellationToken)
    {
        var startInfo = await CreateProcessStartInfoAsync(cliMode, outputFilePath, cancellationToken);
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };

        if (!process.Start())
        {
            throw new InvalidOperationException("Unable to start the recording helper process.");
        }

        var session = new RecordingSession(process, outputFilePath, progress);
        // The pump is not awaited and is given no cancellation. It ends when the helper closes
        // stdout, and its outcome reaches callers only through the session's readiness task.
        _ = session.PumpOutputAsync(CancellationToken.None);

        return session;
    }

    /// <summary>
    /// Lookup order: the override path, then the per-OS bundled helper, then a source checkout. The
    /// Windows checkout path runs the project through "dotnet run", where "--" separates the
    /// helper's own arguments.
    /// </summary>
    private static async Task<ProcessStartInfo> CreateProcessStartInfoAsync(string cliMode, string outputFilePath, CancellationToken cancellationToken)
    {
        if (TryFindOverrideHelper(out var overridePath))
        {
            return CreateStartInfo(overridePath, ["--mode", cliMode, "--output", outputFilePath]);
        }

        if (OperatingSystem.IsWindows())
        {
            if (TryFindBundledHelper("IxleLia.WindowsAudioHelper.exe", out var bundledPath))
            {
                return CreateStartInfo(bundledPath, ["--mode", cliMode, "--output", outputFilePath]);
            }

            if (TryFindSolutionRoot(out var solutionRoot))
            {
                var projectPath = Path.Combine(solutionRoot, "src", "IxleLia.WindowsAudioHelper", "IxleLia.WindowsAudioHelper.csproj");
                if (File.Exists(projectPath))
                {
                    return CreateStartInfo("dotnet", ["run", "--project", projectPath, "--", "--mode", cliMode, "--output", outputFilePath]);
                }
            }

            throw new InvalidOperationException("Windows audio helper could not be located.");
        }

        if (OperatingSystem.IsMacOS())
        {
            if (TryFindBundledHelper("IxleLiaMacAudioHelper", out var bundledPath))
            {
                return CreateStartInfo(bundledPath, ["--mode", cliMode, "--output", outputFilePath]);
            }

            if (TryFindSolutionRoot(out var solutionRoot))
            {
                var packagePath = Path.Combine(solutionRoot, "src", "native", "macos", "IxleLiaMacAudioHelper");
                if (Directory.Exists(packagePath))
                {
                    var helperExecutablePath = await EnsureMacHelperExecutableAsync(packagePath, cancellationToken);

                    return CreateStartInfo(helperExecutablePath, ["--mode", cliMode, "--output", outputFilePath]);
                }
            }

            throw new InvalidOperationException("macOS audio helper could not be located.");
        }

        throw new InvalidOperationException("Live capture is only supported on Windows and macOS.");
    }

    /// <summary>
    /// All three streams are redirected: stdin carries "stop", stdout carries status lines and
    /// stderr carries diagnostics. Each argument goes through ArgumentList, so paths containing
    /// spaces need no manual quoting.
    /// </summary>
    private static ProcessStartInfo CreateStartInfo(string fileName, IEnumerable<string> arguments)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            RedirectStandardError = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        return startInfo;
    }

    private static async Task<string> EnsureMacHelperExecutableAsync(string packagePath, CancellationToken cancellationToken)
    {
        // This is where swift build -c release puts the product.
        var helperBinaryPath = Path.Combine(packagePath, ".build", "release", "IxleLiaMacAudioHelper");

        await MacBuildGate.WaitAsync(cancellationToken);
        try
        {
            // The staleness check runs inside the gate. A caller that waited behind a build
            // therefore sees the fresh binary and skips rebuilding.
            if (!NeedsMacHelperBuild(packagePath, helperBinaryPath))
            {
                return helperBinaryPath;
            }

            var buildInfo = CreateStartInfo("swift", ["build", "-c", "release", "--package-path", packagePath]);
            var swiftHome = Path.Combine(packagePath, ".build", "swift-home");
            var cacheHome = Path.Combine(swiftHome, ".cache");
            var moduleCachePath = Path.Combine(swiftHome, "clang-module-cache");

            Directory.CreateDirectory(cacheHome);
            Directory.CreateDirectory(moduleCachePath);

            // HOME and the cache variables are pointed inside the package's .build folder, so the
            // build keeps its caches there.
            buildInfo.Environment["HOME"] = swiftHome;
            buildInfo.Environment["XDG_CACHE_HOME"] = cacheHome;
            buildInfo.Environment["CLANG_MODULE_CACHE_PATH"] = moduleCachePath;

            using var buildProcess = new Process { StartInfo = buildInfo };
            if (!buildProcess.Start())
            {
                throw new InvalidOperationException("Unable to start macOS helper build.");
            }

            // Both pipes are drained while the build runs. The process cannot then block on a full
            // output buffer before exiting.
            var standardOutputTask = buildProcess.StandardOutput.ReadToEndAsync(cancellationToken);
            var standardErrorTask = buildProcess.StandardError.ReadToEndAsync(cancellationToken);

            try
            {
                await buildProcess.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A cancelled build is ended before the gate is released, so no second build
                // runs into the same folder.
                buildProcess.Kill(entireProcessTree: true);
                await buildProcess.WaitForExitAsync(CancellationToken.None);
                throw;
            }

            var standardOutput = await standardOutputTask;
            var standardError = await standardErrorTask;

            if (buildProcess.ExitCode != 0)
            {
                // Stderr is preferred. If it is blank, stdout is used, and only when both are
                // blank does the generic message apply.
                var buildError = string.IsNullOrWhiteSpace(standardError) ? standardOutput : standardError;
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(buildError)
                    ? "macOS audio helper build failed."
                    : buildError.Trim());
            }

            if (!File.Exists(helperBinaryPath))
            {
                throw new InvalidOperationException("macOS audio helper binary was not produced.");
            }

            return helperBinaryPath;
        }
        finally
        {
            MacBuildGate.Release();
        }
    }

    /// <summary>
    /// A build is needed when the binary is missing, or when any Swift file under the package,
    /// Package.swift included, is newer than it. For example, a binary written at 10:00 and a
    /// source file edited at 10:05 means a rebuild.
    /// </summary>
    private static bool NeedsMacHelperBuild(string packagePath, string helperBinaryPath)
    {
        if (!File.Exists(helperBinaryPath))
        {
            return true;
        }

        var binaryTimestamp = File.GetLastWriteTimeUtc(helperBinaryPath);
        var sourceFiles = Directory
            .EnumerateFiles(packagePath, "*.swift", SearchOption.AllDirectories)
            .Append(Path.Combine(packagePath, "Package.swift"));

        return sourceFiles.Any(file => File.Exists(file) && File.GetLastWriteTimeUtc(file) > binaryTimestamp);
    }

    private static bool TryFindOverrideHelper(out string helperPath)
    {
        // The generic variable wins over the OS-specific one. Any platform other than macOS reads
        // the WINDOWS-suffixed name.
        helperPath = Environment.GetEnvironmentVariable("GENERATIVE_RAY_AUDIO_HELPER_PATH")
            ?? Environment.GetEnvironmentVariable(OperatingSystem.IsMacOS() ? "GENERATIVE_RAY_AUDIO_HELPER_PATH_MACOS" : "GENERATIVE_RAY_AUDIO_HELPER_PATH_WINDOWS")
            ?? string.Empty;

        // An unset variable or a path to a missing file returns false, and the lookup falls
        // through to the bundled and checkout options.
        return !string.IsNullOrWhiteSpace(helperPath) && File.Exists(helperPath);
    }

    private static bool TryFindBundledHelper(string fileName, out string helperPath)
    {
        helperPath = Path.Combine(AppContext.BaseDirectory, fileName);
        return File.Exists(helperPath);
    }

    private static bool TryFindSolutionRoot(out string solutionRoot)
    {
        // Walks up from the app folder until IxleLia.sln is found. This only succeeds in a
        // source checkout.
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current is not null)
        {
            if (File.Exists(Path.Combine(current.FullName, "IxleLia.sln")))
            {
                solutionRoot = current.FullName;
                return true;
            }

            current = current.Parent;
        }

        solutionRoot = string.Empty;
        return false;
    }

    /// <summary>
    /// Wraps one helper process. It turns the helper's stdout protocol into a readiness task and
    /// progress reports, and it turns the exit code, stderr and file presence into the result of
    /// StopAsync.
    /// </summary>
    private sealed class RecordingSession(Process process, string outputFilePath, IProgress<AudioCaptureProgress> progress)
    {
        /// <summary>
        /// Continuations run asynchronously, so code awaiting readiness never runs inline on the
        /// pump's read loop.
        /// </summary>
        private readonly TaskCompletionSource _readySource = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly CancellationTokenSource _loopCancellation = new();
        private readonly Process _process = process;
        private readonly string _outputFilePath = outputFilePath;
        private readonly IProgress<AudioCaptureProgress> _progress = progress;
        private Task? _progressLoop;
        /// <summary>
        /// Stderr is read from construction onward. Its pipe keeps draining, and its text is
        /// available both for early-exit errors and for StopAsync.
        /// </summary>
        private Task<string>? _stderrTask = process.StandardError.ReadToEndAsync();
        private string? _lastError;
        private double _lastLevel;

        /// <summary>
        /// Returns stderr if it has finished, or waits up to 500 ms for it. Any failure or timeout
        /// yields an empty string.
        /// </summary>
        private string GetStderrSnapshot()
        {
            if (_stderrTask is null)
            {
                return string.Empty;
            }

            if (_stderrTask.IsCompletedSuccessfully)
            {
                return _stderrTask.Result.Trim();
            }

            try
            {
                _stderrTask.Wait(TimeSpan.FromMilliseconds(500));
                return _stderrTask.IsCompletedSuccessfully ? _stderrTask.Result.Trim() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public async Task PumpOutputAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var line = await _process.StandardOutput.ReadLineAsync(cancellationToken);
                if (line is null)
                {
                    break;
                }

                // Only the first READY completes readiness and starts the progress loop. A READY
                // that follows an ERROR does neither, because the task is already faulted.
                if (line.StartsWith("READY", StringComparison.OrdinalIgnoreCase))
                {
                    if (_readySource.TrySetResult())
                    {
                        StartProgressLoop();
                    }

                    continue;
                }

                if (line.StartsWith("LEVEL:", StringComparison.OrdinalIgnoreCase))
                {
                    // The value is parsed with the invariant culture. For example, "LEVEL:0.42"
                    // reports 0.42, and a value that cannot be parsed is silently dropped.
                    if (double.TryParse(line["LEVEL:".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out var level))
                    {
                        _lastLevel = level;
                        _progress.Report(new AudioCaptureProgress(level, _stopwatch.Elapsed, "Recording"));
                    }

                    continue;
                }

                if (line.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase))
                {
                    // Before READY, an ERROR fails readiness. After READY it can no longer change
                    // the task, but the stored text still makes StopAsync throw.
                    _lastError = line["ERROR:".Length..].Trim();
                    _readySource.TrySetException(new InvalidOperationException(_lastError));
                }
            }

            // Stdout closed without READY or ERROR. The stderr text, if any, becomes the failure
            // message for the waiting start.
            if (!_readySource.Task.IsCompleted)
            {
                var fallbackError = _lastError;
                if (string.IsNullOrWhiteSpace(fallbackError))
                {
                    fallbackError = GetStderrSnapshot();
                }

                _readySource.TrySetException(new InvalidOperationException(string.IsNullOrWhiteSpace(fallbackError)
                    ? "Audio helper exited before capture became ready. Check audio device availability."
                    : $"Audio helper failed: {fallbackError}"));
            }
        }

        public async Task WaitUntilReadyAsync(CancellationToken cancellationToken)
        {
            // Cancelling the token cancels the readiness task itself. This is permanent for the
            // session, and the awaiter sees an OperationCanceledException.
            using var registration = cancellationToken.Register(() => _readySource.TrySetCanceled(cancellationToken));
            await _readySource.Task;
        }

        public async Task<string> StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (!_process.HasExited)
                {
                    // The "stop" line tells the helper to finish the file and exit. It is skipped
                    // when the helper is already gone.
                    await _process.StandardInput.WriteLineAsync("stop");
                    await _process.StandardInput.FlushAsync(cancellationToken);
                }

                await _process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // The service has already cleared this session, so a helper left running here
                // could never be stopped: it is killed before the cancellation goes on.
                await AbortAsync(CancellationToken.None);
                throw;
            }
            finally
            {
                // The progress loop is stopped whether stopping the helper succeeded, was
                // cancelled or failed.
                _loopCancellation.Cancel();
                if (_progressLoop is not null)
                {
                    try
                    {
                        // Task.Delay throws when the loop is cancelled mid-wait. That expected
                        // exception is swallowed here.
                        await _progressLoop;
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            }

            string stderrContent = string.Empty;
            if (_stderrTask is not null)
            {
                try
                {
                    // Waits at most 2 seconds for stderr to finish. A timeout or cancellation only
                    // loses the message text.
                    stderrContent = await _stderrTask.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken);
                }
                catch
                {
                    stderrContent = string.Empty;
                }
            }

            // The exit code is read before Dispose.
            var exitCode = _process.ExitCode;
            _process.Dispose();

            // Failures are checked in a fixed order: a non-zero exit code, then an ERROR line
            // reported during recording, then a missing output file.
            if (exitCode != 0)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderrContent)
                    ? "Audio helper exited with an error."
                    : stderrContent.Trim());
            }

            if (!string.IsNullOrWhiteSpace(_lastError))
            {
                throw new InvalidOperationException(_lastError);
            }

            if (!File.Exists(_outputFilePath))
            {
                throw new InvalidOperationException("Audio file was not produced by the recording helper.");
            }

            return _outputFilePath;
        }

        /// <summary>
        /// Kills the whole process tree and swallows every error. It always cancels the progress
        /// loop and disposes the process, so the session cannot be used afterwards.
        /// </summary>
        public async Task AbortAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill(entireProcessTree: true);
                    await _process.WaitForExitAsync(cancellationToken);
                }
            }
            catch
            {
            }
            finally
            {
                _loopCancellation.Cancel();
                _process.Dispose();
            }
        }

        /// <summary>
        /// Every 250 ms the loop re-reports the latest level with the elapsed time, so the
        /// recording clock advances even when no LEVEL lines arrive. It ends on cancellation or
        /// when the helper exits.
        /// </summary>
        private void StartProgressLoop()
        {
            _progressLoop = Task.Run(async () =>
            {
                while (!_loopCancellation.Token.IsCancellationRequested && !_process.HasExited)
                {
                    _progress.Report(new AudioCaptureProgress(_lastLevel, _stopwatch.Elapsed, "Recording"));
                    await Task.Delay(250, _loopCancellation.Token);
                }
            }, CancellationToken.None);
        }
    }
}
