/*
 * Builds the main conversion window. The window gathers input files and options, turns them into a
 * ConversionRequest, and runs ConversionEngine.Run on a BackgroundWorker. Progress travels one
 * way: the worker thread stores only the latest snapshot in pendingProgress under progressLock,
 * and a 100 ms UI timer takes and displays it. When the run ends, the completion handler restores
 * the controls, reports outputs, warnings and failures, and writes the log to disk. Layout is
 * built once by BuildLayout. Width and text changes then queue a single deferred relayout pass,
 * and during a drag-resize the content stack stays suspended until the resize ends or a 65 ms
 * debounce timer fires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Elrivia.PointCloud.Conversion;

namespace PointCloudConsole
{
    /// <summary>
    /// The form owns the worker, both timers, the tooltip, the logo bitmap and the icon, and
    /// releases them in Dispose. Every control is created in field initializers or in BuildLayout
    /// and is never rebuilt afterwards.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Used for primary buttons and for the checked format radio's border in dark mode.
        /// ApplyThemeToChildren recognises primary buttons by reference, not by this colour.
        /// </summary>
        static readonly Color AccentColor = Color.FromArgb(237, 148, 29);
        /// <summary>
        /// ApplyThemeToChildren treats a label as secondary only when its ForeColor equals
        /// SecondaryTextColor or DarkSecondaryTextColor. These secondary colours must therefore
        /// stay distinct from TextColor and DarkTextColor, or every label would switch to hint
        /// colouring.
        /// </summary>
        static readonly Color TextColor = Color.FromArgb(38, 49, 59);
        static readonly Color SecondaryTextColor = Color.FromArgb(101, 114, 126);
        static readonly Color DarkTextColor = Color.FromArgb(233, 239, 244);
        static readonly Color DarkSecondaryTextColor = Color.FromArgb(170, 184, 196);
        /// <summary>
        /// Holds the most recent progress snapshot from the worker thread. The UI thread reads it
        /// and sets it back to null. Older snapshots are simply overwritten, so the display only
        /// ever skips ahead. Touch it only while holding progressLock.
        /// </summary>
        private ConversionProgress pendingProgress;
        /// <summary>
        /// A new source is created for each run in StartConversion, before the worker starts,
        /// because OnDoWork reads its Token. It is disposed and set to null in OnWorkerCompleted,
        /// or in StartConversion's catch block if the worker never started. Null means no run is
        /// active.
        /// </summary>
        private System.Threading.CancellationTokenSource cancellation;
        /// <summary>
        /// closeAfterRun defers a close request until the run finishes. layoutPending keeps at most
        /// one relayout queued. resizing is true between OnResizeBegin and OnResizeEnd.
        /// layoutSuspended records that contentLayout.SuspendLayout has been called and not yet
        /// matched by ResumeLayout.
        /// </summary>
        private bool closeAfterRun, darkMode, layoutPending, resizing, layoutSuspended;
        private TableLayoutPanel rootLayout, contentLayout;
        private TableLayoutPanel optionsPanel;
        /// <summary>
        /// When this path is null, ReadDarkModeSetting returns false and SaveDarkModeSetting does
        /// nothing.
        /// </summary>
        private readonly string themeSettingsPath;
        /// <summary>
        /// UpdateNamingOptions shows this row only while combining or while custom naming is
        /// checked.
        /// </summary>
        private Control combinedNameRow;
        private Label namingHintLabel;
        /// <summary>
        /// A Bitmap copy of the embedded logo, made so the resource stream can be closed. It is
        /// disposed in Dispose.
        /// </summary>
        private System.Drawing.Image logoImage;
        /// <summary>
        /// A clone of the embedded icon. It is disposed only after base.Dispose has torn down the
        /// window.
        /// </summary>
        private Icon windowIcon;
        /// <summary>
        /// Set near the end of BuildLayout to its local RelayoutAll. ScheduleLayout does nothing
        /// while this is still null.
        /// </summary>
        private Action relayout;
        /// <summary>
        /// Used only by ApplyTitleBarTheme to switch the title bar between dark and light.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        /// <summary>
        /// Uses a settings path under LocalApplicationData built from two pooled segments. The
        /// first segment is also the folder that OnWorkerCompleted writes the run log into.
        /// </summary>
        internal MainForm() : this(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringPool.GetString88(), StringPool.GetString89()))
        {
        }
        /// <summary>
        /// Items are full-path strings added by AddInputFiles. StartConversion copies them into a
        /// string array, so only strings may be added.
        /// </summary>
        readonly ListBox inputList = new ListBox();
        readonly TextBox outputDirectoryBox = new TextBox();
        /// <summary>
        /// Checked by default, so the Vpc output format is selected. BuildLayout later replaces
        /// this Text and restyles the control as a toggle button.
        /// </summary>
        readonly RadioButton vpcRadio = new WrappingRadioButton
        {
            Text = StringPool.GetString90(),
            Checked = true,
            AutoSize = true
        };
        readonly RadioButton azRadio = new WrappingRadioButton
        {
            Text = StringPool.GetString91(),
            AutoSize = true
        };
        /// <summary>
        /// The initial width cap of 830 is replaced by RegisterWrappingLabels' wrap action once the
        /// first relayout runs.
        /// </summary>
        readonly Label formatHintLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(830, 0)
        };
        /// <summary>
        /// StartConversion casts SelectedIndex straight to ConversionAsciiLayout, so the item order
        /// must match that enum's order. Index 5 is the default here and in ResetOptions.
        /// </summary>
        readonly ComboBox asciiLayoutCombo = CreateCombo(new[]
        {
            StringPool.GetString92(),
            StringPool.GetString93(),
            StringPool.GetString94(),
            StringPool.GetString95(),
            StringPool.GetString96(),
            StringPool.GetString97()
        },5);

        /// <summary>
        /// StartConversion uses SelectedIndex to look up its nine-entry unitNames array. The two
        /// lists must keep the same length and order, or the wrong unit is used or an
        /// IndexOutOfRangeException is thrown.
        /// </summary>
        readonly ComboBox sourceUnitCombo = CreateCombo(new[]
        {
            StringPool.GetString98(),
            StringPool.GetString99(),
            StringPool.GetString100(),
            StringPool.GetString101(),
            StringPool.GetString102(),
            StringPool.GetString103(),
            StringPool.GetString104(),
            StringPool.GetString105(),
            StringPool.GetString106()
        }, 0);

        /// <summary>
        /// StartConversion parses this with ParsePositiveDouble and passes false as the third
        /// argument. Spacing and noise radius pass true.
        /// </summary>
        readonly TextBox multiplierBox = new TextBox
        {
            Text = StringPool.GetString107(),
            Width = 70
        };
        readonly CheckBox attributeReductionCheck = new CheckBox
        {
            Text = StringPool.GetString108(),
            Checked = true,
            AutoSize = true
        };
        readonly CheckBox combineCheck = new CheckBox
        {
            Text = StringPool.GetString109(),
            AutoSize = true
        };
        readonly TextBox combinedNameBox = new TextBox
        {
            Text = StringPool.GetString110(),
            Width = 150
        };
        readonly CheckBox customNameCheck = new CheckBox
        {
            Text = StringPool.GetString111(),
            AutoSize = true
        };
        readonly CheckBox keepPtxZeroCheck = new CheckBox
        {
            Text = StringPool.GetString112(),
            AutoSize = true
        };
        /// <summary>
        /// Both EPSG boxes are parsed with ConversionHelpers.ParseNonNegativeInt.
        /// </summary>
        readonly TextBox sourceEpsgBox = new TextBox
        {
            Text = StringPool.GetString113(),
            Width = 70
        },targetEpsgBox=new TextBox
        {
            Text = StringPool.GetString113(),
            Width = 70
        };
        /// <summary>
        /// SelectedIndex is cast directly to ConversionCoordinateOrder.
        /// </summary>
        readonly ComboBox coordinateOrderCombo = CreateCombo(new string[]
        {
            StringPool.GetString114(),
            StringPool.GetString115()
        }, 0);
        readonly CheckBox egm96Check = new CheckBox
        {
            Text = StringPool.GetString116(),
            AutoSize = true
        };
        /// <summary>
        /// Each parsed value is multiplied by 0.001 before it goes into the request. An entry of 5
        /// becomes 0.005 metres.
        /// </summary>
        readonly TextBox spacingBox=new TextBox
        {
            Text = StringPool.GetString113(),
            Width = 70
        },noiseRadiusBox=new TextBox
        {
            Text = StringPool.GetString113(),
            Width = 70
        };
        /// <summary>
        /// Both combos map SelectedIndex directly to ConversionLasRange. Index 2 is the default
        /// here and in ResetOptions.
        /// </summary>
        readonly ComboBox lasColorRangeCombo = CreateCombo(new[]
        {
            StringPool.GetString117(),
            StringPool.GetString118(),
            StringPool.GetString97()
        },2),lasIntensityRangeCombo= CreateCombo(new[]
        {
            StringPool.GetString117(),
            StringPool.GetString118(),
            StringPool.GetString97()
        },2);
        /// <summary>
        /// UpdateButtons enables this only when no run is active and the input list is not empty.
        /// </summary>
        readonly Button convertButton = new ThemedButton
        {
            Text = StringPool.GetString119(),
            AutoSize = true
        };
        /// <summary>
        /// Enabled only while a run is active and cancellation has not yet been requested.
        /// </summary>
        readonly Button cancelButton = new ThemedButton
        {
            Text = StringPool.GetString120(),
            AutoSize = true,
            Enabled = false
        };
        /// <summary>
        /// ShowPendingProgress caps the value at 99 during a run. It reaches 100 only when
        /// OnWorkerCompleted sees a fully successful result.
        /// </summary>
        readonly ThemedProgressBar progressBar = new ThemedProgressBar
        {
            Dock = DockStyle.Fill
        };
        readonly Label statusLabel = new Label
        {
            Text = StringPool.GetString121(),
            AutoSize = true
        };
        readonly TextBox logBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            Dock = DockStyle.Fill,
            WordWrap = false
        };
        /// <summary>
        /// DoWork runs ConversionEngine.Run off the UI thread. RunWorkerCompleted is raised back on
        /// the UI thread.
        /// </summary>
        readonly System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Started after the worker starts and stopped first thing in OnWorkerCompleted. Each tick
        /// shows any snapshot stored since the previous tick.
        /// </summary>
        readonly Timer progressTimer = new Timer
        {
            Interval = 100
        };
        /// <summary>
        /// A debounce timer: every OnResize during a drag restarts it. If 65 ms pass with no
        /// further movement, the suspended content layout resumes even though the drag has not
        /// ended.
        /// </summary>
        readonly Timer resizeTimer = new Timer
        {
            Interval = 65
        };
        /// <summary>
        /// Guards only pendingProgress, which both the worker and UI threads access.
        /// </summary>
        readonly object progressLock = new object();
        /// <summary>
        /// Restarted at the start of each run. Its elapsed time appears in both the progress and
        /// completion status text.
        /// </summary>
        readonly Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// After a run, enabled only if at least one output was produced. It opens the output
        /// directory text, not an individual output file.
        /// </summary>
        readonly Button openOutputButton = new ThemedButton
        {
            Text = StringPool.GetString122(),
            AutoSize = true,
            Enabled = false
        };
        /// <summary>
        /// Controls logBox visibility. Failures, errors and log-write problems check it
        /// automatically.
        /// </summary>
        readonly CheckBox showLogCheck = new CheckBox
        {
            Text = StringPool.GetString123(),
            AutoSize = true
        };
        /// <summary>
        /// Disabled for the whole run so inputs and options cannot change while the worker reads
        /// its request.
        /// </summary>
        readonly Panel workArea = new Panel
        {
            Dock = DockStyle.Fill
        };
        /// <summary>
        /// Created as a primary button. ApplyThemeToChildren also keeps it primary by comparing the
        /// reference with addFilesButton.
        /// </summary>
        readonly Button addFilesButton = CreateButton(StringPool.GetString124(), true);
        readonly Button removeFilesButton = CreateButton(StringPool.GetString125(), false);
        readonly Button clearFilesButton = CreateButton(StringPool.GetString126(), false);
        readonly Button loginButton = CreateButton(StringPool.GetString127(), false);
        readonly Button updatesButton = CreateButton(StringPool.GetString128(), false);
        readonly Button themeButton = CreateButton(StringPool.GetString129(), false);
        readonly ToolTip toolTip = new ToolTip();
        /// <summary>
        /// darkMode must be read before BuildLayout, because BuildLayout ends by calling
        /// ApplyTheme.
        /// </summary>
        internal MainForm(string settingsPath)
        {
            themeSettingsPath = settingsPath;
            darkMode = ReadDarkModeSetting();
            DoubleBuffered = true;
            BuildLayout();
            // Runs after BuildLayout, which is where the window Text is assigned.
            WindowCaption.AppendVersion(this);
            resizeTimer.Tick += OnResizeTimerTick;
        }
        /// <summary>
        /// The title-bar attribute and BeginInvoke both need a window handle. ApplyTheme's earlier
        /// call to ApplyTitleBarTheme returned early because no handle existed yet, so the theme is
        /// applied again here and the first deferred layout is queued.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyTitleBarTheme();
            ScheduleLayout();
        }
        protected override void OnResizeBegin(EventArgs e)
        {
            // Marks that a user drag-resize is in progress, so OnResize can suspend the content
            // layout.
            resizing = true;
            base.OnResizeBegin(e);
        }
        protected override void OnResize(EventArgs e)
        {
            // Only drag-resizes are throttled. Programmatic size changes, such as
            // FitToWorkingArea, lay out normally.
            if (resizing && contentLayout is not null)
            {
                // Suspends once per drag and turns off AutoSize, so the tall options stack is not
                // re-measured on every mouse move.
                if (!layoutSuspended)
                {
                    layoutSuspended = true;
                    contentLayout.SuspendLayout();
                    contentLayout.AutoSize = false;
                }
                // Stop then Start restarts the 65 ms countdown from the latest movement.
                resizeTimer.Stop();
                resizeTimer.Start();
            }
            base.OnResize(e);
        }
        protected override void OnResizeEnd(EventArgs e)
        {
            // Resumes layout right away instead of waiting for the debounce timer.
            resizing = false;
            EndResizeLayout();
            base.OnResizeEnd(e);
        }

        /// <summary>
        /// When the form is not shown in the taskbar, it appears without taking focus.
        /// </summary>
        protected override bool ShowWithoutActivation => !ShowInTaskbar || base.ShowWithoutActivation;
        /// <summary>
        /// DropDownList limits input to the given items. selectedIndex must be a valid index, or
        /// the SelectedIndex setter throws.
        /// </summary>
        static ComboBox CreateCombo(string[] items,int selectedIndex)
        {
            ComboBox combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 135
            };
            combo.Items.AddRange(items);
            combo.SelectedIndex = selectedIndex;
            return combo;
        }
        /// <summary>
        /// Builds a single-line auto-sized flow row that does not wrap its children.
        /// </summary>
        static FlowLayoutPanel CreateCompactRow()=>new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 3, 0, 3)
        };
        /// <summary>
        /// The top margin of 6 offsets the label's text down relative to the row's other controls.
        /// </summary>
        static Label CreateInlineLabel(string text)=>new Label
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(3, 6, 3, 0)
        };
        /// <summary>
        /// Chooses between two pooled hint texts according to which output-format radio is checked.
        /// </summary>
        void UpdateFormatHint() => formatHintLabel.Text = !vpcRadio.Checked ? StringPool.GetString131() : StringPool.GetString130();

        /// <summary>
        /// Paths that are not existing files, such as dropped folders, are skipped silently. Each
        /// accepted path is normalised to a full path and compared case-insensitively against every
        /// listed item, so adding the same file twice leaves one entry.
        /// </summary>
        void AddInputFiles(string[]paths)
        {
            string fullPath;bool alreadyListed;
            foreach (string path in paths)
                if (File.Exists(path))
                {
                    fullPath = Path.GetFullPath(path); alreadyListed = false;
                    foreach (object item in inputList.Items) if (string.Equals((string)item, fullPath, StringComparison.OrdinalIgnoreCase)) { alreadyListed = true; break; }
                    // The first accepted file fills an empty output box with a pooled subfolder
                    // name next to that file. Later files never overwrite text that is already
                    // there.
                    if (!alreadyListed) { inputList.Items.Add(fullPath); if (string.IsNullOrWhiteSpace(outputDirectoryBox.Text)) outputDirectoryBox.Text = Path.Combine(Path.GetDirectoryName(fullPath), StringPool.GetString132()); }
                }
            // Called even when nothing was added, so the button states stay consistent with the
            // list.
            UpdateButtons();
        }
        /// <summary>Validates the form, launches the background conversion, and restores the action buttons if validation or worker startup fails.</summary>
        void StartConversion()
        {
            // A second click while the worker runs is ignored. RunWorkerAsync would otherwise
            // throw.
            if (worker.IsBusy) return;
            ConversionRequest request;
            string[] unitNames;
            try
            {
                // Every check and parse below may throw before any UI state changes. A bad value
                // then only produces a status message and a log entry.
                request = ConversionHelpers.CreateDefaultRequest();
                if (inputList.Items.Count == 0) throw new ArgumentException(StringPool.GetString133());
                if (string.IsNullOrWhiteSpace(outputDirectoryBox.Text)) throw new ArgumentException(StringPool.GetString134());
                // The list items are snapshotted into an array so the worker never reads the
                // ListBox.
                request.InputPaths = new string[inputList.Items.Count];
                inputList.Items.CopyTo(request.InputPaths, 0);
                request.OutputDirectory = Path.GetFullPath(outputDirectoryBox.Text);
                request.OutputFormat = vpcRadio.Checked
                    ? ConversionOutputFormat.Vpc
                    : ConversionOutputFormat.Quavotia;
                // Index-to-enum casts rely on the combo order matching the enum order.
                request.AsciiLayout = (ConversionAsciiLayout)asciiLayoutCombo.SelectedIndex;
                // Positionally aligned with sourceUnitCombo's nine items. The name at the selected
                // index is converted to a metre factor.
                unitNames = new string[9] { StringPool.GetString12(), StringPool.GetString13(), StringPool.GetString14(), StringPool.GetString15(), StringPool.GetString17(), StringPool.GetString16(), StringPool.GetString135(), StringPool.GetString19(), StringPool.GetString20() };
                request.SourceUnitMetres = ConversionHelpers.UnitToMetres(unitNames[sourceUnitCombo.SelectedIndex]);
                request.Multiplier = ConversionHelpers.ParsePositiveDouble(multiplierBox.Text, StringPool.GetString60(), false);
                request.Combine = combineCheck.Checked;
                request.CombinedName = combinedNameBox.Text;
                // Source file names are kept only when output is neither combined nor
                // custom-named.
                request.KeepSourceFileNames = !combineCheck.Checked && !customNameCheck.Checked;
                request.KeepPtxZeroCoordinates = keepPtxZeroCheck.Checked;
                request.AllowAttributeReduction = attributeReductionCheck.Checked;
                request.SourceEpsg = ConversionHelpers.ParseNonNegativeInt(sourceEpsgBox.Text);
                request.TargetEpsg = ConversionHelpers.ParseNonNegativeInt(targetEpsgBox.Text);
                request.CoordinateOrder = (ConversionCoordinateOrder)coordinateOrderCombo.SelectedIndex;
                request.ApplyEgm96OrthometricHeight = egm96Check.Checked;
                // Both values are entered in thousandths of a metre. For example, 20 becomes 0.02
                // m.
                request.SpacingMetres = ConversionHelpers.ParsePositiveDouble(spacingBox.Text, StringPool.GetString61(), true) * .001;
                request.NoiseRadiusMetres = ConversionHelpers.ParsePositiveDouble(noiseRadiusBox.Text, StringPool.GetString62(), true) * .001;
                request.LasColorRange = (ConversionLasRange)lasColorRangeCombo.SelectedIndex;
                request.LasIntensityRange = (ConversionLasRange)lasIntensityRangeCombo.SelectedIndex;
                // Clears a snapshot left from an earlier run, so the first tick cannot show stale
                // progress.
                lock (progressLock) pendingProgress = null;
                // Must be assigned before RunWorkerAsync, because OnDoWork reads
                // cancellation.Token on the worker thread.
                cancellation = new();
                closeAfterRun = false;
                workArea.Enabled = false;
                convertButton.Enabled = false;
                cancelButton.Enabled = true;
                stopwatch.Restart();
                openOutputButton.Enabled = false;
                // Hides the log at the start of the run. Completion re-checks it when something
                // fails.
                showLogCheck.Checked = false;
                progressBar.Value = 0;
                logBox.Clear();
                statusLabel.Text = StringPool.GetString136();
                if (request.AllowAttributeReduction)
                    logBox.AppendText(StringPool.GetString137());
                // From this point the worker is busy. If a later line throws, the catch block
                // leaves the controls disabled, and OnWorkerCompleted restores them when the run
                // ends.
                worker.RunWorkerAsync(request);
                progressTimer.Start();
                Elrivia.PointCloud.Online.OnlineIntegration.RecordUsage();
            }
            catch (Exception error)
            {
                // The controls are restored only when the worker never started. Otherwise they
                // stay locked until OnWorkerCompleted runs.
                if (!worker.IsBusy)
                {
                    if (cancellation is not null)
                    {
                        cancellation.Dispose();
                        cancellation = null;
                    }

                    workArea.Enabled = true;
                    convertButton.Enabled = true;
                    cancelButton.Enabled = false;
                }

                // The full exception goes to the log, and its Message is shown in the status line.
                logBox.AppendText(error.ToString() + StringPool.GetString138());
                showLogCheck.Checked = true;
                statusLabel.Text = StringPool.GetString139() + error.Message;
            }
        }
        /// <summary>
        /// Runs on the UI thread from the timer and from OnWorkerCompleted. The lock covers only
        /// the swap, so the worker is never held up by UI work.
        /// </summary>
        void ShowPendingProgress()
        {
            ConversionProgress progress;
            lock (progressLock)
            {
                progress = pendingProgress;
                pendingProgress = null;
            }
            // Null means nothing new arrived since the last tick, so the current display is kept.
            if (progress is null) return;
            // Truncates and clamps to 0–99. For example, 42.9 shows 42, 100.0 shows 99, and −3
            // shows 0. Only a successful completion sets 100.
            progressBar.Value=Math.Max(0,Math.Min(99,(int)progress.OverallPercent));
            // The prefix switches once cancellation is requested. The percentage shown is the
            // clamped bar value, not the raw OverallPercent.
            statusLabel.Text=(cancellation is not null&&cancellation.IsCancellationRequested?StringPool.GetString141():StringPool.GetString140())+progress.Stage+StringPool.GetString142()+Path.GetFileName(progress.CurrentFile)+StringPool.GetString142()+progress.Points.ToString(StringPool.GetString143(),CultureInfo.CurrentCulture)+StringPool.GetString144()+progressBar.Value+StringPool.GetString145()+stopwatch.Elapsed.ToString(StringPool.GetString146());
        }
        /// <summary>
        /// Cancellation is cooperative: this only signals the token, and the worker keeps running
        /// until ConversionEngine.Run observes it. Disabling the button stops repeated requests
        /// from the UI.
        /// </summary>
        void RequestCancel()
        {
            if (!worker.IsBusy || cancellation is null) return;
            cancellation.Cancel();cancelButton.Enabled=false;statusLabel.Text=StringPool.GetString147();
        }
        /// <summary>
        /// A close during a run is cancelled and turned into a cancellation request. closeAfterRun
        /// makes OnWorkerCompleted call Close once the worker has stopped.
        /// </summary>
        void OnFormClosingWhileBusy(object sender,FormClosingEventArgs e)
        {
            if (!worker.IsBusy) return;
            e.Cancel = true;closeAfterRun=true;RequestCancel();statusLabel.Text=StringPool.GetString148();
        }
        /// <summary>
        /// Runs on the UI thread. BackgroundWorker reports IsBusy as false here, so UpdateButtons
        /// enables the controls and the deferred Close is not blocked again.
        /// </summary>
        void OnWorkerCompleted(object sender,System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // The timer is stopped first, and the last snapshot is drawn while cancellation still
            // exists, so a cancelled run keeps its cancelling prefix.
            progressTimer.Stop();stopwatch.Stop();ShowPendingProgress();
            if (cancellation is not null)
            {
                cancellation.Dispose();
                cancellation=null;
            }
            workArea.Enabled=true;
            convertButton.Enabled=true;
            cancelButton.Enabled=false;
            // Error is set when ConversionEngine.Run threw. Reading e.Result in that case would
            // throw, so the result is used only in the else branch.
            if (e.Error is not null)
            {
                statusLabel.Text = StringPool.GetString149();
                logBox.AppendText(e.Error.ToString() + StringPool.GetString138());
                showLogCheck.Checked = true;
            }
            else
            {
                var result=(ConversionResult)e.Result;
                foreach (var output in result.Outputs)
                    logBox.AppendText(StringPool.GetString150()+output.OutputPath+StringPool.GetString151()+output.PointCount+StringPool.GetString152()+output.MaximumAxisErrorMetres.ToString(StringPool.GetString153(),CultureInfo.InvariantCulture)+StringPool.GetString138());
                foreach (var warning in result.Warnings)
                    logBox.AppendText(StringPool.GetString154()+warning+StringPool.GetString138());
                foreach (var failure in result.Failures)
                    logBox.AppendText(StringPool.GetString155()+failure.InputPath+StringPool.GetString156()+failure.ErrorMessage+StringPool.GetString138());
                // Success needs no cancellation, no failures and at least one output. For example,
                // 3 outputs with 1 failure is not a success: the log opens and the bar keeps its
                // last value.
                bool succeeded = !result.Cancelled && result.Failures.Count==0 && result.Outputs.Count>0;
                long totalBytes = 0;
                // File sizes are summed for the status text. An IOException on one file is logged
                // and the loop moves on.
                foreach (var output in result.Outputs)
                    try
                    {
                        totalBytes += new FileInfo(output.OutputPath).Length;
                    }
                    catch (IOException ioError)
                    {
                        logBox.AppendText(ioError.Message + StringPool.GetString138());
                    }
                openOutputButton.Enabled=result.Outputs.Count>0;
                showLogCheck.Checked=!succeeded;
                if (succeeded)
                    progressBar.Value=100;
                // Bytes are divided by 1,048,576 to give mebibytes. For example, 3,145,728 bytes
                // shows as 3 in the pooled number format.
                statusLabel.Text=(result.Cancelled?StringPool.GetString159():succeeded?StringPool.GetString158():StringPool.GetString157())+StringPool.GetString160()+result.Outputs.Count+StringPool.GetString161()+result.Failures.Count+StringPool.GetString162()+stopwatch.Elapsed.ToString(StringPool.GetString146())+StringPool.GetString163()+(totalBytes/1048576.0).ToString(StringPool.GetString164())+StringPool.GetString165();
                if (result.Cancelled) logBox.AppendText(StringPool.GetString166());
            }
            // The log file is overwritten after every run, whatever the outcome. It holds a
            // timestamp, the final status line and the whole log text.
            try
            {
                Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),StringPool.GetString88()));
                string logPath = Path
                    .Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringPool.GetString88()), StringPool.GetString167());
                File.WriteAllText(logPath,DateTime.Now.ToString(StringPool.GetString168())+StringPool.GetString138()+statusLabel.Text+StringPool.GetString138()+logBox.Text,System.Text.Encoding.UTF8);
            }
            catch (Exception writeError)
            {
                // A failed write is reported in the log, which is then shown.
                logBox.AppendText(StringPool.GetString169()+writeError.Message + StringPool.GetString138());showLogCheck.Checked=true;
            }
            // Recomputes button states after the unconditional enable above, so Convert stays
            // disabled if the list is now empty.
            UpdateButtons();
            if (closeAfterRun) Close();
        }
        /// <summary>
        /// Disposes components the form created itself and that are not child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                toolTip.Dispose();
                progressTimer.Dispose();
                resizeTimer.Dispose();
                worker.Dispose();
                logoImage?.Dispose();
            }

            base.Dispose(disposing);

            // The icon is released only after base.Dispose, so it outlives the window that
            // displays it.
            if (disposing)
            {
                windowIcon?.Dispose();
                windowIcon = null;
            }
        }
        /// <summary>
        /// Sets the initial flat look. ApplyTheme later overwrites the colours of every
        /// ThemedButton in the control tree.
        /// </summary>
        static Button CreateButton(string text, bool primary) => new ThemedButton
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(84, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? AccentColor : Color.White,
            ForeColor = TextColor,
            Margin = new Padding(0, 0, 8, 0),
            UseVisualStyleBackColor = false,
            FlatAppearance =
            {
                BorderColor = primary ? AccentColor : Color.FromArgb(204, 210, 216)
            }
        };
        /// <summary>
        /// An empty single-column, auto-sizing table. Rows are appended only through AddRow.
        /// </summary>
        static TableLayoutPanel CreateStack()
        {
            TableLayoutPanel stack = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 0,
                Dock = DockStyle.Top,
                Margin = Padding.Empty,
                GrowStyle = TableLayoutPanelGrowStyle.AddRows
            };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return stack;
        }
        /// <summary>
        /// Appends at index RowCount and grows RowCount by one. For example, a table with 2 rows
        /// gets the control in row 2 and then has 3 rows. Each row is auto-sized and the control is
        /// docked to fill it.
        /// </summary>
        static void AddRow(TableLayoutPanel table,Control control)
        {
            int row=table.RowCount;
            table.RowCount=row+1;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));control.Dock=DockStyle.Fill;table.Controls.Add(control,0,row);
        }
        /// <summary>
        /// Hints take SecondaryTextColor, which is how ApplyThemeToChildren later recognises them
        /// as secondary text.
        /// </summary>
        static Label CreateHint(string text)=>new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = SecondaryTextColor,
            Font = new Font(StringPool.GetString170(), 9),
            Margin = new Padding(0, 3, 0, 4)
        };
        /// <summary>
        /// A wrapping, auto-sized flow row that holds the given controls in order.
        /// </summary>
        static FlowLayoutPanel CreateFlow(params Control[] controls)
        {
            FlowLayoutPanel flow = new FlowLayoutPanel { AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,Margin=new Padding(0,3,0,3),Dock=DockStyle.Fill };
            flow.Controls.AddRange(controls);return flow;
        }
        /// <summary>
        /// Appends the new section to contentLayout, so it must be called after contentLayout
        /// exists. It is an instance method because the bold title copies the form's Font. A null
        /// or empty title adds no heading row.
        /// </summary>
        TableLayoutPanel CreateSection(string title)
        {
            BorderedTablePanel section = new BorderedTablePanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 0,
                Dock = DockStyle.Top,
                Padding = new Padding(9),
                BackColor = Color.White,
                Margin = new Padding(0, 0, 0, 7),
                GrowStyle = TableLayoutPanelGrowStyle.AddRows
            };

            section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            if(!string.IsNullOrEmpty(title))
            {
                Label titleLabel = new Label
                {
                    Text = title,
                    AutoSize = true,
                    ForeColor = TextColor,
                    Margin = new Padding(0, 0, 0, 5),
                    Font = new Font(Font, FontStyle.Bold)
                };
                AddRow(section,titleLabel);
            }
            AddRow(contentLayout, section);
            return section;
        }

        /// <summary>
        /// Stacks a caption above the field in a new single-column table and returns that table.
        /// </summary>
        static Control CreateLabeledField(string caption,Control field)
        {
            var stack = CreateStack();
            stack.Margin = new Padding(0, 2, 0, 3);
            Label captionLabel = new Label
            {
                Text = caption,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 2)
            };
            AddRow(stack, captionLabel);
            AddRow(stack, field);
            return stack;
        }

        /// <summary>
        /// Coalesces requests: while one pass is queued, further calls do nothing. It also does
        /// nothing before relayout is set or before the handle exists. BeginInvoke runs the pass
        /// after the current message finishes, so many triggers in one event cost only one layout.
        /// </summary>
        private void ScheduleLayout()
        {
            if (layoutPending || relayout is null || !IsHandleCreated || IsDisposed || Disposing) return;
            layoutPending = true;
            BeginInvoke(new MethodInvoker(RunScheduledLayout));
        }
        /// <summary>
        /// Only width changes trigger a relayout. Height changes, which relayout itself causes, are
        /// ignored, so layout cannot feed back into itself indefinitely.
        /// </summary>
        private void WatchClientWidth(Control target)
        {
            int lastWidth=target.ClientSize.Width;
            target.ClientSizeChanged+=OnClientSizeChanged;
            void OnClientSizeChanged(object sender,EventArgs e)
            {
                var size = target.ClientSize;
                if (size.Width == lastWidth) return;
                lastWidth = target.ClientSize.Width;
                ScheduleLayout();
            }
        }
        /// <summary>
        /// Called from the debounce tick and from OnResizeEnd. Whichever comes second finds
        /// layoutSuspended false and returns early. After resuming, a full relayout is queued,
        /// because RelayoutAll skipped the content wrap work while layout was suspended.
        /// </summary>
        private void EndResizeLayout()
        {
            resizeTimer.Stop();
            if (!layoutSuspended) return;
            layoutSuspended = false;
            if (IsDisposed || Disposing) return;
            contentLayout.AutoSize = true;
            contentLayout.ResumeLayout(true);ScheduleLayout();
        }
        /// <summary>
        /// A height of 0 leaves the height unlimited. Assigning only on change avoids extra layout
        /// events.
        /// </summary>
        static void SetMaximumWidth(Control control,int width)
        {
            if (control.MaximumSize.Width!=width)
                control.MaximumSize=new Size(width,0);
        }
        /// <summary>
        /// Walks the control tree once and registers a wrap action for each auto-sized label,
        /// LinkLabels included. Labels inside FlowLayoutPanels are skipped. Each level adds its own
        /// horizontal padding plus 8 to the inset, and the label is capped only when its
        /// single-line width exceeds the available width.
        /// </summary>
        void RegisterWrappingLabels(Control parent,int availableWidth,List<Action<int>>actions)
        {
            availableWidth+=parent.Padding.Horizontal+8;
            foreach (Control child in parent.Controls)
            {
                Label label = child as Label;
                if (label is { AutoSize:true })
                {
                    int measuredWidth = TextRenderer.MeasureText(label.Text, label.Font).Width;
                    // The captured single-line width is re-measured whenever the label's text or
                    // font changes, and a relayout is queued so the cap is recomputed.
                    EventHandler handler = OnLabelTextChanged;label.TextChanged+=handler;label.FontChanged+=handler;actions.Add(ApplyWrapWidth);void OnLabelTextChanged(object sender,EventArgs e){measuredWidth=TextRenderer.MeasureText(label.Text,label.Font).Width;ScheduleLayout();}
                    // Trace from contentLayout at 700 px wide: the inset is 0+0+8 at the top
                    // level, then 8+18+8 = 34 inside a section padded 9 on each side. The limit is
                    // max(80, 666) = 666. A label measuring 900 px gets a 666 px cap, while one
                    // measuring 300 px gets 0, meaning no cap.
                    void ApplyWrapWidth(int width){int limit=Math.Max(80,width-availableWidth);SetMaximumWidth(label,measuredWidth>limit?limit:0);}
                }
                if(child.HasChildren&&child is not FlowLayoutPanel)
                    RegisterWrappingLabels(child,availableWidth,actions);
            }
        }
        /// <summary>
        /// Dark mode is on only when the file text exactly equals a pooled marker. A missing file
        /// is a FileNotFoundException, which falls under IOException and returns false.
        /// </summary>
        bool ReadDarkModeSetting()
        {
            try
            {
                return themeSettingsPath is not null&&File.ReadAllText(themeSettingsPath)==StringPool.GetString171();
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
        }
        /// <summary>
        /// Creates the directory first. Any IO, access or security error is swallowed, so the theme
        /// still switches for this session without being saved.
        /// </summary>
        private void SaveDarkModeSetting()
        {
            if (themeSettingsPath is null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(themeSettingsPath));
                File.WriteAllText(themeSettingsPath,darkMode ? StringPool.GetString171() : StringPool.GetString172());
            }
            catch (IOException)
            {
            }
            catch(UnauthorizedAccessException)
            {
            }
            catch (System.Security.SecurityException)
            {
            }
        }
        /// <summary>
        /// Passes a 4-byte int, 1 for dark or 0 for light. It tries attribute 20 first and retries
        /// with attribute 19 only if the first call returns a non-zero HRESULT.
        /// </summary>
        private void ApplyTitleBarTheme()
        {
            if (!IsHandleCreated) return;
            int value = darkMode?1:0;
            if (DwmSetWindowAttribute(Handle,20,ref value,4) != 0)DwmSetWindowAttribute(Handle,19,ref value,4);
        }
        /// <summary>
        /// The form's colours are set first, because ApplyThemeToChildren copies the form's
        /// ForeColor into labels and input controls.
        /// </summary>
        private void ApplyTheme()
        {
            BackColor=darkMode?Color.FromArgb(24,28,33):Color.FromArgb(247,248,250);
            ForeColor = darkMode ? DarkTextColor : TextColor;
            ApplyThemeToChildren(rootLayout);
            progressBar.Dark=darkMode;
            // The format radios match none of the child branches, so their colours are set
            // separately.
            ApplyFormatRadioTheme();
            themeButton.Text=darkMode?StringPool.GetString173():StringPool.GetString129();
            themeButton.AccessibleName=darkMode?StringPool.GetString175():StringPool.GetString174();
            toolTip.SetToolTip(themeButton,themeButton.AccessibleName);
            ApplyTitleBarTheme();
            // Invalidates the form and all children so owner-drawn borders and the progress bar
            // repaint in the new colours.
            Invalidate(true);
        }
        /// <summary>
        /// Recurses through the whole tree. Every control is visited, including those inside hidden
        /// panels, so options revealed later already have the right colours.
        /// </summary>
        private void ApplyThemeToChildren(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                BorderedTablePanel panel = child as BorderedTablePanel;
                ThemedButton button = child as ThemedButton;
                Label label = child as Label;
                LinkLabel link = child as LinkLabel;
                if (panel is not null)
                {
                    panel.BackColor=darkMode?Color.FromArgb(34,40,47):Color.White;
                    panel.BorderColor=darkMode?Color.FromArgb(65,77,87):Color.FromArgb(223,227,231);
                }
                else if (button is not null)
                {
                    // Only convertButton and addFilesButton keep the accent colour. Every other
                    // ThemedButton, including the options toggle, gets the neutral theme colours.
                    bool primary = button == convertButton || button == addFilesButton;
                    button.BackColor = primary ? AccentColor : darkMode ? Color.FromArgb(45, 53, 63) : Color.White;
                    button.ForeColor = primary || !darkMode ? TextColor : DarkTextColor;
                    button.DisabledForeColor = darkMode && !primary ? Color.FromArgb(158, 173, 187) : SystemColors.GrayText;
                    button.FlatAppearance.BorderColor = primary ? AccentColor : darkMode ? Color.FromArgb(89, 104, 119) : Color.FromArgb(204, 210, 216);
                    button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(250, 169, 61) : darkMode ? Color.FromArgb(64, 76, 88) : Color.FromArgb(235, 238, 242);
                    button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(224, 131, 20) : darkMode ? Color.FromArgb(83, 64, 41) : Color.FromArgb(255, 246, 233);
                }
                else if (label is not null)
                {
                    // A label already in either secondary colour stays secondary after a toggle.
                    // All other labels follow the form's ForeColor.
                    bool secondary = label.ForeColor==SecondaryTextColor||label.ForeColor==DarkSecondaryTextColor;
                    label.ForeColor=secondary?darkMode?DarkSecondaryTextColor:SecondaryTextColor:ForeColor;
                    // A LinkLabel is also a Label, so it gets the text colour above plus its own
                    // link colours.
                    if (link is not null)
                    {
                        link.LinkColor=darkMode?Color.FromArgb(255,187,97):Color.FromArgb(164,92,8);
                        link.ActiveLinkColor=darkMode?Color.FromArgb(255,218,165):Color.FromArgb(123,63,7);
                        link.VisitedLinkColor=link.LinkColor;
                    }
                }
                else if (child is TextBoxBase or ListBox or ComboBox)
                {
                    child.BackColor=darkMode?Color.FromArgb(25,31,37):SystemColors.Window;
                    child.ForeColor=ForeColor;
                }

                ApplyThemeToChildren(child);
            }
        }

        /// <summary>
        /// The border depends on Checked, so this runs again from each radio's CheckedChanged
        /// handler.
        /// </summary>
        private void ApplyFormatRadioTheme()
        {
            RadioButton[] radios = new[]{vpcRadio,azRadio};
            foreach(RadioButton radio in radios)
            {
                radio.BackColor=darkMode?Color.FromArgb(45,53,63):Color.White;
                radio.FlatAppearance.CheckedBackColor=darkMode?Color.FromArgb(67,49,29):Color.FromArgb(255,246,233);
                radio.FlatAppearance.BorderColor=radio.Checked?darkMode?AccentColor:Color.FromArgb(226,145,37):darkMode?Color.FromArgb(89,104,119):Color.FromArgb(223,227,231);
            }
        }
        /// <summary>
        /// Combining disables the custom-name checkbox but leaves its Checked value alone. The name
        /// row shows when either option is on, and the hint chooses one of three texts, with
        /// combining taking priority.
        /// </summary>
        private void UpdateNamingOptions()
        {
            customNameCheck.Enabled=!combineCheck.Checked;combinedNameRow.Visible=combineCheck.Checked||customNameCheck.Checked;namingHintLabel.Text=combineCheck.Checked?StringPool.GetString178():customNameCheck.Checked?StringPool.GetString177():StringPool.GetString176();
        }
        /// <summary>
        /// Restores the same defaults the field initializers set. The input list and output
        /// directory are left unchanged. The final UpdateNamingOptions call covers the case where
        /// no checkbox changed, so no CheckedChanged event fired.
        /// </summary>
        private void ResetOptions()
        {
            vpcRadio.Checked=true;asciiLayoutCombo.SelectedIndex=5;sourceUnitCombo.SelectedIndex=0;multiplierBox.Text=StringPool.GetString107();attributeReductionCheck.Checked=true;combineCheck.Checked=customNameCheck.Checked=keepPtxZeroCheck.Checked=egm96Check.Checked=false;combinedNameBox.Text=StringPool.GetString110();sourceEpsgBox.Text=targetEpsgBox.Text=spacingBox.Text=noiseRadiusBox.Text=StringPool.GetString113();coordinateOrderCombo.SelectedIndex=0;lasColorRangeCombo.SelectedIndex=lasIntensityRangeCombo.SelectedIndex=2;UpdateNamingOptions();
        }
        /// <summary>
        /// Every file-list action is disabled while the worker runs. Remove also requires a
        /// selection.
        /// </summary>
        private void UpdateButtons()
        {
            convertButton.Enabled=!worker.IsBusy&&inputList.Items.Count>0;
            removeFilesButton.Enabled=!worker.IsBusy&&inputList.SelectedIndices.Count>0;
            clearFilesButton.Enabled=!worker.IsBusy&&inputList.Items.Count>0;
        }
        /// <summary>
        /// Runs once, from the constructor. The order matters: contentLayout must exist before
        /// CreateSection, all labels must be in place before RegisterWrappingLabels, and relayout
        /// is invoked directly at the end because no handle exists yet for ScheduleLayout.
        /// </summary>
        void BuildLayout()
        {
            this.Text=StringPool.GetString179();Width=920;Height=760;MinimumSize=new Size(680,600);Font=new Font(StringPool.GetString170(),10.5f);ForeColor=TextColor;BackColor=Color.FromArgb(247,248,250);AutoScaleMode=AutoScaleMode.Dpi;
            StartPosition=FormStartPosition.CenterScreen;
            // The icon is cloned so the embedded stream and the temporary Icon can both be
            // disposed. If the resource is missing, the default icon stays.
            using (var iconStream=typeof(MainForm).Assembly.GetManifestResourceStream(StringPool.GetString180()))
                if (iconStream is not null) using (Icon icon = new Icon(iconStream))
                {
                    windowIcon=(Icon)icon.Clone();
                    Icon=windowIcon;
                }
            ShowIcon=true;
            // Three rows: the header at its natural height, the work area filling the remaining
            // space, and the action bar at its natural height.
            rootLayout = new TableLayoutPanel
            {
                Dock=DockStyle.Fill,
                Padding=new Padding(12),
                ColumnCount=1,
                RowCount=3
            };
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));Controls.Add(rootLayout);
            TableLayoutPanel headerLayout = new TableLayoutPanel
            {
                AutoSize=true,
                AutoSizeMode=AutoSizeMode.GrowAndShrink,
                ColumnCount=3,
                Dock=DockStyle.Fill,
                Margin=new Padding(0,0,0,7)
            };
            // Columns for a fixed 56 px logo, a stretching title, and auto-sized header buttons.
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,56));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Image.FromStream needs its stream kept open, so the image is copied into a new
            // Bitmap before the stream is closed. If the resource is missing, the PictureBox gets
            // a null image.
            using (Stream logoStream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(StringPool.GetString181()))
                if (logoStream is not null)
                    using (System.Drawing.Image logo=System.Drawing.Image.FromStream(logoStream))
                        logoImage=new Bitmap(logo);
            headerLayout.Controls.Add(new PictureBox
            {
                Image=logoImage,
                SizeMode=PictureBoxSizeMode.Zoom,
                Size=new Size(45,45),
                Margin=new Padding(0,0,10,0)
            },0,0);
            TableLayoutPanel titleLayout = CreateStack();
            Label titleLabel= new Label
            {
                Text=StringPool.GetString182(),
                AutoSize=true,
                Font=new Font(Font.FontFamily,15),
                Margin=Padding.Empty
            };
            AddRow(titleLayout, titleLabel);
            Label subtitleLabel=CreateHint(StringPool.GetString183());
            subtitleLabel.Margin=Padding.Empty;
            AddRow(titleLayout, subtitleLabel);
            headerLayout.Controls.Add(titleLayout,1,0);
            // A fixed size stops the header from shifting when the button text changes between
            // themes.
            themeButton.Name = StringPool.GetString184();themeButton.AutoSize=false;
            themeButton.Size = new Size(84, 30);
            themeButton.Margin = Padding.Empty;
            FlowLayoutPanel headerButtons=CreateFlow(loginButton, updatesButton, themeButton);headerButtons.WrapContents=false;headerLayout.Controls.Add(headerButtons,2,0);
            rootLayout.Controls.Add(headerLayout, 0, 0);
            Label linkHintLabel= CreateHint(StringPool.GetString185());
            linkHintLabel.Name=StringPool.GetString186();
            linkHintLabel.Margin = new Padding(0, 2, 8, 0);
            LinkLabel websiteLink = new LinkLabel
            {
                Name=StringPool.GetString187(),
                Text=StringPool.GetString188(),
                AutoSize=true,
                LinkColor=Color.FromArgb(164,92,8),
                Margin=new Padding(0,2,0,0)
            };
            // The link area covers the whole text. OnWebsiteLinkClicked opens the same pooled
            // target string directly.
            websiteLink.Links.Add(0, websiteLink.Text.Length, StringPool.GetString189());
            LinkLabel helpLink = new LinkLabel
            {
                Name=StringPool.GetString190(),
                Text=StringPool.GetString191(),
                AutoSize=true,
                LinkColor=Color.FromArgb(164,92,8),
                Margin=new Padding(12, 2, 0, 0)
            };
            helpLink.LinkClicked+=OnHelpLinkClicked;
            // The footer goes in header row 1 and spans all three columns, below the logo, title
            // and buttons.
            FlowLayoutPanel footerRow=CreateFlow(linkHintLabel,websiteLink,helpLink);footerRow.Margin=Padding.Empty;
            headerLayout.Controls.Add(footerRow,0,1);
            headerLayout.SetColumnSpan(footerRow,3);
            // Header and title width changes drive the title wrap actions and the footer width
            // caps in RelayoutAll.
            WatchClientWidth(headerLayout);
            WatchClientWidth(titleLayout);
            websiteLink.LinkClicked+=OnWebsiteLinkClicked;
            loginButton.Click += OnLoginClick;
            updatesButton.Click += OnCheckUpdatesClick;
            themeButton.Click += OnThemeClick;
            // F1 opens the help document through OnHelpRequested.
            HelpRequested += OnHelpRequested;
            rootLayout.Controls.Add(workArea, 0, 1);
            // contentLayout is docked to the top of this auto-scrolling panel. It grows to its
            // content height, and a vertical scrollbar appears once it is taller than the work
            // area.
            Panel scrollPanel = new Panel
            {
                Dock=DockStyle.Fill,
                AutoScroll=true,
                Margin=Padding.Empty,
                Padding=new Padding(0,0,4,0)
            };
            workArea.Controls.Add(scrollPanel);
            contentLayout = CreateStack();
            contentLayout.Dock=DockStyle.Top;scrollPanel.Controls.Add(contentLayout);
            WatchClientWidth(contentLayout);
            TableLayoutPanel sourceSection = CreateSection(StringPool.GetString192());
            // A fixed 44 px height. IntegralHeight is off so the list is not rounded to whole item
            // rows.
            inputList.Height=44;
            inputList.IntegralHeight=false;
            inputList.SelectionMode=SelectionMode.MultiExtended;
            inputList.HorizontalScrollbar=true;
            inputList.Margin=new Padding(0,0,0,3);
            AddRow(sourceSection, inputList);
            AddRow(sourceSection, CreateFlow(addFilesButton, removeFilesButton, clearFilesButton));
            AddRow(sourceSection, CreateHint(StringPool.GetString193()));
            TableLayoutPanel outputSection = CreateSection(StringPool.GetString194());
            TableLayoutPanel formatLayout=new TableLayoutPanel
            {
                AutoSize=true,
                ColumnCount=2,
                RowCount=1,
                Dock=DockStyle.Fill
            };
            formatLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            formatLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            // The starting row height. LayoutFormatRadios raises it when the wrapped radio text
            // needs more room.
            formatLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,78));
            // Both radios are turned into flat, filling toggle buttons that sit side by side.
            foreach (RadioButton radio in new[]{vpcRadio,azRadio})
            {
                radio.Appearance=Appearance.Button;
                radio.FlatStyle=FlatStyle.Flat;
                radio.AutoSize=false;
                radio.Dock=DockStyle.Fill;
                radio.Height=78;
                radio.TextAlign=ContentAlignment.MiddleLeft;
                radio.Padding=new Padding(9,3,7,3);
                radio.Margin=new Padding(0,0,8,0);
                radio.UseVisualStyleBackColor=false;
            }
            vpcRadio.Text=StringPool.GetString195();
            azRadio.Text=StringPool.GetString196();
            formatLayout.Controls.Add(vpcRadio,0,0);
            formatLayout.Controls.Add(azRadio,1,0);
            // -1 forces the next LayoutFormatRadios call to recompute. The font-change handlers
            // reset it the same way.
            int formatWidth = -1;
            WatchClientWidth(formatLayout);
            vpcRadio.FontChanged += OnFormatFontChanged;
            azRadio.FontChanged += OnSecondaryFontChanged;
            // Both radios share one parent, so they are mutually exclusive, and vpcRadio's
            // CheckedChanged fires on every switch in either direction. The hint update and
            // relayout therefore only need to hang off vpcRadio.
            vpcRadio.CheckedChanged+= OnVpcCheckedChanged;
            azRadio.CheckedChanged+= OnAzCheckedChanged;
            AddRow(outputSection, formatLayout);
            AddRow(outputSection, CreateHint(StringPool.GetString197()));
            TableLayoutPanel outputRow = new TableLayoutPanel
            {
                AutoSize=true,
                ColumnCount=2,
                Dock=DockStyle.Fill
            };
            outputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            outputRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Button browseButton = CreateButton(StringPool.GetString198(), false);
            outputDirectoryBox.Dock = DockStyle.Fill;
            outputRow.Controls.Add(outputDirectoryBox, 0, 0);
            outputRow.Controls.Add(browseButton, 1, 0);
            AddRow(outputSection, CreateLabeledField(StringPool.GetString199(), outputRow));
            // Source unit and ASCII layout sit side by side in two equal columns.
            TableLayoutPanel unitRow = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };
            unitRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            unitRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            unitRow.Controls.Add(CreateLabeledField(StringPool.GetString200(), sourceUnitCombo), 0, 0);
            unitRow.Controls.Add(CreateLabeledField(StringPool.GetString201(), asciiLayoutCombo), 1, 0);
            AddRow(outputSection, unitRow);
            customNameCheck.Text=StringPool.GetString202();
            customNameCheck.AutoSize=true;
            // The placeholder text is replaced by UpdateNamingOptions at the end of BuildLayout.
            namingHintLabel = CreateHint(StringPool.GetString140());
            AddRow(outputSection, namingHintLabel);
            customNameCheck.CheckedChanged+= OnCustomNameCheckedChanged;
            combineCheck.CheckedChanged+= OnCombineCheckedChanged;
            // A section with no heading. Its first row is the button that expands or collapses
            // optionsPanel.
            TableLayoutPanel optionsSection = CreateSection(null);
            optionsSection.Padding = new Padding(6);
            Button optionsToggleButton = CreateButton(StringPool.GetString203(), false);
            AddRow(optionsSection, optionsToggleButton);
            optionsToggleButton.FlatAppearance.BorderSize = 0;
            optionsToggleButton.BackColor = Color.White;
            optionsToggleButton.TextAlign = ContentAlignment.MiddleLeft;
            optionsToggleButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 238, 242);
            optionsToggleButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(255, 246, 233);
            // Hidden at start. Hidden rows take no space in the auto-sized stack.
            optionsPanel = CreateStack();
            optionsPanel.Visible = false;
            AddRow(optionsSection, optionsPanel);
            optionsToggleButton.Click+= HandleToggleOptions;
            AddRow(optionsPanel, combineCheck);
            AddRow(optionsPanel, customNameCheck);
            combinedNameRow = CreateLabeledField(StringPool.GetString204(), combinedNameBox);
            AddRow(optionsPanel, combinedNameRow);
            AddRow(optionsPanel, CreateLabeledField(StringPool.GetString205(), multiplierBox));
            AddRow(optionsPanel, CreateHint(StringPool.GetString206()));
            AddRow(optionsPanel, keepPtxZeroCheck);
            AddRow(optionsPanel, attributeReductionCheck);
            AddRow(optionsPanel, CreateLabeledField(StringPool.GetString207(), lasColorRangeCombo));
            AddRow(optionsPanel, CreateLabeledField(StringPool.GetString208(), lasIntensityRangeCombo));
            AddRow(optionsPanel, CreateLabeledField(StringPool.GetString209(), sourceEpsgBox));
            AddRow(optionsPanel, CreateLabeledField(StringPool.GetString210(), targetEpsgBox));
            AddRow(optionsPanel, CreateLabeledField(StringPool.GetString211(), coordinateOrderCombo));
            AddRow(optionsPanel, egm96Check);
            AddRow(optionsPanel, CreateHint(StringPool.GetString212()));
            AddRow(optionsPanel, CreateLabeledField(StringPool.GetString213(), spacingBox));
            AddRow(optionsPanel, CreateLabeledField(StringPool.GetString214(), noiseRadiusBox));
            AddRow(optionsPanel, formatHintLabel);
            var resetButton = CreateButton(StringPool.GetString215(), false);
            // The format hint text is set once here. Later changes come from OnVpcCheckedChanged.
            AddRow(optionsPanel, CreateFlow(resetButton));resetButton.Click+= OnResetClick;UpdateFormatHint();
            showLogCheck.Text=StringPool.GetString216();
            AddRow(contentLayout, showLogCheck);
            // These settings replace the initializer's no-wrap, two-scrollbar setup. The box stays
            // hidden until showLogCheck is checked.
            logBox.Height=165;
            logBox.Visible=false;
            logBox.WordWrap=true;
            logBox.ScrollBars=ScrollBars.Vertical;
            AddRow(contentLayout, logBox);showLogCheck.CheckedChanged+= OnShowLogCheckedChanged;
            TableLayoutPanel actionLayout = CreateStack();
            actionLayout.Padding = new Padding(0, 4, 0, 0);
            convertButton.FlatStyle = FlatStyle.Flat;
            convertButton.BackColor = AccentColor;
            convertButton.ForeColor = TextColor;
            convertButton.Height = 34;
            convertButton.FlatAppearance.BorderColor = AccentColor;
            convertButton.MinimumSize = new Size(112, 34);
            cancelButton.MinimumSize = new Size(90, 34);
            openOutputButton.MinimumSize = new Size(120, 34);
            // Cancel and Open output share the neutral flat style. Convert keeps the accent style
            // set above.
            foreach (Button button in new[] { cancelButton, openOutputButton })
            {
                button.FlatStyle = FlatStyle.Flat;
                button.BackColor = Color.White;
                button.UseVisualStyleBackColor = false;
                button.FlatAppearance.BorderColor = Color.FromArgb(204, 210, 216);
            }
            openOutputButton.BackColor = Color.White;
            AddRow(actionLayout, CreateFlow(convertButton, cancelButton, openOutputButton));
            progressBar.Height = 10;
            AddRow(actionLayout, progressBar);
            // With AutoSize off, LayoutStatusLabel sets the height from wrapped-text measurement,
            // so long status lines wrap inside the action bar instead of widening it.
            statusLabel.AutoSize = false;
            statusLabel.MaximumSize = Size.Empty;
            statusLabel.ForeColor = SecondaryTextColor;
            statusLabel.Font = new Font(StringPool.GetString170(), 9);
            statusLabel.Margin = new Padding(0, 3, 0, 0);
            AddRow(actionLayout, statusLabel);
            rootLayout.Controls.Add(actionLayout, 0, 2);
            // Caches the width last used by LayoutStatusLabel. -1 forces a re-measure.
            int statusWidth = -1;
            WatchClientWidth(actionLayout);
            statusLabel.TextChanged += OnStatusTextChanged;
            statusLabel.FontChanged += OnStatusFontChanged;
            // Title and content labels get separate action lists, because each is driven by its
            // own container's width in RelayoutAll.
            List<Action<int>> titleWrapActions = new List<Action<int>>();
            RegisterWrappingLabels(titleLayout, 0, titleWrapActions);
            List<Action<int>> contentWrapActions = new List<Action<int>>();
            RegisterWrappingLabels(contentLayout, 0, contentWrapActions);
            // From here on ScheduleLayout can queue passes, once the handle exists.
            relayout = RelayoutAll;
            addFilesButton.Click+= OnAddFilesClick;
            removeFilesButton.Click+= OnRemoveFilesClick;
            clearFilesButton.Click+= OnClearFilesClick;
            inputList.SelectedIndexChanged+= OnInputSelectionChanged;
            browseButton.Click+= OnBrowseOutputClick;
            // DragEnter decides whether a drop is accepted, and DragDrop adds the files.
            AllowDrop=true;DragEnter+= OnDragEnterFiles;DragDrop+= OnDragDropFiles;
            convertButton.Click+= OnConvertClick;
            cancelButton.Click+= OnCancelClick;
            openOutputButton.Click+= OnOpenOutputClick;
            worker.DoWork+= OnDoWork;
            worker.RunWorkerCompleted+= OnWorkerCompleted;
            progressTimer.Tick+= OnProgressTimerTick;
            FormClosing+= OnFormClosingWhileBusy;
            Shown+= OnShown;
            // ApplyTheme runs after every control has been added, so its recursion reaches them
            // all.
            UpdateNamingOptions();UpdateButtons();ApplyTheme();
            relayout.Invoke();

            // Splits the layout width in half and asks each radio how tall it must be to wrap its
            // text at that width, minus its margins. At width 800, each gets 400−8 = 392. At width
            // 801, the second gets 401−8 = 393. The row uses the taller result, and never less
            // than 78.
            void LayoutFormatRadios()
            {
                int width = formatLayout.ClientSize.Width;
                // An unchanged width, or a zero width before layout, is skipped.
                if (width == formatWidth || width <= 0) return;
                formatWidth = width;
                int half = width/2;
                int height = Math.Max(78, Math.Max(((WrappingRadioButton)vpcRadio).HeightForWidth(half-vpcRadio.Margin.Horizontal), ((WrappingRadioButton)azRadio).HeightForWidth(width-half-azRadio.Margin.Horizontal)));
                if (formatLayout.RowStyles[0].Height!=height)
                    formatLayout.RowStyles[0].Height=height;
            }
            void OnFormatFontChanged(object sender,EventArgs e)
            {
                formatWidth=-1;ScheduleLayout();
            }
            void OnSecondaryFontChanged(object sender, EventArgs e)
            {
                formatWidth = -1;ScheduleLayout();
            }
            // Toggles the options panel and swaps the toggle text between two pooled strings. The
            // section height changes, so a relayout is queued.
            void HandleToggleOptions(object sender, EventArgs e)
            {
                optionsPanel.Visible = !optionsPanel.Visible;
                optionsToggleButton.Text = optionsPanel.Visible ? StringPool.GetString227() : StringPool.GetString203();
                ScheduleLayout();
            }
            // Measures the status text word-wrapped at the action bar width, with a minimum of
            // 120, and adds 2 px. The result is cached by width, and text or font changes clear
            // the cache.
            void LayoutStatusLabel()
            {
                int width = Math.Max(120, actionLayout.ClientSize.Width);
                if (width == statusWidth) return;
                statusWidth = width;
                int height = TextRenderer.MeasureText(statusLabel.Text, statusLabel.Font, new Size(width, 10000), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 2;
                if (statusLabel.Height != height)
                    statusLabel.Height = height;
            }
            void OnStatusTextChanged(object sender, EventArgs e)
            {
                statusWidth = -1;ScheduleLayout();
            }
            void OnStatusFontChanged(object sender, EventArgs e)
            {
                statusWidth = -1;ScheduleLayout();
            }
            // The single pass run by ScheduleLayout and once directly at startup. Content wrap and
            // the format radios are skipped while a drag-resize holds layout suspended.
            // EndResizeLayout queues another pass to catch up afterwards.
            void RelayoutAll()
            {
                // Header width minus 8, with a floor of 100, caps the footer row and its hint so
                // they wrap rather than widen the header.
                int width = Math.Max(100, headerLayout.ClientSize.Width - 8);
                SetMaximumWidth(footerRow, width);
                SetMaximumWidth(linkHintLabel, width);
                foreach (Action<int> action in titleWrapActions)
                    action(titleLayout.ClientSize.Width);
                if (!layoutSuspended)
                {
                    foreach (Action<int> action in contentWrapActions)
                        action(contentLayout.ClientSize.Width);
                    LayoutFormatRadios();
                }
                LayoutStatusLabel();
            }
        }
        
        /// <summary>
        /// Looks for the help file under the application base directory. A missing file raises
        /// FileNotFoundException so it lands in the same catch, and any failure is shown in the
        /// status line instead of being thrown.
        /// </summary>
        void OpenHelpDocument()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringPool.GetString217(), StringPool.GetString218());
            try
            {
                if (!File.Exists(path)) throw new FileNotFoundException(StringPool.GetString219(), path);
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                };
                // The start info is passed through ShellOpen.Fix before the process is started.
                Process.Start(ShellOpen.Fix(startInfo));
            }
            catch (Exception error)
            {
                statusLabel.Text = StringPool.GetString220() + error.Message;
            }
        }

        /// <summary>
        /// Shrinks the minimum size and then the window to fit the area, and moves the window only
        /// as far as needed to be inside it. With an area of 1366×728 at the origin, a 920×760
        /// window at top 20 becomes 920×728 at top max(0, min(20, 0)) = 0.
        /// </summary>
        private void FitToWorkingArea(Rectangle area)
        {
            MinimumSize=new Size(Math.Min(MinimumSize.Width,area.Width),Math.Min(MinimumSize.Height,area.Height));
            int width=Math.Min(Width,area.Width);int height=Math.Min(Height,area.Height);
            Bounds=new Rectangle(Math.Max(area.Left,Math.Min(Left,area.Right-width)),Math.Max(area.Top,Math.Min(Top,area.Bottom-height)),width,height);
        }

        /// <summary>Ends a layout suspended during resizing.</summary>
        private void OnResizeTimerTick(object sender,EventArgs e) => EndResizeLayout();

        /// <summary>
        /// layoutPending is cleared before relayout runs, so a request raised during this pass
        /// queues a new pass rather than being lost.
        /// </summary>
        private void RunScheduledLayout()
        {
            layoutPending=false;
            if (!IsDisposed && !Disposing) relayout();
        }

        /// <summary>Opens the bundled help document.</summary>
        private void OnHelpLinkClicked(object sender, LinkLabelLinkClickedEventArgs e) => OpenHelpDocument();

        /// <summary>
        /// Any failure to launch is shown in the status line rather than thrown.
        /// </summary>
        private void OnWebsiteLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = StringPool.GetString189(),
                    UseShellExecute = true
                };
                Process.Start(ShellOpen.Fix(startInfo));
            }
            catch (Exception error)
            {
                statusLabel.Text = StringPool.GetString221() + error.Message;
            }
        }

        /// <summary>Starts account login.</summary>
        private void OnLoginClick(object sender, EventArgs e) => Elrivia.PointCloud.Online.OnlineIntegration.ShowLogin(this);

        /// <summary>Checks for updates.</summary>
        private void OnCheckUpdatesClick(object sender, EventArgs e) => Elrivia.PointCloud.Online.OnlineIntegration.CheckUpdates(this, false);

        /// <summary>
        /// The new theme is applied before it is saved, so a failed save still leaves the switched
        /// theme on screen.
        /// </summary>
        private void OnThemeClick(object sender, EventArgs e)
        {
            this.darkMode = !this.darkMode;
            this.ApplyTheme();
            this.SaveDarkModeSetting();
        }

        /// <summary>
        /// Handled stops further help processing for the same request.
        /// </summary>
        private void OnHelpRequested(object sender, HelpEventArgs e)
        {
            this.OpenHelpDocument();
            e.Handled = true;
        }

        private void OnVpcCheckedChanged(object sender, EventArgs e)
        {
            ApplyFormatRadioTheme();UpdateFormatHint();
            ScheduleLayout();
        }

        /// <summary>
        /// Only the border colours need refreshing here. vpcRadio's handler covers the hint and the
        /// layout.
        /// </summary>
        private void OnAzCheckedChanged(object sender, EventArgs e)
        {
            ApplyFormatRadioTheme();
        }

        private void OnCustomNameCheckedChanged(object sender, EventArgs e)
        {
            UpdateNamingOptions();
        }

        private void OnCombineCheckedChanged(object sender, EventArgs e)
        {
            UpdateNamingOptions();
        }

        private void OnResetClick(object sender, EventArgs e)
        {
            ResetOptions();
        }

        private void OnShowLogCheckedChanged(object sender, EventArgs e)
        {
            logBox.Visible=showLogCheck.Checked;
            ScheduleLayout();
        }

        /// <summary>
        /// The dialog is disposed in finally whether or not files were chosen.
        /// </summary>
        private void OnAddFilesClick(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = StringPool.GetString222(),
                Multiselect = true,
                CheckFileExists = true,
                Filter = StringPool.GetString223()
            };
            try { if (dialog.ShowDialog(this) == DialogResult.OK) AddInputFiles(dialog.FileNames); }
            finally { dialog?.Dispose(); }
        }

        /// <summary>
        /// Always removes the first selected index, because indices shift after each removal. The
        /// loop ends when no selection remains.
        /// </summary>
        private void OnRemoveFilesClick(object sender, EventArgs e)
        {
            while(inputList.SelectedIndices.Count>0)inputList.Items.RemoveAt(inputList.SelectedIndices[0]);UpdateButtons();
        }
        
        private void OnClearFilesClick(object sender, EventArgs e)
        {
            inputList.Items.Clear();UpdateButtons();
        }

        private void OnInputSelectionChanged(object sender, EventArgs e)
        {
            UpdateButtons();
        }

        /// <summary>
        /// Starts the folder browser at the current output text, and replaces that text only when
        /// the user confirms.
        /// </summary>
        private void OnBrowseOutputClick(object sender, EventArgs e)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog
            {
                Description = StringPool.GetString224(),
                SelectedPath = outputDirectoryBox.Text
            };
            try { if (dialog.ShowDialog(this) == DialogResult.OK) outputDirectoryBox.Text = dialog.SelectedPath; }
            finally { dialog?.Dispose(); }
        }

        /// <summary>
        /// Copy is shown only for file drops while idle. Otherwise Effect stays at its default and
        /// the drop is refused.
        /// </summary>
        private void OnDragEnterFiles(object sender, DragEventArgs e)
        {
            if(!worker.IsBusy&&e.Data.GetDataPresent(DataFormats.FileDrop))e.Effect= DragDropEffects.Copy;
        }

        /// <summary>
        /// Rechecks the worker state before adding files, then AddInputFiles filters out anything
        /// that is not an existing file.
        /// </summary>
        private void OnDragDropFiles(object sender, DragEventArgs e)
        {
            if(!worker.IsBusy)AddInputFiles((string[])e.Data.GetData(DataFormats.FileDrop));
        }

        private void OnConvertClick(object sender, EventArgs e) => StartConversion();

        /// <summary>Requests cancellation of the active conversion.</summary>
        private void OnCancelClick(object sender, EventArgs e) => RequestCancel();

        /// <summary>
        /// Opens whatever is in the output box through the shell. Failures go to the log, which is
        /// then shown.
        /// </summary>
        private void OnOpenOutputClick(object sender, EventArgs e)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = outputDirectoryBox.Text,
                    UseShellExecute = true
                };
                Process.Start(ShellOpen.Fix(startInfo));
            }
            catch (Exception error)
            {
                logBox.AppendText(error+"");showLogCheck.Checked=true;
            }
        }

        /// <summary>
        /// Runs on a worker thread and must not touch controls. The engine reports through
        /// ReportProgress, and its return value becomes e.Result for OnWorkerCompleted.
        /// </summary>
        private void OnDoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            e.Result = ConversionEngine.Run((ConversionRequest)e.Argument, cancellation.Token, ReportProgress);
        }
        private void OnProgressTimerTick(object sender, EventArgs e)=>ShowPendingProgress();

        /// <summary>
        /// Runs once the window is visible. It fits the window to the working area of its screen,
        /// queues a layout pass, and gives OnlineIntegration a way to check whether a conversion is
        /// running before initialising it.
        /// </summary>
        private void OnShown(object sender, EventArgs e)
        {
            FitToWorkingArea(Screen.FromRectangle(Bounds).WorkingArea);
            ScheduleLayout();
            Elrivia.PointCloud.Online.OnlineIntegration.IsBusy=IsWorkerBusy;
            Elrivia.PointCloud.Online.OnlineIntegration.Initialize(this,StringPool.GetString225(),StringPool.GetString74());
        }

        /// <summary>
        /// Called from the worker thread. It only replaces the stored snapshot under the lock and
        /// never touches controls.
        /// </summary>
        private void ReportProgress(ConversionProgress progress)
        {
            lock (progressLock) pendingProgress=progress;
        }
        /// <summary>
        /// Passed to OnlineIntegration as its busy check, and reflects the worker's IsBusy state.
        /// </summary>
        bool IsWorkerBusy()=>worker.IsBusy;
    }
}
