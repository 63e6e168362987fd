/*
 * Opens a compressed point-cloud archive, checks it completely up front, and then decodes node
 * frames on demand using a native decoder chosen by the archive's codec number. The header, the
 * legacy metadata, the optional allocation supplement and the per-node block table are all checked
 * against a stored digest, and the node shapes are cross-checked, before the constructor returns.
 * Every public operation takes the gate lock and rejects calls after disposal, because the shared
 * FileStream's Position is moved by each frame read. Decoded node bytes always pass through
 * CheckCoordinates before they are returned, verified, re-encoded by a body writer, or written
 * back at each node's offset to rebuild the original VPC file. For codec 5, coordinate packing is
 * captured through a separate stream. A node's packing counts as verified only after
 * ReadNodePayload has decoded that node's frame.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace Elrivia.PointCloud.VpcFormat;

public sealed class QuavotiaFile:IDisposable
{
 /// <summary>
 /// offsets and compressedSizes run parallel to nodes. maximumRaw and maximumCompressed are the
 /// largest sizes found in the block table, so one frame buffer and one raw buffer can hold any
 /// node. transformed is a scratch buffer created lazily for codecs other than 1, and native is a
 /// decoder created on first use.
 /// </summary>
 FileStream stream;QuavotiaNative native;readonly string nativePath;readonly byte[] metadata;readonly byte[] allocationExtras;readonly VpcPagedNode[] nodes;readonly long[] offsets;readonly int[] compressedSizes;readonly long originalLength;readonly long pointCount;int maximumRaw,maximumCompressed;readonly int codec;byte[] transformed;
 /// <summary>
 /// The first completed capture publishes both arrays together. The verified flags are then set per
 /// node by ReadNodePayload, and Dispose clears both arrays.
 /// </summary>
 QuavotiaCoordinatePacking[] coordinatePacking;bool[] coordinatePackingVerified;

 public long PointCount=>pointCount;
 /// <summary>
 /// Read directly from the legacy metadata at byte 12, whereas PointCount is the checked sum of the
 /// nodes' ValidCount values computed when the file is opened.
 /// </summary>
 public long StoredPointCount=>BitConverter.ToInt64(metadata,12);
 public int NodeCount=>nodes.Length;
 public long OriginalVpcLength=>originalLength;
 /// <summary>
 /// A copy is returned so callers cannot alter the buffer that export and recompression write out.
 /// </summary>
 public byte[] LegacyMetadata=>(byte[])metadata.Clone();
 public static QuavotiaFile Open(string path,CancellationToken token=default,string nativePath=null)
     =>new QuavotiaFile(path,token,nativePath);
 readonly object gate = new object();

 QuavotiaFile(string path,CancellationToken token,string explicitNativePath)
 {
  // The header and table fields are read with BitConverter in host byte order, so a big-endian
  // host would misread every field.
  token.ThrowIfCancellationRequested();nativePath=explicitNativePath;if(!BitConverter.IsLittleEndian)throw new PlatformNotSupportedException("QUAVOTIA requires little-endian x64.");
  stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.RandomAccess);
  try
  {
   byte[] header=QuavotiaIo.ReadExactly(stream,QuavotiaIo.HeaderBytes,token);for(int i=0;i<8;i++)if(header[i]!=QuavotiaIo.Magic[i])throw new InvalidDataException("Not an QUAVOTIA file.");
   codec=BitConverter.ToInt32(header,12);int version=BitConverter.ToInt32(header,8);
   // Only versions 1 and 2 are accepted, with codecs 1, 2, 3 or 5; codec 4 and all other values
   // are rejected.
   if((version!=1 && version!=2||(codec!=1 && codec!=2 && codec!=3 && codec!=5)))
       throw new NotSupportedException("Unsupported QUAVOTIA version or codec.");
   originalLength=BitConverter.ToInt64(header,16);int metadataBytes=BitConverter.ToInt32(header,24),nodeCount=BitConverter.ToInt32(header,28);
   // The legacy block takes 124 bytes plus 14 per node, so 10 nodes need 264 bytes. Version 1 must
   // contain exactly that much, while version 2 may add up to MaxAllocationExtras bytes of
   // supplement.
   if(nodeCount<1||nodeCount>QuavotiaIo.MaxNodes
       ||metadataBytes<124+14*nodeCount
       ||metadataBytes>124+14*nodeCount+Vpc17ArchiveLayout.MaxAllocationExtras
       ||(version==1 && metadataBytes!=124+14*nodeCount)
       ||originalLength<124L+14L*nodeCount)
       throw new InvalidDataException("QUAVOTIA header sizes/counts are invalid.");
   // Frames begin straight after the metadata and the 16-byte-per-node table. With 10 nodes and
   // 264 metadata bytes, frameStart is HeaderBytes + 264 + 160.
   long frameStart=QuavotiaIo.HeaderBytes+metadataBytes+16L*nodeCount;if(frameStart>stream.Length)throw new EndOfStreamException("QUAVOTIA metadata/table is truncated.");
   byte[] combined=QuavotiaIo.ReadExactly(stream,metadataBytes,token);int legacyBytes=checked(124+nodeCount*14);
   metadata=combined;
   // When there is no supplement, metadata is the combined buffer itself and allocationExtras
   // stays null. Otherwise the buffer is split into the legacy prefix and the trailing supplement.
   if(metadataBytes!=legacyBytes){metadata=new byte[legacyBytes];Buffer.BlockCopy(combined,0,metadata,0,legacyBytes);
    allocationExtras=new byte[metadataBytes-legacyBytes];Buffer.BlockCopy(combined,legacyBytes,allocationExtras,0,allocationExtras.Length);}
   if(version==2 && allocationExtras==null)throw new InvalidDataException("AZ version2 requires an allocation supplement.");
   byte[] table=QuavotiaIo.ReadExactly(stream,nodeCount*16,token);
   // The digest covers the header, the full metadata including any supplement, and the table, and
   // is compared with the 32 bytes at header offset 32. OR-ing the XORs examines every byte
   // instead of stopping at the first mismatch.
   byte[] digest=QuavotiaIo.Digest(header,combined,table,token);int difference=0;for(int i=0;i<32;i++)difference|=digest[i]^header[32+i];
   if(difference!=0)throw new InvalidDataException("QUAVOTIA metadata checksum mismatch.");
   nodes=QuavotiaIo.ValidateLegacy(metadata,originalLength,token);
   Vpc17ArchiveLayout.ValidateAllocationExtras(allocationExtras,nodes,originalLength,token);
   foreach(var node in nodes)pointCount=checked(pointCount+node.ValidCount);
   if(nodes.Length!=nodeCount)throw new InvalidDataException("QUAVOTIA legacy/header node count mismatch.");
   offsets=new long[nodeCount];compressedSizes=new int[nodeCount];long expected=frameStart;
   for(int i=0;i<nodeCount;i++)
   {
    // Cancellation is checked once every 1024 table entries.
    if((i&1023)==0)token.ThrowIfCancellationRequested();
    // Each table entry holds an 8-byte frame offset, a 4-byte compressed size and a 4-byte raw
    // length.
    int b=i*16;int size=BitConverter.ToInt32(table,b+8);int rawLength=BitConverter.ToInt32(table,b+12);long offset=BitConverter.ToInt64(table,b);
    int expectedRaw=checked(nodes[i].StoredCount*nodes[i].Stride);
    // An empty node must have offset -1 and size 0. A non-empty frame must sit exactly where the
    // previous one ended, so frames are contiguous and in node order: if the first frame is 100
    // bytes at F, the next must start at F+100.
    if(rawLength!=expectedRaw||rawLength>458738||(expectedRaw==0?(offset!=-1||size!=0):(offset!=expected||size<6||size>1048576)))
        throw new InvalidDataException("QUAVOTIA block table shape differs from its legacy node.");
    offsets[i]=offset;compressedSizes[i]=size;maximumRaw=Math.Max(maximumRaw,rawLength);maximumCompressed=Math.Max(maximumCompressed,size);expected=checked(expected+size);
    if(expected>stream.Length)throw new EndOfStreamException("QUAVOTIA node frame exceeds the file.");
   }
   // The running end must land exactly on the file length, which rules out trailing bytes.
   if(expected!=stream.Length)throw new InvalidDataException("QUAVOTIA file has gaps or trailing bytes.");
   token.ThrowIfCancellationRequested();
  }
  catch{stream.Dispose();stream=null;throw;}
 }

 /// <summary>
 /// Reads every non-empty node's packing through its own FileStream outside the lock, so the shared
 /// stream's Position is left untouched. Returns null unless the codec is 5. Array clones are
 /// shallow, so the elements each caller receives are the same instances as in the published array.
 /// </summary>
 public QuavotiaCoordinatePacking[] CaptureCoordinatePacking(CancellationToken token)
 {
  QuavotiaCoordinatePacking[] captured;FileStream own;
  lock(gate){
   if(stream==null)throw new ObjectDisposedException(nameof(QuavotiaFile));
   token.ThrowIfCancellationRequested();
   if(codec!=5)return null;
   if(coordinatePacking!=null)return (QuavotiaCoordinatePacking[])coordinatePacking.Clone();
   // The second stream is opened while the lock is held, so Dispose cannot null out stream in the
   // middle of the open.
   own=new FileStream(stream.Name,FileMode.Open,FileAccess.Read,FileShare.Read,128,FileOptions.RandomAccess);
  }
  try{
   captured=new QuavotiaCoordinatePacking[nodes.Length];
   for(int i=0;i<nodes.Length;i++){
    if((i&63)==0)token.ThrowIfCancellationRequested();
    if(nodes[i].StoredCount!=0)
      captured[i]=QuavotiaCoordinatePacking.Read(own,offsets[i],compressedSizes[i],nodes[i].Stride,i);
   }
  }finally{own.Dispose();}
  token.ThrowIfCancellationRequested();
  lock(gate){
   if(stream==null)throw new ObjectDisposedException(nameof(QuavotiaFile));
   token.ThrowIfCancellationRequested();
   // If another caller has already published its capture, that array is kept and this one is
   // discarded. This keeps references handed out earlier consistent with the verified flags, which
   // are reset only on first publication.
   if(coordinatePacking==null){
    coordinatePackingVerified=new bool[nodes.Length];
    coordinatePacking=captured;
   }
   return (QuavotiaCoordinatePacking[])coordinatePacking.Clone();
  }
 }

 /// <summary>
 /// Passes only when hint is the exact instance in the published array (compared by reference) and
 /// ReadNodePayload has decoded that node since the array was published.
 /// </summary>
 public void RequireVerifiedCoordinatePacking(int index,QuavotiaCoordinatePacking hint)
 {
  lock(gate){
   if(stream==null)throw new ObjectDisposedException(nameof(QuavotiaFile));
   if(hint==null || coordinatePacking==null || index<0 || index>=coordinatePacking.Length
      || !ReferenceEquals(hint,coordinatePacking[index]) || !coordinatePackingVerified[index])
    throw new InvalidOperationException(
        "Coordinate packing requires this reader's successfully decoded complete frame.");
  }
 }

 /// <summary>
 /// Decodes one node into a fresh buffer of StoredCount*Stride bytes and returns an empty array for
 /// nodes with no stored points.
 /// </summary>
 public byte[] ReadNodePayload(int index,CancellationToken token=default)
 {
  lock(gate)
  {
   if(stream==null)throw new ObjectDisposedException(nameof(QuavotiaFile));
   if(index<0 || index>=nodes.Length)throw new ArgumentOutOfRangeException(nameof(index));
   token.ThrowIfCancellationRequested();
   VpcPagedNode node=nodes[index];
   if(node.StoredCount==0)return new byte[0];
   stream.Position=offsets[index];
   byte[] frame=QuavotiaIo.ReadExactly(stream,compressedSizes[index],token);
   // The native decoder is created on the first decode and then reused under the gate until
   // Dispose releases it.
   if(native==null)native=new QuavotiaNative(nativePath);
   byte[] raw=new byte[checked(node.StoredCount*node.Stride)];
   DecodeFrame(frame,frame.Length,raw,raw.Length,node.Stride,token);
   token.ThrowIfCancellationRequested();
   QuavotiaIo.CheckCoordinates(raw,node,token,null);
   if(coordinatePacking!=null && coordinatePacking[index]!=null){
    // The flag is set only if VerifyDecodedFrame returns without throwing, after the coordinate
    // check has also passed.
    coordinatePacking[index].VerifyDecodedFrame(frame);
    coordinatePackingVerified[index]=true;
   }
   return raw;
  }
 }

 /// <summary>
 /// The caller must hold the gate and supply buffers of at least maximumCompressed and maximumRaw
 /// bytes. Returns the number of raw bytes decoded, or 0 for an empty node. consume is passed to
 /// CheckCoordinates.
 /// </summary>
 int ReadInto(int index,byte[] frame,byte[] raw,CancellationToken token,Action<VpcPoint> consume)
 {
  if(stream==null)throw new ObjectDisposedException(nameof(QuavotiaFile));token.ThrowIfCancellationRequested();
  VpcPagedNode node=nodes[index];if(node.StoredCount==0)return 0;
  stream.Position=offsets[index];QuavotiaIo.ReadInto(stream,frame,compressedSizes[index],token);
  if(native==null)native=new QuavotiaNative(nativePath);
  int rawLength=checked(node.StoredCount*node.Stride);DecodeFrame(frame,compressedSizes[index],raw,rawLength,node.Stride,token);
  token.ThrowIfCancellationRequested();QuavotiaIo.CheckCoordinates(raw,node,token,consume);return rawLength;
 }
 /// <summary>
 /// Runs only when a supplement exists. For each aliased pair, both nodes are decoded and the first
 /// bytes are compared over the second node's raw length. For example, if the second node decodes
 /// to 300 bytes, bytes 0 to 299 of both must match.
 /// </summary>
 void VerifyAliases(CancellationToken token)
 {
  if(allocationExtras==null)return;
  var aliases=Vpc17ArchiveLayout.AliasedNodes(nodes);if(aliases.Count==0)return;
  byte[] frame=new byte[maximumCompressed],first=new byte[maximumRaw],other=new byte[maximumRaw];
  foreach(var pair in aliases)
  {
   ReadInto(pair[0].Index,frame,first,token,null);
   int bytes=ReadInto(pair[1].Index,frame,other,token,null);
   for(int i=0;i<bytes;i++){if((i&4095)==0)token.ThrowIfCancellationRequested();
    if(first[i]!=other[i])throw new InvalidDataException("AZ aliased VPC node prefixes disagree.");}
  }
 }
 /// <summary>
 /// Uses the shared decoder and the lazily created scratch buffer, so it may be called only under
 /// the gate.
 /// </summary>
 void DecodeFrame(byte[] frame,int frameBytes,byte[] raw,int rawBytes,int stride,CancellationToken token)
 {
  if(codec!=1 && transformed==null)transformed=new byte[maximumRaw];
  DecodeFrameInto(native,transformed,frame,frameBytes,raw,rawBytes,stride,token);
 }
 /// <summary>
 /// Codec 1 decompresses straight into raw. Codecs 3 and 5 use their own routines together with
 /// scratch. Codec 2, the only remaining case, decompresses into scratch and then TransformRecords
 /// rebuilds the records into raw using the stride.
 /// </summary>
 void DecodeFrameInto(QuavotiaNative decoder,byte[] scratch,byte[] frame,int frameBytes,byte[] raw,int rawBytes,int stride,CancellationToken token)
 {
  if(codec==1)decoder.DecompressInto(frame,frameBytes,raw,rawBytes);
  else if(codec==3)decoder.DecompressCodec3(frame,frameBytes,raw,rawBytes,stride,scratch);
  else if(codec==5)decoder.DecompressCodec5(frame,frameBytes,raw,rawBytes,stride,scratch);
  else {decoder.DecompressInto(frame,frameBytes,scratch,rawBytes);
   QuavotiaIo.TransformRecords(scratch,raw,rawBytes,stride,true,token);}
 }

 /// <summary>
 /// A pooled compressed-frame buffer tagged with the node it currently holds, recycled through the
 /// available queue.
 /// </summary>
 sealed class VerifyWork
 {
  internal readonly byte[] Frame;
  internal int Index;
  internal VerifyWork(int capacity){Frame=new byte[capacity];}
 }
 /// <summary>
 /// Files under 262144 points are verified sequentially. Otherwise the calling thread reads frames
 /// from the shared stream into pooled buffers and the workers decode them, each with its own
 /// decoder and buffers. The pool of twice the worker count limits memory use and throttles the
 /// reader.
 /// </summary>
 internal Vpc17WriteResult VerifyForConversion(CancellationToken token,Action<long> progress,int concurrency=4)
 {
  lock(gate){
   if(stream==null)throw new ObjectDisposedException(nameof(QuavotiaFile));
   token.ThrowIfCancellationRequested();VerifyAliases(token);
   if(concurrency < 1 || concurrency > 8) throw new ArgumentOutOfRangeException(nameof(concurrency));
   if(PointCount<262144){var result=Verify(token,null);if(progress!=null)progress(result.PointCount);return result;}
   // The worker count is capped by both the requested concurrency and the processor count.
   int workerCount=Math.Min(concurrency,Math.Max(1,Environment.ProcessorCount));
   using(var stop=CancellationTokenSource.CreateLinkedTokenSource(token))
   using(var available=new BlockingCollection<VerifyWork>(workerCount*2))
   using(var pending=new BlockingCollection<VerifyWork>())
   {
    for(int i=0;i<workerCount*2;i++)available.Add(new VerifyWork(maximumCompressed));
    // report runs only on the calling thread, so reported needs no synchronization. verified is
    // updated by the workers through Interlocked.
    var workers=new Task[workerCount];Exception workerError=null;long verified=0,reported=0;Action report=delegate
    {
     long value=Interlocked.Read(ref verified);if(progress!=null && value!=reported){progress(value);reported=value;}
    };
    int started=0;
    try{
     for(int w=0;w<workers.Length;w++)
     {
      // Workers start with CancellationToken.None so that every started task exists and can be
      // waited for in the finally block.
      workers[w]=Task.Factory.StartNew(delegate
      {
       try
       {
        using(var decoder=new QuavotiaNative(nativePath))
        {
         byte[] raw=new byte[maximumRaw];byte[] transformed=codec==1?null:new byte[maximumRaw];
         foreach(var item in pending.GetConsumingEnumerable(stop.Token))
         {
          try{
           VpcPagedNode node=nodes[item.Index];int rawLength=checked(node.StoredCount*node.Stride);
           stop.Token.ThrowIfCancellationRequested();
           DecodeFrameInto(decoder,transformed,item.Frame,compressedSizes[item.Index],raw,rawLength,node.Stride,stop.Token);
           stop.Token.ThrowIfCancellationRequested();
           QuavotiaIo.CheckCoordinates(raw,node,stop.Token,null);
           Interlocked.Add(ref verified,node.ValidCount);
          }finally{available.Add(item);}
         }
        }
       }
       catch(Exception error)
       {
        // Errors that are only the result of stop being cancelled are not recorded, unless the
        // caller itself cancelled. CompareExchange keeps the first error, and cancelling stop
        // halts both the reader and the other workers.
        if(!stop.IsCancellationRequested || token.IsCancellationRequested)
         Interlocked.CompareExchange(ref workerError,error,null);
        stop.Cancel();
       }
      },CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
      started++;
     }
     for(int i=0;i<nodes.Length;i++)
     {
      token.ThrowIfCancellationRequested();
      if(nodes[i].StoredCount==0)continue;
      // Blocks until a buffer is free. It throws once stop is cancelled, and the catch below turns
      // that into the recorded worker error.
      var item=available.Take(stop.Token);
      try{
       // Setting item to null after the handoff means the finally block returns the buffer only
       // when the read or the Add failed.
       stream.Position=offsets[i];QuavotiaIo.ReadInto(stream,item.Frame,compressedSizes[i],stop.Token);item.Index=i;pending.Add(item);item=null;
      }finally{if(item!=null)available.Add(item);}
      report();
     }
     pending.CompleteAdding();
     // Polls every 50 ms so that caller cancellation and progress updates stay responsive while
     // the workers drain the queue.
     while(!Task.WaitAll(workers,50)){token.ThrowIfCancellationRequested();report();}
     token.ThrowIfCancellationRequested();
     Exception failed=Interlocked.CompareExchange(ref workerError,null,null);
     if(failed!=null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failed).Throw();
     long decodedTotal=Interlocked.Read(ref verified);
     if(decodedTotal!=PointCount)throw new InvalidDataException("QUAVOTIA decoded point count mismatch.");
     report();
     return new Vpc17WriteResult{PointCount=decodedTotal,NodeCount=NodeCount,HeaderSpacing=BitConverter.ToInt64(metadata,92)};
    }
    catch{token.ThrowIfCancellationRequested();
     Exception failed=Interlocked.CompareExchange(ref workerError,null,null);
     if(failed!=null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failed).Throw();
     throw;
    }
    finally{stop.Cancel();pending.CompleteAdding();for(int i=0;i<started;i++)workers[i].GetAwaiter().GetResult();}
   }
  }
 }
 /// <summary>
 /// Decodes every node in order, passing consume to CheckCoordinates, and checks that the total of
 /// ValidCount matches PointCount.
 /// </summary>
 public Vpc17WriteResult Verify(CancellationToken token=default,Action<VpcPoint> consume=null)
 {
  lock(gate){
   if(stream==null)throw new ObjectDisposedException(nameof(QuavotiaFile));
   token.ThrowIfCancellationRequested();VerifyAliases(token);
   byte[] frame=new byte[maximumCompressed],raw=new byte[maximumRaw];long total=0;
   for(int i=0;i<nodes.Length;i++){ReadInto(i,frame,raw,token,consume);total=checked(total+nodes[i].ValidCount);}
   token.ThrowIfCancellationRequested();if(total!=PointCount)throw new InvalidDataException("QUAVOTIA decoded point count mismatch.");
   return new Vpc17WriteResult{PointCount=total,NodeCount=NodeCount,HeaderSpacing=BitConverter.ToInt64(metadata,92)};
  }
 }

 /// <summary>
 /// Decodes each node and queues the raw bytes to the writer, which assembles the body at bodyPath
 /// and the archive at destination. Once the writer exists, the body file is removed in all cases:
 /// it is deleted on success and passed to CleanupFailed on failure.
 /// </summary>
 internal void RecompressToStage(string destination,string bodyPath,CancellationToken token,Action<long,long> progress)
 {
  lock(gate){
   if(stream==null)throw new ObjectDisposedException(nameof(QuavotiaFile));
   token.ThrowIfCancellationRequested();
   bool createdBody=false;Exception primary=null;
   try{
    byte[] compressedFrame=new byte[maximumCompressed],raw=new byte[maximumRaw];long completedPoints=0;
    if(progress!=null)progress(0,PointCount);token.ThrowIfCancellationRequested();
    using(var writer=new QuavotiaBodyWriter(bodyPath,destination,metadata,originalLength,allocationExtras,token,1,nativePath))
    {
     createdBody=true;
     try{
      for(int i=0;i<nodes.Length;i++)
      {
       int rawLength=ReadInto(i,compressedFrame,raw,token,null);
       writer.EnqueueNode(raw,rawLength,nodes[i].Stride,token);
       completedPoints=checked(completedPoints+nodes[i].ValidCount);
       if(progress!=null)progress(completedPoints,PointCount);
      }
      if(completedPoints!=PointCount)throw new InvalidDataException("QUAVOTIA recompressed point count mismatch.");
      token.ThrowIfCancellationRequested();writer.WriteArchive(destination,metadata,originalLength,token,allocationExtras);
     }catch(Exception failure){writer.Abort(failure);throw;}
    }
   }catch(Exception failure){primary=failure;throw;}finally{if(createdBody){if(primary!=null)QuavotiaIo.CleanupFailed(bodyPath,primary);else File.Delete(bodyPath);}}
  }
 }

 /// <summary>
 /// Rebuilds the original VPC file: the legacy metadata first, then each node's raw bytes at the
 /// node's own Offset, then the allocation supplement. Progress is reported in bytes against
 /// originalLength.
 /// </summary>
 public void ExportVpc(string destination,CancellationToken token=default,Action<long,long> progress=null)
 {
  lock(gate){
   if(stream==null)throw new ObjectDisposedException(nameof(QuavotiaFile));
   token.ThrowIfCancellationRequested();VerifyAliases(token);
   // Writes into a new partial file next to the target and moves it into place only after the
   // length check and a flush to disk.
   string path=Path.GetFullPath(destination);string temp=QuavotiaIo.NewPartial(path);bool created=false;
   try{
    byte[] frame=new byte[maximumCompressed],raw=new byte[maximumRaw];if(progress!=null)progress(0,originalLength);
    using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536))
    {
     created=true;output.Write(metadata,0,metadata.Length);long written=metadata.Length;if(progress!=null)progress(output.Position,originalLength);
     for(int i=0;i<nodes.Length;i++)
     {
      int rawLength=ReadInto(i,frame,raw,token,null);
      // Seeking to each node's own Offset places the bytes by the layout in the metadata rather
      // than by the order in which nodes are written.
      if(rawLength!=0){output.Position=nodes[i].Offset;output.Write(raw,0,rawLength);}
      written=checked(written+rawLength);if(progress!=null)progress(written,originalLength);
     }
     Vpc17ArchiveLayout.WriteAllocationExtras(output,allocationExtras,token);
     if(output.Length!=originalLength)throw new InvalidDataException("QUAVOTIA export VPC length mismatch.");
     output.Flush(true);
    }
    // Clearing created after the move keeps the catch from removing the finished file.
    token.ThrowIfCancellationRequested();File.Move(temp,path);created=false;
   }catch(Exception e){if(created)QuavotiaIo.CleanupFailed(temp,e);throw;}
  }
 }
 /// <summary>
 /// Runs under the gate so it cannot overlap a read in progress. The finally block releases the
 /// native decoder and clears the packing, so RequireVerifiedCoordinatePacking fails afterwards
 /// even if disposing the stream throws.
 /// </summary>
 public void Dispose(){lock(gate){try{if(stream!=null)stream.Dispose();}finally{coordinatePacking=null;coordinatePackingVerified=null;stream=null;if(native!=null){native.Dispose();native=null;}}}}
}
