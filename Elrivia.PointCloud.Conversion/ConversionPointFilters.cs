/*
 * Filters a point stream through temporary disk files: source points are copied to fixed 50-byte
 * records, optionally reduced by an isolated-point pass and then a minimum-spacing pass, and the
 * surviving file is returned inside a ConversionFilteredPoints that owns the working directory.
 * Each pass reads the previous file through ReadFile and writes a new one. DiskGrid answers
 * neighbour queries from a hashed grid of cubic cells held in two PagedFile-backed files, so
 * memory is bounded by the page caches rather than by the point count. Callers read results
 * through ReadPoints and must Dispose the returned object to delete the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Elrivia.PointCloud.Core;
namespace Elrivia.PointCloud.Conversion;
public static class ConversionPointFilters
{
    /// <summary>
    /// Equals 2^50, the per-axis bound on |coordinate / radius| enforced by ValidateCoordinates;
    /// because DiskGrid's cell width is never below the radius, floor(value / width) in Cell stays
    /// within a long.
    /// </summary>
    public const double MaximumCoordinateRadiusRatio = 1125899906842624.0;
    public const int MaximumCacheBytes = 4 << 20;
    public const long TemporaryReserveBytes = 64L << 20;
    const int RecordBytes = 50;
    public static long EstimateTemporaryBytes(long pointCount)
    {
        if (pointCount < 0) throw new ArgumentOutOfRangeException(nameof(pointCount));
        // Capacity is the smallest power of two that is at least 16 and at least twice the count,
        // as in DiskGrid; for 100 points, 200 rounds up to 256, giving 100*164 + 256*32 + 64 MiB.
        long capacity=16; while (capacity < checked(pointCount*2)) capacity=checked(capacity*2);
        return checked(pointCount*164+capacity*32+TemporaryReserveBytes);
    }
    /// <summary>
    /// On any exception the partially built output is disposed, deleting its files, before the
    /// exception is rethrown.
    /// </summary>
    public static ConversionFilteredPoints Prepare(IEnumerable<PointRecord> source,ConversionFilterOptions options,string workDirectory,CancellationToken token,long expectedInputCount,Action<string,long>? progress=null)
    {
        if (source is null||options is null) throw new ArgumentNullException(source is null?nameof(source):nameof(options));
        double spacing=options.SpacingMetres,radius=options.NoiseRadiusMetres; ValidateRadius(spacing); ValidateRadius(radius);
        if(expectedInputCount<0)throw new ArgumentOutOfRangeException(nameof(expectedInputCount)); token.ThrowIfCancellationRequested();
        string root=Path.GetFullPath(workDirectory); Directory.CreateDirectory(root);
        // A fresh GUID-named subdirectory per call keeps runs sharing workDirectory apart, and the
        // existence check refuses a path that is already present.
        string dir=Path.Combine(root,"filters-"+Guid.NewGuid().ToString("N")); if(File.Exists(dir)||Directory.Exists(dir))throw new IOException("过滤暂存目录已存在："+dir);
        Directory.CreateDirectory(dir); var output=new ConversionFilteredPoints(dir,options.Warning);
        try{
            string input=output.NewFile("input.points"); long count=0;
            using(var writer=new BinaryWriter(new FileStream(input,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536))){
                Report(progress,"过滤：保存源点",0);
                // Coordinates are checked against both filter distances before writing, and the
                // count is checked on every point, so an oversized source is rejected at once
                // rather than after a full copy; progress fires every 4096 points.
                foreach(PointRecord p in source){token.ThrowIfCancellationRequested();ValidateCoordinates(p,spacing);ValidateCoordinates(p,radius);WritePoint(writer,p);count=checked(count+1);if(count>expectedInputCount)throw new InvalidDataException("过滤输入点数超过预检点数。");if((count&4095)==0)Report(progress,"过滤：保存源点",count);}
            }
            if(count!=expectedInputCount)throw new InvalidDataException("过滤输入点数与预检点数不一致。");
            string current=input;
            // Isolated-point pass: all points are indexed first, then each is kept only if another
            // point lies within radius inclusively; passing its own ordinal as self excludes the
            // point itself but not exact duplicates, so two coincident points keep each other.
            if(radius>0&&count>0){
                string noise=output.NewFile("noise.points");
                using(var grid=new DiskGrid(output,"noise",count,radius,token)){
                    long index=0; Report(progress,"过滤：建立孤点邻域索引",0);
                    foreach(PointRecord p in ReadFile(current,count,token)){grid.Add(p,index++); if((index&4095)==0)Report(progress,"过滤：建立孤点邻域索引",index);}
                    index=0; long kept=0;
                    using(var writer=new BinaryWriter(new FileStream(noise,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536))){
                        Report(progress,"过滤：删除孤点",0);
                        foreach(PointRecord p in ReadFile(current,count,token))
                        {
                            if(grid.HasNeighbour(p,index,true)){WritePoint(writer,p);kept++;}
                            index++; if((index&4095)==0)Report(progress,"过滤：删除孤点",index);
                        }
                    }
                    count=kept;
                }
                // The grid's using block has already closed its files, so RemoveIntermediates can
                // delete them along with input.points.
                current=noise; output.RemoveIntermediates(current);
            }
            // Greedy in file order: a point is kept only when no already-kept point is strictly
            // closer than spacing, and only kept points enter the grid, so a point exactly spacing
            // away survives and a duplicate of a kept point is dropped; self is -1, which no
            // ordinal matches.
            if(spacing>0&&count>0){
                string spaced=output.NewFile("spacing.points");
                using(var grid=new DiskGrid(output,"spacing",count,spacing,token)){
                    using(var writer=new BinaryWriter(new FileStream(spaced,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536))){
                        long index=0,kept=0; Report(progress,"过滤：最小点间距",0);
                        foreach(PointRecord p in ReadFile(current,count,token))
                        {
                            if(!grid.HasNeighbour(p,-1,false)){WritePoint(writer,p);grid.Add(p,index);kept++;}
                            index++; if((index&4095)==0)Report(progress,"过滤：最小点间距",index);
                        }
                        count=kept;
                    }
                }
                current=spaced;
            }
            // When both filters are off, current is still input.points and is the file kept; every
            // other tracked file is deleted.
            token.ThrowIfCancellationRequested(); output.SetOutput(current,count); output.RemoveIntermediates(current); Report(progress,"过滤：完成",count);
            return output;
        } catch { output.Dispose(); throw; }
    }
    static void Report(Action<string,long>? progress,string stage,long count){if(progress is not null)progress(stage,count);}
    static void ValidateRadius(double value){if(value<0||double.IsNaN(value)||double.IsInfinity(value))throw new ArgumentException("过滤间距和邻域半径必须是有限的非负米数，0表示关闭。");}
    /// <summary>
    /// Zero means the filter is off, so no bound applies; with radius 0.01 each coordinate must
    /// stay within about 1.1e13 metres.
    /// </summary>
    static void ValidateCoordinates(PointRecord p,double radius){if(radius==0)return;double limit=MaximumCoordinateRadiusRatio;if(Math.Abs(p.X/radius)> limit||Math.Abs(p.Y/radius)>limit||Math.Abs(p.Z/radius)>limit)throw new NotSupportedException("过滤坐标范围超限：每轴 |米坐标/过滤半径| 必须 <= 2^50。请调整坐标原点或关闭该过滤；未近似处理。");}
    /// <summary>
    /// Field order must match ReadFile, whose layout totals RecordBytes: 8 + 24 + 3 + 8 + 1 + 4 + 1
    /// + 1 = 50.
    /// </summary>
    internal static void WritePoint(BinaryWriter writer,PointRecord p)
    {
        writer.Write(p.Id);writer.Write(p.X);writer.Write(p.Y);writer.Write(p.Z);writer.Write(p.R);writer.Write(p.G);writer.Write(p.B);writer.Write(p.Intensity);
        writer.Write(p.Classification);writer.Write((int)p.Attributes);writer.Write(p.RawAttribute3);writer.Write(p.RawAttribute4);
    }
    internal static IEnumerable<PointRecord> ReadFile(string path,long count,CancellationToken token)
    {
        using var reader=new BinaryReader(new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536));
        // Being an iterator, the file is opened and length-checked only when enumeration starts,
        // and stays open until enumeration ends or is disposed.
        if(reader.BaseStream.Length!=checked(count*RecordBytes))throw new InvalidDataException("过滤暂存点文件长度错误。");
        for(long i=0;i<count;i++){token.ThrowIfCancellationRequested();
            long id=reader.ReadInt64();double x=reader.ReadDouble(),y=reader.ReadDouble(),z=reader.ReadDouble();byte r=reader.ReadByte(),g=reader.ReadByte(),b=reader.ReadByte();double intensity=reader.ReadDouble();byte cls=reader.ReadByte();var attr=(PointAttributes)reader.ReadInt32();byte a3=reader.ReadByte(),a4=reader.ReadByte();
            yield return new PointRecord(id,x,y,z,r,g,b,intensity,cls,attr,a3,a4);
        }
    }
    /// <summary>
    /// The cells file is an open-addressed table of 32-byte buckets (cell x, y, z, head link); the
    /// links file holds 64-byte point records (X, Y, Z bits, ordinal, next link) chained per cell,
    /// newest first. Links are 1-based, so 0 marks an empty bucket and the end of a chain.
    /// </summary>
    sealed class DiskGrid:IDisposable
    {
        readonly PagedFile cells,points;readonly long capacity;readonly double radius,width;readonly int halo;readonly CancellationToken token;long added;
        internal DiskGrid(ConversionFilteredPoints owner,string name,long count,double radius,CancellationToken token)
        {
            this.radius=radius;this.token=token;long c=16;while(c<checked(count*2))c=checked(c*2);capacity=c;
            // Width becomes the smallest power of two not below radius, so any point within radius
            // is at most one cell away per axis and halo 1 covers it; radius 0.3 gives log2 about
            // -1.74, ceiling -1, width 0.5. If the power overflows, width falls back to radius
            // with halo 2.
            width=Math.Pow(2,Math.Ceiling(Math.Log(radius,2)));if(double.IsInfinity(width)){width=radius;halo=2;}else{if(width==0)width=double.Epsilon;while(width<radius)width*=2;if(double.IsInfinity(width)){width=radius;halo=2;}else{while(width/2>=radius)width/=2;halo=1;}}
            // The bucket table is sized up front; the links file starts empty and grows as pages
            // are written back.
            long bytes=checked(capacity*32);
            try{cells=new PagedFile(owner.NewFile(name+".cells"),bytes);points=new PagedFile(owner.NewFile(name+".links"),0);}catch{cells?.Dispose();throw;}
        }
        long Cell(double value)=>(long)Math.Floor(value/width);
        static ulong Mix(ulong value){value^=value>>30;value*=0xBF58476D1CE4E5B9UL;value^=value>>27;value*=0x94D049BB133111EBUL;return value^(value>>31);}
        /// <summary>
        /// Linear probing from the mixed cell hash returns the matching bucket or the first empty
        /// one, so an absent cell reads a zero head; capacity is at least twice the count, and each
        /// added point claims at most one new bucket.
        /// </summary>
        long Slot(long x,long y,long z){ulong hash=Mix((ulong)x)^Mix((ulong)y+0x9E3779B97F4A7C15UL)^Mix((ulong)z+0x3C6EF372FE94F82AUL);long i=(long)(hash&(ulong)(capacity-1));for(long probes=0;probes<capacity;probes++){if((probes&255)==0)token.ThrowIfCancellationRequested();long bucket=i*32;if(cells.Long(bucket+24)==0||(cells.Long(bucket)==x&&cells.Long(bucket+8)==y&&cells.Long(bucket+16)==z))return bucket;i=(i+1)&(capacity-1);}
            throw new InvalidDataException("过滤磁盘哈希索引已满。");}
        internal void Add(PointRecord p,long ordinal)
        {
            token.ThrowIfCancellationRequested();long x=Cell(p.X),y=Cell(p.Y),z=Cell(p.Z);long bucket=Slot(x,y,z);long link=checked(added*64);long h=cells.Long(bucket+24);
            // Prepends: the new record's next is the old head h, then the head becomes ++added,
            // this record's 1-based index.
            points.Long(link,BitConverter.DoubleToInt64Bits(p.X));points.Long(link+8,BitConverter.DoubleToInt64Bits(p.Y));points.Long(link+16,BitConverter.DoubleToInt64Bits(p.Z));points.Long(link+24,ordinal);points.Long(link+32,h);
            cells.Long(bucket,x);cells.Long(bucket+8,y);cells.Long(bucket+16,z);cells.Long(bucket+24,++added);
        }
        internal bool HasNeighbour(PointRecord p,long self,bool inclusive)
        {
            long cx=Cell(p.X),cy=Cell(p.Y),cz=Cell(p.Z);if(InCell(cx,cy,cz,p,self,inclusive))return true;
            // The own cell is checked first, then every cell within halo steps on each axis: 26
            // with halo 1, 124 with halo 2.
            for(int ox=-halo;ox<=halo;ox++)for(int oy=-halo;oy<=halo;oy++)for(int oz=-halo;oz<=halo;oz++)if((ox|oy|oz)!=0&&InCell(cx+ox,cy+oy,cz+oz,p,self,inclusive))return true;
            return false;
        }
        bool InCell(long x,long y,long z,PointRecord p,long self,bool inclusive)
        {
            // link - 1 turns the 1-based link into a record index, and the record whose ordinal
            // equals self is skipped.
            long link=cells.Long(Slot(x,y,z)+24);while(link!=0){token.ThrowIfCancellationRequested();long offset=checked((link-1)*64);if(points.Long(offset+24)!=self&&Within(p,offset,inclusive))return true;link=points.Long(offset+32);}
            return false;
        }
        bool Within(PointRecord p,long offset,bool inclusive)
        {
            double dx=Math.Abs(p.X-BitConverter.Int64BitsToDouble(points.Long(offset))),dy=Math.Abs(p.Y-BitConverter.Int64BitsToDouble(points.Long(offset+8))),dz=Math.Abs(p.Z-BitConverter.Int64BitsToDouble(points.Long(offset+16)));
            // Per-axis rejection skips the arithmetic for far points; otherwise the squared
            // distance scaled by radius is compared with 1, so offsets 0.3, 0.4, 0 at radius 0.5
            // give 0.36 + 0.64 = 1, a neighbour only when inclusive.
            if(dx>radius||dy>radius||dz>radius)return false;dx/=radius;dy/=radius;dz/=radius;double distance=dx*dx+dy*dy+dz*dz;return inclusive?distance<=1:distance<1;
        }
        public void Dispose(){try{cells?.Dispose();}finally{points?.Dispose();}}
    }
    sealed class PagedFile:IDisposable
    {
        /// <summary>
        /// Direct-mapped write-back cache: page n always uses slot n % 512, tag -1 marks an empty
        /// slot, and 512 pages of 4096 bytes cap it at 2 MiB per file; every value is 8 bytes at an
        /// 8-aligned position, so none straddles a page.
        /// </summary>
        const int PageBytes=4096,Pages=512;readonly FileStream stream;readonly byte[][] data=new byte[Pages][];readonly long[] tags=new long[Pages];readonly bool[] dirty=new bool[Pages];
        internal PagedFile(string path,long initialBytes){stream=new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,1,FileOptions.RandomAccess);try{stream.SetLength(initialBytes);}catch{stream.Dispose();throw;}for(int i=0;i<Pages;i++)tags[i]=-1;}
        byte[] Page(long position,bool write)
        {
            long tag=position/PageBytes;int slot=(int)(tag%Pages);
            // On a miss the evicted page is written back only if dirty, then the new page is read
            // as far as the file extends; bytes past the end stay zero, which is how unwritten
            // buckets and links read as empty.
            if(tags[slot]!=tag){if(dirty[slot]){stream.Position=tags[slot]*PageBytes;stream.Write(data[slot],0,PageBytes);}if(data[slot]is null)data[slot]=new byte[PageBytes];else Array.Clear(data[slot],0,PageBytes);stream.Position=tag*PageBytes;int filled=0;int read;while(filled<PageBytes&&(read=stream.Read(data[slot],filled,PageBytes-filled))!=0)filled+=read;tags[slot]=tag;dirty[slot]=false;}
            if(write)dirty[slot]=true;return data[slot];
        }
        internal long Long(long position){return BitConverter.ToInt64(Page(position,false),(int)(position%PageBytes));}
        /// <summary>
        /// Bytes are stored low byte first.
        /// </summary>
        internal void Long(long position,long value){byte[] page=Page(position,true);int offset=(int)(position%PageBytes);for(int i=0;i<8;i++)page[offset+i]=(byte)(value>>(i*8));}
        public void Dispose(){stream.Dispose();}
    }
}
/// <summary>
/// Owns the working directory and every file made through NewFile; Count and ReadPoints refer to
/// the file chosen by SetOutput.
/// </summary>
public sealed class ConversionFilteredPoints:IDisposable
{
    readonly string directory;readonly List<string> files=new List<string>();readonly Action<string>?warning;readonly HashSet<string> attempted=new HashSet<string>(StringComparer.OrdinalIgnoreCase);string? output;bool disposed;
    public readonly List<string> CleanupWarnings=new List<string>();public long Count{get;private set;}
    internal ConversionFilteredPoints(string directory,Action<string>? warning){this.directory=directory;this.warning=warning;}
    internal string NewFile(string name){string p=Path.Combine(directory,name);files.Add(p);return p;}
    internal void SetOutput(string path,long count){output=path;Count=count;}
    public IEnumerable<PointRecord> ReadPoints(CancellationToken token)=>disposed?throw new ObjectDisposedException(nameof(ConversionFilteredPoints)):ConversionPointFilters.ReadFile(output!,Count,token);
    internal void RemoveIntermediates(string keep){foreach(string p in files)if(p!=keep)Remove(p);}
    /// <summary>
    /// Each warning is kept in CleanupWarnings and sent to the callback, or to standard error
    /// without one; exceptions from either are swallowed so cleanup continues.
    /// </summary>
    void Warn(string message){CleanupWarnings.Add(message);if(warning is not null){try{warning(message);}catch{}}else{try{Console.Error.WriteLine(message);}catch{}}}
    /// <summary>
    /// attempted, compared ignoring case, ensures each path is tried once, so files removed by
    /// RemoveIntermediates are not retried or re-warned on Dispose.
    /// </summary>
    void Remove(string path){if(!attempted.Add(path))return;try{if(File.Exists(path))File.Delete(path);}catch(Exception ex){Warn("过滤暂存文件未清理："+path+"；"+ex.Message);}}
    public void Dispose()
    {
        // The directory delete is non-recursive, so if any file remains it fails, warns and leaves
        // the directory in place.
        if(disposed)return;disposed=true;foreach(string p in files)Remove(p);try{Directory.Delete(directory,false);}catch(Exception ex){Warn("过滤暂存目录已保留："+directory+"；"+ex.Message);}
    }
}
