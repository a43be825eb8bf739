/*
 * Appends timestamped debug entries to one plugin log file and lets callers read, locate or clear
 * it. Writes happen only when the instance was built with showDebugInfo true, while reads and
 * clears are not gated. A static SemaphoreSlim serializes file access across all instances, and
 * the path is resolved once and cached statically. The Log* helpers format callback messages and
 * write them synchronously by blocking on the async writer.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.BarionPayment
{
    public class ZENDATRALogger(bool showDebugInfo = false)
    {
        /// <summary>
        /// The limit is checked before each append. A file already over 10 × 1024 × 1024 =
        /// 10,485,760 bytes is deleted, not rotated, so all earlier entries are lost.
        /// </summary>
        const long _fileMaxSizeBytes = 10L * 1024L * 1024L;   // 10 MB

        public async Task LogMessageAsync(string message)
        {
            try
            {
                if (!showDebugInfo) //skip log if show debug info if false
                    return;

                // Each entry is the local time in round-trip ("o") format, a line break, then the
                // message, so every entry spans at least two lines.
                message = $"{DateTime.Now:o} {Environment.NewLine}{message}";
                await _fileLock.WaitAsync();
                try
                {
                    var fi = new FileInfo(ResolveLogFilePath());
                    // The size test and delete run under the lock, so no other writer can append
                    // between them.
                    if (fi.Exists && fi.Length > _fileMaxSizeBytes)
                        fi.Delete();
                    fi.Directory?.Create();
                    using var fs = new FileStream(fi.FullName, FileMode.Append, FileAccess.Write, FileShare.Read);
                    using var sw = new StreamWriter(fs);
                    await sw.WriteLineAsync(message);
                }
                finally
                {
                    _fileLock.Release();
                }
            }
            catch
            {
            }
        }

        private static readonly SemaphoreSlim _fileLock = new(1, 1);
        private static string? _cachedLogFilePath;

        private static string ResolveLogFilePath()
        {
            // The path is resolved on first use through EngineContext, so the nop engine must be
            // running before any file operation. Later calls reuse the cached path.
            if (_cachedLogFilePath is null)
            {
                // Dots become underscores for the folder name, and an empty system name falls back
                // to a fixed folder.
                var sanitized = PluginLog.SystemName.Replace(".", "_");
                if (sanitized.Length == 0)
                    sanitized = "BarionPayment";

                _cachedLogFilePath = EngineContext.Current
                    .Resolve<INopFileProvider>()
                    .MapPath($@"~/Plugins/{sanitized}/Logs/log.txt");
            }
            return _cachedLogFilePath;
        }

        public void ClearLogFile()
        {
            _fileLock.Wait();
            try
            {
                var fi = new FileInfo(ResolveLogFilePath());
                if (fi.Exists)
                    fi.Delete();
            }
            catch
            {
            }
            finally
            {
                _fileLock.Release();
            }
        }

        public async Task<byte[]?> ReadAllBytesAsync()
        {
            await _fileLock.WaitAsync();
            try
            {
                string path = ResolveLogFilePath();
                // Null is returned both for a missing file and for a failed read, so callers
                // cannot tell the two apart.
                if (!File.Exists(path))
                    return null;
                return await File.ReadAllBytesAsync(path);
            }
            catch
            {
                return null;
            }
            finally
            {
                _fileLock.Release();
            }
        }

        public string GetLogFilePath() => ResolveLogFilePath();

        public void LogCallbackStart(string mode) => Write($"Callback started | {mode}");

        public void LogCallbackData(Guid paymentId, string? status, Guid orderGuid)
            => Write($"Callback data | paymentId={paymentId}, status={status}, orderGuid={orderGuid}");

        public void LogCallbackError(string error, string? reference, Exception? exception = null)
            => Write($"Callback error | {error}, reference={reference}{(exception == null ? "" : ", " + exception.Message)}");

        public void LogCallbackResponse(string method, int statusCode) => Write($"Callback response | method={method}, status={statusCode}");

        /// <summary>
        /// This blocks until the write finishes. LogMessageAsync catches everything, so no
        /// exception reaches the caller.
        /// </summary>
        private void Write(string message) => LogMessageAsync(message).GetAwaiter().GetResult();
    }
}
