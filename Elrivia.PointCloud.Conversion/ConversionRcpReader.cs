/*
 * Reads a ZIP-packaged point cloud project and streams its points in world coordinates. The single
 * root XML index is taken from the archive and checked against an allow-list schema and a set of
 * supported-feature rules, which yields a list of scans with their transforms and files.
 * Dependencies and Read both start from MainPath and hold read-shared FileStream locks on the
 * project and every scan file for the whole call. Each scan's ID and point count is cross-checked
 * through ConversionRcsReader.Inspect, and Read then transforms and renumbers the points of each
 * scan in index order. Unsupported or inconsistent input raises InvalidDataException instead of
 * producing a partial result.
 */
namespace Elrivia.PointCloud.Conversion {
    using Elrivia.PointCloud.Core;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Text;
    using System.Threading;
    using System.Xml;
    internal static class ConversionRcpReader {
        /// <summary>
        /// 8388608 is 8 * 1024 * 1024. It caps both the declared and the actually decompressed size
        /// of the XML entry, and it is also the reader's MaxCharactersInDocument.
        /// </summary>
        private const int MaxXml = 8388608;
        /// <summary>
        /// Upper bound on the sum of declared uncompressed sizes over all archive entries (32 *
        /// 1024 * 1024 bytes).
        /// </summary>
        private const long MaxExpanded = 33554432L;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Parse fills every field except RawCount, which InspectAll sets. Rotation holds degrees.
        /// Cos and Sin belong to the Z angle. Matrix stays null unless the X or Y angle is nonzero.
        /// </summary>
        private sealed class Scan { internal string Id, Path; internal double[] Translation, Rotation, Scale; internal double Cos, Sin; internal double[,] Matrix; internal long RawCount; }
        /// <summary>
        /// Allowed child element names and attribute names for one element name, as used by
        /// CheckStructure.
        /// </summary>
        private sealed class Rule {
            internal HashSet<string> Children;
            internal HashSet<string> Attributes;
        }
        /// <summary>
        /// Values read by hand from one ZIP central directory header, later compared with what
        /// ZipArchive reports for the same index.
        /// </summary>
        private sealed class CentralEntry {
            internal uint Crc;
            internal uint Expanded;
            internal uint Compressed;
            internal string Name;
        }
        /// <summary>
        /// Each line reads name|children|attributes, with names separated by spaces, and an empty
        /// field allows nothing. For example, "Center||X Y Z" allows no child elements and only the
        /// attributes X, Y and Z.
        /// </summary>
        private const string Schema = "ActiveColorRamp|Colors DisplayMode ElevationRangeEnd ElevationRangeStart ElevationUpdateMode IntensityRangeEnd IntensityRangeStart Interpolation IsFixedStyle LabelRounding Labels Name NumColors NumLabels RangeMax RangeMin Width|\r\nActiveViewport|alArcBallCamera|\r\nAllSpatialFilters||\r\nAutoCamCamera|Center Eye ProjectionType Up|\r\nAutoCamHomeCamera|Center Eye ProjectionType Up bottomFOV leftFOV orthoHeight orthoWidth rightFOV topFOV|\r\nAutoUnitAdapt||Value\r\nAutodesk|ActiveColorRamp ActiveViewport AutoCamCamera AutoCamHomeCamera AutoUnitAdapt BackgroundColor ColorDisplayMode CoordLabel CoordinateSystem GeoReference GlobalTransformation GridOrigin LastActiveGeoReference LimitBoxes Measurements Nodes PointCloudSegmentList PreviewImage Project ProjectId ProjectMetaData ShowAnnotations ShowMirrorBall UnitPrecision UnitType ViewStates ViewStates25D|Version\r\nBackgroundColor|SimpleGradient|\r\nCenter||X Y Z\r\nClipManager|MultiSpatialFilter|\r\nColor||B G R\r\nColorDisplayMode||Value\r\nColorRGBA||a b g r\r\nColors||\r\nCoordLabel|Label|\r\nCoordinateSystem||Value\r\nDefaultLayer|Layer|\r\nDisplayMode||Value\r\nDistance||Value\r\nElevationRangeEnd||Value\r\nElevationRangeStart||Value\r\nElevationUpdateMode||Value\r\nEye||X Y Z\r\nFace|Vertex|\r\nFarPlane||Value\r\nFieldOfView||Value\r\nGeoReference|Origin|\r\nGlobalTransformation||m11 m12 m13 m14 m21 m22 m23 m24 m31 m32 m33 m34 m41 m42 m43 m44\r\nGridOrigin|Origin|\r\nGroup||Value\r\nGroupInfo|GroupInfo LaserRegInfo map tform|id name\r\nHasIntensity||Value\r\nHasNormals||Value\r\nHasRGB||Value\r\nIntensityClip||max\r\nIntensityRangeEnd||Value\r\nIntensityRangeStart||Value\r\nInterpolation||Value\r\nIsFixedStyle||Value\r\nIsLidarData||Value\r\nLabel||X Y Z\r\nLabelRounding||Value\r\nLabels|label_00 label_01 label_02 label_03|\r\nLaserRegInfo||isReg level status\r\nLastActiveGeoReference|Origin|\r\nLayer|Color SelectionBounds|Id Index Locked Name Removed Visible\r\nLimitBox|Face|FirstTime NodeName Visible\r\nLimitBoxes|LimitBox|\r\nMax||X Y Z\r\nMaxIntensity||Value\r\nMeasurements||\r\nMin||X Y Z\r\nMinIntensity||Value\r\nMultiSpatialFilter|AllSpatialFilters OperationFlag|\r\nName||Value\r\nNearPlane||Value\r\nNodeName||Value\r\nNodes|VoxelTreeRunTime|\r\nNoiseFilter||level\r\nNormalizeIntensity||Value\r\nNumColors||Value\r\nNumLabels||Value\r\nNumPoints||Value\r\nOperationFlag||Value\r\nOrientation||w x y z\r\nOrientedBoundingBox|tform|\r\nOrigin||X Y Z\r\nOrthographic||Value\r\nPath||Value\r\nPointCloudSegmentList|ClipManager RegionManager|\r\nPreviewImage||ImageSize\r\nProject|GroupInfo ShotInfo|app cache path ver\r\nProjectId||UUID\r\nProjectMetaData|SaveInformation|MajorVersion MinorVersion OldestCompatibleReaderMajorVersion OldestCompatibleReaderMinorVersion OldestCompatibleReaderPatchVersion PatchVersion\r\nProjectionType||Value\r\nR||xx xy xz yx yy yz zx zy zz\r\nRangeClip||max\r\nRangeImageHeight||Value\r\nRangeImageWidth||Value\r\nRangeMax||Value\r\nRangeMin||Value\r\nRegionArray||\r\nRegionManager|DefaultLayer RegionArray|\r\nRegistered||Value\r\nRelativePath||Value\r\nRotation||x y z\r\nS||x y z\r\nSaveInformation||Application ApplicationVersion Count Timestamp UserId\r\nScale||x y z\r\nScanImportAdvancedSettings||upDirection\r\nScanImportFilterSettings|IntensityClip NoiseFilter RangeClip|\r\nScanImportSettings|ScanImportAdvancedSettings ScanImportFilterSettings ScanImportTextSettings|\r\nScanImportTextSettings||unitScale\r\nSelected||Value\r\nSelectionBounds|Max Min|\r\nShotInfo|OrientedBoundingBox ScanImportSettings tform|PCPid id name path rawScanPath relativePath relativeRawScanPath\r\nShowAnnotations||ShowMeasurements ShowNotes ShowTags\r\nShowMirrorBall||Value\r\nSimpleGradient|ColorRGBA|\r\nT||x y z\r\nTranslation||x y z\r\nUnitPrecision||Value\r\nUnitType||IsSurveyMode Value\r\nUp||X Y Z\r\nUpAxis||Value\r\nVertex||x y z\r\nViewStates||\r\nViewStates25D||\r\nVisible||Value\r\nVoxelTreeRunTime|Color Group HasIntensity HasNormals HasRGB IsLidarData MaxIntensity MinIntensity NodeName NormalizeIntensity NumPoints Path RangeImageHeight RangeImageWidth Registered RelativePath Rotation Scale Selected Translation Visible|Id\r\nWidth||Value\r\nalArcBallCamera|Center Distance FarPlane FieldOfView NearPlane NodeName Orientation Orthographic UpAxis Visible|\r\nbottomFOV||Value\r\nbounds||maxx maxy maxz minx miny minz\r\nlabel_00||Value\r\nlabel_01||Value\r\nlabel_02||Value\r\nlabel_03||Value\r\nleftFOV||Value\r\nmap|bounds|id name\r\northoHeight||Value\r\northoWidth||Value\r\nrightFOV||Value\r\ntform|R S T|\r\ntopFOV||Value";
        /// <summary>
        /// Built once during type initialization. A repeated element name in Schema would make
        /// Dictionary.Add throw there.
        /// </summary>
        private static readonly Dictionary<string, Rule> Rules = CreateRules();

        /// <summary>
        /// Returns the full paths of the scan files in Nodes order, after the same parsing and
        /// inspection Read performs. The locks are released before returning.
        /// </summary>
        internal static string[] Dependencies(string path, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            var locks = new List<FileStream>();
            try {
                string main = MainPath(path);
                // ReadXml opens its own read-only, read-shared stream on this file, so it can
                // coexist with this lock.
                locks.Add(Lock(main));
                var scans = Parse(main, token);
                // The scan locks are added to the same list, so the finally block releases them
                // even when inspection fails partway through.
                InspectAll(scans, locks, token);
                var result = new string[scans.Count];
                for (int i = 0; i < scans.Count; i++) result[i] = scans[i].Path;
                return result;
            } finally { Close(locks); }
        }

        /// <summary>
        /// Because this is an iterator, the options check, locking and parsing all run on the first
        /// MoveNext. The finally block runs when enumeration ends or the enumerator is disposed, so
        /// a consumer that stops early still releases every lock.
        /// </summary>
        internal static IEnumerable<PointRecord> Read(string path, ConversionRequest options, CancellationToken token, Action<double> progress) {
            if (options == null) throw new ArgumentNullException("options");
            token.ThrowIfCancellationRequested();
            if (progress != null) progress(0.0);
            List<FileStream> locks = new List<FileStream>();
            try {
                string main = MainPath(path); locks.Add(Lock(main));
                var scans = Parse(main, token); long total = InspectAll(scans, locks, token);
                // emitted is the zero-based point index across all scans. completedRaw sums
                // RawCount over finished scans. lastProgress keeps reported progress from going
                // down.
                long emitted = 0, completedRaw = 0; double lastProgress = 0.0;
                foreach (var scan in scans) {
                    token.ThrowIfCancellationRequested();
                    long scanRaw = 0;
                    bool fullyConsumed = false; long completedBeforeScan = completedRaw;
                    // Maps the scan reader's fraction onto overall progress. With total 1000,
                    // earlier scans adding up to 400 and this scan's RawCount 600, a fraction of
                    // 0.5 reports (400 + 300) / 1000 = 0.7. Values are held below 1 so that 1.0 is
                    // reported only after every scan has been checked.
                    Action<double> scanProgress = delegate(double fraction) {
                        if (!Finite(fraction) || fraction < 0.0 || fraction > 1.0) throw Error("扫描读取进度无效。");
                        if (fraction == 1.0) fullyConsumed = true;
                        if (progress != null && total > 0L) {
                            double value = (completedBeforeScan + scan.RawCount * fraction) / total;
                            lastProgress = Math.Max(lastProgress, Math.Min(0.999999999, value));
                            progress(lastProgress);
                        }
                    };
                    foreach (var p in ConversionRcsReader.Read(scan.Path, options, token, scanProgress, true)) {
                        token.ThrowIfCancellationRequested();
                        // A scan may yield fewer points than its inspected raw count, but never
                        // more. The excess is rejected before any transform is done.
                        if (scanRaw >= scan.RawCount) throw Error("扫描有效点流超过预检原始记录数。");
                        double wx, wy, wz;
                        // Path with rotation about Z only: a 2D rotation, then uniform scale, then
                        // translation. Scale[0] stands for all three axes because Parse requires
                        // them equal. Example: z = 90 gives Cos 0 and Sin 1; point (1, 0, 0) with
                        // scale 2 and translation (10, 0, 0) maps to (10, 2, 0).
                        if (scan.Matrix == null) {
                            wx = scan.Translation[0] + scan.Scale[0] * (scan.Cos * p.X - scan.Sin * p.Y);
                            wy = scan.Translation[1] + scan.Scale[0] * (scan.Sin * p.X + scan.Cos * p.Y);
                            wz = scan.Translation[2] + scan.Scale[0] * p.Z;
                        } else {
                            double[,] m = scan.Matrix;
                            wx = scan.Translation[0] + scan.Scale[0] * (m[0,0] * p.X + m[0,1] * p.Y + m[0,2] * p.Z);
                            wy = scan.Translation[1] + scan.Scale[0] * (m[1,0] * p.X + m[1,1] * p.Y + m[1,2] * p.Z);
                            wz = scan.Translation[2] + scan.Scale[0] * (m[2,0] * p.X + m[2,1] * p.Y + m[2,2] * p.Z);
                        }
                        // Large coordinates or scales can overflow to infinity, so non-finite
                        // results are rejected here.
                        if (!Finite(wx) || !Finite(wy) || !Finite(wz)) throw Error("变换后的坐标无效。");
                        yield return new PointRecord(emitted, wx, wy, wz, p.R, p.G, p.B, p.Intensity, p.Classification, p.Attributes, p.RawAttribute3, p.RawAttribute4);
                        // checked makes overflow throw OverflowException instead of wrapping
                        // around.
                        emitted = checked(emitted + 1L); scanRaw = checked(scanRaw + 1L);
                    }
                    // The scan reader must have reported a fraction of exactly 1.0 before its
                    // sequence ended; otherwise the scan counts as not fully read.
                    if (!fullyConsumed) throw Error("扫描原始记录未完整读取。");
                    // Advances by the inspected RawCount rather than by scanRaw, because fewer
                    // points than RawCount may have been yielded.
                    completedRaw = checked(completedRaw + scan.RawCount);
                }
                token.ThrowIfCancellationRequested();
                if (completedRaw != total) throw Error("项目原始记录总数不一致。");
                // With a total of zero, only the initial 0.0 is ever reported.
                if (progress != null && total > 0) progress(1.0);
            } finally { Close(locks); }
        }

        /// <summary>
        /// Every scan file is locked before any is inspected, so all of them are held together.
        /// Each Inspect result must carry a scan ID that normalizes to the Id from Nodes and a
        /// non-negative point count. The counts are summed with overflow checking and returned as
        /// the project total.
        /// </summary>
        private static long InspectAll(List<Scan> scans, List<FileStream> locks, CancellationToken token) {
            foreach (Scan s in scans) { token.ThrowIfCancellationRequested(); locks.Add(Lock(s.Path)); }
            long total = 0;
            foreach (Scan s in scans) {
                token.ThrowIfCancellationRequested();
                var info = ConversionRcsReader.Inspect(s.Path, token);
                if (Uuid(info.ScanId) != s.Id) throw Error("RCP 索引与实际 RCS 扫描 ID 不一致。");
                if (info.PointCount < 0L) throw Error("实际扫描点数无效。");
                s.RawCount = info.PointCount; total = checked(total + s.RawCount);
            }
            return total;
        }
        /// <summary>
        /// FileMode.Open throws if the file is missing. FileShare.Read lets other readers open the
        /// file but blocks writers while the lock is held.
        /// </summary>
        private static FileStream Lock(string path) { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
        /// <summary>
        /// Disposes in reverse order of acquisition, so the main project file is released last.
        /// </summary>
        private static void Close(List<FileStream> locks) { for (int i = locks.Count - 1; i >= 0; i--) locks[i].Dispose(); }
        /// <summary>
        /// Every validation failure in this class goes through here, giving one exception type with
        /// a common message prefix.
        /// </summary>
        private static InvalidDataException Error(string message) { return new InvalidDataException("当前独立 RCP 读取范围不支持该项目：" + message); }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Parsed with invariant culture and NumberStyles.Float, so "1e3" gives 1000 and "1,5"
        /// fails. A null text fails TryParse, and NaN or infinity results are rejected.
        /// </summary>
        private static double Number(string text) {
            double result;
            if (!double.TryParse(text, NumberStyles.Float, Invariant, out result) || !Finite(result)) throw Error("数值字段无效。");
            return result;
        }
        /// <summary>
        /// Underscores become hyphens before parsing, and the result is written in lowercase "D"
        /// form. This lets IDs from Nodes, ShotInfo and Inspect be compared as plain strings
        /// whatever their original case or separators.
        /// </summary>
        private static string Uuid(string text) { Guid g; if (text == null || !Guid.TryParse(text.Replace('_', '-'), out g)) throw Error("扫描或项目 UUID 无效。"); return g.ToString("D"); }
        /// <summary>
        /// Rejects empty, UNC and URL-like paths before resolving. It then requires that the
        /// resolved path and each of its ancestors are not reparse points.
        /// </summary>
        private static string MainPath(string path) {
            if (string.IsNullOrWhiteSpace(path)) throw Error("项目路径为空。");
            if (Network(path)) throw Error("不允许网络或设备路径。");
            string full = Path.GetFullPath(path);
            NoReparse(full); return full;
        }
        /// <summary>
        /// Catches a leading double backslash (UNC and device paths), a leading double slash, and
        /// "://" anywhere in the string.
        /// </summary>
        private static bool Network(string path) { return path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal) || path.IndexOf("://", StringComparison.Ordinal) >= 0; }
        /// <summary>
        /// Walks from the path up to its root. File.GetAttributes throws when any component is
        /// missing, so the path must exist. The loop ends when GetDirectoryName returns null at the
        /// root.
        /// </summary>
        private static void NoReparse(string path) { string p = Path.GetFullPath(path); while (!string.IsNullOrEmpty(p)) { if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw Error("不允许符号链接或重解析路径。"); string parent = Path.GetDirectoryName(p); if (string.Equals(parent, p, StringComparison.OrdinalIgnoreCase)) return; p = parent; } }
        /// <summary>
        /// Checks a relative path taken from the index or from a ZIP entry name. It rejects a
        /// leading separator, any colon, control characters and wildcard characters. Segments are
        /// split on both separators and "." segments are dropped, while empty segments, ".." and
        /// segments ending in a dot or space are rejected. The rest are joined with the platform
        /// separator, so "scans\a/./b.rcs" becomes scans, a and b.rcs joined.
        /// </summary>
        private static string Relative(string value) {
            if (string.IsNullOrEmpty(value) || value[0] == '/' || value[0] == '\\' || value.IndexOf(':') >= 0) throw Error("相对路径无效或越界。");
            foreach (char c in value) if (c < ' ' || "*?\"<>|".IndexOf(c) >= 0) throw Error("相对路径包含不安全字符。");
            var parts = new List<string>();
            foreach (string part in value.Replace('\\', '/').Split('/')) {
                if (part == ".") continue;
                if (part.Length == 0 || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)) throw Error("相对路径无效或越界。");
                parts.Add(part);
            }
            if (parts.Count == 0) throw Error("相对路径为空。");
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts.ToArray());
        }
        /// <summary>
        /// RelativePath wins when present; otherwise the absolute Path must be rooted and local.
        /// The trailing separator on basePath makes the prefix test reject sibling folders, such as
        /// a folder named "proj2" beside a project folder "proj". The result must end in .rcs,
        /// exist and contain no reparse points.
        /// </summary>
        private static string ScanPath(string root, string relative, string absolute) {
            string path;
            if (!string.IsNullOrEmpty(relative)) path = Path.GetFullPath(Path.Combine(root, Relative(relative)));
            else { if (string.IsNullOrEmpty(absolute) || Network(absolute) || !Path.IsPathRooted(absolute)) throw Error("缺少本地扫描路径。"); path = Path.GetFullPath(absolute); }
            string basePath = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) || Network(path)) throw Error("配套扫描超出项目目录。");
            if (!string.Equals(Path.GetExtension(path), ".rcs", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) throw Error("RCP 配套扫描缺失，拒绝部分读取：" + path);
            NoReparse(path); return path;
        }
        /// <summary>
        /// Returns the direct element children only. Comments and whitespace-only text are allowed,
        /// and any other node with non-whitespace text is rejected.
        /// </summary>
        private static List<XmlElement> Children(XmlElement element) {
            var result = new List<XmlElement>();
            foreach (XmlNode node in element.ChildNodes) {
                XmlElement child = node as XmlElement;
                if (child != null) result.Add(child);
                else if (node.NodeType != XmlNodeType.Comment && !string.IsNullOrWhiteSpace(node.InnerText)) throw Error("未知 XML 内容。");
            }
            return result;
        }
        /// <summary>
        /// A duplicate tag is rejected even when the field is optional. The method returns null
        /// only when the field is optional and absent.
        /// </summary>
        private static XmlElement One(XmlElement element, string tag, bool required = true) {
            XmlElement found = null;
            foreach (XmlElement child in Children(element)) if (child.Name == tag) { if (found != null) throw Error("重复 XML 字段：" + tag); found = child; }
            if (required && found == null) throw Error("缺少 XML 字段：" + tag);
            return found;
        }
        /// <summary>
        /// The element must carry exactly one attribute, Value, and have no child elements. An
        /// empty string is a valid result, as distinct from null for an optional field that is
        /// absent.
        /// </summary>
        private static string Value(XmlElement element, string tag, bool required = true) {
            XmlElement e = One(element, tag, required);
            if (e == null) return null;
            if (e.Attributes.Count != 1 || !e.HasAttribute("Value") || Children(e).Count != 0) throw Error("未知 XML 值结构。");
            return e.GetAttribute("Value");
        }
        /// <summary>
        /// Requires exactly three attributes and no children. axes names the attributes, "xyz" or
        /// "XYZ". A missing name gives an empty string, which Number rejects.
        /// </summary>
        private static double[] Vector(XmlElement e, string axes = "xyz") {
            if (e == null || e.Attributes.Count != 3 || Children(e).Count != 0) throw Error("向量结构无效。");
            double[] value = new double[3];
            for (int i = 0; i < 3; i++) value[i] = Number(e.GetAttribute(axes[i].ToString()));
            return value;
        }
        /// <summary>
        /// Exact component equality, with no tolerance.
        /// </summary>
        private static bool Same(double[] a, double[] b) { return a[0] == b[0] && a[1] == b[1] && a[2] == b[2]; }
        private static List<Scan> Parse(string path, CancellationToken token) {
            // CheckStructure runs before any of the checks below, so they only ever see element
            // and attribute names listed in Schema.
            XmlElement root = ReadXml(path, token); CheckStructure(root, token);
            if (root.Name != "Autodesk" || root.GetAttribute("Version") != "1.0" || root.Attributes.Count != 1) throw Error("未知根结构。");
            // Looking up each child's own name rejects any root child that appears more than once.
            foreach (XmlElement child in Children(root)) One(root, child.Name, true);
            Uuid(One(root, "ProjectId", true).GetAttribute("UUID"));
            XmlElement unit = One(root, "UnitType", true);
            if (unit.HasAttribute("IsSurveyMode") && unit.GetAttribute("IsSurveyMode") != "0" || (unit.GetAttribute("Value") != "1" && unit.GetAttribute("Value") != "19")) throw Error("未知单位或测量模式。");
            XmlElement transform = One(root, "GlobalTransformation", true);
            if (transform.Attributes.Count != 16) throw Error("全局矩阵结构无效。");
            // GlobalTransformation must be exactly the identity: m11, m22, m33 and m44 equal 1,
            // and the other twelve entries equal 0.
            for (int r = 1; r <= 4; r++) for (int c = 1; c <= 4; c++) if (Number(transform.GetAttribute("m" + r + c)) != (r == c ? 1 : 0)) throw Error("尚不支持非单位全局矩阵。");
            if (Value(root, "CoordinateSystem", true) != "") throw Error("尚不支持 CRS、地理坐标或 UCS。");
            foreach (string n in new[] { "GeoReference", "GridOrigin", "LastActiveGeoReference" }) {
                // Each of these elements is optional. When present, it must contain only an Origin
                // with X, Y and Z all zero.
                XmlElement g = One(root, n, false); if (g != null && (Children(g).Count != 1 || !Same(Vector(One(g, "Origin", true), "XYZ"), new[] { 0.0, 0.0, 0.0 }))) throw Error("尚不支持地理参考或非零网格原点。");
            }
            // GetElementsByTagName searches at any depth, so these containers must be empty and
            // have no attributes wherever they occur.
            foreach (string n in new[] { "Measurements", "ViewStates", "ViewStates25D", "RegionArray", "AllSpatialFilters" }) foreach (XmlElement e in root.GetElementsByTagName(n)) if (Children(e).Count != 0 || e.Attributes.Count != 0) throw Error("尚不支持活动区域、视图或过滤器。");
            // A missing Visible attribute reads as an empty string and is rejected too.
            foreach (XmlElement box in root.GetElementsByTagName("LimitBox")) if (box.GetAttribute("Visible") != "0") throw Error("尚不支持活动裁剪框。");
            XmlElement nodes = One(root, "Nodes", true); if (nodes.Attributes.Count != 0 || Children(nodes).Count == 0) throw Error("扫描索引为空或无效。");
            // paths is compared case-insensitively, so two nodes naming the same file in different
            // letter case are still caught as duplicates.
            var scans = new List<Scan>(); var byId = new Dictionary<string, Scan>(StringComparer.OrdinalIgnoreCase); var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string directory = Path.GetDirectoryName(path);
            foreach (XmlElement node in Children(nodes)) {
                token.ThrowIfCancellationRequested();
                foreach (XmlElement child in Children(node)) One(node, child.Name, true);
                if (node.Name != "VoxelTreeRunTime" || node.Attributes.Count != 1 || !node.HasAttribute("Id")) throw Error("未知扫描结构。");
                // Translation, Rotation and Scale are required, and Vector throws when any of them
                // is missing.
                Scan s = new Scan { Id = Uuid(node.GetAttribute("Id")), Translation = Vector(One(node, "Translation", true), "xyz"), Rotation = Vector(One(node, "Rotation", true), "xyz"), Scale = Vector(One(node, "Scale", true), "xyz") };
                if (byId.ContainsKey(s.Id)) throw Error("扫描 ID 重复。");
                // Group must be empty, and IsLidarData, RangeImageWidth and RangeImageHeight must
                // each be exactly "0".
                if (Value(node, "Group", true) != "" || Value(node, "IsLidarData", true) != "0" || Value(node, "RangeImageWidth", true) != "0" || Value(node, "RangeImageHeight", true) != "0") throw Error("尚不支持真实分组或结构化扫描。");
                double z = s.Rotation[2];
                if (s.Rotation[0] < -360 || s.Rotation[0] > 360 || s.Rotation[1] < -360 || s.Rotation[1] > 360 || z < -360 || z > 360) throw Error("尚不支持超出验证范围的欧拉角。");
                if (s.Scale[0] <= 0.0 || s.Scale[0] != s.Scale[1] || s.Scale[0] != s.Scale[2]) throw Error("尚不支持非均匀或非正比例。");
                // Cardinal angles get exact values so that no rounding error enters. 90 gives (Cos
                // 0, Sin 1); -90 and 270 give (0, -1); ±180 gives (-1, 0). Other angles are
                // reduced modulo 360 with their sign kept, so 45 gives about 0.7071 for both.
                if (z == 0.0 || z == 90.0 || z == -90.0 || z == 270.0) { s.Cos = z == 0.0 ? 1 : 0; s.Sin = z == 0.0 ? 0 : (z == 90.0 ? 1 : -1); }
                else if (z == 180.0 || z == -180.0) { s.Cos = -1; s.Sin = 0; }
                else { double radians = (z % 360.0) * Math.PI / 180.0; s.Cos = Math.Cos(radians); s.Sin = Math.Sin(radians); }
                // Builds Rz·Ry·Rx, so a point is turned about X first, then Y, then Z. The Z terms
                // reuse the Cos and Sin computed just above.
                if (s.Rotation[0] != 0 || s.Rotation[1] != 0) {
                    double ax = s.Rotation[0] * Math.PI / 180.0; double ay = s.Rotation[1] * Math.PI / 180.0;
                    double cx = Math.Cos(ax), sx = Math.Sin(ax), cy = Math.Cos(ay), sy = Math.Sin(ay);
                    s.Matrix = new[,] { { s.Cos * cy, s.Cos * sy * sx - s.Sin * cx, s.Cos * sy * cx + s.Sin * sx }, { s.Sin * cy, s.Sin * sy * sx + s.Cos * cx, s.Sin * sy * cx - s.Cos * sx }, { -sy, cy * sx, cy * cx } };
                }
                s.Path = ScanPath(directory, Value(node, "RelativePath", false), Value(node, "Path", false));
                if (!paths.Add(s.Path)) throw Error("扫描路径重复。");
                // The count must be one or more ASCII digits, with no sign, space or decimal
                // point.
                string count = Value(node, "NumPoints", true);
                if (count.Length == 0) throw Error("缓存点数字段无效。");
                foreach (char c in count) if (c < '0' || c > '9') throw Error("缓存点数字段无效。");
                byId.Add(s.Id, s); scans.Add(s);
            }
            XmlElement modernProject = One(root, "Project", false);
            // The cross-checks against Project run only when the element is present.
            if (modernProject != null) CheckModern(modernProject, scans, byId, directory, token);
            return scans;
        }
        /// <summary>
        /// Each ShotInfo must point through PCPid at a distinct scan from Nodes and have a unique
        /// id. Its raw scan path must resolve to that scan's file, and an optional cache path must
        /// be the same relative path with a .rcc extension. Any tform must agree with the scan's
        /// transform. GroupInfo leaves are then matched to shot ids.
        /// </summary>
        private static void CheckModern(XmlElement modern, List<Scan> scans, Dictionary<string, Scan> byId, string directory, CancellationToken token) {
            if (modern.GetAttribute("ver") != "1.0.0") throw Error("未知现代项目版本。");
            var seen = new Dictionary<string, Scan>(StringComparer.OrdinalIgnoreCase); var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement shot in Children(modern)) if (shot.Name == "ShotInfo") {
                token.ThrowIfCancellationRequested();
                string pcp = Uuid(shot.GetAttribute("PCPid")), id = Uuid(shot.GetAttribute("id"));
                // used makes each PCPid appear once. seen keeps shot ids unique and maps each id
                // to its scan for the GroupInfo lookup below.
                Scan exact; if (!byId.TryGetValue(pcp, out exact) || !used.Add(pcp) || seen.ContainsKey(id)) throw Error("现代与有效扫描身份不一致。"); seen.Add(id, exact);
                if (!string.Equals(ScanPath(directory, shot.GetAttribute("relativeRawScanPath"), shot.GetAttribute("rawScanPath")), exact.Path, StringComparison.OrdinalIgnoreCase)) throw Error("现代与有效扫描路径不一致。");
                string cache = shot.GetAttribute("relativePath");
                if (cache.Length != 0) {
                    string rel = Relative(cache);
                    // Example: relativeRawScanPath "scans/a.rcs" with relativePath "scans/a.rcc"
                    // passes, while "cache/a.rcc" fails. A cache reference also needs
                    // relativeRawScanPath to be present, because Relative rejects an empty value.
                    if (!string.Equals(Path.GetExtension(rel), ".rcc", StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.ChangeExtension(rel, ".rcs"), Relative(shot.GetAttribute("relativeRawScanPath")), StringComparison.OrdinalIgnoreCase)) throw Error("现代缓存相对引用无效。");
                }
                XmlElement tf = One(shot, "tform", false); if (tf != null) CheckModernTransform(tf, exact);
                // These settings are searched at any depth under the shot. unitScale must parse to
                // exactly 1, and upDirection must be "Z".
                foreach (XmlElement text in shot.GetElementsByTagName("ScanImportTextSettings")) if (Number(text.GetAttribute("unitScale")) != 1) throw Error("尚不支持导入单位缩放。");
                foreach (XmlElement advanced in shot.GetElementsByTagName("ScanImportAdvancedSettings")) if (advanced.GetAttribute("upDirection") != "Z") throw Error("尚不支持其它导入上方向。");
            }
            // Distinct PCPids plus equal counts mean every scan in Nodes has exactly one ShotInfo.
            if (seen.Count != scans.Count) throw Error("现代与有效扫描数量不一致。");
            var leaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each top-level GroupInfo must have no tform and exactly one nested GroupInfo with no
            // further nesting. That nested id must be a ShotInfo id, and its required tform must
            // match the scan.
            foreach (XmlElement nodeInfo in Children(modern)) {
                if (nodeInfo.Name != "GroupInfo") continue;
                if (One(nodeInfo, "tform", false) != null) throw Error("尚不支持真实层级分组变换。");
                XmlElement info = One(nodeInfo, "GroupInfo", true);
                if (One(info, "GroupInfo", false) != null) throw Error("尚不支持真实分组层级。");
                string id = Uuid(info.GetAttribute("id")); Scan s; if (!seen.TryGetValue(id, out s) || !leaves.Add(id)) throw Error("分组叶节点身份无效或重复。");
                CheckModernTransform(One(info, "tform", true), s);
            }
            // Either no leaves are given or there is exactly one per shot.
            if (leaves.Count != 0 && leaves.Count != seen.Count) throw Error("现代变换元数据不完整。");
        }
        /// <summary>
        /// T must equal the scan translation exactly, and S must be positive and uniform. R is
        /// compared entry by entry with the scan's rotation within 1e-12.
        /// </summary>
        private static void CheckModernTransform(XmlElement tf, Scan scan) {
            XmlElement t = One(tf, "T", false), s = One(tf, "S", false), r = One(tf, "R", false);
            if (t != null && !Same(Vector(t, "xyz"), scan.Translation)) throw Error("现代与有效平移不一致。");
            if (s != null) { double[] scale = Vector(s, "xyz"); if (scale[0] <= 0 || scale[0] != scale[1] || scale[0] != scale[2]) throw Error("现代比例无效。"); }
            if (r != null) {
                // Without a Matrix, the Z-only rotation [[Cos, -Sin, 0], [Sin, Cos, 0], [0, 0, 1]]
                // is built, matching the 2D formula in Read.
                double[,] m = scan.Matrix; if (m == null) { m = new double[3, 3]; m[0, 0] = scan.Cos; m[0, 1] = -scan.Sin; m[1, 0] = scan.Sin; m[1, 1] = scan.Cos; m[2, 2] = 1; }
                // Attribute names run row by column, so row 0, column 1 reads "xy". A missing
                // entry defaults to its identity value.
                for (int row = 0; row < 3; row++) for (int col = 0; col < 3; col++) { double v = r.HasAttribute("xyz"[row].ToString() + "xyz"[col]) ? Number(r.GetAttribute("xyz"[row].ToString() + "xyz"[col])) : (row == col ? 1 : 0); if (Math.Abs(v - m[row, col]) > 1e-12) throw Error("现代与有效旋转不一致。"); }
            }
        }

        /// <summary>
        /// The central directory is read by hand, then the same stream is opened with ZipArchive,
        /// leaving the stream open, and the entries are compared pairwise by index. Only
        /// directories, one root-level .xml and image files are allowed. Every entry is
        /// decompressed in full to check its length and CRC-32, and only the XML bytes are kept.
        /// </summary>
        private static XmlElement ReadXml(string path, CancellationToken token) {
            byte[] index = null;
            using (FileStream input = Lock(path)) {
                List<CentralEntry> central = ReadCentral(input);
                // ReadCentral leaves the position at the end of the central directory, so it is
                // reset here for ZipArchive.
                input.Position = 0;
                using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read, true)) {
                    if (archive.Entries.Count != central.Count) throw Error("ZIP 索引数量不一致。");
                    HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    long expanded = 0; int rootXml = 0;
                    byte[] buffer = new byte[65536];
                    for (int i = 0; i < archive.Entries.Count; i++) {
                        token.ThrowIfCancellationRequested();
                        ZipArchiveEntry entry = archive.Entries[i]; CentralEntry record = central[i]; string full = entry.FullName;
                        bool directory = full.EndsWith("/", StringComparison.Ordinal);
                        // Called only for its checks. A directory's trailing slash is trimmed
                        // first, because the empty final segment would otherwise be rejected.
                        Relative(directory ? full.TrimEnd('/') : full);
                        string normal = full.Replace('\\', '/');
                        // Names are compared after turning backslashes into slashes,
                        // case-insensitively, so entries that differ only in separator or case
                        // count as duplicates.
                        if (!names.Add(normal) || full != record.Name || entry.Length != record.Expanded || entry.CompressedLength != record.Compressed) throw Error("ZIP 名称或大小索引重复/混淆。");
                        expanded = checked(expanded + entry.Length); if (expanded > MaxExpanded) throw Error("ZIP 解压量超过当前上限。");
                        bool isXml = string.Equals(Path.GetExtension(full), ".xml", StringComparison.OrdinalIgnoreCase);
                        if (isXml) {
                            rootXml++;
                            // The XML must be the only .xml entry, sit at the archive root and
                            // stay within MaxXml.
                            if (rootXml != 1 || full.IndexOf('/') >= 0 || full.IndexOf('\\') >= 0 || entry.Length > MaxXml) throw Error("必须只有一个受限大小的根 XML 索引。");
                        } else if (!directory) {
                            string ext = Path.GetExtension(full).ToLowerInvariant();
                            if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".bmp") throw Error("ZIP 包含未知资产。");
                        }
                        using (Stream body = entry.Open())
                        using (MemoryStream captured = isXml ? new MemoryStream() : null) {
                            long actual = 0; uint crc = uint.MaxValue;
                            while (true) {
                                token.ThrowIfCancellationRequested();
                                int count = body.Read(buffer, 0, buffer.Length);
                                if (count == 0) break;
                                // Stops as soon as the stream produces more bytes than the
                                // declared length, without reading the rest.
                                actual = checked(actual + count); if (actual > entry.Length || (isXml && actual > MaxXml)) throw Error("ZIP 实际解压量超限。");
                                crc = Crc(crc, buffer, count); if (captured != null) captured.Write(buffer, 0, count);
                            }
                            if (actual != entry.Length || (crc ^ uint.MaxValue) != record.Crc) throw Error("ZIP 内容长度或 CRC 损坏。");
                            if (captured != null) index = captured.ToArray();
                        }
                    }
                    if (rootXml != 1 || index == null) throw Error("缺少唯一根 XML 索引。");
                }
            }
            // Any zero byte rejects the index. UTF-16 and UTF-32 text contains zero bytes even for
            // ASCII characters.
            foreach (byte b in index) if (b == 0) throw Error("尚不支持 UTF16/32 索引。");
            // DTDs are prohibited and no resolver is set, so no external content is fetched.
            // Entity expansion is limited to zero characters.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxXml, MaxCharactersFromEntities = 0 };
            XmlDocument document = new XmlDocument { XmlResolver = null };
            using (MemoryStream data = new MemoryStream(index, false)) using (XmlReader reader = XmlReader.Create(data, settings)) document.Load(reader);
            token.ThrowIfCancellationRequested();
            return document.DocumentElement;
        }
        /// <summary>
        /// Searches backward through the last bytes of the file for the end-of-central-directory
        /// record. 65557 is the 22-byte record plus a comment of up to 65535 bytes. The method
        /// requires a single disk, between 1 and 2048 entries, no ZIP64 markers, and a central
        /// directory that ends exactly where that record begins.
        /// </summary>
        private static List<CentralEntry> ReadCentral(FileStream stream) {
            if (stream.Length < 22) throw Error("RCP ZIP 不完整。");
            int searchLength = (int)Math.Min(stream.Length, 65557);
            stream.Position = stream.Length - searchLength; byte[] tail = new byte[searchLength]; ReadExactly(stream, tail, searchLength);
            int eocd = -1;
            // A match also needs its comment length (offset 20) to reach exactly to the end of the
            // file. With no comment, the record sits at searchLength - 22.
            for (int i = searchLength - 22; i >= 0; i--) if (U32(tail, i) == 0x06054B50 && i + 22 + U16(tail, i + 20) == searchLength) { eocd = i; break; }
            if (eocd < 0 || U16(tail, eocd + 4) != 0 || U16(tail, eocd + 6) != 0 || U16(tail, eocd + 8) != U16(tail, eocd + 10)) throw Error("未知或多卷 ZIP。");
            int entries = U16(tail, eocd + 10); uint size = U32(tail, eocd + 12), offset = U32(tail, eocd + 16);
            long eocdOffset = stream.Length - searchLength + eocd;
            if (entries < 1 || entries > 2048 || offset == uint.MaxValue || size == uint.MaxValue || (long)offset + size != eocdOffset) throw Error("ZIP 索引数量/范围超限或尚不支持 ZIP64。");
            stream.Position = offset; var result = new List<CentralEntry>();
            for (int i = 0; i < entries; i++) {
                byte[] header = new byte[46]; ReadExactly(stream, header, header.Length);
                int flags = U16(header, 8), method = U16(header, 10), nameLength = U16(header, 28), extraLength = U16(header, 30), commentLength = U16(header, 32);
                // Rejects a wrong header signature, the encryption flag (bit 0), methods other
                // than stored (0) or deflate (8), a nonzero start disk, a Unix symlink mode in the
                // high external attribute bits, and ZIP64 size markers.
                if (U32(header, 0) != 0x02014B50 || (flags & 1) != 0 || (method != 0 && method != 8) || U16(header, 34) != 0 || ((U32(header, 38) >> 16) & 0xF000) == 0xA000 || U32(header, 20) == uint.MaxValue || U32(header, 24) == uint.MaxValue) throw Error("ZIP 加密、符号链接或未知压缩索引。");
                if (stream.Position + nameLength + extraLength + commentLength > eocdOffset) throw Error("ZIP 条目超出索引范围。");
                byte[] name = new byte[nameLength]; ReadExactly(stream, name, nameLength);
                // Flag bit 11 marks UTF-8 names, and without it only ASCII names are accepted. The
                // decoder throws on malformed UTF-8.
                if ((flags & 0x0800) == 0) for (int b = 0; b < name.Length; b++) if (name[b] > 127) throw Error("尚不支持未声明编码的 ZIP 名称。");
                string entryName = new UTF8Encoding(false, true).GetString(name);
                result.Add(new CentralEntry { Name = entryName, Crc = U32(header, 16), Compressed = U32(header, 20), Expanded = U32(header, 24) });
                stream.Position = stream.Position + extraLength + commentLength;
            }
            if (stream.Position != eocdOffset) throw Error("ZIP 索引尾部不一致。"); return result;
        }
        /// <summary>
        /// Little-endian reads, as ZIP stores all of its integers.
        /// </summary>
        private static int U16(byte[] data, int offset) { return data[offset] | data[offset + 1] << 8; }
        private static uint U32(byte[] data, int offset) { return (uint)data[offset] | (uint)data[offset + 1] << 8 | (uint)data[offset + 2] << 16 | (uint)data[offset + 3] << 24; }
        /// <summary>
        /// Loops until count bytes arrive, because Stream.Read may return fewer. End of stream
        /// before that point is an error.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] data, int count) { int offset = 0; while (offset < count) { int n = stream.Read(data, offset, count - offset); if (n == 0) throw Error("ZIP 意外结束。"); offset += n; } }
        private static readonly uint[] CrcTable = CreateCrcTable();
        /// <summary>
        /// Lookup table for the reflected CRC-32 polynomial 0xEDB88320 used by ZIP.
        /// </summary>
        private static uint[] CreateCrcTable() { uint[] table = new uint[256]; for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320U ^ (c >> 1) : c >> 1; table[n] = c; } return table; }
        /// <summary>
        /// Updates one byte at a time through the table. The starting value and the final XOR are
        /// left to the caller.
        /// </summary>
        private static uint Crc(uint crc, byte[] data, int count) { for (int i = 0; i < count; i++) crc = CrcTable[(crc ^ data[i]) & 255] ^ (crc >> 8); return crc; }

        /// <summary>
        /// Depth-first walk over every element, stopping after 50000 elements. Each element's name
        /// must be a key in Rules, with no namespace. Every attribute must be allowed for that
        /// element, and every child name must be allowed under its parent. Children also rejects
        /// stray non-whitespace text at each level.
        /// </summary>
        private static void CheckStructure(XmlElement root, CancellationToken token) { if (root == null) throw Error("XML 为空。"); var stack = new Stack<XmlElement>(); stack.Push(root); int count = 0; while (stack.Count != 0) { token.ThrowIfCancellationRequested(); XmlElement e = stack.Pop(); Rule r; if (++count > 50000 || !Rules.TryGetValue(e.Name, out r) || e.NamespaceURI.Length != 0) throw Error("未知命名空间、结构或元素数量超限。"); foreach (XmlAttribute a in e.Attributes) if (!r.Attributes.Contains(a.Name) || a.NamespaceURI.Length != 0) throw Error("未知 XML 属性：" + a.Name); foreach (XmlElement child in Children(e)) { if (!r.Children.Contains(child.Name)) throw Error("未知 XML 字段位置：" + child.Name); stack.Push(child); } } }
        /// <summary>
        /// Splitting on both CR and LF with RemoveEmptyEntries treats each CRLF line as one line.
        /// Both sets compare names by exact ordinal match.
        /// </summary>
        private static Dictionary<string, Rule> CreateRules() { var map = new Dictionary<string, Rule>(StringComparer.Ordinal); foreach (string line in Schema.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) { string[] p = line.Split('|'); map.Add(p[0], new Rule { Children = new HashSet<string>(p[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal), Attributes = new HashSet<string>(p[2].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal) }); } return map; }
    }
}
