/*
 * Streams the points of a PLY file, in ASCII or binary little- or big-endian encoding, as
 * PointRecord values. Read opens the file and wraps it in Source, and Header parses the
 * declarations, which also sets Source's encoding flags. Bind then maps vertex properties to point
 * fields, and every unmapped element or property goes through the reduction policy before any data
 * is read. Records are then read in header order and only vertex records are yielded. Header must
 * run before any Value call, and End runs only after every declared record has been consumed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Elrivia.PointCloud.Core;

namespace Elrivia.PointCloud.Conversion;

internal static class ConversionPlyReader
{
    /// <summary>
    /// Fixed culture, so a value such as "1.5" parses the same on every machine locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Size depends on this order: the first two members are one byte, the next two are two bytes,
    /// and the rest are four bytes except Float64.
    /// </summary>
    private enum Scalar
    {
        Int8, UInt8, Int16, UInt16, Int32, UInt32, Float32, Float64
    }

    /// <summary>
    /// Field is an index into Bind's field table, matching the switch in Read, and -1 means the
    /// value is read but dropped. CountType is only used when List is set.
    /// </summary>
    private sealed class Property
    {
        internal string Name;
        internal Scalar Type;
        internal Scalar CountType;
        internal bool List;
        internal int Field = -1;
    }

    /// <summary>
    /// Properties keep their declared order, which is the order their values appear in each record.
    /// </summary>
    private sealed class Element
    {
        internal string Name;
        internal long Count;
        internal readonly List<Property> Properties = new List<Property>();
    }

    /// <summary>
    /// Holds the state shared by header and data parsing: the 64 KiB buffered stream, the encoding
    /// flags that Header sets, ASCII record-boundary tracking and a reusable scalar buffer.
    /// </summary>
    private sealed class Source : IDisposable
    {
        /// <summary>
        /// Set when the last token returned by Word was ended by a newline or end of file, so the
        /// record has no more values on its line.
        /// </summary>
        private bool recordEnded;
        private readonly BufferedStream stream;
        private readonly CancellationToken token;
        /// <summary>
        /// Counts bytes across every Line call, which caps the whole header at 1 MiB rather than
        /// each line.
        /// </summary>
        private long headerBytes;
        internal bool Ascii;
        internal bool BigEndian;
        /// <summary>
        /// Scratch space for one binary scalar; 8 bytes fits the largest type, Float64.
        /// </summary>
        private readonly byte[] bytes = new byte[8];

        internal Source(FileStream file, CancellationToken cancellation)
        {
            stream = new BufferedStream(file, 65536);
            token = cancellation;
        }

        /// <summary>
        /// An empty file reports 0. Otherwise the value is capped just below 1, so that 1 is only
        /// reported by Read after End succeeds; for example, position 500 of 1000 gives 0.5.
        /// </summary>
        internal double Fraction => stream.Length == 0 ?
            0 : Math.Min(.999999999, (double)stream.Position / stream.Length);

        /// <summary>
        /// Reads the header byte by byte, not through a text reader, so the stream sits exactly on
        /// the first data byte after end_header. A trailing CR is trimmed so CRLF headers work, and
        /// tab is the only other control character allowed.
        /// </summary>
        internal string Line()
        {
            var text = new StringBuilder();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                int value = stream.ReadByte();
                if (value < 0) throw Error("文件头提前结束。");
                if (++headerBytes > 1048576 || text.Length >= 16384)
                    throw Error("文件头超过1MiB或单行超过16384字节。");
                if (value == 10) return text.ToString().TrimEnd('\r');
                if ((value < 32 && value != 9 && value != 13) || value > 126)
                    throw Error("文件头必须是 ASCII 文本。");
                text.Append((char)value);
            }
        }

        /// <summary>
        /// Skips spaces, tabs and CR but stops on LF, because LF ends an ASCII record; reaching LF
        /// before a token means the line had fewer values than declared.
        /// </summary>
        private string Word(bool required)
        {
            if (recordEnded) throw Error("ASCII 元素行的属性数量少于声明。");
            int value; int budget = 0;
            do
            {
                // Cancellation is checked once every 4096 skipped bytes to keep the loop cheap.
                if ((budget++ & 4095) == 0) token.ThrowIfCancellationRequested();
                value = stream.ReadByte();
            } while (value == ' ' || value == '\t' || value == '\r');
            if (value == '\n') throw Error("ASCII 元素行的属性数量少于声明。");
            if (value < 0)
            {
                if (required) throw Error("数据提前结束。");
                return null;
            }

            var text = new StringBuilder();
            do
            {
                if (value < 33 || value > 126 || text.Length >= 256)
                    throw Error("ASCII 数值无效或超过256字节。");
                text.Append((char)value);
                value = stream.ReadByte();
            } while (value >= 0 && !White(value));
            // The terminator byte has already been consumed, so this is the only record of whether
            // the line ended.
            recordEnded = value == '\n' || value < 0;
            return text.ToString();
        }

        /// <summary>
        /// Called after each record. In ASCII mode, if the last token ended on a space, it scans on
        /// to the newline, and any non-blank byte means extra values. End of file is accepted, so
        /// the final line needs no newline. Binary records have no delimiters.
        /// </summary>
        internal void EndRecord()
        {
            if (!Ascii) return;
            if (!recordEnded)
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    int value = stream.ReadByte();
                    if (value < 0) break;
                    if (value == '\n') break;
                    if (value == ' ' || value == '\t' || value == '\r') continue;
                    throw Error("ASCII 元素行的属性数量超过声明。");
                }
            }
            recordEnded = false;
        }

        private static bool White(int value) =>
            value == ' ' || value == '\t' || value == '\n' || value == '\r';

        /// <summary>
        /// Reads one scalar of the declared type and returns it as a double. ASCII text is parsed
        /// and range-checked, and binary bytes are decoded in the file's byte order.
        /// </summary>
        internal double Value(Scalar type)
        {
            double result;
            if (Ascii)
            {
                string word = Word(true);
                if (type == Scalar.Float32 || type == Scalar.Float64)
                {
                    if (!double.TryParse(word, NumberStyles.Float, Invariant, out result))
                        throw Error("无效浮点数：" + word);
                    // A zero result is rejected if the mantissa has a nonzero digit: "1e-400"
                    // parses to 0 with '1' before 'e' and fails, while "0.0e5" passes.
                    if (result == 0)
                    {
                        foreach (char character in word)
                        {
                            if (character is 'e' or 'E') break;
                            if (character is >= '1' and <= '9')
                                throw Error("非零浮点数下溢为零：" + word);
                        }
                    }
                    if (type == Scalar.Float32)
                    {
                        // Rounds to float precision. A value such as 1e-50 becomes 0 and is
                        // rejected here, and a value such as 1e39 becomes infinity and is caught
                        // by the final check.
                        double exact = result; result = (float)result;
                        if (exact != 0 && result == 0)
                            throw Error("浮点数超出 float32 可表示的非零范围。");
                    }
                }
                else
                {
                    // Only a sign is allowed, so "-5" parses but "1.0" and "1e3" fail.
                    if (!long.TryParse(word, NumberStyles.AllowLeadingSign, Invariant, out var integral))
                        throw Error("无效整数：" + word);
                    result = integral;
                    // Unsigned types fall to a minimum of 0 and UInt32 to the uint maximum; for
                    // example, "300" declared as uchar exceeds 255 and fails.
                    double minimum = type switch
                    {
                        Scalar.Int32 => int.MinValue, Scalar.Int16 => short.MinValue,
                        Scalar.Int8 => sbyte.MinValue, _ => 0
                    };
                    double maximum = type switch
                    {
                        Scalar.Int32 => int.MaxValue, Scalar.UInt16 => ushort.MaxValue,
                        Scalar.Int16 => short.MaxValue, Scalar.UInt8 => byte.MaxValue,
                        Scalar.Int8 => sbyte.MaxValue, _ => uint.MaxValue
                    };
                    if (result < minimum || result > maximum)
                        throw Error("整数超出声明类型范围：" + word);
                }
            }
            else
            {
                int size = Size(type);
                // Read may return fewer bytes than asked, so it loops until the scalar is
                // complete; 0 bytes means end of file.
                for (int total = 0; total < size;)
                {
                    int count = stream.Read(bytes, total, size - total);
                    if (count == 0) throw Error("二进制数据提前结束。");
                    total += count;
                }
                // Reverses when the file's order differs from the machine's, e.g. a big-endian
                // file on a little-endian machine.
                if (size > 1 && BigEndian == BitConverter.IsLittleEndian)
                    Array.Reverse(bytes, 0, size);
                result = type switch
                {
                    Scalar.Int8 => unchecked((sbyte)bytes[0]),
                    Scalar.UInt8 => bytes[0],
                    Scalar.Int16 => BitConverter.ToInt16(bytes, 0),
                    Scalar.UInt16 => BitConverter.ToUInt16(bytes, 0),
                    Scalar.Int32 => BitConverter.ToInt32(bytes, 0),
                    Scalar.UInt32 => BitConverter.ToUInt32(bytes, 0),
                    Scalar.Float32 => BitConverter.ToSingle(bytes, 0),
                    _ => BitConverter.ToDouble(bytes, 0)
                };
            }
            // Covers both paths, since binary floats can hold NaN or infinity bit patterns
            // directly.
            if (double.IsNaN(result) || double.IsInfinity(result))
                throw Error("不支持 NaN、无穷或浮点溢出数值。");
            return result;
        }

        /// <summary>
        /// For binary lists, a count whose bytes exceed what remains fails before any item is read;
        /// for example, 1,000,000 floats need 4,000,000 bytes. A product past long's range throws
        /// OverflowException. ASCII lists fail item by item instead.
        /// </summary>
        internal void CheckList(long count, Scalar type)
        {
            if (!Ascii && checked(count * Size(type)) > stream.Length - stream.Position)
                throw Error("列表长度超过文件剩余数据。");
        }

        /// <summary>
        /// ASCII files may end with whitespace only, and binary files must end exactly after the
        /// last record.
        /// </summary>
        internal void End()
        {
            token.ThrowIfCancellationRequested();
            if (Ascii)
            {
                int value; int budget = 0;
                do
                {
                    if ((budget++ & 4095) == 0) token.ThrowIfCancellationRequested();
                    value = stream.ReadByte();
                } while (White(value));
                if (value >= 0) throw Error("已声明元素之后存在多余数据。");
            }
            else if (stream.ReadByte() >= 0) throw Error("已声明元素之后存在多余数据。");
        }

        public void Dispose() => stream.Dispose();
    }

    /// <summary>
    /// As an iterator, nothing runs, not even the null check or file open, until enumeration
    /// starts; the file stays open until enumeration ends or the enumerator is disposed.
    /// </summary>
    internal static IEnumerable<PointRecord> Read(
        string path, ConversionRequest options, CancellationToken token, Action<double> progress)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));
        token.ThrowIfCancellationRequested();
        using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            65536, FileOptions.SequentialScan);
        using var source = new Source(fileStream, token);
        progress?.Invoke(0);
        // Leaves the stream positioned at the first data byte.
        var elements = Header(source);
        Element vertex = null;
        foreach (var element in elements)
            if (element.Name == "vertex") vertex = element;
        if (vertex == null) throw Error("缺少 vertex 元素。");
        var attributes = Bind(vertex);

        // Policy pass before any data is read, so strict mode rejects the file before a single
        // point is yielded.
        foreach (var element in elements)
        {
            if (element != vertex)
            {
                Reduction(options, "元素 " + element.Name + "（仅转换 vertex 顶点，其他元素及属性不写入 VPC）");
                continue;
            }
            var unsupportedGaussian = false;
            foreach (var property in element.Properties)
                if (property.Field < 0)
                {
                    Reduction(options, "vertex 属性 " + property.Name);
                    // Only unmapped properties with these names trigger the extra warning.
                    unsupportedGaussian |= property.Name == "opacity" ||
                        property.Name.StartsWith("f_dc_", StringComparison.Ordinal) ||
                        property.Name.StartsWith("f_rest_", StringComparison.Ordinal) ||
                        property.Name.StartsWith("scale_", StringComparison.Ordinal) ||
                        property.Name.StartsWith("rot_", StringComparison.Ordinal);
                }
            if (unsupportedGaussian && options.Warning != null)
                options.Warning("PLY 含高斯相关属性；本次仅转换顶点中心坐标及已支持的普通属性，" +
                    "丢弃高斯形状、透明度及球谐参数，不能保持高斯外观或称为高斯格式等价转换。");
        }
        // Numbers vertex records only, starting at 0.
        long id = 0;
        foreach (var element in elements)
        {
            // PLY bodies store elements one after another, so every element is read in header
            // order, and non-vertex values are consumed only to advance the stream.
            for (long index = 0; index < element.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                double x = 0, y = 0, z = 0, intensity = 0;
                // Defaults for points without those properties; the attributes flags from Bind
                // tell consumers which fields are real.
                byte red = 200, green = 200, blue = 200, classification = 0;
                foreach (var property in element.Properties)
                {
                    if (property.List)
                    {
                        double rawCount = source.Value(property.CountType);
                        // A signed count type can yield a negative value, e.g. char -1, which is
                        // rejected here.
                        if (rawCount < 0 || rawCount != Math.Truncate(rawCount))
                            throw Error("列表长度必须是非负整数。");
                        long count = checked((long)rawCount);
                        source.CheckList(count, property.Type);
                        for (long item = 0; item < count; item++)
                        {
                            if ((item & 1023) == 0) token.ThrowIfCancellationRequested();
                            source.Value(property.Type);
                        }
                        continue;
                    }
                    double value = source.Value(property.Type);
                    // Unmapped values were still read above, which keeps the stream aligned.
                    if (element != vertex || property.Field < 0) continue;
                    switch (property.Field)
                    {
                        case 0: x = value; break;
                        case 1: y = value; break;
                        case 2: z = value; break;
                        case 3: red = Byte(value, property.Name); break;
                        case 4: green = Byte(value, property.Name); break;
                        case 5: blue = Byte(value, property.Name); break;
                        // Intensity is also limited to whole numbers from 0 to 255.
                        case 6: intensity = Byte(value, property.Name); break;
                        case 7: classification = Byte(value, property.Name); break;
                    }
                }
                source.EndRecord();
                if (element == vertex)
                {
                    yield return new PointRecord(id, x, y, z, red, green, blue,
                        intensity, classification, attributes, 0, 0);
                    id = checked(id + 1);
                }
                // Reports on index 0 and every 4096th record after it, per element.
                if (progress != null && (index & 4095) == 0) progress(source.Fraction);
            }
        }
        source.End();
        token.ThrowIfCancellationRequested();
        progress?.Invoke(1);
    }

    /// <summary>
    /// Strict mode throws NotSupportedException, which is distinct from the InvalidDataException
    /// used for malformed files; otherwise it warns only when a Warning callback is set.
    /// </summary>
    private static void Reduction(ConversionRequest options, string field)
    {
        if (!options.AllowAttributeReduction)
            throw new NotSupportedException("PLY 包含 VPC 无法原样保存的 " + field + "；严格模式拒绝转换。");
        options.Warning?.Invoke("PLY 已显式丢弃 " + field + "。");
    }

    /// <summary>
    /// Requires an exact whole number; 127.5 or 256 is rejected rather than rounded or clamped.
    /// </summary>
    private static byte Byte(double value, string field)
    {
        if (value < 0 || value > 255 || value != Math.Truncate(value))
            throw new NotSupportedException("PLY 属性 " + field +
                " 必须是 0..255 整数；未猜测范围、归一或截断。");
        return (byte)value;
    }

    /// <summary>
    /// Assigns field indices 0 to 7 to the matching vertex properties. x, y and z are required, and
    /// RGB must be all present or all absent and of type uint8. Testing only red for the Color flag
    /// is valid because of that all-or-none rule.
    /// </summary>
    private static PointAttributes Bind(Element vertex)
    {
        string[] fields = {
            "x", "y", "z", "red", "green", "blue", "intensity", "classification" };
        var seen = new bool[fields.Length];
        foreach (var property in vertex.Properties)
            for (int i = 0; i < fields.Length; i++)
            {
                if (property.Name != fields[i]) continue;
                if (property.List) throw Error("顶点属性 " + property.Name + " 必须是标量。");
                if (i is >= 3 and <= 5 && property.Type != Scalar.UInt8)
                    throw new NotSupportedException("PLY RGB 只支持 uchar/uint8 字节属性；未猜测浮点或16位颜色范围。");
                property.Field = i; seen[i] = true;
            }
        if (!seen[0] || !seen[1] || !seen[2]) throw Error("vertex 必须完整声明 x、y、z。");
        if (seen[3] || seen[4] || seen[5])
        {
            if (!seen[3] || !seen[4] || !seen[5]) throw Error("vertex RGB 必须完整声明 red、green、blue。");
        }
        return (seen[3] ? PointAttributes.Color : PointAttributes.None) |
               (seen[6] ? PointAttributes.Intensity : PointAttributes.None) |
               (seen[7] ? PointAttributes.Classification : PointAttributes.None);
    }

    /// <summary>
    /// The format line must come first and be version 1.0, and each property attaches to the latest
    /// element. The limits are 256 elements, 1024 properties per element and 4096 in total, and a
    /// summed element count beyond long's range throws OverflowException.
    /// </summary>
    private static List<Element> Header(Source source)
    {
        if (source.Line() != "ply") throw Error("文件必须以 ply 标记开始。");
        bool hasFormat = false; int properties = 0; long elementCount = 0;
        var elements = new List<Element>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        Element current = null;
        while (true)
        {
            // A null separator array splits on any whitespace, and empty entries are dropped so
            // runs of spaces act as one.
            var parts = source.Line().Split(
                (char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) throw Error("文件头不允许空行。");
            if (parts[0] == "comment" || parts[0] == "obj_info") continue;
            if (parts[0] == "format")
            {
                if (hasFormat || elements.Count != 0 || parts.Length != 3 || parts[2] != "1.0")
                    throw Error("format 声明无效或重复。");
                if (parts[1] == "ascii") source.Ascii = true;
                else if (parts[1] == "binary_little_endian") source.BigEndian = false;
                else if (parts[1] == "binary_big_endian") source.BigEndian = true;
                else throw new NotSupportedException("不支持的 PLY 编码：" + parts[1]);
                hasFormat = true;
            }
            else if (parts[0] == "element")
            {
                if (!hasFormat || parts.Length != 3 || elements.Count >= 256 || !names.Add(parts[1]))
                    throw Error("element 声明无效、重复或超过256项。");
                // Digits only: a sign, space or decimal point is rejected.
                if (!long.TryParse(parts[2], NumberStyles.None, Invariant, out long count))
                    throw Error("element 点数必须是可表示的非负整数。");
                elementCount = checked(elementCount + count);
                current = new Element { Name = parts[1], Count = count };
                elements.Add(current);
            }
            else if (parts[0] == "property")
            {
                if (current == null || current.Properties.Count >= 1024 || ++properties > 4096)
                    throw Error("property 缺少元素或数量超过限制。");
                var property = new Property();
                if (parts.Length == 3)
                {
                    property.Type = Type(parts[1]); property.Name = parts[2];
                }
                else if (parts.Length == 5 && parts[1] == "list")
                {
                    property.List = true; property.CountType = Type(parts[2]);
                    property.Type = Type(parts[3]); property.Name = parts[4];
                    if (property.CountType == Scalar.Float32 || property.CountType == Scalar.Float64)
                        throw Error("列表长度类型必须是整数。");
                }
                else throw Error("property 声明无效。");
                foreach (var other in current.Properties)
                    if (other.Name == property.Name) throw Error("重复的属性名：" + property.Name);
                current.Properties.Add(property);
            }
            else if (parts[0] == "end_header")
            {
                if (!hasFormat || parts.Length != 1) throw Error("end_header 声明无效。");
                // Every element must declare at least one property.
                foreach (var element in elements)
                    if (element.Properties.Count == 0) throw Error("元素缺少属性声明：" + element.Name);
                return elements;
            }
            else throw Error("未知文件头声明：" + parts[0]);
        }
    }

    /// <summary>
    /// Accepts both the short type names and their sized equivalents.
    /// </summary>
    private static Scalar Type(string name)
    {
        switch (name)
        {
            case "char": case "int8": return Scalar.Int8;
            case "uchar": case "uint8": return Scalar.UInt8;
            case "short": case "int16": return Scalar.Int16;
            case "ushort": case "uint16": return Scalar.UInt16;
            case "int": case "int32": return Scalar.Int32;
            case "uint": case "uint32": return Scalar.UInt32;
            case "float": case "float32": return Scalar.Float32;
            case "double": case "float64": return Scalar.Float64;
            default: throw new NotSupportedException("不支持的 PLY 标量类型：" + name);
        }
    }

    private static int Size(Scalar type) =>
        type <= Scalar.UInt8 ? 1 : type <= Scalar.UInt16 ? 2 : type == Scalar.Float64 ? 8 : 4;

    /// <summary>
    /// Adds a common prefix; malformed content raises InvalidDataException, while unsupported
    /// features raise NotSupportedException elsewhere.
    /// </summary>
    private static InvalidDataException Error(string message) =>
        new InvalidDataException("PLY：" + message);
}
