/*
 * Reads E57 point blocks ahead on a background thread into four fixed 4096-point buffers and hands
 * them in order to one consumer. Slot indices move through two circular queues under one lock. The
 * worker takes a free slot, fills it through the read delegate outside the lock, then queues it as
 * ready. Read gives out the oldest ready slot and returns the slot it gave out before to the free
 * queue. The worker stops after queuing the first invalid block, and its exceptions are rethrown
 * from Read.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
namespace Elrivia.PointCloud.Conversion
{
    internal sealed class E57BlockPrefetch : IDisposable
    {
        internal delegate uint ReadBlock(ConversionE57Reader.NativePoint[] output, out uint warnings);
        /// <summary>
        /// Size and Warnings hold what the delegate returned for the block now stored in Points.
        /// </summary>
        private struct Frame { internal ConversionE57Reader.NativePoint[] Points; internal uint Size, Warnings; }
        private readonly object gate = new object();
        private readonly Frame[] frames = new Frame[4];
        /// <summary>
        /// Ring buffers of slot indices: entries are taken from the head and appended at (head +
        /// count) % 4.
        /// </summary>
        private readonly int[] free = new int[4], ready = new int[4];
        private readonly ReadBlock read;
        private readonly ulong total;
        private readonly CancellationToken token;
        private readonly Thread worker;
        private CancellationTokenRegistration cancellation;
        /// <summary>
        /// leased is the slot last given out by Read, or -1 when the consumer holds none.
        /// </summary>
        private int freeCount = 4, freeHead, readyHead, readyCount, leased = -1, joinInterruptions;
        private bool stopping, completed, disposed;
        private ExceptionDispatchInfo failure;
        internal int JoinInterruptions { get { return Thread.VolatileRead(ref joinInterruptions); } }
        internal E57BlockPrefetch(ReadBlock operation, ulong count, ConversionE57Reader.NativePoint[][] buffers, CancellationToken cancellationToken)
        {
            if (operation == null || buffers == null || buffers.Length != 4) throw new ArgumentException("Invalid E57 prefetch buffers.");
            for (int i = 0; i < 4; i++)
            {
                if (buffers[i] == null || buffers[i].Length != 4096) throw new ArgumentException("E57 prefetch requires four 4096-point buffers.");
                for (int j = 0; j < i; j++) if (ReferenceEquals(buffers[i], buffers[j])) throw new ArgumentException("E57 prefetch buffers must be distinct.");
                frames[i].Points = buffers[i]; free[i] = i;
            }
            read = operation; total = count; token = cancellationToken; token.ThrowIfCancellationRequested();
            worker = new Thread(Produce) { IsBackground = true, Name = "E57 bounded read-ahead" };
            // Registering after the cancellation check still covers a cancellation in between,
            // because Stop then makes the worker exit at its first check.
            cancellation = token.Register(Stop);
            // If the thread cannot start, the registration is released before the exception is
            // rethrown.
            try { worker.Start(); } catch { cancellation.Dispose(); throw; }
        }
        private void Stop() { lock (gate) { stopping = true; Monitor.PulseAll(gate); } }
        private void Produce()
        {
            ulong delivered = 0;
            bool invalid;
            try
            {
                do
                {
                    int slot;
                    lock (gate)
                    {
                        while (freeCount == 0 && !stopping) Monitor.Wait(gate);
                        // Stopping is checked after the wait, so a stop request wins even when a
                        // slot is free.
                        if (stopping) return;
                        slot = free[freeHead]; freeHead = (freeHead + 1) % 4; freeCount--;
                    }
                    // Filling happens outside the lock so that Read can hand out other slots at
                    // the same time.
                    uint warnings, count = read(frames[slot].Points, out warnings);
                    // For example, with total 10000, blocks of 4096, 4096 and 1808 are accepted
                    // and delivered reaches 10000. The next block is terminal, since zero is
                    // invalid and any nonzero count exceeds the 0 remaining. Because delivered
                    // never passes total, the subtraction cannot wrap.
                    invalid = count == 0 || count > 4096 || count > total - delivered;
                    if (!invalid) delivered += count;
                    lock (gate)
                    {
                        // A block read while a stop was requested is dropped instead of queued.
                        if (stopping) return;
                        frames[slot].Size = count; frames[slot].Warnings = warnings; ready[(readyHead + readyCount) % 4] = slot; readyCount++; Monitor.PulseAll(gate);
                    }
                } while (!invalid);
            }
            catch (Exception exception) { lock (gate) failure = ExceptionDispatchInfo.Capture(exception); }
            finally { lock (gate) { completed = true; Monitor.PulseAll(gate); } }
        }
        internal uint Read(out ConversionE57Reader.NativePoint[] output, out uint warnings)
        {
            if (disposed) throw new ObjectDisposedException("E57BlockPrefetch");
            token.ThrowIfCancellationRequested();
            lock (gate)
            {
                // The previous array goes back to the worker only here, so the caller may keep
                // using it until its next Read.
                if (leased != -1) { free[(freeHead + freeCount) % 4] = leased; freeCount++; leased = -1; Monitor.PulseAll(gate); }
                while (readyCount == 0 && !completed && !stopping) Monitor.Wait(gate);
                token.ThrowIfCancellationRequested();
                if (stopping) throw new ObjectDisposedException("E57BlockPrefetch");
                // With nothing left to read after the worker finished, the worker's captured
                // exception is rethrown if there is one.
                if (readyCount == 0) { if (failure != null) failure.Throw(); throw new InvalidDataException("E57 prefetch ended without a terminal block."); }
                leased = ready[readyHead]; readyHead = (readyHead + 1) % 4; readyCount--;
                output = frames[leased].Points; warnings = frames[leased].Warnings;
                return frames[leased].Size;
            }
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Stop();
            // Join is retried after each interruption, and each retry is counted, so Dispose
            // returns only after the worker has exited.
            try { while (true) { try { worker.Join(); break; } catch (ThreadInterruptedException) { Interlocked.Increment(ref joinInterruptions); } } }
            finally { cancellation.Dispose(); }
        }
    }
}
