using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ChronoCCGLauncher.Configuration;

namespace ChronoCCGLauncher.Services;

public sealed record DownloadProgress(long BytesReceived, long TotalBytes);

/// <summary>
/// Downloads into a .partial file, with retries and Range-based resume. Final size checks happen
/// here, and hash checks are left to the caller.
/// </summary>
public sealed class DownloadService
{
    private const int DownloadRetryLimit = 3;
    private const int DownloadRetryDelaySeconds = 5;
    private const int ProgressUpdateIntervalMilliseconds = 100;
    private const int CopyBufferSizeBytes = 81920;

    /// <summary>
    /// One shared HttpClient for every download, so connections are reused and not opened again on
    /// each attempt.
    /// </summary>
    private static readonly HttpClient DownloadHttpClient = CreateHttpClient();

    public async Task DownloadAsync(
        string url,
        string partialFilePath,
        long expectedSizeBytes,
        IProgress<DownloadProgress> progress)
    {
        LogService.Info($"Downloading {url} to {partialFilePath} ({expectedSizeBytes} bytes expected).");

        // Bytes that reached disk on a failed attempt stay there, so the next attempt resumes from
        // them. Only a 416 response discards them.
        for (int attempt = 1; attempt <= DownloadRetryLimit; attempt++)
        {
            try
            {
                await DownloadOnceAsync(url, partialFilePath, expectedSizeBytes, progress);
                break;
            }
            catch (Exception downloadException)
            {
                LogService.Warning($"Download attempt {attempt} of {DownloadRetryLimit} failed: {downloadException.Message}");

                // A 416 means the server can't serve the resume Range being requested at all (for
                // example the asset was re-uploaded to a smaller file, or it dropped byte-range
                // support), so this partial file is no longer resumable and must be discarded;
                // otherwise every future attempt re-sends the exact same impossible Range and
                // dead-loops, since this 416 path is outside DownloadOnceAsync's corruption checks
                // (a GET with no Range at all always gets a plain 200, never another 416).
                if (downloadException is HttpRequestException httpRequestException
                    && httpRequestException.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable
                    && File.Exists(partialFilePath))
                {
                    LogService.Warning("The server rejected the resume range; deleting the partial file so the next attempt restarts from zero.");
                    File.Delete(partialFilePath);
                }

                // The last failure is rethrown with its original stack, so the caller sees the
                // real cause.
                if (attempt == DownloadRetryLimit)
                {
                    throw;
                }

                await Task.Delay(TimeSpan.FromSeconds(DownloadRetryDelaySeconds))
                    .ConfigureAwait(continueOnCapturedContext: false);
            }
        }
    }

    private static async Task DownloadOnceAsync(
        string url,
        string partialFilePath,
        long expectedSizeBytes,
        IProgress<DownloadProgress> progress)
    {
        long existingLength = File.Exists(partialFilePath) ? new FileInfo(partialFilePath).Length : 0L;

        // An expected size of 0 means the size is unknown. In that case the existing bytes are
        // neither judged stale nor size-checked at the end.
        if (existingLength >= expectedSizeBytes && expectedSizeBytes > 0)
        {
            // A partial file already at/above the expected size is corrupt or stale:
            // restart from zero rather than asking the server for a range it can't serve.
            LogService.Warning("Existing partial file is at least the expected size; treating it as corrupt and restarting.");
            File.Delete(partialFilePath);
            existingLength = 0L;
        }

        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existingLength > 0)
        {
            request.Headers.Range = new RangeHeaderValue(existingLength, null);
            LogService.Info($"Resuming download from byte {existingLength}.");
        }

        using HttpResponseMessage response = await DownloadHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(continueOnCapturedContext: false);

        response.EnsureSuccessStatusCode();

        // A resume only counts when the server answers 206. A plain 200 to a Range request means
        // the full body is being sent.
        bool resumed = existingLength > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (existingLength > 0 && !resumed)
        {
            // The server ignored the Range header and is sending the whole file again; don't
            // append a full file onto the partial bytes (which would yield a >expected file that
            // the size verifier rejects forever), restart from byte zero instead.
            LogService.Warning("Server did not honor the range request; restarting the download from zero.");
            existingLength = 0L;
        }

        // Create truncates any partial bytes, which pairs with existingLength being reset to 0 so
        // that totalReceived counts from zero.
        FileMode fileMode = resumed ? FileMode.Append : FileMode.Create;

        await using Stream sourceStream = await response.Content.ReadAsStreamAsync()
            .ConfigureAwait(continueOnCapturedContext: false);
        await using FileStream destinationStream = new FileStream(
            partialFilePath, fileMode, FileAccess.Write, FileShare.None);

        byte[] buffer = new byte[CopyBufferSizeBytes];
        long totalReceived = existingLength;
        Stopwatch reportStopwatch = Stopwatch.StartNew();

        while (true)
        {
            int bytesRead = await sourceStream.ReadAsync(buffer.AsMemory(0, buffer.Length))
                .ConfigureAwait(continueOnCapturedContext: false);
            if (bytesRead == 0)
            {
                break;
            }

            await destinationStream.WriteAsync(buffer.AsMemory(0, bytesRead))
                .ConfigureAwait(continueOnCapturedContext: false);
            totalReceived += bytesRead;

            // Progress is throttled to about one report per 100 ms, so the UI thread isn't flooded
            // with a callback for every 80 KB read.
            if (reportStopwatch.ElapsedMilliseconds >= ProgressUpdateIntervalMilliseconds)
            {
                progress.Report(new DownloadProgress(totalReceived, expectedSizeBytes));
                reportStopwatch.Restart();
            }
        }

        // Always report the final total, even if the last progress tick fell inside
        // the throttle window — the UI needs to land on 100%.
        progress.Report(new DownloadProgress(totalReceived, expectedSizeBytes));

        // A stream that ends cleanly with fewer (or more) bytes than expected fails this attempt
        // instead of handing a wrong-sized file to the verifier; the bytes stay on disk so the
        // next attempt can resume from them.
        if (expectedSizeBytes > 0 && totalReceived != expectedSizeBytes)
        {
            throw new IOException($"The download ended at {totalReceived} bytes but {expectedSizeBytes} were expected; the next attempt will resume from the bytes on disk.");
        }

        LogService.Info($"Download finished with {totalReceived} bytes on disk.");
    }

    private static HttpClient CreateHttpClient()
    {
        HttpClient client = new HttpClient
        {
            // Large file downloads may legitimately take a few minutes on slow
            // connections; disable the per-response timeout so HttpClient's 100s
            // default doesn't kill the transfer mid-stream.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"ChronoCCGLauncher/{LauncherVersion.Full}");
        return client;
    }
}
