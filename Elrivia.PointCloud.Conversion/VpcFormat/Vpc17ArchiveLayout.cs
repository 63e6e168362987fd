/*
 * Checks VPC metadata and maps the node records onto a tree of bounding boxes, then accounts for
 * every byte between the end of the node records and the end of the file. Validate parses the
 * 124-byte header and the 14-byte node records into VpcPagedNode objects. Verify repeats that work
 * on a file and also scans each node's point data. AllocationGaps finds the unused byte ranges
 * between node sections. ReadAllocationExtras saves those ranges into a blob,
 * ValidateAllocationExtras checks a blob against freshly computed gaps, and WriteAllocationExtras
 * writes the saved bytes back at their offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Elrivia.PointCloud.VpcFormat
{
    internal static class Vpc17ArchiveLayout
    {
        /// <summary>
        /// Marker stored as the first 8 bytes of every allocation-extras blob and compared on
        /// validation.
        /// </summary>
        const long ExtrasMagic = 54220762339905L;

        /// <summary>
        /// Upper bound, in bytes, for the backup of allocation gaps.
        /// </summary>
        internal const int MaxAllocationExtras = 16777216;

        /// <summary>
        /// Returns one node per 14-byte record, in record order, with its box bounds and depth.
        /// Throws InvalidDataException or NotSupportedException when the layout does not close.
        /// </summary>
        internal static VpcPagedNode[] Validate(byte[] header,byte[] tree,long length,CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if(header==null || header.Length!=124 || tree==null)
                throw new InvalidDataException("Invalid VPC metadata buffer.");
            try
            {
                // The result of ValidateMetadata is returned when that call succeeds. Only an
                // InvalidDataException from it leads to the walk below, and only when the header
                // has kind 1 at offset 0 and version 17 at offset 4.
                return Vpc17WrittenFile.ValidateMetadata(header,tree,length);
            }
            catch(InvalidDataException)
            {
                if(header==null || header.Length!=124 ||
                    BitConverter.ToInt32(header,0)!=1 ||
                    BitConverter.ToInt32(header,4)!=17)
                    throw new NotSupportedException("VPC转AZ目前支持kind=1、version=17的已验证布局。");
            }
            // The node count comes from offset 8 and the point count from offset 12. The tree must
            // be exactly 14 bytes per node, and the file must be long enough to hold both the
            // header and the tree.
            int nodeCount=BitConverter.ToInt32(header,8); long pointCount=BitConverter.ToInt64(header,12);
            if(nodeCount<1 || nodeCount>1000000 || tree==null || tree.Length!=checked(nodeCount*14) || pointCount<1 || length<124+tree.Length)
                throw new InvalidDataException("VPC节点数、点数或元数据长度无效。");
            // The min, max and origin vectors are three doubles each, read from offsets 20, 44 and
            // 68.
            double[] min=Vector(header,20),max=Vector(header,44),origin=Vector(header,68);
            for(int a=0;a<3;a++) if(!(min[a]<max[a]) || origin[a]!=0) throw new NotSupportedException("VPC转AZ尚未验证非零原点或退化边界布局。");
            // The stack hands out cells in depth-first preorder, which matches the order of the
            // records. The root cell covers the whole header box at depth 0.
            Stack<Cell> stack=new Stack<Cell>(); stack.Push(new Cell{Min=min,Max=max});
            VpcPagedNode[] nodes=new VpcPagedNode[nodeCount]; long valid=0,stored=0;
            for(int index=0;index<nodeCount;index++)
            {
                if((index&1023)==0) token.ThrowIfCancellationRequested();
                if(stack.Count==0) throw new InvalidDataException("VPC节点树提前闭合。");
                // Each record holds a flags byte at +0, a stride at +1, the valid count at +2, the
                // stored count at +4 and the data offset at +6. Flag bits 4, 8 and 16 pick the x,
                // y or z axis.
                Cell cell=stack.Pop(); int record=index*14; byte flags=tree[record],stride=tree[record+1];
                int axis=(flags&28)==16?2:(flags&28)==8?1:(flags&28)==4?0:-1;
                ushort valid16=BitConverter.ToUInt16(tree,record+2),stored16=BitConverter.ToUInt16(tree,record+4);
                long offset=BitConverter.ToInt64(tree,record+6);
                // The low two flag bits must be both clear, which makes a leaf, or both set, which
                // makes a split. The top three flag bits must be zero. A node with no stored
                // points must have offset -1.
                if(cell.Depth>512 || (flags&0xE0)!=0 || axis<0 || ((flags&3)!=0 && (flags&3)!=3) || (stride!=11 && stride!=14) || valid16>stored16 || stored16>32767 || (stored16==0 && offset!=-1)) throw new NotSupportedException("VPC节点标记、记录宽度或存储点数超出当前迁移布局。");
                nodes[index]=new VpcPagedNode(index,flags,stride,valid16,stored16,offset,cell.Min,cell.Max,cell.Depth);
                valid=checked(valid+valid16); stored=checked(stored+stored16);
                if(stored16!=0)
                {
                    // The data span is the stored count times the stride. It must lie after the
                    // tree and end within the file.
                    long after=checked(offset+(long)stored16*stride);
                    if(offset<124+tree.Length || after>length) throw new InvalidDataException("VPC节点数据超出文件范围。");
                    // For example, stride 11 widens the node maximum to the cell minimum plus
                    // 65535×0.0001 = 6.5535 on each axis.
                    int maxWire=stride==11?65535:16777215;
                    nodes[index].ExpandMaximum(cell.Min[0]+(float)(maxWire*0.0001),cell.Min[1]+(float)(maxWire*0.0001),cell.Min[2]+(float)(maxWire*0.0001));
                }
                if((flags&3)==3)
                {
                    // Splitting at the midpoint of the axis, for example x from 0 to 10 gives 5.
                    // The lower child [0,5] is pushed last, so it is popped and matched to the
                    // next record before the upper child [5,10].
                    double split=(cell.Min[axis]+cell.Max[axis])/2.0;
                    if(cell.Depth>=512 || double.IsNaN(split) || double.IsInfinity(split) || !(split>cell.Min[axis] && split<cell.Max[axis])) throw new InvalidDataException("VPC节点划分退化或深度超限。");
                    double[] childMin=(double[])cell.Min.Clone(),childMax=(double[])cell.Max.Clone();
                    childMin[axis]=split; childMax[axis]=split;
                    stack.Push(new Cell{Min=childMin,Max=cell.Max,Depth=cell.Depth+1});
                    stack.Push(new Cell{Min=cell.Min,Max=childMax,Depth=cell.Depth+1});
                }
            }
            // An empty stack means every split got both children. The stored counts must also add
            // up to the header point count.
            if(stack.Count!=0 || stored!=pointCount || valid<1) throw new InvalidDataException("VPC节点树、有效点或存储点数不闭合。");
            // The gap list is discarded here. The call is made so that overlapping or oversized
            // gap layouts are rejected.
            AllocationGaps(nodes,length,token);
            return nodes;
        }
        internal static Vpc17WriteResult Verify(string path,CancellationToken token,Action<long> progress)
        {
            using(FileStream input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536))
            {
                byte[] header=QuavotiaIo.ReadExactly(input,124,token);
                int nodeCount=BitConverter.ToInt32(header,8);
                // The node count is bounded before the tree buffer is allocated from it.
                if(nodeCount<1 || nodeCount>1000000) throw new InvalidDataException("VPC节点数超限。");
                byte[] tree=QuavotiaIo.ReadExactly(input,checked(nodeCount*14),token);
                VpcPagedNode[] nodes=Validate(header,tree,input.Length,token);
                // This buffer is large enough for the largest stored count (32767) at the widest
                // stride (14).
                byte[] buffer=new byte[32767*14];
                long valid=0;
                foreach(VpcPagedNode node in nodes)
                {
                    token.ThrowIfCancellationRequested();
                    if(node.StoredCount!=0)
                    {
                        input.Position=node.Offset;
                        QuavotiaIo.ReadInto(input,buffer,checked(node.StoredCount*node.Stride),token);
                        QuavotiaIo.CheckCoordinates(buffer,node,token,null);
                    }
                    valid=checked(valid+node.ValidCount);
                    // Progress reports the running total of valid points, not a fraction.
                    if(progress!=null) progress(valid);
                }
                // The header spacing is the long at header offset 92.
                return new Vpc17WriteResult{PointCount=valid,NodeCount=nodeCount,HeaderSpacing=BitConverter.ToInt64(header,92)};
            }
        }
        static double[] Vector(byte[] bytes,int offset)
        {
            double[] v=new double[3];
            for(int i=0;i<3;i++){v[i]=BitConverter.ToDouble(bytes,offset+i*8); if(double.IsNaN(v[i])||double.IsInfinity(v[i]))throw new InvalidDataException("VPC坐标边界不是有限数。");}
            return v;
        }
        sealed class Cell { internal double[] Min,Max; internal int Depth; }

        static List<VpcPagedNode> Allocated(VpcPagedNode[] nodes)
        {
            List<VpcPagedNode> allocated=new List<VpcPagedNode>();
            foreach(VpcPagedNode node in nodes) if(node.StoredCount!=0) allocated.Add(node);
            // Sorting by offset puts nodes that share a start next to each other, which both
            // AllocationGaps and AliasedNodes rely on.
            allocated.Sort(delegate(VpcPagedNode a,VpcPagedNode b){ return a.Offset.CompareTo(b.Offset); });
            return allocated;
        }
        sealed class AllocationGap { internal long Offset; internal int Length; }

        /// <summary>Returns the unallocated gaps between node sections; the list is empty when the sections are packed back-to-back from the end of the tree to the end of the file.</summary>
        static List<AllocationGap> AllocationGaps(VpcPagedNode[] nodes,long length,CancellationToken token)
        {
            // This is the fast path. When sections appear in record order, packed end to end from
            // the tree end up to the file length, there are no gaps.
            long expected=124+nodes.Length*14L; bool exact=true;
            foreach(VpcPagedNode node in nodes){token.ThrowIfCancellationRequested(); if(node.StoredCount!=0){if(node.Offset!=expected){exact=false;break;} expected=checked(expected+node.StoredCount*(long)node.Stride);}}
            if(exact && expected==length) return new List<AllocationGap>();
            List<AllocationGap> gaps=new List<AllocationGap>();
            // allocatedEnd is the furthest byte covered so far. previousBefore is the start of the
            // last section that did not overlap. extras begins at 12 bytes for the marker and the
            // count.
            long allocatedEnd=124+nodes.Length*14L,previousBefore=-1,total=0,extras=12;
            foreach(VpcPagedNode node in Allocated(nodes))
            {
                token.ThrowIfCancellationRequested(); long n=node.StoredCount*(long)node.Stride; total=checked(total+Math.Max(0,node.Offset+n-allocatedEnd));
                if(node.Offset<allocatedEnd)
                {
                    // A section starting inside covered bytes is accepted only if it begins
                    // exactly where the previous non-overlapping section began, that is, as a full
                    // alias.
                    if(node.Offset!=previousBefore) throw new NotSupportedException("VPC部分重叠节点布局尚未验证，未生成输出。");
                }
                else
                {
                    if(node.Offset>allocatedEnd)
                    {
                        // Each gap adds 12 header bytes plus its length to the blob size. The
                        // total must stay within MaxAllocationExtras.
                        long gap=node.Offset-allocatedEnd; extras=checked(extras+12+gap); if(extras>Vpc17ArchiveLayout.MaxAllocationExtras) throw new NotSupportedException("VPC空隙备份超过当前16MiB上限，未生成输出。");
                        gaps.Add(new AllocationGap{Offset=allocatedEnd,Length=checked((int)gap)});
                    }
                    previousBefore=node.Offset;
                }
                allocatedEnd=Math.Max(allocatedEnd,checked(node.Offset+n));
            }
            // Example: with data starting at 200, a section at 200 of 50 bytes and one at 260 of
            // 40 bytes give one gap of 10 and allocatedEnd 300. total is then 50+50=100, so the
            // file length must be 300.
            if(allocatedEnd!=length || total!=length-124-nodes.Length*14L) throw new InvalidDataException("VPC实际分配、重复节点与文件长度不闭合。");
            return gaps;
        }
        internal static byte[] ReadAllocationExtras(Stream input,VpcPagedNode[] nodes,long length,CancellationToken token)
        {
            // Null means there are no gaps. Otherwise the blob holds the marker, the gap count,
            // and then for each gap its offset, its length and its raw bytes.
            List<AllocationGap> gaps=AllocationGaps(nodes,length,token); if(gaps.Count==0) return null;
            using(MemoryStream stream=new MemoryStream())
            using(BinaryWriter writer=new BinaryWriter(stream))
            {
                writer.Write(ExtrasMagic); writer.Write(gaps.Count);
                foreach(AllocationGap gap in gaps)
                {
                    token.ThrowIfCancellationRequested(); writer.Write(gap.Offset); writer.Write(gap.Length);
                    input.Position=gap.Offset; writer.Write(QuavotiaIo.ReadExactly(input,gap.Length,token));
                }
                return stream.ToArray();
            }
        }
        internal static void ValidateAllocationExtras(byte[] extras,VpcPagedNode[] nodes,long length,CancellationToken token)
        {
            List<AllocationGap> gaps=AllocationGaps(nodes,length,token);
            // With no gaps, only a null or empty blob is accepted.
            if(gaps.Count==0){ if(extras!=null && extras.Length!=0) throw new InvalidDataException("AZ包含多余的VPC空隙备份。"); return; }
            if(extras==null || extras.Length<12 || extras.Length>MaxAllocationExtras) throw new InvalidDataException("AZ缺少完整的VPC空隙备份。");
            using(MemoryStream stream=new MemoryStream(extras,false))
            using(BinaryReader reader=new BinaryReader(stream))
            {
                if(reader.ReadInt64()!=ExtrasMagic || reader.ReadInt32()!=gaps.Count) throw new InvalidDataException("AZ空隙备份标记或数量无效。");
                foreach(AllocationGap gap in gaps)
                {
                    token.ThrowIfCancellationRequested();
                    // Offsets and lengths must match the recomputed gaps in order. The gap bytes
                    // themselves are skipped without being compared.
                    if(stream.Length-stream.Position<12 || reader.ReadInt64()!=gap.Offset || reader.ReadInt32()!=gap.Length || stream.Length-stream.Position<gap.Length) throw new InvalidDataException("AZ空隙备份的偏移或长度无效。");
                    stream.Position+=gap.Length;
                }
                if(stream.Position!=stream.Length) throw new InvalidDataException("AZ空隙备份存在尾部数据。");
            }
        }
        internal static void WriteAllocationExtras(Stream output,byte[] extras,CancellationToken token)
        {
            if(extras==null || extras.Length==0) return;
            using(MemoryStream stream=new MemoryStream(extras,false))
            using(BinaryReader reader=new BinaryReader(stream))
            {
                // The marker and the bounds are not checked again here; ValidateAllocationExtras
                // is where they are checked.
                reader.ReadInt64(); int count=reader.ReadInt32();
                for(int i=0;i<count;i++){token.ThrowIfCancellationRequested(); long offset=reader.ReadInt64(); int length=reader.ReadInt32(); output.Position=offset; output.Write(extras,checked((int)stream.Position),length); stream.Position+=length;}
            }
        }
        internal static List<VpcPagedNode[]> AliasedNodes(VpcPagedNode[] nodes)
        {
            List<VpcPagedNode> allocated=Allocated(nodes); List<VpcPagedNode[]> aliases=new List<VpcPagedNode[]>();
            // Nodes sharing an offset form one group, and the node with the largest byte span
            // becomes the primary; on a tie the earlier one wins. For spans 22, 70 and 70, the
            // second node is primary, giving the pairs (2nd,1st) and (2nd,3rd).
            for(int start=0;start<allocated.Count;){int end=start+1,primary=start; while(end<allocated.Count&&allocated[end].Offset==allocated[start].Offset){if(allocated[end].StoredCount*(long)allocated[end].Stride>allocated[primary].StoredCount*(long)allocated[primary].Stride)primary=end;end++;} for(int i=start;i<end;i++) if(i!=primary) aliases.Add(new VpcPagedNode[]{allocated[primary],allocated[i]}); start=end;}
            return aliases;
        }
    }
}
