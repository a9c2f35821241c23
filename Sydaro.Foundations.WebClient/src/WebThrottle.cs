using System;
using System.Net;
using NodaTime;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sydaro.Foundations.Core.Api.Settings;
using Sydaro.Foundations.Core.Settings;
using NLog;

namespace Sydaro.Foundations.WebClient
{
    internal static class WebThrottle
    {
        /// <summary>
        /// 81920 bytes is the default buffer size used by Stream.CopyTo.
        /// </summary>
        public const int IDEAL_COPY_BUFFER_SIZE = 81920; // copied from dotnet/corefx https://github.com/dotnet/corefx/blob/f104ad77e47673a5d44830c7bd05a09f502e79da/src/Common/src/CoreLib/System/IO/Stream.cs#L29
        /// <summary>
        /// Logger instance for all writes done through this class
        /// </summary>
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private const int BitsPerByte = 8;
        private const int BitsPerKiloBit = 1000;
        private const int MsInSecond = 1000;

        /// <summary>
        /// Allowed range and default value of the throttle in kilobits per second.
        /// </summary>
        public static readonly IBoundedDefault<uint> KiloBitsPerSecondRange = new BoundedDefault<uint>(defaultValue: ThrottleRate.MIN_KBPS, minimumThreshold: 0, maximumThreshold: ThrottleRate.MAX_KBPS);

        /// <summary>
        /// This method does sends the stream with throttle.
        /// </summary>
        /// <param name="sourceStream">Input stream</param>
        /// <param name="targetStream">Output stream</param>
        /// <param name="kbps">throttle value in kilo bites per sec, zero means no limit</param>
        /// <param name="cancellationToken">a token to signal a timeout operation to cancel</param>
        /// <returns>Returns the statistics of the copy. On error it throws the exception</returns>
        public static TransferStatistics CopyStreamWithThrottle(Stream sourceStream, Stream targetStream, uint kbps = 0, CancellationToken cancellationToken = new CancellationToken())
        {
            if (!sourceStream.CanRead || !targetStream.CanWrite)
            {
                _log.Error("Cannot read/write from streams");
                throw new AccessViolationException("Cannot read/write from streams");
            }

            // The minimum threshold of the range is 0, so this check never rejects anything; only
            // the maximum below can throw.
            if (kbps != 0 && (kbps < KiloBitsPerSecondRange.MinimumThreshold))
            {
                _log.Error($"Invalid kbps value: {kbps}. The min value is {KiloBitsPerSecondRange.MinimumThreshold}");
                throw new ArgumentOutOfRangeException(paramName: nameof(kbps), actualValue: kbps, message: $"Min {KiloBitsPerSecondRange.MinimumThreshold} kbps required");
            }

            if (kbps > KiloBitsPerSecondRange.MaximumThreshold)
            {
                _log.Error($"Invalid kbps value: {kbps}. The max value is {KiloBitsPerSecondRange.MaximumThreshold}");
                throw new ArgumentOutOfRangeException(paramName: nameof(kbps), actualValue: kbps, message: $"Max {KiloBitsPerSecondRange.MaximumThreshold} kbps required");
            }

            byte[] buffer = new byte[IDEAL_COPY_BUFFER_SIZE];
            if (kbps == 0)
            {
                // An unlimited rate is modelled as the largest uint, making the sleep time
                // computed below never positive.
                kbps = uint.MaxValue;
            }

            // For example, 128 kbps gives 128000 / 8000 = 16 bytes per ms, and 4 kbps half a byte.
            double speedBytesPerMs = (kbps * (double)BitsPerKiloBit) / (BitsPerByte * MsInSecond);

            long bytesWritten = 0;
            Instant startTime = SystemClock.Instance.GetCurrentInstant();
            Duration totalElapsed;

            TransferStatistics transferStatistics = new TransferStatistics();
            try
            {
                do
                {
                    Task<int> readTask = sourceStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    // Waiting with the token makes a cancellation surface as
                    // OperationCanceledException, which is caught below and reported as an
                    // unfinished transfer.
                    readTask.Wait(cancellationToken);
                    int bytesRead = readTask.Result;

                    // A read of zero bytes marks the end of the source and is the only normal way
                    // out of the loop.
                    if (bytesRead == 0)
                        break;

                    Instant currentStart = SystemClock.Instance.GetCurrentInstant();
                    Task writeTask = targetStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    writeTask.Wait(cancellationToken);
                    Instant currentEnd = SystemClock.Instance.GetCurrentInstant();

                    bytesWritten += bytesRead;

                    // Handles 0 ms transfers.
                    int traceStepTimeMs = Convert.ToInt32((currentEnd - currentStart).TotalMilliseconds) + 1;
                    int bytesPerMsInTraceStep = bytesRead / traceStepTimeMs;

                    // The pause stretches this step to the time its bytes take at the target rate:
                    // the observed rate over the target rate, less one, times the step's time. For
                    // example, 81920 bytes written in 9 ms (10 with the added ms) gives 8192 bytes
                    // per ms; at 16 bytes per ms that makes a sleep of 511 * 10 = 5110 ms.
                    int sleepTime = (int)((bytesPerMsInTraceStep / speedBytesPerMs - 1) * traceStepTimeMs);

                    if (sleepTime > 0)
                    {
                        Thread.Sleep(sleepTime);
                    }
                }
                while (true);

                transferStatistics.TransferFinished = true;
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is swallowed here; any other exception escapes without returning
                // statistics.
                transferStatistics.TransferFinished = false;
                if (_log.IsTraceEnabled)
                    _log.Trace(ex);
                else
                    _log.Debug(message: ex.Message);
            }

            totalElapsed = SystemClock.Instance.GetCurrentInstant() - startTime;
            // A near-zero elapsed time would make the rate infinite, so the raw byte count is
            // logged instead.
            double averageSpeed = Math.Abs(totalElapsed.TotalSeconds) < 1e-08 ? bytesWritten : bytesWritten / totalElapsed.TotalSeconds;
            _log.Debug(string.Format("File Transfer sent {0}bytes in {1}ms. with average transfer rate {2} Bps (bytes per second) {3} KBps {4} Kbps", bytesWritten, totalElapsed.TotalMilliseconds, averageSpeed, averageSpeed / 1000, averageSpeed * BitsPerByte / 1000));
            transferStatistics.TransferDuration = totalElapsed;
            transferStatistics.BytesTransferred = bytesWritten;
            return transferStatistics;
        }
    }
}
