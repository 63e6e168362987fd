/*
 * Compresses the node pages of a point-cloud archive on one background task and assembles them
 * into a single file. That file holds a 64-byte header, the metadata, a 16-byte table entry per
 * node and the compressed body. Callers enqueue raw pages in node order with EnqueueNode and then
 * call WriteArchive once. A pool of four work items limits how many pages can wait or compress at
 * once, and the worker appends each result and records an entry for it. The short constructor
 * keeps the body in its own file and later copies it behind a new prefix, while the long
 * constructor reserves the prefix in a partial file and fills it in place. QuavotiaIo supplies
 * metadata validation, the header digest, partial-file naming and cleanup, and a coordinate check
 * for raw node records.
 */
using Elrivia.PointCloud.VpcFormat;

namespace Elrivia.PointCloud.VpcFormat
{
/// <summary>
/// Not safe for concurrent callers: EnqueueNode and WriteArchive touch unsynchronized state, and
/// only the worker task writes the body and the entries list.
/// </summary>
internal sealed class QuavotiaBodyWriter : System.IDisposable
{
    /// <summary>
    /// File the worker appends compressed bytes to; in the long-constructor layout it is the
    /// reserved partial, in the short layout the file at the constructor's path.
    /// </summary>
    private System.IO.FileStream? destination;
    /// <summary>
    /// Long-constructor layout only: the stream first opened by the short constructor, kept open
    /// until Dispose.
    /// </summary>
    private System.IO.FileStream? temporary;
    /// <summary>
    /// Non-null only while the reserved partial exists and is owned; Dispose deletes it if it is
    /// still set.
    /// </summary>
    private string? temporaryPath;
    private string? destinationFullPath;
    /// <summary>
    /// Size of the reserved prefix, so body offsets in entries are relative to body start; zero in
    /// the short layout.
    /// </summary>
    private long temporaryDataOffset;
    /// <summary>
    /// Recorded failure reported together with any cleanup failure when Dispose throws.
    /// </summary>
    private System.Exception? abortFailure;
    /// <summary>
    /// One entry per enqueued node, in enqueue order; written only by the worker and read by
    /// WriteArchive after FinishWorker has waited for it.
    /// </summary>
    private readonly System.Collections.Generic.List<NodeEntry> entries=new();
    /// <summary>
    /// Working buffers handed to the native compressor; reused for every node, which is safe
    /// because only the worker uses them.
    /// </summary>
    private readonly byte[] scratch=new byte[458738];
    private readonly byte[] compressed=new byte[1048576];
    /// <summary>
    /// Bounded to four and filled with exactly four items, so returning an item never blocks and
    /// EnqueueNode waits once four pages are outstanding.
    /// </summary>
    private readonly System.Collections.Concurrent.BlockingCollection<WorkItem> free=
        new System.Collections.Concurrent.BlockingCollection<WorkItem>(4);
    private readonly System.Collections.Concurrent.BlockingCollection<WorkItem> pending=
        new System.Collections.Concurrent.BlockingCollection<WorkItem>();
    private readonly System.Threading.CancellationTokenSource lifetime=
        new System.Threading.CancellationTokenSource();
    private System.Threading.Tasks.Task? worker;
    /// <summary>
    /// Set by the worker and polled by callers, which rethrow it with its original stack.
    /// </summary>
    private volatile System.Exception? workerFailure;
    private System.IntPtr codec=System.IntPtr.Zero;
    private QuavotiaNative? native;
    private bool completed,aborted;
    /// <summary>
    /// Volatile because the worker reads it to decide whether a failure came from disposal
    /// cancellation.
    /// </summary>
    private volatile bool disposing;
    private int nodeCount;

    /// <summary>
    /// Opens the native compressor, creates the body file (failing if it exists), fills the pool
    /// and starts the long-running worker.
    /// </summary>
    internal QuavotiaBodyWriter(string destination,int workers=1,string? nativePath=null)
    {
        // Becomes true only once the file exists, so a failure before that never deletes a file
        // this writer did not create.
        bool ownsTemporary=false;
        try
        {
            this.native=new QuavotiaNative(nativePath);
            this.codec=this.native.CreateCompressor(workers);
            this.destination=new System.IO.FileStream(
                destination,System.IO.FileMode.CreateNew,System.IO.FileAccess.ReadWrite,
                System.IO.FileShare.Read,1<<16);
            ownsTemporary=true;
            for(int slot=0;slot<4;slot++) this.free.Add(new WorkItem());
            this.worker=System.Threading.Tasks.Task.Factory.StartNew(
                this.RunWorker,System.Threading.CancellationToken.None,
                System.Threading.Tasks.TaskCreationOptions.LongRunning,
                System.Threading.Tasks.TaskScheduler.Default);
        }
        catch(System.Exception failure)
        {
            // Dispose stops the worker and releases the native objects before the created file is
            // removed.
            this.Dispose();
            if(ownsTemporary) QuavotiaIo.CleanupFailed(destination,failure);
            throw;
        }
    }

    /// <summary>
    /// Chains to the short constructor, whose file becomes the kept temporary, then opens a partial
    /// beside archivePath as the real body target.
    /// </summary>
    internal QuavotiaBodyWriter(
        string destination,string archivePath,byte[] rawMetadata,long rawFileLength,
        byte[]? nodeAllocationExtras,System.Threading.CancellationToken token,
        int workers=1,string? nativePath=null
    ) : this(destination,workers,nativePath)
    {
        try
        {
            // Validation runs before any partial is created, so bad metadata fails without
            // touching the archive directory.
            VpcPagedNode[] nodes=QuavotiaIo.ValidateLegacy(rawMetadata,rawFileLength,token);
            Vpc17ArchiveLayout.ValidateAllocationExtras(nodeAllocationExtras,nodes,rawFileLength,token);
            this.destinationFullPath=System.IO.Path.GetFullPath(archivePath);
            // Throws if archivePath already exists; the partial gets a random name in the same
            // directory.
            string partial=QuavotiaIo.NewPartial(this.destinationFullPath);
            this.temporary=this.destination;
            this.destination=new System.IO.FileStream(
                partial,System.IO.FileMode.CreateNew,System.IO.FileAccess.ReadWrite,
                System.IO.FileShare.Read,1<<16);
            this.temporaryPath=partial;
            // Example: one node has 124+14 = 138 metadata bytes; without extras the prefix is
            // 64+138+16 = 218 bytes.
            this.temporaryDataOffset=checked(64L+rawMetadata.Length+
                (nodeAllocationExtras==null?0:nodeAllocationExtras.Length)+nodes.Length*16L);
            // Reserves the prefix with zero bytes so the worker's first write lands at the body
            // start and WriteArchive can fill the prefix later.
            this.destination.SetLength(this.temporaryDataOffset);
            this.destination.Position=this.temporaryDataOffset;
        }
        catch(System.Exception failure)
        {
            // Recording the failure first makes a Dispose failure report both exceptions.
            this.Abort(failure);
            try { this.Dispose(); }
            catch(System.Exception cleanupFailure)
            {
                // Deletes the short constructor's file; if that also fails, the AggregateException
                // from CleanupFailed replaces the rethrow.
                QuavotiaIo.CleanupFailed(destination,cleanupFailure);
                throw;
            }
            QuavotiaIo.CleanupFailed(destination,failure);
            throw;
        }
    }

    /// <summary>
    /// Only records the failure for Dispose to report; it does not stop the worker or block further
    /// calls.
    /// </summary>
    internal void Abort(System.Exception failure)
    {
        this.abortFailure=failure;
    }

    /// <summary>
    /// Guards each public operation, including surfacing a worker failure before any new work is
    /// accepted.
    /// </summary>
    private void RequireUsable()
    {
        if(this.destination==null) throw new System.ObjectDisposedException("QuavotiaBodyWriter");
        if(this.completed || this.aborted)
            throw new System.InvalidOperationException(
                "QUAVOTIA writer cannot be reused after completion or failure.");
        this.ThrowWorkerFailure();
    }

    private void ThrowWorkerFailure()
    {
        System.Exception? failure=this.workerFailure;
        if(failure!=null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Drains pending until CompleteAdding (normal finish) or lifetime cancellation (disposal) and
    /// processes items strictly in order.
    /// </summary>
    private void RunWorker()
    {
        try
        {
        foreach(WorkItem work in this.pending.GetConsumingEnumerable(this.lifetime.Token))
        {
            try
            {
                // Both tokens are checked before and after compressing so a cancelled caller or
                // disposal stops before bytes reach the file.
                work.Token.ThrowIfCancellationRequested();
                this.lifetime.Token.ThrowIfCancellationRequested();
                // Empty pages are not compressed; they get the entry Offset=-1, Count=0, which
                // WriteArchive requires for empty nodes.
                if(work.Count==0)
                {
                    this.entries.Add(new NodeEntry { Offset=-1,Count=0 });
                    continue;
                }
                int count=this.native!.CompressCodec5(
                    this.codec,work.Raw,work.Count,work.Stride,this.compressed,this.scratch);
                work.Token.ThrowIfCancellationRequested();
                this.lifetime.Token.ThrowIfCancellationRequested();
                // Position is taken before the write, so the entry records where this node's
                // compressed bytes begin relative to body start.
                long offset=this.destination!.Position-this.temporaryDataOffset;
                this.destination.Write(this.compressed,0,count);
                this.entries.Add(new NodeEntry {
                    Offset=offset,Count=count,SourceCount=work.Count
                });
            }
            finally { this.free.Add(work); }
        }
        }
        catch(System.Exception failure)
        {
            // During disposal the cancellation exception is expected and discarded; otherwise the
            // failure is published for callers.
            if(!this.disposing)
                this.workerFailure=failure;
        }
    }

    /// <summary>
    /// Closes the queue and polls every 50 ms so the caller's cancellation and a worker failure are
    /// still noticed while waiting.
    /// </summary>
    private void FinishWorker(System.Threading.CancellationToken token)
    {
        this.pending.CompleteAdding();
        // Waits for the whole queue to drain, so entries is complete and stable when this returns.
        while(!this.worker!.Wait(50))
        {
            token.ThrowIfCancellationRequested();
            this.ThrowWorkerFailure();
        }
        token.ThrowIfCancellationRequested();
        this.ThrowWorkerFailure();
    }

    /// <summary>
    /// Copies the page into a pooled buffer so the caller may reuse rawPage at once; compression
    /// happens later on the worker.
    /// </summary>
    internal void EnqueueNode(
        byte[] rawPage,int rawByteCount,int nodeStride,
        System.Threading.CancellationToken token
    )
    {
        // Called outside the try, so rejecting an unusable writer does not itself mark it aborted.
        this.RequireUsable();
        WorkItem? work=null;
        try
        {
            token.ThrowIfCancellationRequested();
            // Accepted sizes run from 0 to the pooled buffer size; nodeStride is passed through
            // unchecked.
            if(rawPage==null || rawByteCount<0 || rawByteCount>rawPage.Length ||
               rawByteCount>458738 || this.nodeCount==QuavotiaIo.MaxNodes)
                throw new System.ArgumentException("Invalid QUAVOTIA node byte count.");
            // Keep cancellation responsive even when a worker is stalled
            // or has failed to publish a free work item.
            while(!this.free.TryTake(out work,50,token))
            {
                // A failed worker may still be returning items, so its failure is raised here
                // instead of waiting indefinitely.
                this.ThrowWorkerFailure();
            }
            this.ThrowWorkerFailure();
            token.ThrowIfCancellationRequested();
            System.Buffer.BlockCopy(rawPage,0,work.Raw,0,rawByteCount);
            work.Count=rawByteCount;
            work.Stride=nodeStride;
            work.Token=token;
            this.pending.Add(work);
            // Clearing the local stops the finally block from returning an item the worker now
            // owns.
            work=null;
            this.nodeCount++;
        }
        catch(System.Exception failure)
        {
            // Any failure leaves the node sequence incomplete, so the writer refuses all later
            // calls.
            this.aborted=true;
            this.abortFailure=failure;
            // Prefers the worker's failure over the local exception when both exist, since it is
            // usually the cause.
            this.ThrowWorkerFailure();
            throw;
        }
        finally { if(work!=null) this.free.Add(work); }
    }

    /// <summary>
    /// Waits for every node, checks them against the legacy metadata, builds the header and table,
    /// and publishes the archive by moving a partial to path.
    /// </summary>
    internal void WriteArchive(
        string path,byte[] rawMetadata,long rawFileLength,
        System.Threading.CancellationToken token,byte[]? nodeAllocationExtras=null
    )
    {
        this.RequireUsable();
        string? destinationPath=null;
        bool temporaryReady=false;
        try
        {
            token.ThrowIfCancellationRequested();
            this.FinishWorker(token);
            // Copies the caller's arrays so the bytes validated are the same bytes hashed and
            // written.
            byte[]? rawSnapshot=rawMetadata==null?null:(byte[])rawMetadata.Clone();
            VpcPagedNode[] rawNodes=QuavotiaIo.ValidateLegacy(
                rawSnapshot,rawFileLength,token);
            // An empty extras array is treated like null, which also decides the header value
            // written next.
            byte[]? extraSnapshot=nodeAllocationExtras==null||
                nodeAllocationExtras.Length==0?null:(byte[])nodeAllocationExtras.Clone();
            Vpc17ArchiveLayout.ValidateAllocationExtras(
                extraSnapshot,rawNodes,rawFileLength,token);
            byte[] metadataSnapshot=rawSnapshot;
            if(extraSnapshot!=null)
            {
                metadataSnapshot=new byte[checked(rawSnapshot.Length+extraSnapshot.Length)];
                System.Buffer.BlockCopy(rawSnapshot,0,metadataSnapshot,0,rawSnapshot.Length);
                System.Buffer.BlockCopy(extraSnapshot,0,metadataSnapshot,
                    rawSnapshot.Length,extraSnapshot.Length);
            }
            // Each legacy node must have exactly one enqueued page, in the same order.
            if(rawNodes.Length!=this.entries.Count)
                throw new System.IO.InvalidDataException(
                    "QUAVOTIA body node count differs from its legacy metadata.");
            // Each table entry is 16 bytes: 8-byte absolute file offset (or -1), 4-byte compressed
            // length, 4-byte raw length.
            int tableLength=checked(this.entries.Count*16);
            byte[] table=new byte[tableLength];
            // Header layout: bytes 0–7 signature, 8–11 value 1 without extras and 2 with them,
            // 12–15 the constant 5, 16–23 raw file length, 24–27 metadata length, 28–31 node
            // count, 32–63 digest.
            byte[] header=new byte[QuavotiaIo.HeaderBytes];
            System.Buffer.BlockCopy(QuavotiaIo.Magic,0,header,0,8);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(
                extraSnapshot==null?1:2),0,header,8,4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(5),0,header,12,4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(
                rawFileLength),0,header,16,8);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(
                metadataSnapshot.Length),0,header,24,4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(
                this.entries.Count),0,header,28,4);
            // Bodies follow the prefix directly; with one 138-byte metadata block and one node the
            // body starts at 218.
            long temporaryBodyOffset=64L+metadataSnapshot.Length+tableLength;
            long cumulative=0;
            for(int node=0;node<this.entries.Count;node++)
            {
                // Cancellation is polled once every 1024 nodes to keep the loop cheap.
                if((node&1023)==0) token.ThrowIfCancellationRequested();
                NodeEntry entry=this.entries[node];
                // Raw length must equal StoredCount×Stride, empty nodes must carry -1/0, and other
                // nodes must sit right after the previous ones with no gap.
                if(entry.SourceCount!=checked(rawNodes[node].StoredCount*rawNodes[node].Stride) ||
                   (entry.SourceCount==0 ? (entry.Offset!=-1 || entry.Count!=0) : entry.Offset!=cumulative))
                    throw new System.IO.InvalidDataException(
                        "QUAVOTIA body byte sizes or offsets differ from its original VPC nodes.");
                // Entry offsets are body-relative; adding the prefix size makes table offsets
                // absolute within the finished file.
                long temporaryOffset=entry.SourceCount==0?-1L:
                    checked(temporaryBodyOffset+entry.Offset);
                int o=node*16;
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(temporaryOffset),
                    0,table,o,8);
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(entry.Count),
                    0,table,o+8,4);
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(entry.SourceCount),
                    0,table,o+12,4);
                cumulative=checked(cumulative+entry.Count);
            }
            // Flushes buffered body bytes so Length reflects everything the worker wrote.
            this.destination!.Flush();
            if(this.destination.Length!=checked(this.temporaryDataOffset+cumulative))
                throw new System.IO.InvalidDataException(
                    "QUAVOTIA compressed body length mismatch.");
            // The digest covers the first 32 header bytes, metadata and table, but not the
            // compressed body.
            byte[] digest=QuavotiaIo.Digest(header,metadataSnapshot,table,token);
            System.Buffer.BlockCopy(digest,0,header,32,32);
            string destinationFullPath=System.IO.Path.GetFullPath(path);
            // Long-constructor layout: the prefix was reserved, so it is written in place instead
            // of copying the body.
            if(this.temporaryPath!=null)
            {
                // The target path and the prefix size must match the constructor's reservation, or
                // the in-place prefix would overlap the body.
                if(destinationFullPath!=this.destinationFullPath ||
                   temporaryBodyOffset!=this.temporaryDataOffset)
                    throw new System.IO.InvalidDataException(
                        "QUAVOTIA reserved prefix mismatch.");
                // Overwrites the zero-filled reservation at the file start.
                this.destination.Position=0;
                this.destination.Write(header,0,header.Length);
                this.destination.Write(metadataSnapshot,0,metadataSnapshot.Length);
                this.destination.Write(table,0,table.Length);
                this.destination.Flush(true);
                this.destination.Dispose();
                this.destination=null;
                token.ThrowIfCancellationRequested();
                // The partial is closed and flushed to disk before the move, so the final name
                // only ever shows a complete file.
                System.IO.File.Move(this.temporaryPath!,destinationFullPath);
                this.temporaryPath=null;
                this.completed=true;
                return;
            }
            // Short layout: fails if path already exists, and picks a new partial in its
            // directory.
            destinationPath=QuavotiaIo.NewPartial(destinationFullPath);
            using(System.IO.FileStream final=new System.IO.FileStream(
                destinationPath,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,
                System.IO.FileShare.None,1<<16))
            {
                // From here the partial exists and belongs to this call, so a failure deletes it.
                temporaryReady=true;
                final.Write(header,0,header.Length);
                final.Write(metadataSnapshot,0,metadataSnapshot.Length);
                final.Write(table,0,table.Length);
                // The body starts at offset 0 of the short-layout file because its
                // temporaryDataOffset is zero.
                this.destination.Position=0;
                byte[] copy=new byte[1<<16];
                long remaining=cumulative;
                while(remaining>0)
                {
                    token.ThrowIfCancellationRequested();
                    int chunk=(int)System.Math.Min(copy.Length,remaining);
                    int read=this.destination.Read(copy,0,chunk);
                    if(read==0) throw new System.IO.EndOfStreamException(
                        "QUAVOTIA compressed body was truncated.");
                    final.Write(copy,0,read);
                    remaining-=read;
                }
                // The assembled file must be exactly prefix plus body bytes.
                if(final.Length!=checked(temporaryBodyOffset+cumulative))
                    throw new System.IO.InvalidDataException(
                        "QUAVOTIA assembled length mismatch.");
                final.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            // Cleared right after the move because the partial name no longer exists to clean up.
            System.IO.File.Move(destinationPath,destinationFullPath);
            temporaryReady=false;
            this.completed=true;
        }
        catch(System.Exception failure)
        {
            // Marks the writer unusable and keeps the failure for Dispose to report.
            this.aborted=true;
            this.abortFailure=failure;
            if(temporaryReady) QuavotiaIo.CleanupFailed(destinationPath!,failure);
            throw;
        }
    }

    /// <summary>
    /// Stops the worker first so no write races the closing of streams, then releases streams, the
    /// reserved partial and native resources.
    /// </summary>
    public void Dispose()
    {
        // A second call returns at once, so cleanup never runs twice.
        if(this.disposing) return;
        this.disposing=true;
        // Cancelling wakes the worker's blocked enumeration even if items remain queued.
        this.lifetime.Cancel();
        this.pending.CompleteAdding();
        if(this.worker!=null) this.worker.GetAwaiter().GetResult();
        // Collects stream and delete failures so each step is tried before anything is thrown.
        System.Exception? cleanupFailure=null;
        try
        {
            try
            {
                if(this.destination!=null) this.destination.Dispose();
            }
            catch(System.Exception failure) { cleanupFailure=failure; }
            try
            {
                if(this.temporary!=null) this.temporary.Dispose();
            }
            catch(System.Exception failure)
            {
                cleanupFailure=cleanupFailure==null ?
                    failure :
                    new System.AggregateException(cleanupFailure,failure);
            }
            finally { this.temporary=null; }
            // Still set only when the reserved partial was never moved into place.
            if(this.temporaryPath!=null)
            {
                try { System.IO.File.Delete(this.temporaryPath); this.temporaryPath=null; }
                catch(System.Exception failure)
                {
                    cleanupFailure=cleanupFailure==null ?
                        failure :
                        new System.AggregateException(cleanupFailure,failure);
                }
            }
            // Thrown inside the try so the finally block still frees native and collection
            // resources.
            if(cleanupFailure!=null)
                throw new System.AggregateException(
                    "QUAVOTIA writer disposal failed; an owned partial may be retained: " +
                        this.temporaryPath,
                    this.abortFailure==null ?
                        new System.Exception[] { cleanupFailure } :
                        new System.Exception[] { this.abortFailure,cleanupFailure });
        }
        finally
        {
            // Marks the writer disposed so RequireUsable raises ObjectDisposedException.
            this.destination=null;
            try
            {
                // The handle is cleared before freeing so it cannot be freed twice.
                System.IntPtr nativeCodec=this.codec;
                this.codec=System.IntPtr.Zero;
                if(nativeCodec!=System.IntPtr.Zero && this.native!=null)
                    this.native.FreeCompressor(nativeCodec);
            }
            finally
            {
                // Runs even if FreeCompressor throws, so the library wrapper and the queues are
                // still released.
                if(this.native!=null)
                {
                    this.native.Dispose();
                    this.native=null;
                }
                this.free.Dispose();
                this.pending.Dispose();
                this.lifetime.Dispose();
            }
        }
    }

    /// <summary>
    /// Pooled page buffer plus its byte count, stride and the caller's cancellation token.
    /// </summary>
    private sealed class WorkItem
    {
        /// <summary>
        /// Matches the largest page EnqueueNode accepts.
        /// </summary>
        internal readonly byte[] Raw=new byte[458738];
        internal int Count,Stride;
        internal System.Threading.CancellationToken Token;
    }

    /// <summary>
    /// Offset is body-relative or -1 for an empty page; Count is compressed bytes; SourceCount is
    /// raw bytes.
    /// </summary>
    private struct NodeEntry
    {
        internal long Offset;
        internal int Count;
        internal int SourceCount;
    }
}
}

namespace Elrivia.PointCloud.VpcFormat
{
internal static partial class QuavotiaIo
{
    /// <summary>
    /// Eight-byte signature written to header bytes 0–7.
    /// </summary>
    internal static readonly byte[] Magic={(byte)'A',(byte)'Z',(byte)'P',(byte)'C',13,10,26,10};
    /// <summary>
    /// MaxNodes caps both the enqueued node count and the legacy node count.
    /// </summary>
    internal const int HeaderBytes=64,MaxNodes=1000000;

    /// <summary>
    /// Returns a new array of exactly count bytes or throws.
    /// </summary>
    internal static byte[] ReadExactly(
        System.IO.Stream stream,int count,System.Threading.CancellationToken token
    )
    {
        byte[] result=new byte[count];
        ReadInto(stream,result,count,token);
        return result;
    }

    /// <summary>
    /// Reads in chunks of at most 64 KiB, checking cancellation between them; a zero-byte read
    /// before count is reached means truncation.
    /// </summary>
    internal static void ReadInto(
        System.IO.Stream stream,byte[] bytes,int count,
        System.Threading.CancellationToken token
    )
    {
        int offset=0;
        while(offset<count)
        {
            token.ThrowIfCancellationRequested();
            int chunk=System.Math.Min(1<<16,count-offset);
            int read=stream.Read(bytes,offset,chunk);
            if(read==0) throw new System.IO.EndOfStreamException("QUAVOTIA data was truncated.");
            offset+=read;
        }
    }

    /// <summary>
    /// Returns the 32-byte SHA-256 that WriteArchive stores in header bytes 32–63.
    /// </summary>
    internal static byte[] Digest(
        byte[] header,byte[] metadata,byte[] table,
        System.Threading.CancellationToken token
    )
    {
        using(System.Security.Cryptography.SHA256 digest=System
            .Security.Cryptography.SHA256.Create())
        {
            // Only the first 32 header bytes are hashed, leaving out the slot the digest itself
            // occupies.
            digest.TransformBlock(header,0,32,header,0);
            byte[][] parts={metadata,table};
            foreach(byte[] part in parts)
            {
                for(int offset=0;offset<part.Length;
                    offset+=System.Math.Min(1<<16,part.Length-offset))
                {
                    token.ThrowIfCancellationRequested();
                    int chunk=System.Math.Min(1<<16,part.Length-offset);
                    digest.TransformBlock(part,offset,chunk,part,offset);
                }
            }
            // Finalizes with no further input so Hash becomes available.
            digest.TransformFinalBlock(new byte[0],0,0);
            return digest.Hash;
        }
    }

    /// <summary>
    /// Splits the metadata into its 124-byte header and 14-byte node records, checks their sizes,
    /// and lets Vpc17ArchiveLayout validate the content.
    /// </summary>
    internal static VpcPagedNode[] ValidateLegacy(
        byte[] metadata,long length,System.Threading.CancellationToken token
    )
    {
        token.ThrowIfCancellationRequested();
        // Bounds allow one to MaxNodes records; the raw file must be at least as long as its
        // metadata.
        if(metadata==null || metadata.Length<124+14 || metadata.Length>124+14000000 ||
           length<metadata.Length)
            throw new System.IO.InvalidDataException("QUAVOTIA legacy metadata length is invalid.");
        // Node count is the 32-bit value at byte 8, read in machine byte order; three nodes
        // require exactly 124+42 = 166 bytes.
        int count=System.BitConverter.ToInt32(metadata,8);
        if(count<1 || count>MaxNodes || metadata.Length!=124+count*14)
            throw new System.IO.InvalidDataException("QUAVOTIA legacy node count mismatch.");
        byte[] rawHeader=new byte[124];
        byte[] rawTable=new byte[count*14];
        System.Buffer.BlockCopy(metadata,0,rawHeader,0,124);
        System.Buffer.BlockCopy(metadata,124,rawTable,0,rawTable.Length);
        VpcPagedNode[] nodes=Vpc17ArchiveLayout.Validate(
            rawHeader,rawTable,length,token);
        token.ThrowIfCancellationRequested();
        return nodes;
    }

    /// <summary>
    /// Checks the destination is free and its directory exists, then returns a random dot-prefixed
    /// partial name in that directory.
    /// </summary>
    internal static string NewPartial(string destination)
    {
        string full=System.IO.Path.GetFullPath(destination);
        if(System.IO.File.Exists(full) || System.IO.Directory.Exists(full))
            throw new System.IO.IOException("QUAVOTIA destination already exists.");
        string? directory=System.IO.Path.GetDirectoryName(full);
        if(!System.IO.Directory.Exists(directory))
            throw new System.IO.DirectoryNotFoundException(directory);
        return System.IO.Path.Combine(directory,
            ".quavotia-"+System.Guid.NewGuid().ToString("N")+".partial");
    }

    /// <summary>
    /// Deletes the partial if present and returns normally, leaving the caller to rethrow the
    /// original failure.
    /// </summary>
    internal static void CleanupFailed(string partial,System.Exception original)
    {
        try
        {
            if(System.IO.File.Exists(partial)) System.IO.File.Delete(partial);
        }
        catch(System.Exception cleanupFailure)
        {
            // A failed delete reports both failures and names the file left behind.
            throw new System.AggregateException(
                "QUAVOTIA operation failed; owned partial retained: "+partial,original,cleanupFailure);
        }
    }

    /// <summary>
    /// Decodes each valid point of a raw node and checks it lies inside the node's bounds,
    /// optionally passing each point to consume.
    /// </summary>
    internal static void CheckCoordinates(
        byte[] raw,VpcPagedNode node,System.Threading.CancellationToken token,
        System.Action<VpcPoint>? consume=null
    )
    {
        const double toleranceMeters=5.1e-05;
        // A record is three equal-width coordinates plus five trailing bytes; stride 11 gives
        // width 2, stride 14 gives width 3.
        int width=(node.Stride-5)/3;
        int p=0;
        for(int point=0;point<node.ValidCount;point++)
        {
            if((point&4095)==0) token.ThrowIfCancellationRequested();
            // Coordinate values are scaled by 0.0001 and narrowed to float before being added to
            // the node minimum; 65535 at width 2 gives MinX+6.5535.
            double x=node.MinX+(float)(Unsigned(raw,p,width)*0.0001);
            double y=node.MinY+(float)(Unsigned(raw,p+width,width)*0.0001);
            double z=node.MinZ+(float)(Unsigned(raw,p+2*width,width)*0.0001);
            // Each axis may exceed its bounds by at most the tolerance before the record is
            // rejected.
            if(x<node.MinX-toleranceMeters || x>node.MaxX+toleranceMeters ||
               y<node.MinY-toleranceMeters || y>node.MaxY+toleranceMeters ||
               z<node.MinZ-toleranceMeters || z>node.MaxZ+toleranceMeters)
                throw new System.IO.InvalidDataException(
                    "QUAVOTIA original VPC coordinate is outside its node cell.");
            if(consume!=null)
            {
                // The five bytes after the coordinates are passed to VpcPoint in order.
                int c=p+width*3;
                consume(new VpcPoint(x,y,z,raw[c],raw[c+1],raw[c+2],raw[c+3],raw[c+4]));
            }
            p+=node.Stride;
        }
    }

    /// <summary>
    /// Big-endian: width 2 reads 16 bits and every other width reads 24 bits.
    /// </summary>
    private static int Unsigned(byte[] bytes,int p,int width)=>
        width==2 ? (bytes[p]<<8|bytes[p+1]) : (bytes[p]<<16|bytes[p+1]<<8|bytes[p+2]);
}
}
