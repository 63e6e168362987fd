/*
 * Turns command-line arguments into a ConversionRequest, runs ConversionEngine on it and reports
 * the outcome as one JSON object on standard output, optionally also written to a result file.
 * With no arguments it opens MainForm inside a named Mutex instead. ConversionHelpers supplies the
 * default request and the value parsers, which signal bad input by throwing ArgumentException.
 * CommandLineRunner.Run parses every argument before converting, links Ctrl+C to a cancellation
 * token while the engine runs, and records when each stage begins. It builds the JSON even when
 * parsing or conversion threw. The exit code is 0 on success, 2 on cancellation or failures, and 1
 * on any exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Elrivia.PointCloud.Conversion;
using System.Threading;
using System.Diagnostics;

namespace PointCloudConsole
{
    /// <summary>
    /// Shared defaults and option parsers; every parser throws ArgumentException on invalid input,
    /// which Run catches and turns into exit code 1.
    /// </summary>
    static class ConversionHelpers
    {
        internal const string Version = "0.2.1.7";
        internal const string AppTitle = "阿准点云工作台 · 独立格式转换";

        /// <summary>
        /// Builds the request every run starts from: Vpc output, attribute reduction allowed,
        /// source file names kept, existing outputs auto-renamed, automatic LAS colour and
        /// intensity ranges, and native-library and data paths resolved under the application's
        /// base directory.
        /// </summary>
        internal static ConversionRequest CreateDefaultRequest()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            return new ConversionRequest {
                AutoRenameExistingOutputs=true, KeepSourceFileNames=true, OutputFormat=ConversionOutputFormat.Vpc,
                AllowAttributeReduction=true, AsciiLayout=ConversionAsciiLayout.XyzRgbIntensity,
                LasColorRange=ConversionLasRange.Auto, LasIntensityRange=ConversionLasRange.Auto,
                E57NativeLibraryPath=Path.Combine(baseDirectory,StringPool.GetString0(),StringPool.GetString1()),
                ProjDataDirectory=Path.Combine(baseDirectory,StringPool.GetString0(),StringPool.GetString2(),StringPool.GetString3())};
        }
        [STAThread]
        static int Main(string[] args)
        {
            // Any argument at all selects console mode; only an empty argument list opens the
            // window.
            if (args.Length != 0)
            {
                return CommandLineRunner.Run(args);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The Mutex is created without requesting ownership and is disposed once the window's
            // message loop ends.
            using (new Mutex(false,StringPool.GetString4()))
            {
                Application.Run(new MainForm());
            }
            return 0;
        }
        /// <summary>
        /// Each name's index is the numeric enum value ParseEnumOption returns, so the order must
        /// follow the enum values; for example, the third name in AsciiLayoutNames yields value 2.
        /// </summary>
        internal static readonly string[] AsciiLayoutNames=new[]{StringPool.GetString22(),StringPool.GetString23(),StringPool.GetString24(),StringPool.GetString25(),StringPool.GetString26(),StringPool.GetString27()};
        internal static readonly string[] LasRangeNames=new[]{StringPool.GetString28(),StringPool.GetString29(),StringPool.GetString27()};
        internal static readonly string[] CoordinateOrderNames=new[]{StringPool.GetString30(),StringPool.GetString31()};

        /// <summary>
        /// Accepts only finite invariant-culture numbers, so "1,5" fails and "2.5" gives 2.5. With
        /// allowZero, 0 passes and only negatives fail; without it, 0 fails too. Spacing and noise
        /// radius therefore accept 0, but the multiplier does not.
        /// </summary>
        internal static double ParsePositiveDouble(string text, string name, bool allowZero)
        {
            double value;
            if(!double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out value) || double.IsNaN(value) ||
               double.IsInfinity(value)||(allowZero?value<0:value<=0)) throw new ArgumentException(name+StringPool.GetString5()+(allowZero?StringPool.GetString7():StringPool.GetString6()));
            return value;
        }
        internal static int ParseNonNegativeInt(string value)
        {
            int parsed;
            // NumberStyles.None admits digits only, so "-1", " 5", "4326.0" and anything above
            // int.MaxValue are all rejected.
            if(!int.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out parsed)||parsed<0)throw new ArgumentException(StringPool.GetString8());
            return parsed;
        }

        /// <summary>
        /// Matches case-insensitively and returns the enum value equal to the matching index; if
        /// names repeat, the first match wins. An unknown value produces an error that lists every
        /// accepted name.
        /// </summary>
        internal static T ParseEnumOption<T>(string value, string[] names) where T : struct
        {
            for(int index=0;index<names.Length;index++)
                if(string.Equals(names[index], value, StringComparison.OrdinalIgnoreCase)) return (T)Enum.ToObject(typeof(T), index);
            throw new ArgumentException(StringPool.GetString9() + value + StringPool.GetString10() + string.Join(StringPool.GetString11(), names));
        }
        /// <summary>
        /// Returns metres per source unit after lower-casing, so matching ignores case; an
        /// unrecognised unit throws rather than falling back to 1.0.
        /// </summary>
        internal static double UnitToMetres(string text)
        {
            string unit=text.ToLowerInvariant();
            if(unit==StringPool.GetString12())return 1.0;
            if(unit==StringPool.GetString13())return .001;
            if(unit==StringPool.GetString14())return .01;
            if(unit==StringPool.GetString15())return .3048;
            if(unit==StringPool.GetString16())return .0254;
            if(unit==StringPool.GetString17())return 1000.0;
            if(unit==StringPool.GetString18())return 1200.0/3937.0;
            if(unit==StringPool.GetString19())return .9144;
            if(unit==StringPool.GetString20())return 1609.344;
            throw new ArgumentException(StringPool.GetString21());
        }
    }
    static class CommandLineRunner
    {
        internal static int Run(string[] arguments)
        {
            // Each console stream is switched to UTF-8 without a byte-order mark and with
            // AutoFlush. Each step is tried separately, so an IOException only leaves that one
            // stream unchanged.
            try { Console.OutputEncoding=new UTF8Encoding(false); }
            catch (IOException) { }
            try { var stdout=new StreamWriter(Console.OpenStandardOutput(),new UTF8Encoding(false)); stdout.AutoFlush=true; Console.SetOut(stdout); }
            catch (IOException) { }
            try { var stderr=new StreamWriter(Console.OpenStandardError(),new UTF8Encoding(false)); stderr.AutoFlush=true; Console.SetError(stderr); }
            catch (IOException) { }
            var result=new Dictionary<string,object>();
            var stages=new List<object>();
            var stopwatch=new Stopwatch();
            // Declared outside the try so the report after it can use whatever state was reached;
            // exitCode starts at 1 so an early exception reports failure.
            ConversionResult conversion=null;FileStream resultFile=null;int exitCode=1;string error=null;
            try
            {
                // A lone help switch prints the help text and returns 0 without writing any JSON
                // report.
                if(arguments.Length==1&&arguments[0]==StringPool.GetString32()){Console.WriteLine(HelpText);return 0;}
                // seenOptions compares ordinally, so options must match their exact case to be
                // recognised or counted as repeats.
                var request=ConversionHelpers.CreateDefaultRequest();var inputs=new List<string>();var seenOptions=new HashSet<string>(StringComparer.Ordinal);string resultJsonPath=null;
                for(int i=0;i<arguments.Length;i++)
                {
                    string option=arguments[i];string value=null;
                    // These five options are switches with no value; every other option consumes
                    // the following argument.
                    bool flag=option==StringPool.GetString33()||option==StringPool.GetString34()||option==StringPool.GetString35()||option==StringPool.GetString36()||option==StringPool.GetString37();
                    // Every option except the input option may appear only once. The input option
                    // may repeat, so several inputs can be listed.
                    if(option!=StringPool.GetString38()&&!seenOptions.Add(option))throw new ArgumentException(StringPool.GetString39()+option);
                    // A following argument that begins with the GetString40 prefix is never taken
                    // as a value, and the option is reported as missing one.
                    if(!flag){if(i+1>=arguments.Length||arguments[i+1].StartsWith(StringPool.GetString40(),StringComparison.Ordinal))throw new ArgumentException(StringPool.GetString41()+option);value=arguments[++i];}
                    // Inputs are made absolute and de-duplicated case-insensitively in first-seen
                    // order, so "data.txt" and "DATA.TXT" in one directory count once.
                    if(option==StringPool.GetString38()){string input=Path.GetFullPath(value);if(!inputs.Exists(p=>string.Equals(p,input,StringComparison.OrdinalIgnoreCase)))inputs.Add(input);}
                    else if(option==StringPool.GetString42())request.OutputDirectory=Path.GetFullPath(value);
                    else if(option==StringPool.GetString43())
                    {
                        // Two spellings select Vpc and one selects Quavotia, all case-insensitive;
                        // anything else throws.
                        if(string.Equals(value,StringPool.GetString56(),StringComparison.OrdinalIgnoreCase))request.OutputFormat=ConversionOutputFormat.Quavotia;
                        else if(string.Equals(value,StringPool.GetString57(),StringComparison.OrdinalIgnoreCase)||string.Equals(value,StringPool.GetString58(),StringComparison.OrdinalIgnoreCase))request.OutputFormat=ConversionOutputFormat.Vpc;
                        else throw new ArgumentException(StringPool.GetString59());
                    }
                    else if(option==StringPool.GetString44())request.AsciiLayout=ConversionHelpers.ParseEnumOption<ConversionAsciiLayout>(value,ConversionHelpers.AsciiLayoutNames);
                    else if(option==StringPool.GetString45())request.SourceUnitMetres=ConversionHelpers.UnitToMetres(value);
                    else if(option==StringPool.GetString46())request.Multiplier=ConversionHelpers.ParsePositiveDouble(value,StringPool.GetString60(),false);
                    else if(option==StringPool.GetString33())request.AllowAttributeReduction=true;
                    else if(option==StringPool.GetString34())request.Combine=true;
                    else if(option==StringPool.GetString47())request.CombinedName=value;
                    else if(option==StringPool.GetString37())request.KeepSourceFileNames=false;
                    else if(option==StringPool.GetString36())request.KeepPtxZeroCoordinates=true;
                    else if(option==StringPool.GetString48())request.SourceEpsg=ConversionHelpers.ParseNonNegativeInt(value);
                    else if(option==StringPool.GetString49())request.TargetEpsg=ConversionHelpers.ParseNonNegativeInt(value);
                    else if(option==StringPool.GetString50())request.CoordinateOrder=ConversionHelpers.ParseEnumOption<ConversionCoordinateOrder>(value,ConversionHelpers.CoordinateOrderNames);
                    else if(option==StringPool.GetString35())request.ApplyEgm96OrthometricHeight=true;
                    else if(option==StringPool.GetString51())request.SpacingMetres=ConversionHelpers.ParsePositiveDouble(value,StringPool.GetString61(),true);
                    else if(option==StringPool.GetString52())request.NoiseRadiusMetres=ConversionHelpers.ParsePositiveDouble(value,StringPool.GetString62(),true);
                    else if(option==StringPool.GetString53())request.LasColorRange=ConversionHelpers.ParseEnumOption<ConversionLasRange>(value,ConversionHelpers.LasRangeNames);
                    else if(option==StringPool.GetString54())request.LasIntensityRange=ConversionHelpers.ParseEnumOption<ConversionLasRange>(value,ConversionHelpers.LasRangeNames);
                    else if(option==StringPool.GetString55())resultJsonPath=Path.GetFullPath(value);
                    else throw new ArgumentException(StringPool.GetString63()+option+StringPool.GetString64());
                }
                request.InputPaths=inputs.ToArray();
                // Inputs and an output directory are the only required settings; everything else
                // keeps its CreateDefaultRequest value.
                if(inputs.Count==0||string.IsNullOrWhiteSpace(request.OutputDirectory))throw new ArgumentException(StringPool.GetString65());
                // CreateNew throws if the file already exists, and it runs before conversion, so a
                // bad result path stops the run before any output is produced. FileShare.Read lets
                // other readers open the file meanwhile.
                if(resultJsonPath!=null)resultFile=new FileStream(resultJsonPath,FileMode.CreateNew,FileAccess.Write,FileShare.Read);
                // Recorded before conversion so these two settings appear in the report even if
                // the engine later throws.
                result[StringPool.GetString66()]=request.AllowAttributeReduction;result[StringPool.GetString67()]=request.OutputFormat.ToString();

                using(var cancellation=new CancellationTokenSource())
                {
                    // gate and active stop a late Ctrl+C from cancelling once the finally below
                    // has started, because the token source is disposed when the using block ends.
                    var gate=new object();bool active=true;
                    // Setting args.Cancel keeps the process alive, so the engine stops through the
                    // token and the report is still written.
                    ConsoleCancelEventHandler cancelHandler=(sender,args)=>{args.Cancel=true;lock(gate){if(active)cancellation.Cancel();}};
                    Console.CancelKeyPress+=cancelHandler;
                    try
                    {
                        if(request.AllowAttributeReduction)Console.Error.WriteLine(StringPool.GetString68());
                        string lastStage=null;
                        stopwatch.Start();
                        // Only stage changes are recorded. Each entry stores the stage name, the
                        // elapsed milliseconds and the point counts from that stage's first
                        // progress report; later reports in the same stage add nothing.
                        conversion=ConversionEngine.Run(request,cancellation.Token,progress=>{if(progress.Stage!=lastStage){lastStage=progress.Stage;stages.Add(new{stage=progress.Stage,atMilliseconds=stopwatch.Elapsed.TotalMilliseconds,points=progress.Points,total=progress.TotalPoints});}});
                        stopwatch.Stop();
                        // Index 0 puts the attribute-reduction warning ahead of the engine's own
                        // warnings.
                        if(request.AllowAttributeReduction)conversion.Warnings.Insert(0,StringPool.GetString69());
                        // Cancellation or any failed input gives 2 even when some outputs were
                        // written.
                        exitCode=conversion.Cancelled||conversion.Failures.Count != 0 ? 2 : 0;
                    }
                    finally{stopwatch.Stop();lock(gate)active=false;Console.CancelKeyPress-=cancelHandler;}
                }
            }
            catch(Exception ex) { error=ex.ToString();exitCode=1; }
            // Runs whether or not parsing or conversion threw. With no conversion, outputs,
            // failures and warnings become empty arrays and the cancelled flag is false.
            result[StringPool.GetString70()]=1;result[StringPool.GetString71()]=stopwatch.Elapsed.TotalMilliseconds;result[StringPool.GetString72()]=stages;
            result[StringPool.GetString73()]=StringPool.GetString74();result[StringPool.GetString75()]=DateTime.UtcNow.ToString(StringPool.GetString76(),CultureInfo.InvariantCulture);
            result[StringPool.GetString77()]=exitCode;result[StringPool.GetString78()]=error;
            result[StringPool.GetString79()]=conversion==null?new ConversionOutput[0]:conversion.Outputs.ToArray();
            result[StringPool.GetString80()]=conversion==null?new ConversionFailure[0]:conversion.Failures.ToArray();
            result[StringPool.GetString81()]=conversion==null?new string[0]:conversion.Warnings.ToArray();result[StringPool.GetString82()]=conversion!=null&&conversion.Cancelled;
            // Summed in a long, so outputs of 3,000,000,000 and 2,000,000,000 points report
            // 5,000,000,000, beyond int range.
            long totalPoints=0;if(conversion!=null)foreach(var output in conversion.Outputs)totalPoints+=output.PointCount;result[StringPool.GetString83()]=totalPoints;
            // Reports the engine assembly's identity and location, and the default native-library
            // and data paths, rebuilt from a fresh default request.
            result[StringPool.GetString84()]=ConversionEngine.MaximumAxisErrorMetres;result[StringPool.GetString85()]=new{engineAssembly=typeof(ConversionEngine).Assembly.FullName,enginePath=typeof(ConversionEngine).Assembly.Location,e57NativeLibraryPath = ConversionHelpers.CreateDefaultRequest().E57NativeLibraryPath,projDataDirectory=ConversionHelpers.CreateDefaultRequest().ProjDataDirectory,usedWorkbenchNativeAssembly=false,usedAlignedPtsAssembly=false,usedBundledProjLookup=false};
            // The same UTF-8 JSON without a byte-order mark goes to the result file and to
            // standard output, and any error text goes to standard error. If serialising or
            // writing throws, a short message replaces it and the exit code becomes 1. The result
            // file is disposed in every case.
            try{string json=new JavaScriptSerializer().Serialize(result);if(resultFile!=null){byte[] bytes=new UTF8Encoding(false).GetBytes(json);resultFile.Write(bytes,0,bytes.Length);resultFile.Flush();}Console.WriteLine(json);
            if(error!=null)Console.Error.WriteLine(error);}
            catch(Exception ex){Console.Error.WriteLine(StringPool.GetString86()+ex.Message);exitCode=1;}
            finally{if(resultFile!=null)resultFile.Dispose();}
            return exitCode;
        }
        /// <summary>
        /// Printed only by the lone help switch.
        /// </summary>
        internal static readonly string HelpText=StringPool.GetString87() ;
    }
}
