/*
 * Runs caller-supplied process callbacks on the thread pool and tracks each one through a pending
 * list and an active list guarded by one shared lock. BeginExecuteProcess queues a
 * ScheduledProcessInfo and promotes pending entries at once, and each promoted entry runs its
 * callback with itself as the context. A callback ends its run by calling ProcessExited, which
 * removes it from the active list and signals completion. A thrown exception does the same and
 * keeps the error for EndExecuteProcess to rethrow. The same object serves as the caller's handle,
 * the IAsyncResult wait source and the callback's context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    internal static class AgentProcessScheduler
    {
        /// <summary>
        /// Every read or change of either list, and every move between them, happens under this
        /// lock, so a process is never seen in both lists at once.
        /// </summary>
        private static readonly object ProcessLock = new object();
        private static readonly LinkedList<ScheduledProcessInfo> ActiveProcesses = new LinkedList<ScheduledProcessInfo>();
        private static readonly LinkedList<ScheduledProcessInfo> PendingProcesses = new LinkedList<ScheduledProcessInfo>();

        /// <summary>
        /// Returns the queued entry itself, so the caller can cancel it, wait on it or pass it back
        /// to EndExecuteProcess.
        /// </summary>
        public static IScheduledProcess BeginExecuteProcess(string fileName, Action<IScheduledProcessContext> executeProcess)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("fileName");
            if (executeProcess == null)
                throw new ArgumentNullException("executeProcess");

            lock (ProcessLock)
            {
                var process = new ScheduledProcessInfo(fileName, executeProcess);
                PendingProcesses.AddLast(process);
                ActivateAvailableProcesses();

                return process;
            }
        }
        /// <summary>
        /// The cast means only handles returned by BeginExecuteProcess are accepted; the rethrown
        /// error is the one stored by ExecuteProcessInternal.
        /// </summary>
        public static void EndExecuteProcess(IScheduledProcess ar)
        {
            var process = (ScheduledProcessInfo)ar;
            if (process.Error != null)
                throw process.Error;
        }

        /// <summary>
        /// Runs on a pool thread queued by ProcessExited, and removes the entry before signalling
        /// it so waiters wake only after it has left the active list.
        /// </summary>
        private static void HandleProcessExited(ScheduledProcessInfo process)
        {
            lock (ProcessLock)
            {
                ActiveProcesses.Remove(process);
                process.NotifyCompleted();
                ActivateAvailableProcesses();
            }
        }
        /// <summary>
        /// Returns true when the entry was still pending (it is then signalled as completed) or is
        /// in neither list, meaning it already finished; returns false only while it is active.
        /// </summary>
        private static bool CancelPendingProcess(ScheduledProcessInfo process)
        {
            lock (ProcessLock)
            {
                if (PendingProcesses.Remove(process))
                {
                    process.NotifyCompleted();
                    return true;
                }
                else
                {
                    return ActiveProcesses.Contains(process) == false;
                }
            }
        }
        /// <summary>
        /// Callers must already hold ProcessLock. Drains the pending list in first-in order, moving
        /// each entry to the active list and queuing its callback; for example, three pending
        /// entries are all started in one call.
        /// </summary>
        private static void ActivateAvailableProcesses()
        {
            if (PendingProcesses.Count == 0)
                return;

            ScheduledProcessInfo nextProcess = PendingProcesses.First.Value;
            while (nextProcess != null)
            {
                PendingProcesses.RemoveFirst();
                ActiveProcesses.AddLast(nextProcess);
                ThreadPool.QueueUserWorkItem(ExecuteProcessInternal, nextProcess);
                
                // FirstOrDefault yields null once the list is empty, which ends the loop.
                nextProcess = PendingProcesses.FirstOrDefault();
            }
        }
        /// <summary>
        /// Normal completion is not signalled here; the callback must call ProcessExited itself.
        /// Only the exception path removes and signals the entry directly.
        /// </summary>
        private static void ExecuteProcessInternal(object state)
        {
            var process = (ScheduledProcessInfo)state;
            try
            {
                process.ExecuteProcess(process);
            }
            catch (Exception ex)
            {
                process.Error = ex;
                lock (ProcessLock)
                {
                    ActiveProcesses.Remove(process);
                    process.NotifyCompleted();
                }
            }
        }

        private sealed class ScheduledProcessInfo : IScheduledProcess, IAsyncResult, IScheduledProcessContext, IDisposable
        {
            /// <summary>
            /// Created lazily by AsyncWaitHandle, so no handle exists unless someone asks to wait.
            /// </summary>
            private ManualResetEvent completedEvent;
            private bool isCompleted;
            private object eventLock = new object();

            public ScheduledProcessInfo(string fileName, Action<IScheduledProcessContext> executeProcess)
            {
                this.FileName = fileName;
                this.ExecuteProcess = executeProcess;
            }

            public string FileName { get; private set; }
            public Action<IScheduledProcessContext> ExecuteProcess { get; private set; }
            public Exception Error { get; set; }

            object IAsyncResult.AsyncState
            {
                get { return null; }
            }
            WaitHandle IAsyncResult.AsyncWaitHandle
            {
                get
                {
                    // Sharing eventLock with NotifyCompleted means a handle created after
                    // completion starts signalled, because it is built from isCompleted.
                    lock (this.eventLock)
                    {
                        if (this.completedEvent == null)
                            this.completedEvent = new ManualResetEvent(this.isCompleted);

                        return this.completedEvent;
                    }
                }
            }
            bool IAsyncResult.CompletedSynchronously
            {
                get { return false; }
            }
            bool IAsyncResult.IsCompleted
            {
                get { return this.isCompleted; }
            }

            void IScheduledProcessContext.ProcessExited()
            {
                // Queued instead of called directly, so ProcessLock is taken on a separate pool
                // thread rather than inside the running callback.
                ThreadPool.QueueUserWorkItem(
                    s => HandleProcessExited(this)
                );
            }
            bool IScheduledProcess.Cancel()
            {
                return CancelPendingProcess(this);
            }

            public void NotifyCompleted()
            {
                lock (this.eventLock)
                {
                    // The guard makes a second call harmless; for example, the exception path and
                    // a later ProcessExited both calling it set the event once.
                    if (!this.isCompleted)
                    {
                        this.isCompleted = true;
                        if (this.completedEvent != null)
                            this.completedEvent.Set();
                    }
                }
            }

            public void Dispose()
            {
                if (this.completedEvent != null)
                {
                    this.completedEvent.Close();
                    this.completedEvent = null;
                }
            }
        }
    }
}
