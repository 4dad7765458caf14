/*
 * Runs remote jobs synchronously and lets them be cancelled by id from another call. RunJob stores
 * a cancellation source under the job's id while ExecuteAsync is blocked on. CancelJob signals
 * that source, and the finally block removes and disposes it once the job ends. Jobs without an id
 * run with CancellationToken.None and cannot be cancelled.
 */
using System.Collections.Concurrent;
using System.Threading;
using System;
using Privobex.BuildMaster.Extensibility.RemoteJobs;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    internal static class TcpAgentJobManager
    {
        private static ConcurrentDictionary<Guid, CancellationTokenSource> jobTokens = new ConcurrentDictionary<Guid, CancellationTokenSource>();

        public static object RunJob(RemoteJob job)
        {
            CancellationTokenSource jobTokenSource = null;

            try
            {
                if (job.JobId == null)
                    return job.ExecuteAsync(CancellationToken.None).Result;

                jobTokenSource = new CancellationTokenSource();
                // The indexer overwrites any source already stored under the same id.
                jobTokens[(Guid)job.JobId] = jobTokenSource;
                return job.ExecuteAsync(jobTokenSource.Token).Result;
            }
            finally
            {
                if (job.JobId != null)
                {
                    CancellationTokenSource temp;
                    jobTokens.TryRemove((Guid)job.JobId, out temp);
                    if (temp != null)
                        temp.Dispose();
                }
            }
        }

        /// <summary>
        /// Does nothing when the id is unknown, including after the job has finished and its source
        /// was removed.
        /// </summary>
        public static void CancelJob(Guid jobId)
        {
            CancellationTokenSource tokenSource;
            if (jobTokens.TryGetValue(jobId, out tokenSource))
                tokenSource.Cancel();
        }
    }
}
