/*
 * Converts one or more point-cloud files into VPC or Quavotia (.az) archives, with one job per
 * output. Run validates and copies the request and plans jobs with their output names. It then
 * calls Convert for each job in turn, collecting outputs, per-job failures and de-duplicated
 * warnings, and maps every stage report onto one overall percentage weighted by input size.
 * Convert holds the inputs open, optionally runs a counting pass and the external-memory filter,
 * and streams points from ReadInputsAndDependencies, ReadVpc17 or a raw E57 spool into a writer.
 * The writer targets a temporary file in a private work folder; Convert re-verifies the point
 * count and only then moves the file into place. A single VPC or AZ input bound for AZ output
 * takes ConvertVerbatim instead, which carries existing node records over without rebuilding the
 * spatial hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Elrivia.PointCloud.Core;
using Elrivia.PointCloud.VpcFormat;

namespace Elrivia.PointCloud.Conversion
{
    public static class ConversionEngine
    {
        /// <summary>
        /// 0.000112 m is 0.112 mm, the same per-axis bound quoted in the warning ReadVpc17 emits
        /// when a VPC is rebuilt.
        /// </summary>
        public const double MaximumAxisErrorMetres = 0.000112;

        /// <summary>
        /// Validation and planning errors throw before any job starts. After that, a cancelled
        /// token or an OperationCanceledException stops the loop and sets Cancelled. Any other
        /// exception is recorded as a failure for that job, and the next job still runs. progress
        /// may be null.
        /// </summary>
        public static ConversionResult Run(ConversionRequest request, CancellationToken token, Action<ConversionProgress> progress = null)
        {
            var options = Validate(request);
            var jobs = PlanJobs(options);
            // Each job weighs its total input bytes, or 1 when any input is .rcp. Example: jobs of
            // 300 and 100 bytes give allWeight 400, and halfway through the second job's stage
            // share the overall figure is 100*(300+100*0.5)/400 = 87.5.
            var jobWeights = new double[jobs.Count];
            double allWeight = 0, completedWeight = 0, maximumPercent = 0;
            bool rcpInputs = AreRcpInputs(options.InputPaths);
            for (int i = 0; i < jobs.Count; i++)
            {
                jobWeights[i] = rcpInputs ? 1.0 : FileWeight(jobs[i].Inputs);
                allWeight += jobWeights[i];
            }
            var result = new ConversionResult();
            // Warnings go through a wrapper installed on the validated copy. Blank and repeated
            // messages are dropped using ordinal comparison, and new ones are stored in
            // result.Warnings and forwarded to the caller's own callback. Each text therefore
            // appears once per Run even when several jobs raise it.
            var warnings = new HashSet<string>(StringComparer.Ordinal);
            Action<string> originalWarning = options.Warning;
            options.Warning = delegate(string message)
            {
                if (string.IsNullOrWhiteSpace(message) || !warnings.Add(message)) return;
                result.Warnings.Add(message);
                if (originalWarning != null) originalWarning(message);
            };
            for (int index = 0; index < jobs.Count; index++)
            {
                // Cancellation is checked before each job, so outputs of jobs that already
                // finished stay in the result.
                if (token.IsCancellationRequested) { result.Cancelled = true; break; }
                var job = jobs[index];
                try
                {
                    var output = Convert(
                        job,
                        options,
                        token,
                        delegate(string stage, string file, long count, long total, double fraction)
                        {
                        // The overall percent combines finished job weight with this job's
                        // position inside its stage band. It is capped at 99 and only ever raised,
                        // so a stage that maps to a smaller value never moves the figure
                        // backwards. CompletedFiles is the number of jobs before this one.
                        double percent = 100.0 * (completedWeight + jobWeights[index] * StageFraction(stage, fraction, options)) / allWeight;
                        maximumPercent = Math.Max(maximumPercent, Math.Min(99.0, percent));
                        if (progress != null) progress(new ConversionProgress
                        {
                            Stage = stage,
                            CurrentFile = file,
                            Points = count,
                            TotalPoints = total,
                            CompletedFiles = index,
                            TotalFiles = jobs.Count,
                            OverallPercent = maximumPercent,
                            OverallIsEstimated = true
                        });
                        });
                    result.Outputs.Add(output);
                }
                catch (OperationCanceledException)
                {
                    result.Cancelled = true;
                    break;
                }
                catch (Exception ex)
                {
                    // The failure names every input of the job, joined with a full-width
                    // semicolon, and the loop moves on to the next job.
                    result.Failures.Add(new ConversionFailure
                    {
                        InputPath = string.Join("；", job.Inputs),
                        ErrorMessage = ex.Message
                    });
                }
                // Weight is added after a failure as well, so later jobs start from the right
                // baseline.
                completedWeight += jobWeights[index];
            }
            return result;
        }

        /// <summary>
        /// Checks the request in a fixed order and returns a normalised copy, so the wrapped
        /// Warning and the full paths set later never touch the caller's object. Each rule throws
        /// ArgumentException carrying a user-facing message.
        /// </summary>
        private static ConversionRequest Validate(ConversionRequest source)
        {
            if (source == null) throw new ArgumentNullException("request");
            if (source.InputPaths == null || source.InputPaths.Length == 0)
                throw new ArgumentException("请先添加待转换文件。");
            // The product is checked too, because two finite positive values can still overflow to
            // infinity or underflow to 0, as with 1e200 * 1e200.
            if (!FiniteAndPositive(source.SourceUnitMetres) || !FiniteAndPositive(source.Multiplier) ||
                !FiniteAndPositive(source.SourceUnitMetres * source.Multiplier))
                throw new ArgumentException("源单位和输入倍率必须是有限的正数，且乘积不能溢出或下溢。");
            if (!Enum.IsDefined(typeof(ConversionAsciiLayout), source.AsciiLayout))
                throw new ArgumentException("请选择有效的 ASCII 列顺序。");
            if (!Enum.IsDefined(typeof(ConversionOutputFormat), source.OutputFormat))
                throw new ArgumentException("请选择有效的输出格式。");
            if (!Enum.IsDefined(typeof(ConversionLasRange), source.LasColorRange) ||
                !Enum.IsDefined(typeof(ConversionLasRange), source.LasIntensityRange))
                throw new ArgumentException("请选择有效的 LAS 颜色和强度范围。");
            if (!FiniteNonNegative(source.SpacingMetres) || !FiniteNonNegative(source.NoiseRadiusMetres))
                throw new ArgumentException("过滤点距和孤点半径必须是有限的非负数，0表示关闭。");
            // EPSG codes go together: both 0 turns reprojection off, one 0 with the other set is
            // rejected, and negative codes are refused.
            if (source.SourceEpsg < 0 || source.TargetEpsg < 0 ||
                (source.SourceEpsg == 0) != (source.TargetEpsg == 0))
                throw new ArgumentException("坐标转换必须同时填写有效的源EPSG和目标EPSG；两者均为0才表示关闭。");
            if (!Enum.IsDefined(typeof(ConversionCoordinateOrder), source.CoordinateOrder))
                throw new ArgumentException("请选择有效的坐标轴顺序。");
            if (source.ApplyEgm96OrthometricHeight && source.SourceEpsg == 0)
                throw new ArgumentException("EGM96改正需要明确的源和目标EPSG。");
            if (source.SourceEpsg != 0 && string.IsNullOrWhiteSpace(source.ProjDataDirectory))
                throw new ArgumentException("坐标转换依赖数据目录未提供。");
            if (string.IsNullOrWhiteSpace(source.OutputDirectory))
                throw new ArgumentException("请选择输出文件夹。");
            // InputPaths is cloned so that the normalisation below rewrites only the copy.
            // ProjDataDirectory is resolved only when reprojection is on, because it may be blank
            // otherwise and Path.GetFullPath would throw on it.
            var request = new ConversionRequest
            {
                InputPaths = (string[])source.InputPaths.Clone(),
                OutputDirectory = Path.GetFullPath(source.OutputDirectory),
                Combine = source.Combine,
                OutputFormat = source.OutputFormat,
                CombinedName = source.CombinedName,
                SourceUnitMetres = source.SourceUnitMetres,
                Multiplier = source.Multiplier,
                AsciiLayout = source.AsciiLayout,
                E57NativeLibraryPath = source.E57NativeLibraryPath,
                AllowAttributeReduction = source.AllowAttributeReduction,
                Warning = source.Warning,
                SpacingMetres = source.SpacingMetres,
                NoiseRadiusMetres = source.NoiseRadiusMetres,
                KeepSourceFileNames = source.KeepSourceFileNames,
                AutoRenameExistingOutputs = source.AutoRenameExistingOutputs,
                KeepPtxZeroCoordinates = source.KeepPtxZeroCoordinates,
                LasColorRange = source.LasColorRange,
                LasIntensityRange = source.LasIntensityRange,
                SourceEpsg = source.SourceEpsg,
                TargetEpsg = source.TargetEpsg,
                CoordinateOrder = source.CoordinateOrder,
                ApplyEgm96OrthometricHeight = source.ApplyEgm96OrthometricHeight,
                ProjDataDirectory = source.SourceEpsg == 0 ? null : Path.GetFullPath(source.ProjDataDirectory),
            };
            // Duplicates are detected after conversion to full paths, ignoring case, so two
            // spellings of the same file in one folder count as one and are rejected.
            var inputSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < request.InputPaths.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(request.InputPaths[i]))
                    throw new ArgumentException("源文件路径为空。");
                request.InputPaths[i] = Path.GetFullPath(request.InputPaths[i]);
                if (!inputSeen.Add(request.InputPaths[i]))
                    throw new ArgumentException("待转换列表包含重复文件：" + request.InputPaths[i]);
                // A VPC or AZ input allows only a pass-through conversion. Any combining, scaling,
                // filtering, reprojection or EGM96 setting fails the whole request, even if the
                // other inputs are raw point clouds.
                if (IsVpcFamily(request.InputPaths[i]) && (request.Combine || request.SourceUnitMetres != 1 ||
                    request.Multiplier != 1 || request.SpacingMetres != 0 || request.NoiseRadiusMetres != 0 ||
                    request.SourceEpsg != 0 || request.TargetEpsg != 0 || request.ApplyEgm96OrthometricHeight))
                    throw new ArgumentException("VPC/AZ 转换请保持单位与倍率为1，并关闭合并、过滤和坐标变换。其他处理请使用原始点云输入。");
            }
            return request;
        }

        /// <summary>
        /// Turns the inputs into jobs with final output paths before any conversion starts, so
        /// naming errors stop the whole Run early. The output extension is .az for Quavotia and
        /// .vpc otherwise.
        /// </summary>
        private static List<Job> PlanJobs(ConversionRequest request)
        {
            var result = new List<Job>();
            string extension = request.OutputFormat == ConversionOutputFormat.Quavotia ? ".az" : ".vpc";
            if (request.Combine)
            {
                // Combining puts every input into a single job named by CombinedName, and
                // OutputPath rejects a blank name.
                result.Add(new Job { Inputs = request.InputPaths, Output = OutputPath(request.OutputDirectory, request.CombinedName, extension) });
            }
            else
            {
                if (!request.KeepSourceFileNames && string.IsNullOrWhiteSpace(request.CombinedName))
                    throw new ArgumentException("请输入编号输出的名称前缀。");
                string basePrefix = request.CombinedName;
                // With numbered names a trailing extension on the prefix is removed, so "scan.vpc"
                // yields "scan-001.vpc" rather than "scan.vpc-001.vpc". A prefix that was only the
                // extension is then empty and rejected.
                if (!request.KeepSourceFileNames && basePrefix.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    basePrefix = basePrefix.Substring(0, basePrefix.Length - extension.Length);
                if (!request.KeepSourceFileNames && string.IsNullOrWhiteSpace(basePrefix))
                    throw new ArgumentException("编号输出的名称前缀不能为空。");
                for (int i = 0; i < request.InputPaths.Length; i++)
                {
                    string input = request.InputPaths[i];
                    // Numbers are 1-based and padded to three digits, so the first input becomes
                    // prefix-001 and the twelfth prefix-012. Past 999 they simply grow wider.
                    string stem = request.KeepSourceFileNames
                        ? Path.GetFileNameWithoutExtension(input)
                        : basePrefix + "-" + (i + 1).ToString("D3", CultureInfo.InvariantCulture);
                    result.Add(new Job { Inputs = new string[] { input }, Output = OutputPath(request.OutputDirectory, stem, extension) });
                }
            }
            var outputSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Job job in result)
            {
                // With auto-rename, a path already taken by an earlier job, a file or a folder
                // gets " (2)", " (3)" and so on after its original stem, so "site.vpc" becomes
                // "site (2).vpc". After 100000 tries it gives up with IOException.
                if (request.AutoRenameExistingOutputs)
                {
                    string directory = Path.GetDirectoryName(job.Output);
                    string stem = Path.GetFileNameWithoutExtension(job.Output);
                    int number = 2;
                    while (outputSeen.Contains(job.Output) || File.Exists(job.Output) || Directory.Exists(job.Output))
                    {
                        if (number > 100000) throw new IOException("同名输出过多，请更换输出目录。");
                        job.Output = Path.Combine(directory, stem + " (" + (number++).ToString(CultureInfo.InvariantCulture) + ")" + extension);
                    }
                }
                // With auto-rename on, the loop above has already avoided every earlier output, so
                // this throw fires only with auto-rename off. An example is KeepSourceFileNames
                // with two same-named inputs from different folders. Files already on disk are
                // refused later in Convert.
                if (!outputSeen.Add(job.Output))
                    throw new ArgumentException("多个源文件会生成同名输出，请分批转换或选择合并：" + job.Output);
            }
            return result;
        }

        /// <summary>
        /// Accepts a bare file name only. Characters from Path.GetInvalidFileNameChars, leading or
        /// trailing spaces, a trailing dot, "." and ".." are rejected before the name is joined to
        /// directory.
        /// </summary>
        private static string OutputPath(string directory, string name, string extension)
        {
            if (string.IsNullOrWhiteSpace(name) || name != name.Trim() ||
                name.EndsWith(".", StringComparison.Ordinal) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == "..")
                throw new ArgumentException("输出名称不能包含路径、非法字符或首尾空格。");
            // Windows device names are matched on the part before the first dot, ignoring case.
            // "con.vpc", "Con.data.vpc" and "LPT3" are refused, while "COM0" and "CONSOLE" pass.
            string deviceName = Path.GetFileNameWithoutExtension(name).Split('.')[0].ToUpperInvariant();
            if (deviceName == "CON" || deviceName == "PRN" || deviceName == "AUX" || deviceName == "NUL" ||
                (deviceName.Length == 4 && (deviceName.StartsWith("COM", StringComparison.Ordinal) ||
                deviceName.StartsWith("LPT", StringComparison.Ordinal)) && deviceName[3] >= '1' && deviceName[3] <= '9'))
                throw new ArgumentException("不能使用 Windows 保留文件名：" + name);
            // The extension is added only when the name does not already end with it, ignoring
            // case, so "A.VPC" is kept as given.
            return Path.Combine(directory, name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? name : name + extension);
        }

        /// <summary>
        /// Produces one published output for a job or throws. job.Output is written only by the
        /// final File.Move. Streams, the filter store, the temporary file and the work folder are
        /// released in finally whatever the outcome.
        /// </summary>
        private static ConversionOutput Convert(Job job, ConversionRequest request, CancellationToken token, Action<string, string, long, long, double> progress)
        {
            var handles = new List<FileStream>();
            string work = null;
            string temporary = null;
            ConversionFilteredPoints filtered = null;
            bool workCreated = false;
            try
            {
                token.ThrowIfCancellationRequested();
                // Checked again here because a file may have appeared since planning, and outputs
                // are never overwritten.
                if (File.Exists(job.Output) || Directory.Exists(job.Output)) throw new IOException("输出已存在，未覆盖：" + job.Output);
                foreach (string input in job.Inputs)
                {
                    token.ThrowIfCancellationRequested();
                    // Inputs are opened with FileShare.Read and held until the job ends. Other
                    // processes can still read them but cannot open them for writing while they
                    // are read, possibly more than once.
                    handles.Add(new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read));
                }
                var opened = new HashSet<string>(job.Inputs, StringComparer.OrdinalIgnoreCase);
                foreach (string input in job.Inputs)
                {
                    // Files an .rcp project depends on are held the same way. The set skips any
                    // path already held, compared ignoring case.
                    if (string.Equals(Path.GetExtension(input), ".rcp", StringComparison.OrdinalIgnoreCase))
                        foreach (string dependency in ConversionRcpReader.Dependencies(input, token))
                        {
                            token.ThrowIfCancellationRequested();
                            if (opened.Add(dependency))
                                handles.Add(new FileStream(dependency, FileMode.Open, FileAccess.Read, FileShare.Read));
                        }
                }
                // Reprojection data is held too. proj.db is required and its absence throws here,
                // proj.ini is held only if present, and the EGM96 grid only when the height
                // correction is requested.
                if (request.SourceEpsg != 0)
                {
                    handles.Add(new FileStream(Path.Combine(request.ProjDataDirectory, "proj.db"), FileMode.Open, FileAccess.Read, FileShare.Read));
                    string projIni = Path.Combine(request.ProjDataDirectory, "proj.ini");
                    if (File.Exists(projIni)) handles.Add(new FileStream(projIni, FileMode.Open, FileAccess.Read, FileShare.Read));
                    if (request.ApplyEgm96OrthometricHeight)
                        handles.Add(new FileStream(Path.Combine(request.ProjDataDirectory, "us_nga_egm96_15.tif"), FileMode.Open, FileAccess.Read, FileShare.Read));
                }

                // Filtering needs the point count up front for the space estimate and the filter,
                // so a first full pass reads every input just to count. Cancellation is polled
                // every 4096 points.
                bool needsMetadataScan = request.SpacingMetres > 0 || request.NoiseRadiusMetres > 0;
                long inputCount = 0;
                if (needsMetadataScan)
                {
                    foreach (var point in ReadInputsAndDependencies(
                        job.Inputs,
                        request,
                        token,
                        delegate(string path, long n, double f) { progress("检查源数据", path, n, 0, f); }))
                    {
                        inputCount = checked(inputCount + 1);
                        if ((inputCount & 4095) == 0) token.ThrowIfCancellationRequested();
                    }
                    // An input set without valid points fails here, before any folder is created.
                    if (inputCount == 0) throw new InvalidDataException("源文件中没有可转换的有效点。");
                }

                token.ThrowIfCancellationRequested();
                Directory.CreateDirectory(request.OutputDirectory);
                // Each job works in a fresh folder inside the output directory, named with a
                // random 32-hex-digit GUID. The temporary file therefore sits beside its final
                // location.
                work = Path.Combine(request.OutputDirectory, ".elrivia-convert-" + Guid.NewGuid().ToString("N"));
                if (File.Exists(work) || Directory.Exists(work)) throw new IOException("转换工作目录已存在。");
                Directory.CreateDirectory(work);
                // workCreated is set only once the folder exists, so finally never tries to remove
                // a folder this call did not create.
                workCreated = true;
                temporary = Path.Combine(work, request.OutputFormat == ConversionOutputFormat.Quavotia ? "output.az.part" : "output.vpc.part");
                // A lone VPC or AZ input going to AZ output skips re-indexing. The cleanup in this
                // method's finally still runs for it.
                if (request.OutputFormat == ConversionOutputFormat.Quavotia && job.Inputs.Length == 1 && IsVpcFamily(job.Inputs[0]))
                    return ConvertVerbatim(job, temporary, request, token, progress);
                // allE57 is true only for AZ output when every input is an E57 file, and it is
                // only passed on to the writer.
                bool allE57 = request.OutputFormat == ConversionOutputFormat.Quavotia &&
                    Array.TrueForAll(job.Inputs, IsE57);
                long outputCount = inputCount;
                Vpc17WriteResult write;
                if (needsMetadataScan)
                {
                    // This is a second read of the same inputs, now feeding the filter, which also
                    // receives inputCount from the counting pass.
                    var source = ReadInputsAndDependencies(
                        job.Inputs,
                        request,
                        token,
                        delegate(string path, long n, double f) { progress("过滤：保存源点", path, n, inputCount, f); });
                    // The disk-space check runs before the filter starts writing into the work
                    // folder.
                    PrepareTemporaryFilter(request, inputCount, progress, job.Inputs[0]);
                    filtered = ConversionPointFilters.Prepare(source, new ConversionFilterOptions {
                        SpacingMetres = request.SpacingMetres,
                        NoiseRadiusMetres = request.NoiseRadiusMetres,
                        Warning = request.Warning
                    }, work, token, inputCount, delegate(string name, long n) { progress(name, job.Inputs[0], n, inputCount, FileFraction(n, inputCount)); });
                    // Zero surviving points is an error rather than an empty archive. Otherwise
                    // the summary warning reports the counts, so 1000 read and 640 kept reports
                    // 360 removed.
                    outputCount = filtered.Count;
                    if (outputCount == 0)
                        throw new InvalidDataException("精简过滤后没有剩余点，未生成空 VPC。请减小过滤距离或关闭过滤。");
                    request.Warning("过滤结果：原始有效点 " + inputCount + "，保留 " + outputCount + "，删除 " + (inputCount - outputCount) + "。先删除孤点，再按输入顺序保留满足最小点距的原始点。");
                    // From here points come back out of the filter's store. MonitorSource adds
                    // progress and cancellation checks, and announces index building once the last
                    // point is consumed.
                    source = filtered.ReadPoints(token);
                    progress("准备点数据", job.Inputs[0], 0, outputCount, 0);
                    source = MonitorSource(source, token, outputCount, progress, job.Inputs[0]);
                    Action<string, long, long> reportReload = delegate(string name, long n, long total) { progress(name, job.Output, n, total, FileFraction(n, total)); };
                    // Both writer calls receive the known outputCount. The AZ variant also gets
                    // allE57, while the VPC variant gets null in that position.
                    write = request.OutputFormat == ConversionOutputFormat.Quavotia
                        ? Vpc17StreamWriter.Write(temporary, Path.Combine(work, "index"), source, 1.0, outputCount, token, reportReload, allE57)
                        : Vpc17StreamWriter.Write(temporary, Path.Combine(work, "index"), source, 1.0, outputCount, token, null, reportReload);
                }
                else
                {
                    // Without filtering, E57 inputs that ConversionE57RawSource accepts go through
                    // its spool. The written point count then becomes the input count, since there
                    // was no counting pass.
                    if (ConversionE57RawSource.CanUse(job.Inputs, request))
                    {
                        var rawE57 = new ConversionE57RawSource(
                            job.Inputs,
                            request,
                            delegate(string path, long n, double f) { progress("检查源数据", path, n, 0, f); });
                        Action<string, long, long> reportReload = delegate(string name, long n, long total) { progress(name, job.Output, n, total, FileFraction(n, total)); };
                        write = Vpc17StreamWriter.Write(temporary, Path.Combine(work, "index"), rawE57.Spool, token, reportReload, request.OutputFormat == ConversionOutputFormat.Quavotia);
                        inputCount = write.PointCount;
                    }
                    else
                    {
                        // A single VPC-family input reaching this point is rebuilt through
                        // ReadVpc17; anything else goes through the generic reader.
                        IEnumerable<PointRecord> source = (job.Inputs.Length == 1 && IsVpcFamily(job.Inputs[0])) ? ReadVpc17(job.Inputs[0], Path.Combine(work, "decoded-source.vpc"), request, token, progress) : ReadInputsAndDependencies(
                            job.Inputs,
                            request,
                            token,
                            delegate(string path, long n, double f) { progress("检查源数据", path, n, 0, f); });
                        // CountSource reports the total only after the writer has enumerated the
                        // sequence to its end. If enumeration stops early, inputCount stays 0 and
                        // the check below fails the job.
                        source = CountSource(source, token, delegate(long total) { inputCount = total; });
                        Action<string, long, long> reportReload = delegate(string name, long n, long total) { progress(name, job.Output, n, total, FileFraction(n, total)); };
                        write = request.OutputFormat == ConversionOutputFormat.Quavotia
                            ? Vpc17StreamWriter.Write(temporary, Path.Combine(work, "index"), source, 1.0, token, reportReload, allE57)
                            : Vpc17StreamWriter.Write(temporary, Path.Combine(work, "index"), source, 1.0, token, reportReload);
                    }
                    outputCount = inputCount;
                    // The writer's own count must equal the counted input. A mismatch or zero
                    // points aborts before verification.
                    if (outputCount <= 0 || write.PointCount != outputCount)
                        throw new InvalidDataException("转换输出的点数核对失败，文件未发布。");
                }
                // The temporary file is reopened and checked point by point. The verifier's count,
                // the writer's count and the last reported progress value must all equal
                // outputCount before the file may be published.
                progress("逐点校验输出", job.Output, 0, outputCount, 0);
                long verified = 0;
                Vpc17WriteResult rechecked;
                if (request.OutputFormat == ConversionOutputFormat.Quavotia)
                {
                    using (var written = QuavotiaFile.Open(temporary, token, null))
                        rechecked = written.VerifyForConversion(token, delegate(long done) { verified = done; progress("逐点校验输出", job.Output, verified, outputCount, FileFraction(verified, outputCount)); }, 4);
                }
                else
                    rechecked = Vpc17ArchiveLayout.Verify(temporary, token, delegate(long done) { verified = done; progress("逐点校验输出", job.Output, verified, outputCount, FileFraction(verified, outputCount)); });
                if (rechecked.PointCount != outputCount || write.PointCount != outputCount || verified != outputCount)
                    throw new InvalidDataException("转换输出的点数核对失败，文件未发布。");
                progress("逐点校验输出", job.Output, verified, outputCount, 1);
                progress("保存输出文件", job.Output, 0, 0, 0);
                token.ThrowIfCancellationRequested();
                // Publishing is the move from the work folder to job.Output. File.Move throws
                // rather than overwriting if the target appeared in the meantime.
                File.Move(temporary, job.Output);
                return new ConversionOutput { OutputPath = job.Output, PointCount = outputCount, MaximumAxisErrorMetres = write.MaximumAxisErrorMetres };
            }
            finally
            {
                // Cleanup releases the held streams, then the filter store, then deletes the
                // temporary file if the move did not happen, then removes the work folder.
                // Directory.Delete is non-recursive here, so a folder still holding files is kept
                // and reported as a warning.
                foreach (var handle in handles) handle.Dispose();
                if (filtered != null) filtered.Dispose();
                if (temporary != null && File.Exists(temporary))
                {
                    try { File.Delete(temporary); }
                    catch (Exception ex) { request.Warning("未能清理转换暂存文件：" + temporary + "；" + ex.Message); }
                }
                if (workCreated)
                {
                    try { Directory.Delete(work, false); }
                    catch (Exception ex) { request.Warning("转换工作目录已保留：" + work + "；" + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Lazy pass-through that counts points and calls complete after the last one. The count is
        /// checked, so an overflow throws instead of wrapping. Nothing runs until the writer
        /// enumerates it.
        /// </summary>
        private static IEnumerable<PointRecord> CountSource(IEnumerable<PointRecord> records, CancellationToken token, Action<long> complete)
        {
            long count = 0;
            foreach (var record in records)
            {
                token.ThrowIfCancellationRequested();
                count = checked(count + 1);
                yield return record;
            }
            token.ThrowIfCancellationRequested();
            complete(count);
        }

        /// <summary>
        /// Lazy pass-through that reports progress every 4096 points against expected. Once the
        /// source is exhausted it reports 1.0 and then the start of index building, checking
        /// cancellation around each report.
        /// </summary>
        private static IEnumerable<PointRecord> MonitorSource(IEnumerable<PointRecord> records, CancellationToken token, long expected, Action<string, string, long, long, double> progress, string path)
        {
            long count = 0;
            foreach (var record in records)
            {
                token.ThrowIfCancellationRequested();
                yield return record;
                count++;
                if ((count & 4095) == 0) progress("准备点数据", path, count, expected, FileFraction(count, expected));
            }
            progress("准备点数据", path, count, expected, 1);
            token.ThrowIfCancellationRequested();
            progress("构建空间索引", path, 0, expected, 0);
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Converts an existing VPC or AZ archive to AZ without turning points into new
        /// coordinates. Existing quantisation is therefore kept and the added axis error is
        /// reported as 0. It writes only to temporary and publishes through the same
        /// verify-then-move sequence as Convert.
        /// </summary>
        private static ConversionOutput ConvertVerbatim(Job job, string temporary, ConversionRequest request, CancellationToken token, Action<string, string, long, long, double> progress)
        {
            // Only AZ output is accepted here; VPC output is routed to the rebuilding path in
            // Convert.
            if (request.OutputFormat != ConversionOutputFormat.Quavotia) throw new InvalidOperationException("VPC 输出必须重新构建空间层级。");
            bool quavotiaInput = IsQuavotiaFamily(job.Inputs[0]);
            long points;
            if (quavotiaInput)
            {
                // An AZ or .quavotia input is opened as such, supplies its own point count and is
                // recompressed through a staging file in the work folder.
                using (var source = QuavotiaFile.Open(job.Inputs[0], token, null))
                {
                    points = source.PointCount;
                    if (request.OutputFormat == ConversionOutputFormat.Vpc) source.ExportVpc(temporary, token, delegate(long n, long total) { progress("组装输出文件", job.Output, n, total, FileFraction(n, total)); });
                    else source.RecompressToStage(temporary, Path.Combine(Path.GetDirectoryName(temporary), "encoded-payload.tmp"), token, delegate(long n, long total) { progress("压缩点记录", job.Output, n, total, FileFraction(n, total)); });
                }
            }
            else
            {
                // A plain .vpc input is parsed just far enough to validate its layout and locate
                // each node's records.
                using (var input = new FileStream(job.Inputs[0], FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
                using (var reader = new BinaryReader(input))
                {
                    // The header is read as a fixed 124-byte block, and the node count is the
                    // Int32 at offset 8, accepted from 1 to 1,000,000. Each node takes 14
                    // directory bytes, so 1,000,000 nodes mean a 14,000,000-byte directory.
                    byte[] head = reader.ReadBytes(124);
                    if (head.Length != 124) throw new EndOfStreamException("VPC头被截断。");
                    int nodes = BitConverter.ToInt32(head, 8);
                    if (nodes < 1 || nodes > 1000000) throw new InvalidDataException("VPC 节点数超出支持范围。");
                    byte[] directory = reader.ReadBytes(checked(nodes * 14));
                    // Vpc17ArchiveLayout.Validate checks the header and directory against the file
                    // length and returns the parsed nodes. Their valid counts are summed with
                    // overflow checks.
                    VpcPagedNode[] parsedNodes = Vpc17ArchiveLayout.Validate(head, directory, input.Length, token);
                    points = 0;
                    foreach (var node in parsedNodes) points = checked(points + node.ValidCount);
                    // The Int64 at offset 12 is compared with that total. A difference only warns,
                    // because every stored record is carried over unchanged.
                    long declared = BitConverter.ToInt64(head, 12);
                    if (points != declared)
                        request.Warning("VPC有效点 " + points + "，存储记录 " + declared + "；原样保留全部记录及元数据。");
                    if (request.OutputFormat == ConversionOutputFormat.Vpc)
                        CopyAndVerify(job.Inputs[0], temporary, token, progress, job.Output);
                    else
                    {
                        // The compressed archive is built from the original header and directory
                        // bytes joined together, the source length and the allocation extras read
                        // from the source.
                        var allocationExtras = Vpc17ArchiveLayout.ReadAllocationExtras(input, parsedNodes, input.Length, token);
                        var headerBytes = new byte[checked(head.Length + directory.Length)];
                        Buffer.BlockCopy(head, 0, headerBytes, 0, head.Length);
                        Buffer.BlockCopy(directory, 0, headerBytes, head.Length, directory.Length);
                        string payloadTemporary = Path.Combine(Path.GetDirectoryName(temporary), "encoded-payload.tmp");
                        // payloadCreated becomes true only after the writer's constructor returns,
                        // so the finally below deletes the staging file only when the writer was
                        // created.
                        bool payloadCreated = false;
                        try
                        {
                            using (var writer = new QuavotiaBodyWriter(payloadTemporary, temporary, headerBytes, input.Length, allocationExtras, token, 1, null))
                            {
                                payloadCreated = true;
                                try
                                {
                                    // One buffer is reused for every node. Each node's
                                    // StoredCount*Stride bytes are read from its offset, looping
                                    // because Stream.Read may return fewer bytes than asked. A
                                    // zero read means the file ends before the directory says it
                                    // should.
                                    byte[] payload = new byte[458738];
                                    long done = 0;
                                    foreach (var node in parsedNodes)
                                    {
                                        token.ThrowIfCancellationRequested();
                                        int length = checked(node.StoredCount * node.Stride);
                                        if (length != 0)
                                        {
                                            input.Position = node.Offset;
                                            int total = 0;
                                            while (total < length)
                                            {
                                                int read = input.Read(payload, total, length - total);
                                                if (read == 0) throw new EndOfStreamException("VPC 点记录被截断。");
                                                total += read;
                                            }
                                        }
                                        // Nodes without stored records are still enqueued with
                                        // length 0, keeping the queued sequence aligned with the
                                        // directory. Progress counts valid points, not stored
                                        // records.
                                        writer.EnqueueNode(payload, length, node.Stride, token);
                                        done += node.ValidCount;
                                        progress("压缩点记录", job.Output, done, points, FileFraction(done, points));
                                    }
                                    // WriteArchive runs after every node is queued. Any failure
                                    // while queuing or writing first calls Abort on the writer and
                                    // is then rethrown.
                                    writer.WriteArchive(temporary, headerBytes, input.Length, token, allocationExtras);
                                }
                                catch (Exception ex) { writer.Abort(ex); throw; }
                            }
                        }
                        finally
                        {
                            try { if (payloadCreated && File.Exists(payloadTemporary)) File.Delete(payloadTemporary); }
                            catch (Exception ex) { request.Warning("压缩暂存文件已保留：" + payloadTemporary + "；" + ex.Message); }
                        }
                    }
                }
            }
            // Verification mirrors Convert: the verified count must equal the valid point total
            // computed above before the move.
            progress("逐点校验输出", job.Output, 0, points, 0);
            long verified = 0;
            Vpc17WriteResult written;
            if (request.OutputFormat == ConversionOutputFormat.Quavotia)
            {
                using (var file = QuavotiaFile.Open(temporary, token, null))
                    written = file.VerifyForConversion(token, delegate(long done) { verified = done; progress("逐点校验输出", job.Output, verified, points, FileFraction(verified, points)); }, 4);
            }
            else
                written = Vpc17ArchiveLayout.Verify(temporary, token, delegate(long done) { verified = done; progress("逐点校验输出", job.Output, verified, points, FileFraction(verified, points)); });
            if (written.PointCount != points || verified != points)
                throw new InvalidDataException("原样转换点数核对失败，文件未发布。");
            request.Warning("VPC/AZ 原样互转保留现有点记录和已有量化，不新增坐标量化。");
            progress("保存输出文件", job.Output, 0, 0, 0);
            token.ThrowIfCancellationRequested();
            File.Move(temporary, job.Output);
            return new ConversionOutput { OutputPath = job.Output, PointCount = points, MaximumAxisErrorMetres = 0 };
        }

        /// <summary>
        /// Copies the file byte for byte in 64 KiB chunks into a new file. CreateNew throws if
        /// temporary exists, cancellation is checked after each chunk, and Flush(true) asks the OS
        /// to write through to disk before the stream closes.
        /// </summary>
        private static void CopyAndVerify(string source, string temporary, CancellationToken token, Action<string, string, long, long, double> progress, string output)
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            using (var copy = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16))
            {
                byte[] buffer = new byte[1 << 16];
                long copied = 0;
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
                {
                    token.ThrowIfCancellationRequested();
                    copy.Write(buffer, 0, count);
                    copied += count;
                    progress("组装输出文件", output, copied, input.Length, FileFraction(copied, input.Length));
                }
                token.ThrowIfCancellationRequested();
                copy.Flush(true);
            }
        }

        /// <summary>
        /// Lazy reader that turns a VPC into PointRecords; an AZ input is first expanded to a plain
        /// VPC at decodedPath. As an iterator, the export and the deletion in finally happen during
        /// enumeration. The decoded file therefore exists only while points are consumed and is
        /// removed when enumeration ends or the enumerator is disposed.
        /// </summary>
        private static IEnumerable<PointRecord> ReadVpc17(string source, string decodedPath, ConversionRequest options, CancellationToken token, Action<string, string, long, long, double> progress)
        {
            bool delete = false;
            try
            {
                string readable;
                if (IsQuavotiaFamily(source))
                {
                    using (var quavotia = QuavotiaFile.Open(source, token, null))
                    {
                        quavotia.ExportVpc(decodedPath, token, delegate(long n, long total) { progress("检查源数据", source, n, total, FileFraction(n, total)); });
                        // delete is set only after ExportVpc returns.
                        delete = true;
                    }
                    readable = decodedPath;
                }
                else
                {
                    readable = source;
                }
                using (var reader = new Vpc17PagedReader(readable))
                {
                    options.Warning("输出 VPC 将重新构建空间层级，保留全部有效点的 RGB 和两个原始属性字节；源文件已有量化仍保留，本次每轴新增量化误差不超过 0.112 毫米。");
                    // Padding records stored beyond the valid count are not emitted; only valid
                    // points are.
                    if (reader.PointCount != reader.StoredPointCount)
                        options.Warning("源文件有效点 " + reader.PointCount + "，存储记录 " + reader.StoredPointCount + "；重建仅使用全部有效点，不把未启用的填充记录当作点。");
                    long done = 0;
                    foreach (var page in reader.ReadAllPages(4096, token))
                    {
                        token.ThrowIfCancellationRequested();
                        for (int i = 0; i < page.Points.Length; i++)
                        {
                            VpcPoint point = page.Points[i];
                            // Each point gets a stable id from its node index and position in that
                            // node. Colour and the two raw attribute bytes are kept, intensity and
                            // classification are 0, and the flags declare only colour and raw
                            // attributes.
                            yield return new PointRecord(Vpc17PagedReader.StableId(page.NodeIndex, page.FirstLocalIndex + i), point.X, point.Y, point.Z, point.Red, point.Green, point.Blue, 0.0, 0, PointAttributes.Color | PointAttributes.RawAttributes, point.Attribute3, point.Attribute4);
                            done = checked(done + 1);
                        }
                        progress("检查源数据", source, done, reader.PointCount, FileFraction(done, reader.PointCount));
                    }
                    // A mismatch between emitted points and the declared valid count fails the
                    // job, after every point has already been yielded.
                    if (done != reader.PointCount) throw new InvalidDataException("VPC 重建输入有效点数不一致。");
                }
            }
            finally
            {
                if (delete) File.Delete(decodedPath);
            }
        }

        /// <summary>
        /// Lazy reader for raw inputs. For each path in order it reads points, applies unit scaling
        /// or the shared coordinate transform, fills missing attributes and yields uniform records.
        /// progress receives the path, the points read so far in that file and an overall fraction
        /// across all paths.
        /// </summary>
        private static IEnumerable<PointRecord> ReadInputsAndDependencies(string[] paths, ConversionRequest options, CancellationToken token, Action<string, long, double> progress)
        {
            // The overall fraction is weighted by file bytes, or by file count when any path is
            // .rcp. With files of 100 and 300 bytes and the second half read, it is (100 +
            // 300*0.5) / 400 = 0.625.
            double totalWeight = AreRcpInputs(paths) ? paths.Length : FileWeight(paths);
            double completedWeight = 0;
            // One coordinate transform serves the whole sequence and is disposed in finally when
            // enumeration completes or is disposed. A null result means no transform, and plain
            // scaling applies.
            ConversionCoordinates shared = ConversionCoordinates.Open(options);
            try
            {
                foreach (string path in paths)
                {
                    long count = 0;
                    bool isE57 = string.Equals(Path.GetExtension(path), ".e57", StringComparison.OrdinalIgnoreCase);
                    // E57, RCS and RCP are scaled as if already in metres: SourceUnitMetres is
                    // ignored for them, but Multiplier still applies. With SourceUnitMetres 0.001
                    // and Multiplier 2, a text file scales by 0.002 (x 1500 becomes 3) and an E57
                    // file by 2.
                    bool isSiteSetup = isE57 || string.Equals(Path.GetExtension(path), ".rcs", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Path.GetExtension(path), ".rcp", StringComparison.OrdinalIgnoreCase);
                    if (shared != null) shared.ValidateInput(isSiteSetup);
                    double sourceScale = (isSiteSetup ? 1 : options.SourceUnitMetres) * options.Multiplier;
                    if (isE57) options.Warning(Path.GetFileName(path) + "：E57 站位姿态应用到世界坐标一次；输出普通 VPC 点云，不转存站名、扫描分组或原始网格组织。");
                    // The scale is rechecked per file because the site-setup case uses Multiplier
                    // alone.
                    if (!FiniteAndPositive(sourceScale)) throw new ArgumentException("输入倍率超出支持范围。");
                    double localRead = 0, fileWeight = AreRcpInputs(paths) ? 1 : FileWeight(new string[] { path });
                    // Advisories are tracked per file and per distinct missing combination. A file
                    // thus warns once for points lacking colour, and again for points lacking
                    // colour and intensity. Run's wrapper removes exact repeats across files.
                    var attributeAdvisories = new HashSet<PointAttributes>();
                    if (progress != null) progress(path, 0, completedWeight / totalWeight);
                    // The reader's fraction callback records localRead and reports progress as it
                    // goes. The count-based report below reuses the last fraction.
                    foreach (PointRecord source in ConversionInputReader.Read(path, options, token, delegate(double f) {
                        localRead = f;
                        if (progress != null) progress(path, count, (completedWeight + fileWeight * f) / totalWeight);
                    }))
                    {
                        token.ThrowIfCancellationRequested();
                        double transformedX, transformedY, transformedZ;
                        if (shared != null) shared.Apply(source.X, source.Y, source.Z, sourceScale, out transformedX, out transformedY, out transformedZ);
                        else
                        {
                            transformedX = source.X * sourceScale;
                            transformedY = source.Y * sourceScale;
                            transformedZ = source.Z * sourceScale;
                            // Without a transform, a non-zero coordinate that scales to exactly 0
                            // counts as underflow. It fails the job rather than collapsing points
                            // onto an axis.
                            if ((source.X != 0 && transformedX == 0) || (source.Y != 0 && transformedY == 0) || (source.Z != 0 && transformedZ == 0))
                                throw new InvalidDataException("单位换算造成坐标下溢，未生成文件。");
                        }
                        // Every output record declares colour, intensity and classification
                        // whether or not the source had them. Missing colour becomes RGB
                        // 200,200,200, and missing intensity or classification becomes 0.
                        PointAttributes unconditional = PointAttributes.Color | PointAttributes.Intensity | PointAttributes.Classification;
                        PointAttributes missingOutputCapability = unconditional & ~source.Attributes;
                        if (missingOutputCapability != PointAttributes.None && attributeAdvisories.Add(missingOutputCapability))
                            options.Warning(Path.GetFileName(path) + "：源文件部分点缺少 " + Describe(missingOutputCapability) + "，缺失颜色补 RGB=200，缺失强度或分类补0；已有属性保留。");
                        if ((source.Attributes & PointAttributes.Intensity) != 0)
                        {
                            // Intensity that is present must be a whole number from 0 to 255 to
                            // keep its value unchanged. Values such as 12.5, -1 or 300 abort the
                            // job instead of being rounded or clamped.
                            if (source.Intensity < 0 || source.Intensity > 255 || source.Intensity != Math.Truncate(source.Intensity))
                                throw new NotSupportedException("源强度不是0～255整数，VPC普通格式无法原值保留。请使用明确的强度映射；本次未自动截断或猜测范围。文件：" + path);
                        }
                        // The source id is kept, and the two raw attribute bytes are 0 for these
                        // inputs.
                        yield return new PointRecord(
                            source.Id,
                            transformedX,
                            transformedY,
                            transformedZ,
                            (source.Attributes & PointAttributes.Color) != 0 ? source.R : (byte)200,
                            (source.Attributes & PointAttributes.Color) != 0 ? source.G : (byte)200,
                            (source.Attributes & PointAttributes.Color) != 0 ? source.B : (byte)200,
                            (source.Attributes & PointAttributes.Intensity) != 0 ? source.Intensity : 0,
                            (source.Attributes & PointAttributes.Classification) != 0 ? source.Classification : (byte)0,
                            unconditional,
                            0,
                            0);
                        count = checked(count + 1);
                        // Count-based progress fires every 4096 points within a file.
                        if (progress != null && (count & 4095) == 0)
                            progress(path, count, (completedWeight + fileWeight * localRead) / totalWeight);
                    }
                    // The file's full weight is added after its last point, so the next file
                    // starts from an exact boundary even if the reader's last fraction was below
                    // 1.
                    completedWeight += fileWeight;
                    if (progress != null) progress(path, count, completedWeight / totalWeight);
                }
            }
            finally
            {
                if (shared != null) shared.Dispose();
            }
        }

        /// <summary>
        /// Names the set flags among colour, intensity and classification in that order, joined
        /// with the Chinese enumeration comma. Color|Classification gives two names, and a value
        /// with none of these gives an empty string.
        /// </summary>
        private static string Describe(PointAttributes value)
        {
            var parts = new List<string>();
            if ((value & PointAttributes.Color) != 0) parts.Add("颜色");
            if ((value & PointAttributes.Intensity) != 0) parts.Add("强度");
            if ((value & PointAttributes.Classification) != 0) parts.Add("分类");
            return string.Join("、", parts.ToArray());
        }

        /// <summary>
        /// Checks that the output drive can hold the external filter's temporary data for count
        /// points. An estimate too large for a long becomes NotSupportedException. If free space
        /// cannot be queried the job continues with a warning, and too little space throws
        /// IOException before the filter writes anything.
        /// </summary>
        private static void PrepareTemporaryFilter(ConversionRequest request, long count, Action<string, string, long, long, double> progress, string path)
        {
            long required;
            try { required = ConversionPointFilters.EstimateTemporaryBytes(count); }
            catch (OverflowException) { throw new NotSupportedException("数据规模超出外存过滤的临时空间预算范围，请分批转换。"); }
            // The stage label shows the estimate in GiB (1073741824 bytes) with two decimals, so
            // 5368709120 bytes shows as 5.00.
            progress("检查过滤临时空间（预估 " + (required / 1073741824.0).ToString("0.00") + " GiB）", path, count, 0, 0);
            long available;
            try { available = new DriveInfo(Path.GetPathRoot(request.OutputDirectory)).AvailableFreeSpace; }
            catch (Exception ex)
            {
                request.Warning("无法查询目标盘剩余空间，请确认有足够临时空间；过滤预估需 " + required + " 字节。原因：" + ex.Message);
                return;
            }
            if (available < required)
                throw new IOException("目标盘空间不足：外存过滤预估需 " + required + " 字节，可用 " + available + " 字节。请改用空间充足的输出目录或关闭过滤。");
        }

        private static bool FiniteAndPositive(double value) { return value > 0 && !double.IsInfinity(value) && !double.IsNaN(value); }
        private static bool FiniteNonNegative(double value) { return value >= 0 && !double.IsInfinity(value) && !double.IsNaN(value); }
        /// <summary>
        /// Sums file sizes in bytes, counting an empty, inaccessible or unreadable file as 1. The
        /// result is at least 1, so callers can divide by it.
        /// </summary>
        private static double FileWeight(string[] paths)
        {
            double total = 0;
            foreach (string path in paths)
            {
                try { total += Math.Max(1, new FileInfo(path).Length); }
                catch (IOException) { total += 1; }
                catch (UnauthorizedAccessException) { total += 1; }
            }
            return Math.Max(1, total);
        }
        /// <summary>
        /// True if any path has the .rcp extension, ignoring case, in which case callers weight
        /// every file equally.
        /// </summary>
        private static bool AreRcpInputs(string[] paths)
        {
            foreach (string path in paths) if (string.Equals(Path.GetExtension(path), ".rcp", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        /// <summary>
        /// Clamps done/total to the range 0 to 1 and returns 0 for a zero or negative total, so
        /// 5000 of 4096 gives 1.
        /// </summary>
        private static double FileFraction(long done, long total)
        {
            if (total <= 0) return 0;
            return Math.Max(0, Math.Min(1, (double)done / total));
        }
        /// <summary>
        /// Maps a stage name and its own 0..1 fraction to a share of one job, on a scale of 100
        /// plus filterWeight. Without filtering the bands are: check 0-55, preparing 30-55,
        /// indexing or compressing 55-85, assembling 85-90, verifying 90-99 and saving 99.
        /// Filtering inserts filterWeight after 30 and shortens the check band to 0-30.
        /// </summary>
        private static double StageFraction(string stage, double fraction, ConversionRequest request)
        {
            fraction = double.IsNaN(fraction) || double.IsInfinity(fraction) ? 0 : Math.Max(0, Math.Min(1, fraction));
            // filterWeight is 5 for saving source points whenever any filter is on, plus 10 for
            // noise removal and 5 for spacing. That gives 20 with both, 15 with noise only and 10
            // with spacing only.
            double filterWeight = (request.NoiseRadiusMetres > 0 || request.SpacingMetres > 0 ? 5 : 0) + (request.NoiseRadiusMetres > 0 ? 10 : 0) + (request.SpacingMetres > 0 ? 5 : 0);
            double fixedPercent = 0;
            if (stage == "检查源数据") fixedPercent = (filterWeight > 0 ? 30 : 55) * fraction;
            else if (stage.StartsWith("检查过滤临时空间", StringComparison.Ordinal)) fixedPercent = 30;
            else if (stage.StartsWith("过滤：", StringComparison.Ordinal))
            {
                fixedPercent = 30;
                if (stage == "过滤：保存源点") fixedPercent += 5 * fraction;
                else if (stage == "过滤：建立孤点邻域索引") fixedPercent += 5 + 5 * fraction;
                else if (stage == "过滤：删除孤点") fixedPercent += 10 + 5 * fraction;
                else if (stage == "过滤：最小点间距") fixedPercent += 5 + (request.NoiseRadiusMetres > 0 ? 10 : 0) + 5 * fraction;
                else if (stage == "过滤：完成") fixedPercent += filterWeight;
            }
            else if (stage == "准备点数据") fixedPercent = 30 + filterWeight + 25 * fraction;
            else if (stage == "构建空间索引" || stage == "压缩点记录") fixedPercent = 55 + filterWeight + 30 * fraction;
            else if (stage == "组装输出文件") fixedPercent = 85 + filterWeight + 5 * fraction;
            else if (stage == "逐点校验输出") fixedPercent = 90 + filterWeight + 9 * fraction;
            else if (stage == "保存输出文件") fixedPercent = 99 + filterWeight;
            // Stage names not matched above contribute 0. Run's running maximum keeps the overall
            // figure from dropping when that happens.
            return fixedPercent / (100 + filterWeight);
        }

        /// <summary>
        /// The VPC family is .vpc plus the .az and .quavotia extensions, compared ignoring case.
        /// </summary>
        private static bool IsVpcFamily(string path)
        {
            string extension = Path.GetExtension(path);
            return string.Equals(extension, ".vpc", StringComparison.OrdinalIgnoreCase) || IsQuavotiaFamily(path);
        }

        private static bool IsQuavotiaFamily(string path)
        {
            string extension = Path.GetExtension(path);
            return string.Equals(extension, ".az", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".quavotia", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsE57(string path)
        {
            return string.Equals(Path.GetExtension(path), ".e57", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Output is mutable so PlanJobs can rename it. When combining, Inputs is the request's own
        /// array.
        /// </summary>
        private sealed class Job { internal string[] Inputs; internal string Output; }
    }
}
