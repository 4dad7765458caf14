/*
 * Runs an action on the thread pool and retries it after a fixed delay until it succeeds or the
 * allowed number of attempts is used up. QueueTask checks the arguments, wraps them in an
 * AgentTask and queues RunTask with it. RunTask makes one attempt, logs the outcome, and then
 * either arms the task's one-shot timer to call RunTask again or disposes the task. The attempt
 * counter and the timer live on the AgentTask and are shared across attempts, so that object stays
 * in use until the final attempt disposes it.
 */
using System;
using System.Threading;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// Provides task queueing to perform transient operations on remote agents.
    /// </summary>
    public static class AgentTaskQueue
    {
        /// <summary>
        /// Queues a task to be executed in a background thread.
        /// </summary>
        /// <param name="action">Task to execute.</param>
        /// <param name="attemptCount">Number of times to attempt the task.</param>
        /// <param name="retryDelay">Delay in milliseconds between retries.</param>
        /// <param name="description">Description of this task.</param>
        public static void QueueTask(Action action, int attemptCount, int retryDelay, string description)
        {
            if (action == null)
                throw new ArgumentNullException("action");
            if (attemptCount < 1)
                throw new ArgumentOutOfRangeException("attemptCount");
            if (retryDelay < 0)
                throw new ArgumentOutOfRangeException("retryDelay");

            var task = new AgentTask(action, attemptCount, retryDelay, description ?? string.Empty);
            ThreadPool.QueueUserWorkItem(RunTask, task);
        }

        private static void RunTask(object arg)
        {
            var task = (AgentTask)arg;
            // The counter is incremented before the action runs, and the result says whether
            // another attempt is allowed. With attemptCount 3, the attempts see 1<3, 2<3 and 3<3,
            // so only a failure on the third attempt is final.
            bool shouldRetry = task.IncrementAttempt();

            try
            {
                Diagnostics.Logger.Debug("Running task: {0}", task.Description);
                task.Action();
                Diagnostics.Logger.Debug("Task completed successfully: {0}", task.Description);
                // A success clears the retry flag so the task is disposed below rather than
                // rescheduled.
                shouldRetry = false;
            }
            catch (Exception ex)
            {
                if (shouldRetry)
                {
                    Diagnostics.Logger.Warning("Task \"{0}\" failed; will try again in {1} ({2})", task.Description, TimeSpan.FromMilliseconds(task.RetryDelay), ex.Message);
                }
                else
                {
                    Diagnostics.Logger.Error("Task \"{0}\" failed after {1} attempts ({2})", task.Description, task.TotalRetries, ex.Message);
                }
            }

            if (shouldRetry)
            {
                // The next attempt calls RunTask again on a timer thread after RetryDelay
                // milliseconds; a delay of 0 fires at once.
                task.SetTimer();
            }
            else
            {
                task.Dispose();
            }
        }

        private sealed class AgentTask : IDisposable
        {
            private int currentAttempt;
            private Timer timer;

            public AgentTask(Action action, int retryCount, int retryDelay, string description)
            {
                this.Action = action;
                this.TotalRetries = retryCount;
                this.RetryDelay = retryDelay;
                this.Description = description;
            }

            public int TotalRetries { get; private set; }
            public int CurrentAttempt { get { return this.currentAttempt; } }
            public int RetryDelay { get; private set; }
            public Action Action { get; private set; }
            public string Description { get; private set; }

            public bool IncrementAttempt()
            {
                // Interlocked keeps the count correct even though successive attempts run on
                // different pool threads.
                return Interlocked.Increment(ref this.currentAttempt) < this.TotalRetries;
            }

            public void SetTimer()
            {
                if (this.timer == null)
                    this.timer = new Timer(AgentTaskQueue.RunTask, this, this.RetryDelay, Timeout.Infinite);
                else
                    this.timer.Change(this.RetryDelay, Timeout.Infinite);
            }

            public void Dispose()
            {
                // The timer is null when the first attempt ended the task, so there is nothing to
                // release.
                if (this.timer != null)
                    this.timer.Dispose();
            }
        }
    }
}
