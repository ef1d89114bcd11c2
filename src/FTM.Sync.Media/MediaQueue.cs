namespace FTM.Sync.Media
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using FTM.Sync.Shared;

    /// <summary>
    /// Runs media commands one after another, in the order given, on a background thread.
    /// </summary>
    public class MediaQueue : IDisposable
    {
        private readonly BlockingCollection<MediaCommand> commands = new BlockingCollection<MediaCommand>();
        private readonly Thread thread;

        public MediaQueue()
        {
            CancelationSource = new CancellationTokenSource();
            thread = new Thread(Run) { IsBackground = true, Name = "Media queue" };
            thread.Start();
        }

        /// <summary>
        /// Cancels the commands that hold its token.
        /// </summary>
        public CancellationTokenSource CancelationSource { get; private set; }

        public void AddCommandToQueue(MediaCommand command)
        {
            commands.Add(command);
        }

        /// <summary>
        /// Drops the commands not yet started.
        /// </summary>
        public void ClearQueue()
        {
            MediaCommand command;
            while (commands.TryTake(out command))
            {
            }
        }

        /// <summary>
        /// Lets the running command end, then ends the thread.
        /// </summary>
        public void Dispose()
        {
            commands.CompleteAdding();
            if (Thread.CurrentThread != thread)
                thread.Join();
        }

        private void Run()
        {
            foreach (var command in commands.GetConsumingEnumerable())
            {
                try
                {
                    command.Execute();
                }
                catch (Exception error)
                {
                    MediaSyncLog.AddLogEntry(error, "Media command failed");
                }
            }
        }
    }
}
