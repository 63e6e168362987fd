/*
 * Parses whitespace-separated ASCII point lines into an in-memory point source. Read checks the
 * extension and the point limit, then streams the file line by line. It skips blank lines and '#'
 * comment lines, and treats a lone integer on the first data line as a declared point count. Every
 * other line with 3, 4, 6 or 7 fields becomes a PointRecord, with its numbers parsed by
 * ParseFinite and ParseColor. Any declared count must equal the number of records read, and the
 * cancellation token is checked on every line and handed to the MemoryPointSource.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
namespace Elrivia.PointCloud.Core
{
    public static class AsciiPointReader
    {
        public static MemoryPointSource Read(string path, CancellationToken cancellationToken, int maxPoints = 5000000)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A source path is required.", "path");
            string extension=Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".vpc") throw new NotSupportedException("VPC reader is not implemented or licensed. No original Veesus engine is invoked.");
            if (extension!=".pts"&&extension!=".xyz"&&extension!=".txt"&&extension!=".asc") throw new NotSupportedException("This proof-of-concept reader supports PTS and XYZ ASCII only.");
            if (maxPoints<1) throw new ArgumentOutOfRangeException("maxPoints");
            cancellationToken.ThrowIfCancellationRequested();
            // declared stays -1 when there is no header, and first is cleared by the first line
            // that is neither blank nor a comment, so only that line can be read as a header.
            var points=new List<PointRecord>(); string line; int lineNo=0; long declared=-1; bool first=true;
            using(var reader=new StreamReader(path,true))
            while((line=reader.ReadLine())!=null)
            {
                cancellationToken.ThrowIfCancellationRequested(); lineNo++;
                if(string.IsNullOrWhiteSpace(line)||line.TrimStart().StartsWith("#",StringComparison.Ordinal))continue;
                string[]parts=line.Split((char[])null,StringSplitOptions.RemoveEmptyEntries);
                // NumberStyles.None rejects signs, spaces and decimals, so "12" gives declared 12
                // while "-5" or "1.0" throws; a header above maxPoints fails before any point is
                // read.
                if(first&&parts.Length==1){ if(!long.TryParse(parts[0],NumberStyles.None,CultureInfo.InvariantCulture,out declared)||declared<0)throw new FormatException("Invalid point-count header at line "+lineNo+"."); if(declared>maxPoints)throw new InvalidOperationException("Input exceeds this in-memory proof-of-concept limit of "+maxPoints+" points."); first=false;continue;}
                first=false;
                if(parts.Length!=3&&parts.Length!=4&&parts.Length!=6&&parts.Length!=7)throw new FormatException("Expected XYZ, XYZI, XYZRGB or XYZIRGB at line "+lineNo+".");
                // The check runs before Add, so at most maxPoints records are kept, and a file
                // without a header fails at the first line past the limit.
                if(points.Count>=maxPoints)throw new InvalidOperationException("Input exceeds this in-memory proof-of-concept limit of "+maxPoints+" points.");
                double x=ParseFinite(parts[0],lineNo),y=ParseFinite(parts[1],lineNo),z=ParseFinite(parts[2],lineNo);
                // Four fields are XYZI, six are XYZRGB with colour starting at index 3, and seven
                // are XYZIRGB with colour starting at index 4; without colour the point is grey
                // 200,200,200, and without intensity it is 0.
                bool hasIntensity=parts.Length==4||parts.Length==7,hasRgb=parts.Length>=6; double intensity=hasIntensity?ParseFinite(parts[3],lineNo):0; byte r=200,g=200,b=200; int rgbBase=parts.Length==7?4:3;
                if(hasRgb){r=ParseColor(parts[rgbBase],lineNo);g=ParseColor(parts[rgbBase+1],lineNo);b=ParseColor(parts[rgbBase+2],lineNo);}
                var attributes=(hasRgb?PointAttributes.Color:PointAttributes.None)|(hasIntensity?PointAttributes.Intensity:PointAttributes.None);
                // The id is the zero-based position among kept records, not the file line number.
                points.Add(new PointRecord(points.Count,x,y,z,r,g,b,intensity,0,attributes,0,0));
            }
            // For example, a header of 3 followed by two records throws here.
            if(declared>=0&&declared!=points.Count)throw new FormatException("Point-count header ("+declared+") differs from actual records ("+points.Count+").");
            cancellationToken.ThrowIfCancellationRequested(); return new MemoryPointSource(points,cancellationToken);
        }
        /// <summary>
        /// Float style with the invariant culture accepts exponents such as "1e3" and requires '.'
        /// as the decimal separator; NaN and infinities are rejected after parsing.
        /// </summary>
        private static double ParseFinite(string value,int line){double v;if(!double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out v)||double.IsNaN(v)||double.IsInfinity(v))throw new FormatException("Invalid finite numeric value at line "+line+".");return v;}
        /// <summary>
        /// With NumberStyles.None and the byte range, "255" passes while "256", "-1" and "12.0"
        /// throw.
        /// </summary>
        private static byte ParseColor(string value,int line){byte v;if(!byte.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out v))throw new FormatException("RGB values must be integers from 0 to 255 at line "+line+".");return v;}
    }
}
