/*
 * A Serilog sink where any thread hands events to a bounded queue and one background thread
 * formats each event as a text line and appends it to a UTF-8 file. Emit stamps each event with a
 * sequence number, tick, thread and process id under a lock, and counts events that do not fit
 * instead of blocking. The writer thread opens files lazily and rolls to another file when the
 * event's local date changes or the next line would pass the size limit, pruning old files by
 * count after each open. It flushes about once a second and writes a notice for any dropped events
 * at the same time. Dispose completes the queue; the writer then closes the file and disposes the
 * queue itself. Most file errors are caught and reported on standard error.
 */
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace KeyCaps.Logging;

/// <summary>
/// UTF-8 文件日志槽。会记录异常详情、线程和序列信息。
/// </summary>
internal sealed class QueuedFileLogSink : Serilog.Core.ILogEventSink, IDisposable
{
    /// <summary>
    /// Minimum gap between flushes and drop notices; because TryTake waits up to 250 ms, the real
    /// gap can reach about 1250 ms.
    /// </summary>
    private const int FlushIntervalMs = 1000;
    /// <summary>
    /// Dispose waits this long for the writer thread, then returns anyway while the thread may
    /// still be running.
    /// </summary>
    private const int WriterJoinTimeoutMs = 5000;

    /// <summary>
    /// Capacity is MaxQueuedEvents, at least 1; Emit never waits on it, and a full queue only
    /// increments _droppedEventCount.
    /// </summary>
    private readonly BlockingCollection<QueuedLogEvent> _queue;
    private readonly string _logDirectory;
    private readonly string _fileNamePrefix;
    private readonly int _retainedFileCountLimit;
    private readonly long _maxFileSizeBytes;
    private readonly bool _useDailyLogSubdirectories;
    private readonly bool _writeToConsole;
    private readonly Action<string>? _activeFileChanged;
    private readonly Thread _writerThread;
    /// <summary>
    /// Guards _disposed, _nextLogSeq and every add, so CompleteAdding and the queue's disposal
    /// cannot interleave with an add.
    /// </summary>
    private readonly object _enqueueSync = new();
    private readonly int _processId = Environment.ProcessId;
    /// <summary>
    /// The writer fields below are used only by the writer thread after construction;
    /// _currentFilePath is also read through CurrentFilePath on other threads without a lock.
    /// </summary>
    private StreamWriter? _writer;
    private DateOnly _writerDate;
    /// <summary>
    /// 0 for the unnumbered file, 1 to 999 for numbered segments, 1000 for the GUID-named fallback.
    /// </summary>
    private int _currentSegmentIndex;
    /// <summary>
    /// Starts at the opened file's existing length and grows by each written line's UTF-8 size plus
    /// newline; used to decide size rolling.
    /// </summary>
    private long _currentFileByteCount;
    private string _currentFilePath = string.Empty;
    /// <summary>
    /// Incremented under _enqueueSync, so the first event gets 1 and sequence order matches queue
    /// order.
    /// </summary>
    private long _nextLogSeq;
    /// <summary>
    /// Incremented by Emit when the queue is full and swapped back to zero when the writer reports
    /// it.
    /// </summary>
    private long _droppedEventCount;
    private bool _disposed;

    public QueuedFileLogSink(AppLogOptions options, Action<string>? activeFileChanged = null)
    {
        _logDirectory = options.LogDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KeyCaps", "logs");
        _fileNamePrefix = options.FileNamePrefix;
        _retainedFileCountLimit = options.RetainedFileCountLimit;
        // Zero or a negative limit disables size rolling, since both size checks require a value
        // above zero.
        _maxFileSizeBytes = Math.Max(0, options.MaxFileSizeBytes);
        _useDailyLogSubdirectories = options.UseDailyLogSubdirectories;
        _writeToConsole = options.WriteToConsole;
        _activeFileChanged = activeFileChanged;
        _queue = new BlockingCollection<QueuedLogEvent>(new ConcurrentQueue<QueuedLogEvent>(), Math.Max(1, options.MaxQueuedEvents));
        Directory.CreateDirectory(_logDirectory);
        // Reports today's segment-0 path before anything is opened; the first write may open a
        // later segment if this one is full, and the callback then fires again.
        _currentFilePath = BuildPrimaryLogFilePath(_logDirectory, _fileNamePrefix, DateTime.Now, _useDailyLogSubdirectories);
        _activeFileChanged?.Invoke(_currentFilePath);
        // As a background thread it does not keep the process alive; if Dispose is never called,
        // unflushed and queued events are lost at exit.
        _writerThread = new Thread(WriteLoop)
        {
            IsBackground = true,
            Name = "KeyCaps Log Thread"
        };
        _writerThread.Start();
    }

    public string CurrentFilePath => _currentFilePath;

    public static string BuildPrimaryLogFilePath(
        string logDirectory,
        string fileNamePrefix,
        DateTime date,
        bool useDailyLogSubdirectories = true)
    {
        return BuildLogFilePath(logDirectory, fileNamePrefix, DateOnly.FromDateTime(date), 0, useDailyLogSubdirectories);
    }

    /// <summary>
    /// Example with prefix "app": daily layout gives dir/yyyyMMdd/app.log for segment 0 and
    /// dir/yyyyMMdd/app_003.log for segment 3; flat layout gives dir/app-yyyyMMdd.log and
    /// dir/app-yyyyMMdd_003.log. The "000" format pads to three digits.
    /// </summary>
    private static string BuildLogFilePath(
        string logDirectory,
        string fileNamePrefix,
        DateOnly date,
        int segmentIndex,
        bool useDailyLogSubdirectories)
    {
        if (useDailyLogSubdirectories)
        {
            var dateDirectory = Path.Combine(
                logDirectory,
                date.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            // A zero or negative index yields the unnumbered file name.
            var segmentFileName = segmentIndex <= 0
                ? $"{fileNamePrefix}.log"
                : $"{fileNamePrefix}_{segmentIndex:000}.log";
            return Path.Combine(dateDirectory, segmentFileName);
        }

        if (segmentIndex > 0)
        {
            return Path.Combine(logDirectory, $"{fileNamePrefix}-{date:yyyyMMdd}_{segmentIndex:000}.log");
        }

        return Path.Combine(logDirectory, $"{fileNamePrefix}-{date:yyyyMMdd}.log");
    }

    public void Emit(LogEvent logEvent)
    {
        // Null events are ignored without any report.
        if (logEvent is null)
        {
            return;
        }

        var thread = Thread.CurrentThread;
        // Numbering and adding under one lock keeps sequence order equal to queue order and stops
        // Dispose from completing the queue between the check and TryAdd.
        lock (_enqueueSync)
        {
            if (_disposed || _queue.IsAddingCompleted)
            {
                return;
            }

            // Thread details are captured here on the emitting thread because formatting happens
            // later on the writer thread.
            var queuedEvent = new QueuedLogEvent(
                LogEvent: logEvent,
                LogSeq: ++_nextLogSeq,
                EnqueueTick: Environment.TickCount64,
                ThreadId: Environment.CurrentManagedThreadId,
                ThreadName: thread.Name ?? string.Empty,
                ProcessId: _processId);
            // TryAdd without a timeout returns false at once when the queue is full; the event is
            // lost and only counted.
            if (!_queue.TryAdd(queuedEvent))
            {
                Interlocked.Increment(ref _droppedEventCount);
            }
        }
    }

    /// <summary>
    /// Shows only drops not yet reported, because the writer resets the counter when it writes the
    /// notice.
    /// </summary>
    public long DroppedEventCount => Interlocked.Read(ref _droppedEventCount);

    public void Dispose()
    {
        lock (_enqueueSync)
        {
            // A second call returns immediately.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _queue.CompleteAdding();
        }

        // Joining outside the lock matters: the writer takes the same lock in its finally block,
        // so joining inside it would wait out the whole timeout.
        if (!_writerThread.Join(WriterJoinTimeoutMs))
        {
            TryWriteConsoleError("KeyCaps log writer did not stop before timeout.");
        }
    }

    private void WriteLoop()
    {
        try
        {
            // TickCount64 is a monotonic 64-bit millisecond counter, so wall-clock changes do not
            // disturb the flush schedule.
            var nextFlushAt = Environment.TickCount64 + FlushIntervalMs;
            // IsCompleted turns true only after CompleteAdding and once the queue is empty; the
            // 250 ms wait lets the periodic flush run while idle.
            while (!_queue.IsCompleted)
            {
                if (_queue.TryTake(out var entry, TimeSpan.FromMilliseconds(250)))
                {
                    WriteEntry(entry);
                }

                var now = Environment.TickCount64;
                if (now >= nextFlushAt)
                {
                    WriteDroppedNoticeIfNeeded();
                    FlushWriter();
                    nextFlushAt = now + FlushIntervalMs;
                }
            }

            while (_queue.TryTake(out var entry))
            {
                WriteEntry(entry);
            }

            // A last drop notice and flush before the file is closed in the finally block.
            WriteDroppedNoticeIfNeeded();
            FlushWriter();
        }
        catch (Exception ex)
        {
            // Any unexpected failure ends the loop; the finally block still closes the file, and
            // Emit then discards events because _disposed is set.
            TryWriteConsoleError($"KeyCaps log writer failed: {ex}");
        }
        finally
        {
            try
            {
                CloseWriter();
            }
            finally
            {
                // The queue is disposed only by the writer thread, after it has stopped taking.
                // _disposed is set first under the enqueue lock, so neither Emit nor Dispose
                // reaches the queue afterwards, even when the writer stopped on its own.
                lock (_enqueueSync)
                {
                    _disposed = true;
                }

                _queue.Dispose();
            }
        }
    }

    private void WriteEntry(QueuedLogEvent entry)
    {
        // The event's own local timestamp picks the file date; an event dated earlier than the
        // open file reopens that day's files, searching again from segment 0.
        var timestamp = entry.LogEvent.Timestamp.LocalDateTime;
        var line = FormatEntry(entry);
        // A failed open or write loses this event only; the loop goes on, so later events are
        // written once the file can be opened again.
        try
        {
            EnsureWriter(timestamp, line);
            _writer?.WriteLine(line);
            _currentFileByteCount += GetLogLineByteCount(line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryWriteConsoleError("KeyCaps log write failed: " + ex.Message);
        }

        // The console copy is written even when the file write failed.
        if (_writeToConsole)
        {
            Console.WriteLine(line);
        }
    }

    private void WriteDroppedNoticeIfNeeded()
    {
        // Exchange reads and resets in one step, so drops counted by Emit afterwards go into the
        // next notice and none are counted twice; if this write fails, these drops are not
        // reported again.
        var droppedCount = Interlocked.Exchange(ref _droppedEventCount, 0);
        if (droppedCount == 0)
        {
            return;
        }

        try
        {
            var timestamp = DateTime.Now;
            // Uses the same column layout as FormatEntry, with "-" for sequence and thread, and
            // the current time instead of an event time.
            var line = string.Concat(
                timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                " [Seq:-] [Tick:",
                Environment.TickCount64.ToString(CultureInfo.InvariantCulture),
                "] [T:-/-] [PID:",
                _processId.ToString(CultureInfo.InvariantCulture),
                "] [WRN] [KeyCaps] 日志队列已满，丢弃 ",
                droppedCount.ToString(CultureInfo.InvariantCulture),
                " 条日志事件。可调大 AppLogOptions.MaxQueuedEvents 或降低日志级别。");
            EnsureWriter(timestamp, line);
            _writer?.WriteLine(line);
            _currentFileByteCount += GetLogLineByteCount(line);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            TryWriteConsoleError("KeyCaps log drop notice failed: " + ex.Message);
        }
    }

    private void EnsureWriter(DateTime timestamp, string nextLine)
    {
        var date = DateOnly.FromDateTime(timestamp);
        // Reuses the open file when the date matches and the line still fits.
        if (_writer is not null && _writerDate == date && !ShouldRollForSize(nextLine))
        {
            return;
        }

        // A size roll on the same date continues at the next segment; a date change or a missing
        // writer restarts at 0. Example: app_002.log full on the same date, so the search starts
        // at 3.
        var segmentStart = _writer is not null && _writerDate == date ? _currentSegmentIndex + 1 : 0;
        CloseWriter();
        _writer = OpenWriter(date, segmentStart, out _currentFilePath, out _currentSegmentIndex, out _currentFileByteCount);
        _writerDate = date;
        // Runs on the writer thread on every open, including reopening a path already used.
        _activeFileChanged?.Invoke(_currentFilePath);
        // Retention runs only when a file is opened, not on a timer.
        ApplyRetentionPolicy();
    }

    private bool ShouldRollForSize(string nextLine)
    {
        return _maxFileSizeBytes > 0 &&
            _currentFileByteCount > 0 &&
            _currentFileByteCount + GetLogLineByteCount(nextLine) > _maxFileSizeBytes;
    }

    private static long GetLogLineByteCount(string line)
    {
        // Matches what WriteLine appends, since a StreamWriter's default newline is
        // Environment.NewLine.
        return Encoding.UTF8.GetByteCount(line) + Encoding.UTF8.GetByteCount(Environment.NewLine);
    }

    private StreamWriter OpenWriter(
        DateOnly date,
        int startSegmentIndex,
        out string filePath,
        out int segmentIndex,
        out long fileByteCount)
    {
        // Segments are tried in order from the start index; full files and files that cannot be
        // opened are skipped. An open failure at segment 999 is not caught, so the GUID fallback
        // below is reached only when the loop runs out by skipping or when the start index is
        // already 1000 or more.
        startSegmentIndex = Math.Max(0, startSegmentIndex);
        for (var index = startSegmentIndex; index < 1000; index++)
        {
            filePath = BuildLogFilePath(_logDirectory, _fileNamePrefix, date, index, _useDailyLogSubdirectories);
            var fileDirectory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(fileDirectory))
            {
                Directory.CreateDirectory(fileDirectory);
            }

            if (IsExistingFileAtSizeLimit(filePath))
            {
                continue;
            }

            try
            {
                // Append creates a missing file; the sharing flags let other processes read the
                // file and delete or rename it while it is open.
                var stream = new FileStream(
                    filePath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                segmentIndex = index;
                // Existing length carries the size accounting over when appending to a file from
                // an earlier run.
                fileByteCount = stream.Length;
                // With AutoFlush off, data reaches the file on the periodic FlushWriter or on
                // CloseWriter.
                return new StreamWriter(stream, Encoding.UTF8)
                {
                    AutoFlush = false
                };
            }
            catch (IOException) when (index < 999)
            {
            }
            catch (UnauthorizedAccessException) when (index < 999)
            {
            }
        }

        var fallbackDirectory = _useDailyLogSubdirectories
            ? Path.Combine(_logDirectory, date.ToString("yyyyMMdd", CultureInfo.InvariantCulture))
            : _logDirectory;
        Directory.CreateDirectory(fallbackDirectory);
        // The name starts with the prefix and "_", so IsManagedLogFile counts it and retention can
        // remove it; every later size roll also lands here with a new GUID.
        filePath = Path.Combine(fallbackDirectory, $"{_fileNamePrefix}_{Guid.NewGuid():N}.log");
        segmentIndex = 1000;
        var fallbackStream = new FileStream(
            filePath,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete);
        fileByteCount = fallbackStream.Length;
        return new StreamWriter(fallbackStream, Encoding.UTF8)
        {
            AutoFlush = false
        };
    }

    /// <summary>
    /// A failed size check counts as not full, so opening is still attempted.
    /// </summary>
    private bool IsExistingFileAtSizeLimit(string filePath)
    {
        if (_maxFileSizeBytes <= 0 || !File.Exists(filePath))
        {
            return false;
        }

        try
        {
            return new FileInfo(filePath).Length >= _maxFileSizeBytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryWriteConsoleError("KeyCaps log size check failed: " + filePath + "; " + ex.Message);
            return false;
        }
    }

    private void FlushWriter()
    {
        try
        {
            _writer?.Flush();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            TryWriteConsoleError("KeyCaps log flush failed: " + ex.Message);
        }
    }

    private void CloseWriter()
    {
        try
        {
            _writer?.Flush();
            _writer?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            TryWriteConsoleError("KeyCaps log close failed: " + ex.Message);
        }
        finally
        {
            // Cleared even when disposing throws, so the next EnsureWriter opens a fresh writer.
            _writer = null;
        }
    }

    private void ApplyRetentionPolicy()
    {
        // A limit of zero or less keeps every file.
        if (_retainedFileCountLimit <= 0)
        {
            return;
        }

        try
        {
            // Newest by last write time first; ToList finishes enumerating before any deletion,
            // and Skip leaves the newest N for deletion to pass over.
            var stalePaths = EnumerateManagedLogFiles()
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToList()
                .Skip(_retainedFileCountLimit);
            foreach (var file in stalePaths)
            {
                // The open file is never deleted, even when its write time ranks it as stale.
                if (file.FullName.Equals(_currentFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    file.Delete();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    TryWriteConsoleError("KeyCaps log retention delete failed: " + file.FullName + "; " + ex.Message);
                }
            }

            DeleteEmptyDailyLogDirectories();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An enumeration error abandons this pass; the next file open tries again.
            TryWriteConsoleError("KeyCaps log retention failed: " + ex.Message);
        }
    }

    private IEnumerable<string> EnumerateManagedLogFiles()
    {
        if (!Directory.Exists(_logDirectory))
        {
            return Array.Empty<string>();
        }

        return Directory.EnumerateFiles(_logDirectory, "*.log", SearchOption.AllDirectories)
            .Where(IsManagedLogFile);
    }

    /// <summary>
    /// Matches "prefix.log", "prefix_..." and "prefix-..." in any subfolder, which covers every
    /// name this sink builds and also any other log file starting with the same prefix and
    /// separator.
    /// </summary>
    private bool IsManagedLogFile(string path)
    {
        var fileName = Path.GetFileName(path);
        return fileName.Equals($"{_fileNamePrefix}.log", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith($"{_fileNamePrefix}_", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith($"{_fileNamePrefix}-", StringComparison.OrdinalIgnoreCase);
    }

    private void DeleteEmptyDailyLogDirectories()
    {
        // Only top-level folders with eight-digit names are checked, whichever layout is
        // configured.
        foreach (var directory in Directory.EnumerateDirectories(_logDirectory))
        {
            var name = Path.GetFileName(directory);
            if (name.Length != "yyyyMMdd".Length || !name.All(char.IsDigit))
            {
                continue;
            }

            try
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                TryWriteConsoleError("KeyCaps log date directory cleanup failed: " + directory + "; " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Output looks like "yyyy-MM-dd HH:mm:ss.fff [Seq:12] [Tick:…] [T:5/name] [PID:…] [INF]
    /// [Source] message"; an exception follows on further lines, so one event can span several
    /// lines.
    /// </summary>
    private static string FormatEntry(QueuedLogEvent entry)
    {
        var logEvent = entry.LogEvent;
        var timestamp = logEvent.Timestamp.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        var source = GetScalarString(logEvent, "Source");
        var message = RenderMessage(logEvent);
        // Thread name and source are flattened to one line so the header stays parseable; the
        // message itself is not.
        var threadName = string.IsNullOrWhiteSpace(entry.ThreadName) ? "-" : SanitizeInline(entry.ThreadName);
        var builder = new StringBuilder();
        builder
            .Append(timestamp)
            .Append(" [Seq:")
            .Append(entry.LogSeq.ToString(CultureInfo.InvariantCulture))
            .Append("] [Tick:")
            .Append(entry.EnqueueTick.ToString(CultureInfo.InvariantCulture))
            .Append("] [T:")
            .Append(entry.ThreadId.ToString(CultureInfo.InvariantCulture))
            .Append('/')
            .Append(threadName)
            .Append("] [PID:")
            .Append(entry.ProcessId.ToString(CultureInfo.InvariantCulture))
            .Append("] [")
            .Append(FormatLevel(logEvent.Level))
            .Append("] [")
            .Append(string.IsNullOrWhiteSpace(source) ? "KeyCaps" : SanitizeInline(source))
            .Append("] ")
            .Append(message);
        if (logEvent.Exception is not null)
        {
            builder.AppendLine();
            builder.Append(logEvent.Exception);
        }

        return builder.ToString();
    }

    private static string RenderMessage(LogEvent logEvent)
    {
        try
        {
            // A rendering failure becomes placeholder text so the event is still written.
            return logEvent.RenderMessage(CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            return "<message render failed: " + ex.Message + ">";
        }
    }

    /// <summary>
    /// String scalars come back as is; any other property value uses its rendered text with
    /// surrounding quotes trimmed, and a missing property gives an empty string.
    /// </summary>
    private static string GetScalarString(LogEvent logEvent, string propertyName)
    {
        if (!logEvent.Properties.TryGetValue(propertyName, out var property))
        {
            return string.Empty;
        }

        if (property is ScalarValue { Value: string value })
        {
            return value;
        }

        return property.ToString().Trim('"');
    }

    private static string FormatLevel(LogEventLevel level)
    {
        return level switch
        {
            LogEventLevel.Verbose => "VRB",
            LogEventLevel.Debug => "DBG",
            LogEventLevel.Information => "INF",
            LogEventLevel.Warning => "WRN",
            LogEventLevel.Error => "ERR",
            LogEventLevel.Fatal => "FTL",
            _ => level.ToString()
        };
    }

    private static string SanitizeInline(string value)
    {
        return value.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    /// <summary>
    /// Swallows everything because it is the last-resort report, called from catch and finally
    /// blocks.
    /// </summary>
    private static void TryWriteConsoleError(string message)
    {
        try
        {
            Console.Error.WriteLine(message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The event plus the data captured on the emitting thread at enqueue time.
    /// </summary>
    private sealed record QueuedLogEvent(
        LogEvent LogEvent,
        long LogSeq,
        long EnqueueTick,
        int ThreadId,
        string ThreadName,
        int ProcessId);
}
