/*
 * Runs a RemoteJob to completion on the calling thread and lets CancelJob stop it from another
 * thread by job id. Only jobs with a JobId get a CancellationTokenSource in the shared dictionary.
 * The finally block removes and disposes that source whether the job finishes or fails.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Privobex.Agents;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    internal static class TcpAgentJobManager
    {
        private static ConcurrentDictionary<Guid, CancellationTokenSource> jobTokens = new ConcurrentDictionary<Guid, CancellationTokenSource>();

        public static object RunJob(RemoteJob job)
        {
            try
            {
                if (job.JobId != null)
                {
                    var src = new CancellationTokenSource();
                    // A second job with the same id replaces the earlier source, so CancelJob then
                    // reaches only the newer job.
                    jobTokens[job.JobId.Value] = src;

                    var ct = src.Token;
                    var task = job.ExecuteAsync(ct);
                    // Result blocks until the job ends and rethrows any failure wrapped in an
                    // AggregateException.
                    return task.Result;
                }
                else
                {
                    var task = job.ExecuteAsync(CancellationToken.None);
                    return task.Result;
                }
            }
            finally
            {
                if (job.JobId != null)
                {
                    CancellationTokenSource src;
                    jobTokens.TryRemove(job.JobId.Value, out src);

                    src?.Dispose();
                }
            }
        }

        public static void CancelJob(Guid jobId)
        {
            CancellationTokenSource src;
            // An unknown or already finished id does nothing.
            if (jobTokens.TryGetValue(jobId, out src))
                src.Cancel();
        }
    }
}
