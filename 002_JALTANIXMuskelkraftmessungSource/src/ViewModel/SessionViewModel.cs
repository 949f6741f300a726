/*
 * Runs a live force-measurement session. The user picks type, mode, side, repetitions and duration
 * for CurrentReport, and the machine is calibrated through text commands sent by _commandSender.
 * StartRecording then launches one of three sequences (fixed angle, dynamic, constant speed),
 * chained through Task.Delay continuations that share one cancellation token. Incoming sensor
 * lines arrive through ProcessForceValue, TestForDynamicModeEnd and CalibrateSensors, which turn
 * them into Measure objects stored in CurrentReport and plotted live. EndRepetitionFunc moves each
 * repetition's measures into CurrentReport.Repetitions, and LoadCharts rebuilds the repetition
 * charts and the historic min/avg/max graphs from them and from the patient's earlier reports.
 */
using JALTANIX.Muskelkraftmessung.Sources.Events;
using JALTANIX.Muskelkraftmessung.Sources.Model;
using JALTANIX.Muskelkraftmessung.Values;

using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Defaults;
using LiveCharts.Wpf;

using Prism.Commands;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
namespace JALTANIX.Muskelkraftmessung.Sources.ViewModel
{
    /// <summary> Displayed during the session when not loading a past session. </summary>
    public class SessionViewModel : BaseViewModel
    {
        /// <summary>
        /// Loaded once in the constructor from Sounds/beep.wav beside the executable. PlaySync
        /// blocks the calling thread until the sound ends, so every beep also delays whatever step
        /// follows it.
        /// </summary>
        private readonly SoundPlayer mediaPlayer;
        /// <summary>
        /// Backing field of MainViewModel. It must be assigned before Calibrated is set, because
        /// the Calibrated setter calls MainViewModel.UpdateTabStates.
        /// </summary>
        private MainViewModel _mainViewModel;
        SessionState state;
        /// <summary> The communication protocol used for naming console commands to send to the hardware. </summary>
        readonly ZALVAVIA.CWIBoard.CWIBoard.CommandSender _commandSender;

        /// <summary>
        /// Each list pairs the key stored in the report (for example "L") with a resource name (for
        /// example "Left"). The Types, Modes and Sides properties replace the resource name with
        /// its localized text.
        /// </summary>
        List<KeyValuePair<string, string>> _types;
        List<KeyValuePair<string, string>> _modes;
        List<KeyValuePair<string, string>> _sides;

        /// <summary>
        /// Counts the repetitions started by the dynamic and constant speed sequences. It is
        /// incremented before each repetition and compared with CurrentReport.Repetition to decide
        /// whether another one follows.
        /// </summary>
        int _currentRepetition;
        Patient _currentPatient;
        Report _currentReport;

        /// <summary>
        /// Calibrated force of the first processed line after LoadCharts has cleared _baselineSet;
        /// LastStrengthValue is measured relative to it.
        /// </summary>
        double _baseline;
        bool _baselineSet;
        /// <summary>
        /// AxisMax and AxisMin hold the visible time window of the live charts in milliseconds,
        /// kept by SetAxisLimits. AxisYMax and AxisYMin are in chart units, already multiplied by
        /// 0.0098 like the plotted values.
        /// </summary>
        long _axisMax;
        long _axisMin;
        double _axisYMax;
        double _axisYMin;

        int QuarterTurnSteps => FullRotationSteps / 4;
        int FlexionSteps => Convert.ToInt32(CurrentPatient.FlexionAngle / 360f * FullRotationSteps);
        int ExtensionSteps => Convert.ToInt32(CurrentPatient.ExtensionAngle / 360f * FullRotationSteps);

        /// <summary>
        /// Milliseconds for a full turn at the chosen duration, four times the duration in seconds.
        /// Example: Duration 5 gives 5 * 4 * 1000 = 20000 ms, and Calibrate divides it back by 4
        /// and by 1000 to send 5.
        /// </summary>
        int FullRotationTime => CurrentReport.Duration * 4 * 1000;
        int FlexionTime => Convert.ToInt32((90 - CurrentPatient.FlexionAngle) / 360f * FullRotationTime);
        /// <summary>
        /// Time to sweep from FlexionAngle to ExtensionAngle, used as the wait for each movement of
        /// the constant speed sequence. Example: flexion 30, extension 150 and Duration 5 give 120
        /// / 360 * 20000 = 6666.7, rounded to 6667 ms.
        /// </summary>
        int ExtensionTime => Convert.ToInt32((CurrentPatient.ExtensionAngle - CurrentPatient.FlexionAngle) / 360f * FullRotationTime);
        int FullRotationSteps = 64000;
        /// <summary>
        /// Length in milliseconds of each pause in the sequences. GetSessionDuration uses the
        /// integer division PauseTime / 1000, so only whole seconds count there.
        /// </summary>
        int PauseTime = 3000;

        double lastStrengthValue;
        double lastStrengthValueDisplay;
        /// <summary>
        /// Gates recording. CanStartRecording, CanStopRecording and CanCreateNewReport all require
        /// it, and Calibrate sets it only once the machine has been moved back to its start angle.
        /// </summary>
        bool _calibrated;
        /// <summary>
        /// When true, the next RepositionateFunc call does not move the machine and only clears the
        /// flag.
        /// </summary>
        bool _justLoaded;
        string selectedMode;
        /// <summary>
        /// Wall-clock start of the current movement. Before each extension phase the sequences
        /// shift it by 6000 ms, the sum of the two 3000 ms pauses that come in between.
        /// </summary>
        DateTime startTime;
        
        /// <summary>
        /// Source of every localized label, instruction and message box text in this class.
        /// </summary>
        ResourceManager _res = Values.Constants.GetResourceManager();

        public MainViewModel MainViewModel
        {
            get => _mainViewModel;
            set
            {
                if (value != _mainViewModel)
                {
                    _mainViewModel = value;
                    OnPropertyChanged(nameof(MainViewModel));

                }
            }
        }


        public SessionState State
        {
            get => state;

            set
            {
                state = value;
                OnPropertyChanged(nameof(State));
            }
        }

        /// <summary>
        /// Recomputed on every read, so the displayed text follows the resource manager's current
        /// culture. A resource name that is not found yields a null text, while the key still
        /// passes through unchanged.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Types => _types.Select(o => new KeyValuePair<string, string>(o.Key, _res.GetString(o.Value)));
        public IEnumerable<KeyValuePair<string, string>> Modes => _modes.Select(o => new KeyValuePair<string, string>(o.Key, _res.GetString(o.Value)));
        public IEnumerable<KeyValuePair<string, string>> Sides => _sides.Select(o => new KeyValuePair<string, string>(o.Key, _res.GetString(o.Value)));

        /// <summary>
        /// Choices offered by the view, all filled in the constructor: Repetitions 1 to 5,
        /// Durations 3 to 12 seconds, FixedAngles 0 to 180 degrees, and Thresholds.
        /// </summary>
        public List<int> Repetitions { set; get; }
        public List<KeyValuePair<int, string>> Durations { set; get; }
        public List<int> FixedAngles { set; get; }
        public List<KeyValuePair<double, string>> Thresholds { set; get; }

        /// <summary>
        /// Plain field access with no change notification, so the view is not told when a sequence
        /// advances the count.
        /// </summary>
        public int CurrentRepetition
        {
            get => _currentRepetition;
            set => _currentRepetition = value;
        }
        public Patient CurrentPatient
        {
            get => _currentPatient;
            set
            {
                _currentPatient = value;
                OnPropertyChanged(nameof(CurrentPatient));
            }
        }
        /// <summary>
        /// Replacing the report refreshes every button state, because most of the Can* properties
        /// read CurrentReport.
        /// </summary>
        public Report CurrentReport
        {
            get => _currentReport;
            set
            {
                _currentReport = value;
                OnPropertyChanged(nameof(CurrentReport));
                UpdateButtonsStates();
            }
        }

        public long AxisMax
        {
            get => _axisMax;
            set
            {
                _axisMax = value;
                OnPropertyChanged("AxisMax");
            }
        }
        public long AxisMin
        {
            get => _axisMin;
            set
            {
                _axisMin = value;
                OnPropertyChanged("AxisMin");
            }
        }
        public double AxisYMax
        {
            get => _axisYMax;
            set
            {
                _axisYMax = value;
                OnPropertyChanged("AxisYMax");
            }
        }
        public double AxisYMin
        {
            get => _axisYMin;
            set
            {
                _axisYMin = value;
                OnPropertyChanged("AxisYMin");
            }
        }
        /// <summary>
        /// Set once in the constructor, to 1 and 50, and never changed afterwards in this class.
        /// </summary>
        public double AxisStep { set; get; }
        public double AxisUnit { set; get; }
        public Func<double, string> DateTimeFormatter { set; get; }

        /// <summary>
        /// Bound live values. In Wrist mode each chart series holds one line whose Values are these
        /// collections. In Fingers mode each holds four lines with their own collections instead.
        /// </summary>
        public ChartValues<TimeValueMeasure> ExtensionChartValues { get; set; }
        public ChartValues<TimeValueMeasure> FlexionChartValues { get; set; }
        public SeriesCollection ExtensionChartSeries { get; set; }
        public SeriesCollection FlexionChartSeries { get; set; }
        /// <summary>
        /// Historic1 receives the flexion ("F") graph and Historic2 the extension ("E") graph. The
        /// Fixed variants are filled only in FixedAngle mode.
        /// </summary>
        public SeriesCollection Historic1Series { get; set; }
        public SeriesCollection Historic2Series { get; set; }
        public SeriesCollection Historic1SeriesFixed { get; set; }
        public SeriesCollection Historic2SeriesFixed { get; set; }

        /// <summary>
        /// Strength relative to the baseline, divided by 100 and updated for every processed line.
        /// </summary>
        public double LastStrengthValue
        {
            get => lastStrengthValue;
            set
            {
                lastStrengthValue = value;
                OnPropertyChanged("LastStrengthValue");
            }
        }
        public double LastStrengthValueDisplay
        {
            get => lastStrengthValueDisplay;
            set
            {
                lastStrengthValueDisplay = value;
                OnPropertyChanged("LastStrengthValueDisplay");
            }
        }
        /// <summary>
        /// Notifies its own change, the tab states of MainViewModel and all button states. Setting
        /// it from the background task in Calibrate therefore updates the whole view.
        /// </summary>
        public bool Calibrated
        {
            get => _calibrated;
            set
            {
                _calibrated = value;
                OnPropertyChanged(nameof(Calibrated));
                this.MainViewModel.UpdateTabStates();
                UpdateButtonsStates();

            }
        }
        public bool JustLoaded
        {
            get => _justLoaded;
            set
            {
                _justLoaded = value; OnPropertyChanged(nameof(JustLoaded));
            }
        }
        /// <summary>
        /// True only when every condition holds: calibrated, report unsaved, not recording, no
        /// repetition recorded yet, type, side and mode chosen, and a patient loaded. On top of
        /// that, either the mode is FixedAngle or a repetition count and a duration above zero are
        /// set. A new report has Repetition -1, so the other modes stay blocked until a count is
        /// picked.
        /// </summary>
        public bool CanStartRecording => Calibrated && !CurrentReport.Saved && !_isRecording && CurrentReport.Repetitions.Count <= 0 && CurrentReport.Type != null && CurrentReport.Side != null && CurrentReport.Mode != null && this.MainViewModel.IsPatientLoaded() && (DisplayFixedAngle || (CurrentReport.Repetition > 0 && CurrentReport.Duration > 0));
        public bool CanStopRecording => Calibrated && !CurrentReport.Saved && _isRecording;
        public bool CanEditReportOptions => !CurrentReport.Saved;
        public bool ShowEditRepetitionDuration => !DisplayFixedAngle;
        /// <summary>
        /// Needs at least one recorded repetition and no running sequence.
        /// </summary>
        public bool CanSaveReport => CurrentReport.Repetitions.Count > 0 && !_isRecording;
        public bool CanCreateNewReport => !_isRecording && Calibrated;

        /// <summary>
        /// Writes the mode straight into CurrentReport, so CurrentReport must already exist. The
        /// display flags are notified here because they read CurrentReport.Mode.
        /// </summary>
        public string SelectedMode
        {
            get => selectedMode;
            set
            {
                selectedMode = value;
                CurrentReport.Mode = value;
                OnPropertyChanged(nameof(SelectedMode));
                OnPropertyChanged(nameof(DisplayFixedAngle));
                OnPropertyChanged(nameof(DisplayDynamicMode));
                OnPropertyChanged(nameof(ShowEditRepetitionDuration));
            }
        }
        /// <summary>
        /// The compared strings are keys of _modes. Any other value, including null after a new
        /// report, makes StartRecording take the constant speed path.
        /// </summary>
        public bool DisplayFixedAngle => CurrentReport.Mode == "FixedAngle";
        public bool DisplayDynamicMode => CurrentReport.Mode == "Dynamic";
        public DateTime StartTime
        {
            get => startTime;
            set
            {
                startTime = value;
                OnPropertyChanged(nameof(StartTime));
            }
        }
        /// <summary>
        /// Key of the chosen Thresholds entry, sent as it is in the "F start dynamic" commands.
        /// </summary>
        public double DynamicModeThreshold
        {
            get => _dynamicModeThreshold;
            set
            {
                _dynamicModeThreshold = value;
                OnPropertyChanged(nameof(DynamicModeThreshold));
            }
        }
        /// <summary>
        /// Cleared while NewReportFunc rebuilds the report, so that a reposition request cannot
        /// move the machine in the middle of the reset.
        /// </summary>
        public bool CanRepositionate
        {
            get => _canRepositionate;
            set
            {
                _canRepositionate = value;
                OnPropertyChanged(nameof(CanRepositionate));
            }
        }

        /// <summary>
        /// With "S", LoadCharts builds the historic graphs from the current session; with "P", from
        /// the patient's past reports. FixedAngle mode forces "P".
        /// </summary>
        public String GraphsHistoricType
        {
            get => graphsHistoricType;
            set
            {
                graphsHistoricType = value;
                OnPropertyChanged(nameof(GraphsHistoricType));
            }
        }

        string _currentInstructions;
        public string CurrentInstructions
        {
            get => _currentInstructions;
            set
            {
                _currentInstructions = value;
                OnPropertyChanged(nameof(CurrentInstructions));
            }
        }

        public String DurationTooltip
        {
            get
            {
                // Uses the localized "Undefined" text when GetSessionDuration returns 0, otherwise
                // the seconds value followed by " s". The result is inserted into the
                // Tooltip_RotationSpeed format string.
                string timeSec = GetSessionDuration() == 0 ? _res.GetString("Undefined") : GetSessionDuration().ToString() + " s";
                return string.Format(_res.GetString("Tooltip_RotationSpeed"), timeSec);
            }
        }


        /// <summary> Used to compute the time of the session and to set the axis limit of the chart. </summary>
        double _lastAngle = 0;
        /// <summary> Used to compute the correct time between two recordings : actual time on the solver is now and not 0 ms.</summary>
        double _lastTimeDiff = 0;
        /// <summary> Used to compute the correct time between two recordings : actual time on the solver is now and not 0 ms.</summary>
        double _timeCorrection = 0;
        /// <summary> Used to detect the force orientation of flexions and extensions. </summary>
        double _lastForceOrientation = 0;
        /// <summary>
        /// Both reset to -1 at each new repetition. _baseForce receives the raw second sensor field
        /// at the moment the baseline is taken.
        /// </summary>
        double _baseForce = -1;
        double _lastForce = -1;
        /// <summary>
        /// Replaced in the constructor by Thresholds[9].Key, which is 50.
        /// </summary>
        double _dynamicModeThreshold = 40;
        /// <summary>
        /// Half width of the band around the average sensor zero inside which TestForDynamicModeEnd
        /// treats the force as idle. Example: zeroes averaging 2047 give a band from 1947 to 2147.
        /// </summary>
        double _dynamicModeThresholdStop = 100;
        double _dynamicModeZero = 2150;
        /// <summary>
        /// One raw zero per force sensor. CalibrateSensors overwrites them and sends them back to
        /// the hardware in "F centre".
        /// </summary>
        double[] _sensorsZeroes = new double[] { 2047, 2047, 2047, 2047 };
        /// <summary>
        /// Time field of the last reading outside the idle band. When more than 10000 ms pass
        /// without such a reading, the dynamic movement ends.
        /// </summary>
        double _lastValueAboveThresholdTimestamp = 0;
        /// <summary>
        /// -1 during flexion and 1 during extension. NewRepetitionFunc sets -1 and the extension
        /// phases set 1; ProcessForceValue and TestForDynamicModeEnd use it to route measures and
        /// to test the end angles.
        /// </summary>
        int _angleOrientation = 1;
        /// <summary>
        /// True from StartRecording until a sequence finishes or StopRecording runs.
        /// ProcessForceValue ignores every line while it is false.
        /// </summary>
        bool _isRecording = false;
        /// <summary>
        /// Cleared before each "F start constant"; ProcessForceValue re-arms it from the incoming
        /// lines.
        /// </summary>
        bool _canStartProcessValues = false;
        bool _canRepositionate = true;
        String graphsHistoricType;

        /// <summary>
        /// Replaced by a fresh source at each StartRecording, because a cancelled source stays
        /// cancelled. StopRecording cancels it to abort every pending delay in the chain.
        /// </summary>
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        CancellationToken cancellationToken;

        /// <summary> Used in the dynamic repetition mode to determine when the movement is completed and
        ///  resume the session : the microcontroler has reached the angle the user was not able to. </summary> 
        public ManualResetEvent _dynamicModeResetEvent = new ManualResetEvent(false);

        /// <summary> Used to give different colours to the wrist, index, middle, ring and pinky charts.
        /// Currently only fictional colours are used since the app has not been calibrated for fingers. </summary>
        SolidColorBrush[] Colors =
        {
            (SolidColorBrush)new BrushConverter().ConvertFrom("#2195F2"), //Blue
            (SolidColorBrush)new BrushConverter().ConvertFrom("#F34336"), //Red
            (SolidColorBrush)new BrushConverter().ConvertFrom("#FEC007"), //Amber
            (SolidColorBrush)new BrushConverter().ConvertFrom("#607D8A"), //Gray
        };

        /// <summary> Calibration values got from MAtlab. Each row is a sensor. Every columns other than the last is a calibration variable. </summary>
        double[,] calibrationValues = new double[,] {
            { -1.0210e-01, 2.1638e+03 },
            { -3.9822e-01, 2.1635e+03 },
            { -3.9780e-01, 2.1338e+03 },
            { -4.1590e-01, 2.1641e+03 },
            { -3.9600e-01, 2.1441e+03 }
        };



        /// <summary>
        /// Order matters here. The chart collections must exist before InitialiseReport, whose
        /// LoadCharts clears them, and MainViewModel must be set before Calibrated, whose setter
        /// calls into it.
        /// </summary>
        public SessionViewModel(MainViewModel mainVM, ZALVAVIA.CWIBoard.CWIBoard.CommandSender commandSender, Patient currentPatient)
        {
            MainViewModel = mainVM;
            _commandSender = commandSender;
            CurrentPatient = currentPatient;

            ExtensionChartValues = new ChartValues<TimeValueMeasure>();
            ExtensionChartSeries = new SeriesCollection();
            FlexionChartValues = new ChartValues<TimeValueMeasure>();
            FlexionChartSeries = new SeriesCollection();
            Historic1Series = new SeriesCollection();
            Historic2Series = new SeriesCollection();
            Historic1SeriesFixed = new SeriesCollection();
            Historic2SeriesFixed = new SeriesCollection();

            string path = AppDomain.CurrentDomain.BaseDirectory;
            mediaPlayer = new SoundPlayer();
            string fullPath = System.IO.Path.Combine(path, @"./Sounds/beep.wav");
            mediaPlayer.SoundLocation = fullPath;
            // Load reads the wave file immediately, so a missing file throws here, at construction
            // time.
            mediaPlayer.Load();

            _types = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("Wrist", "Wrist"),
                new KeyValuePair<string, string>("Fingers", "Fingers"),
            };
            _modes = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("ConstantSpeed", "ConstantSpeed"),
                new KeyValuePair<string, string>("FixedAngle", "FixedAngle"),
                new KeyValuePair<string, string>("Dynamic", "Dynamic"),
            };
            _sides = new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("L", "Left"),
                new KeyValuePair<string, string>("R", "Right"),
            };

            Repetitions = new List<int>() { 1, 2, 3, 4, 5 };
            CurrentRepetition = 0;
            String seconds = "s";
            Durations = new List<KeyValuePair<int, string>>()
            {
                new KeyValuePair<int, string>(3, "3 " + seconds),
                new KeyValuePair<int, string>(4, "4 " + seconds),
                new KeyValuePair<int, string>(5, "5 " + seconds),
                new KeyValuePair<int, string>(6, "6 " + seconds),
                new KeyValuePair<int, string>(7, "7 " + seconds),
                new KeyValuePair<int, string>(8, "8 " + seconds),
                new KeyValuePair<int, string>(9, "9 " + seconds),
                new KeyValuePair<int, string>(10, "10 " + seconds),
                new KeyValuePair<int, string>(11, "11 " + seconds),
                new KeyValuePair<int, string>(12, "12 " + seconds)
            };


            FixedAngles = new List<int>();
            // Adds 37 angles, from 0 to 180 in steps of 5.
            for (int i = 0; i <= 180; i += 5)
            {
                FixedAngles.Add(i);
            }
            Thresholds = new List<KeyValuePair<double, string>>();
            // Keys run from 5 to 1000 in steps of 5 and labels from 0.5 to 100 in steps of 0.5, so
            // each label is its key divided by 10. The labels are formatted with the current
            // culture's decimal separator.
            for (int i = 1; i <= 200; i++)
            {
                Thresholds.Add(new KeyValuePair<double, string>(i * 5, (0.5 * i).ToString()));
            }
            // Index 9 is i = 10, which gives key 50 and label "5".
            DynamicModeThreshold = Thresholds[9].Key;

            // X converts milliseconds to seconds rounded to two decimals (1234 ms gives 1.23). Y
            // multiplies the raw value by 0.0098, and SetAxisYLimits applies the same factor so
            // that the axes match the plotted points.
            var baseConfig = Mappers.Xy<Measure>()
                    .X(model => Math.Round(model.Time / 1000, 2))
                    .Y(model => model.Value * 0.0098);
            
            var averageForAngleConfig = Mappers.Xy<AngleValueMeasure>()
                    .X(model => model.Angle)
                    .Y(model => model.Value * 0.0098);
            var averageForTimeConfig = Mappers.Xy<TimeValueMeasure>()
                    .X(model => Math.Round(model.Time / 1000, 2))
                    .Y(model => model.Value * 0.0098);
            // Registers one mapper per type, so any series holding Measure, AngleValueMeasure or
            // TimeValueMeasure values uses it without a configuration of its own.
            Charting.For<Measure>(baseConfig);
            Charting.For<AngleValueMeasure>(averageForAngleConfig);
            Charting.For<TimeValueMeasure>(averageForTimeConfig);
            
            //Initialisation
            ExtensionChartSeries.Add(new LineSeries
            {
                Title = _res.GetString("Extension"),
                PointGeometry = null,
                LineSmoothness = 0,
                StrokeThickness = 2,
                Stroke = null,
                Fill = Brushes.Transparent,
                Values = ExtensionChartValues
            });
            FlexionChartSeries.Add(new LineSeries
            {
                Title = _res.GetString("Flexion"),
                PointGeometry = null,
                LineSmoothness = 0,
                StrokeThickness = 2,
                Stroke = null,
                Fill = Brushes.Transparent,
                Values = FlexionChartValues
            });

            // Creates the first empty report, with FixedAngle 90 and Repetition -1. It needs the
            // chart collections created above.
            InitialiseReport();
            DateTimeFormatter = value => value + " s";
            AxisStep = 1;
            AxisUnit = 50;
            // 7000 ms gives a time axis from 1000 to 8000. SetAxisYLimits(0) then widens the
            // initial Y range to -10..10.
            SetAxisLimits(1 * 7000);
            SetAxisYLimits(0);

            //Init commands
            StartRecordingCommand = new DelegateCommand<object>(StartRecordingFunc);
            StopRecordingCommand = new DelegateCommand<object>(StopRecordingFunc);
            CalibrateCommand = new DelegateCommand<object>(CalibrateFunc);
            NewReportCommand = new DelegateCommand<object>(AskForNewReportFunc);
            RepositionateCommand = new DelegateCommand<object>(RepositionateFunc);
            UpdateButtonsStatesCommand = new DelegateCommand<object>(UpdateButtonsStatesFunc);
            ReloadChartsCommand = new DelegateCommand<object>(ReloadChartsFunc);


            // Starts uncalibrated and NotReady, so recording stays disabled until Calibrate
            // completes.
            Calibrated = false;
            State = SessionState.NotReady;
            JustLoaded = false;
            CurrentInstructions = _res.GetString("SessionInstructions_Waiting");
            // Message box requests raised by this view model are shown directly.
            MessageBoxRequest += SessionVM_MessageBoxRequest;
            GraphsHistoricType = "S";

            // Other members read this field when they schedule delays; StartRecording refreshes it
            // together with the source.
            cancellationToken = cancellationTokenSource.Token;
        }

        private void SessionVM_MessageBoxRequest(object sender, MvvmMessageBoxEventArgs e)
        {
            e.Show();
        }

        /*Commands*/
        public DelegateCommand<object> StartRecordingCommand { get; set; }
        public DelegateCommand<object> StopRecordingCommand { get; set; }
        public DelegateCommand<object> CalibrateCommand { get; set; }
        public DelegateCommand<object> NewReportCommand { get; set; }
        public DelegateCommand<object> RepositionateCommand { get; set; }
        public DelegateCommand<object> UpdateButtonsStatesCommand { get; set; }
        public DelegateCommand<object> ReloadChartsCommand { get; set; }

        /// <summary>
        /// Estimates the whole session length in seconds for the tooltip. The sweep between the
        /// flexion and extension angles is divided by 90 degrees and doubled, then multiplied by
        /// the duration, and four pauses are added per repetition. Example: extension 150, flexion
        /// 30, Duration 5 and 3 repetitions give 120 / 90 * 2 = 2.67, then 2.67 * 5 + 12 = 25.33,
        /// then 76.0 s.
        /// </summary>
        public double GetSessionDuration()
        {
            // Repetition -1 is the value of a new report on which no count has been chosen yet.
            if (CurrentReport.Duration == 0 || CurrentReport.Repetition == -1) return 0;
            double factor = (CurrentPatient.ExtensionAngle - CurrentPatient.FlexionAngle) / 90d * 2; //The % of rotation
            double repTime = factor * CurrentReport.Duration + 4 * (PauseTime / 1000); //Time of the rotation + pauses
            return Math.Round(repTime * CurrentReport.Repetition, 1);
        }
        /*Commands functions*/
        /// <summary> Called after the Start button is pressed in the view. 
        /// Invokes the <see cref="DoFlexionDynamicMode"/> or <see cref="DoConstantSpeedRepetition"/> depending on the current mode.
        /// </summary>
        /// <param name="param"> Not useful, but needed for the function to be referenced properly. </param>
        public void StartRecordingFunc(object param)
        {
            StartRecording();
        }
        public void StopRecordingFunc(object param)
        {
            StopRecording();
        }
        public void CalibrateFunc(object param)
        {
            Calibrate();
        }
        public void AskForNewReportFunc(object param)
        {
            // Asks for confirmation only when unsaved repetitions would be lost; otherwise it
            // behaves as if the user had answered Yes.
            if (!CurrentReport.Saved && CurrentReport.Repetitions.Count > 0)
                MessageBox_Show(NewReportFunc, _res.GetString("ValidateNewReportNoSave"), _res.GetString("SaveRequest"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None, MessageBoxOptions.None);
            else NewReportFunc(MessageBoxResult.Yes);
        }
        /// <summary>
        /// Resets the report, the repetition count and all chart collections. It then re-adds the
        /// two empty live lines, which reuse ExtensionChartValues and FlexionChartValues.
        /// </summary>
        public void NewReportFunc(MessageBoxResult result)
        {
            if (result == MessageBoxResult.Yes)
            {
                CanRepositionate = false;
                // The CurrentReport setter already refreshes the button states. Clearing
                // SelectedMode below then writes null into the new report's Mode.
                CurrentReport = new Report() { FixedAngle = 90, Repetition = -1 };
                CurrentRepetition = 0;
                ExtensionChartValues.Clear();
                ExtensionChartSeries.Clear();
                FlexionChartValues.Clear();
                FlexionChartSeries.Clear();
                Historic1Series.Clear();
                Historic2Series.Clear();
                Historic1SeriesFixed.Clear();
                Historic2SeriesFixed.Clear();
                SelectedMode = null;
                
                ExtensionChartSeries.Add(new LineSeries
                {
                    Title = "Extension",
                    PointGeometry = null,
                    LineSmoothness = 0,
                    StrokeThickness = 2,
                    Stroke = null,
                    Fill = Brushes.Transparent,
                    Values = ExtensionChartValues
                });
                FlexionChartSeries.Add(new LineSeries
                {
                    Title = "Flexion",
                    PointGeometry = null,
                    LineSmoothness = 0,
                    StrokeThickness = 2,
                    Stroke = null,
                    Fill = Brushes.Transparent,
                    Values = FlexionChartValues
                });

                UpdateButtonsStates();
                CanRepositionate = true;
            }
        }
        /// <summary>
        /// A call made while JustLoaded is true only clears the flag and does not move the machine.
        /// </summary>
        public void RepositionateFunc(object param)
        {
            if (!JustLoaded && CanRepositionate) Repositionate();
            JustLoaded = false;
        }
        /// <summary>
        /// Prepares one repetition. It restarts the clock, starts in the flexion direction from the
        /// extension angle and resets the axes. The live series are rebuilt on the UI thread
        /// through the dispatcher, because the view is bound to them.
        /// </summary>
        public void NewRepetitionFunc()
        {
            StartTime = DateTime.Now;
            _lastAngle = CurrentPatient.ExtensionAngle;
            _lastTimeDiff = 0;
            _angleOrientation = -1;
            _baseForce = -1;
            _lastForce = -1;
            SetAxisLimits(0);
            // SetAxisYLimits only ever widens the Y range, so this call keeps any range reached
            // earlier.
            SetAxisYLimits(0);
            System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                ExtensionChartSeries.Clear();
                FlexionChartSeries.Clear();
                PrepareRealTimeCharts();
            }));
        }
        /// <summary>
        /// Copies the report's current measures into a new Repetition before clearing them. The
        /// stored repetition keeps its data while the lists are reused for the next repetition.
        /// </summary>
        public void EndRepetitionFunc()
        {
            Repetition newRepetition = new Repetition()
            {
                FlexionMeasures = new ObservableCollection<Measure>(CurrentReport.FlexionMeasures),
                ExtensionMeasures = new ObservableCollection<Measure>(CurrentReport.ExtensionMeasures),
            };
            CurrentReport.Repetitions.Add(newRepetition);
            CurrentReport.ExtensionMeasures.Clear();
            CurrentReport.FlexionMeasures.Clear();
            ExtensionChartValues.Clear();
            FlexionChartValues.Clear();
        }
        public void UpdateButtonsStatesFunc(object param)
        {
            UpdateButtonsStates();
        }
        public void ReloadChartsFunc(object param)
        {
            LoadCharts();
        }

        /// <summary>
        /// Tells the view that every derived button flag and the tooltip may have changed. Call it
        /// after changing _isRecording, CurrentReport or the report's options.
        /// </summary>
        public void UpdateButtonsStates()
        {
            // update all buttons state
            OnPropertyChanged(nameof(CanStartRecording));
            OnPropertyChanged(nameof(CanStopRecording));
            OnPropertyChanged(nameof(CanEditReportOptions));
            OnPropertyChanged(nameof(CanSaveReport));
            OnPropertyChanged(nameof(CanCreateNewReport));
            OnPropertyChanged(nameof(DisplayFixedAngle));
            OnPropertyChanged(nameof(DisplayDynamicMode));
            OnPropertyChanged(nameof(ShowEditRepetitionDuration));
            OnPropertyChanged(nameof(DurationTooltip));
        }
        /*Methods*/
        /// <summary> Used in the dynamic repetition mode, when resuming to extension after a flexion performed by the machine. </summary>
        void PlaySound()
        {
            mediaPlayer.PlaySync();
        }
        /// <summary> Used when starting a repetition of the dynamic mode or when stopping an element of
        /// the constant speed mode and starting the next extension. </summary>
        void PlaySoundTwice()
        {
            // PlaySync waits for the first beep to end, so the two beeps play one after the other.
            mediaPlayer.PlaySync();
            mediaPlayer.PlaySync();
        }
        /// <summary> Construct the charts for either wrist or finger session. Used at the beginning of a repetition. </summary>
        void PrepareRealTimeCharts()
        {
            // In Wrist mode the two lines reuse the bound value collections. In Fingers mode each
            // direction gets four lines with their own collections, at indexes 0 to 3, the order
            // in which ProcessForceValue writes to them. Any other type adds no series.
            if (CurrentReport.Type == "Wrist")
            {
                ExtensionChartSeries.Add(new LineSeries
                {
                    Title = "Extension",
                    PointGeometry = null,
                    LineSmoothness = 0,
                    StrokeThickness = 2,
                    Stroke = null,
                    Fill = Brushes.Transparent,
                    Values = ExtensionChartValues
                });
                FlexionChartSeries.Add(new LineSeries
                {
                    Title = "Flexion",
                    PointGeometry = null,
                    LineSmoothness = 0,
                    StrokeThickness = 2,
                    Stroke = null,
                    Fill = Brushes.Transparent,
                    Values = FlexionChartValues
                });
            }
            else if (CurrentReport.Type == "Fingers")
            {
                for (int i = 0; i <= 3; i++)
                {
                    ExtensionChartSeries.Add(new LineSeries
                    {
                        Title = "Extension " + (i + 1),
                        PointGeometry = null,
                        LineSmoothness = 0,
                        StrokeThickness = 2,
                        Stroke = Colors[i],
                        Fill = Brushes.Transparent,
                        Values = new ChartValues<TimeValueMeasure>()
                    });
                    FlexionChartSeries.Add(new LineSeries
                    {
                        Title = "Flexion " + (i + 1),
                        PointGeometry = null,
                        LineSmoothness = 0,
                        StrokeThickness = 2,
                        Stroke = Colors[i],
                        Fill = Brushes.Transparent,
                        Values = new ChartValues<TimeValueMeasure>()
                    });
                }
            }
        }

        /// <summary> Begins the dynamic mode or the constant speed mode depending on the settings. Is used after the START button is pressed. </summary>
        void StartRecording()
        {
            // _isRecording is set first, so that the button states and ProcessForceValue see the
            // session as running before anything is sent to the hardware.
            _isRecording = true;
            UpdateButtonsStates();
            PrepareRealTimeCharts();
            // Each recording gets a new token source. The token copied into the field is the one
            // that every delay in the chosen sequence observes.
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
            // FixedAngle mode records a single repetition and sends no motor command. After two
            // beeps and one PauseTime delay it starts static force capture, and it ends only
            // through StopRecording or after 60000 ms of data in ProcessForceValue.
            if (DisplayFixedAngle)
            {
                PlaySoundTwice();
                // Also clears and rebuilds the series prepared just above.
                NewRepetitionFunc();
                State = SessionState.Running;
                CurrentInstructions = _res.GetString("SessionInstructions_FollowInstructions");
                Task.Delay(PauseTime, cancellationToken).ContinueWith(_ =>
                {
                    StartTime = DateTime.Now;
                    _commandSender.Send("F start static");
                }, cancellationToken);
                    
            }
            else if (CurrentReport.Mode == "Dynamic")
            {
                CurrentRepetition = 0;
                DoFlexionDynamicMode();
            }
            else
            {
                CurrentRepetition = 0;
                DoConstantSpeedRepetition();
            }

        }
        /// <summary>
        /// First half of a dynamic repetition. After a pause and two beeps, the motor is sent
        /// toward FlexionAngle with dynamic force capture. The continuation then blocks until
        /// MainViewModel.ackResetEvent or _dynamicModeResetEvent is signalled, stops force capture
        /// and motor, and hands over to DoExtensionDynamicMode.
        /// </summary>
        void DoFlexionDynamicMode()
        {
            CurrentRepetition++;
            NewRepetitionFunc();
            State = SessionState.Paused;
            CurrentInstructions = _res.GetString("SessionInstructions_Pause");
            try
            {
                Task.Delay(PauseTime, cancellationToken).ContinueWith(_ =>
                {
                    // Once StopRecording has cancelled the token, this throws inside the
                    // continuation. That ends the task and keeps the rest of the chain from
                    // running.
                    cancellationToken.ThrowIfCancellationRequested();
                    PlaySoundTwice();
                    State = SessionState.Running;
                    CurrentInstructions = _res.GetString("SessionInstructions_Press");
                    Task.Delay(PauseTime, cancellationToken).ContinueWith(__ =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        StartTime = DateTime.Now;
                        // For Wrist, the threshold goes in the first and fourth of four
                        // comma-separated fields, with zeros in between; other types send the
                        // threshold alone.
                        _commandSender.Send("M r " + CurrentReport.Duration);
                        //On chope le seuil du capteur de poignet pour déclancher la rotation, mais pour tous les autres quand même
                        if (CurrentReport.Type == "Wrist")
                            _commandSender.Send("F start dynamic " + DynamicModeThreshold + ",0,0," + DynamicModeThreshold);
                        else
                            _commandSender.Send("F start dynamic " + DynamicModeThreshold);
                        _commandSender.Send("M a " + CurrentPatient.FlexionAngle);
                        // Each WaitOne blocks a thread-pool thread. WaitAny returns when either
                        // event is signalled, or throws OperationCanceledException when the token
                        // is cancelled, in which case the stop commands and the next phase are
                        // skipped.
                        var tasks = new List<Task>() {
                        Task.Run(() => this.MainViewModel.ackResetEvent.WaitOne()),
                        Task.Run(() => _dynamicModeResetEvent.WaitOne()) };

                        Task.WaitAny(tasks.ToArray(), cancellationToken);
                        _commandSender.Send("F stop");
                        _commandSender.Send("M stop");
                        DoExtensionDynamicMode();
                    }, cancellationToken);
                }, cancellationToken);

            }
            catch (OperationCanceledException)
            {
                State = SessionState.Waiting;
                CurrentInstructions = _res.GetString("SessionInstructions_Waiting");
            }
        }
        /// <summary>
        /// Second half of a dynamic repetition. One beep and a pause come first, then two beeps and
        /// a second pause. It then sends the same commands as the flexion phase, this time toward
        /// ExtensionAngle with _angleOrientation set to 1, and waits on the same two events before
        /// DoEndDynamicMode.
        /// </summary>
        void DoExtensionDynamicMode()
        {
            try
            {
                State = SessionState.Paused;
                CurrentInstructions = _res.GetString("SessionInstructions_Pause");
                PlaySound();
                Task.Delay(PauseTime, cancellationToken).ContinueWith(____ =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    State = SessionState.Running;
                    CurrentInstructions = _res.GetString("SessionInstructions_Pull");
                    PlaySoundTwice();
                    Task.Delay(PauseTime, cancellationToken).ContinueWith(_____ =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        StartTime = StartTime.AddMilliseconds(6000);
                        _angleOrientation = 1;
                        _commandSender.Send("M r " + CurrentReport.Duration);
                        if (CurrentReport.Type == "Wrist")
                            _commandSender.Send("F start dynamic " + DynamicModeThreshold + ",0,0," + DynamicModeThreshold);
                        else
                            _commandSender.Send("F start dynamic " + DynamicModeThreshold);
                        _commandSender.Send("M a " + CurrentPatient.ExtensionAngle);
                        var tasks = new List<Task>() {
                        Task.Run(() => this.MainViewModel.ackResetEvent.WaitOne()),
                        Task.Run( () => _dynamicModeResetEvent.WaitOne()) };
                        Task.WaitAny(tasks.ToArray(), cancellationToken);
                        _commandSender.Send("F stop");
                        _commandSender.Send("M stop");
                        DoEndDynamicMode();
                    }, cancellationToken);
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                State = SessionState.Waiting;
                CurrentInstructions = _res.GetString("SessionInstructions_Waiting");
            }


        }
        /// <summary>
        /// Ends a dynamic repetition. After a beep and 200 ms it stores the repetition. While
        /// CurrentRepetition is below CurrentReport.Repetition it starts the next flexion;
        /// otherwise, after another 200 ms, it ends recording and rebuilds the charts. Example:
        /// with Repetition 3, repetitions 1, 2 and 3 run and the third one takes the else branch.
        /// </summary>
        void DoEndDynamicMode()
        {
            State = SessionState.Waiting;
            CurrentInstructions = _res.GetString("SessionInstructions_Waiting");
            PlaySound();
            Task.Delay(200, cancellationToken).ContinueWith(_______ =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                EndRepetitionFunc();
                if (CurrentRepetition < CurrentReport.Repetition)
                {
                    try { DoFlexionDynamicMode(); }
                    catch (InvalidOperationException e) { Console.WriteLine("Error: " + e.Message); Console.WriteLine("Error: " + e.StackTrace); }

                }
                else
                {
                    Task.Delay(200, cancellationToken).ContinueWith(________ =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        _isRecording = false;
                        UpdateButtonsStates();
                        LoadCharts();
                    }, cancellationToken);
                }
            }, cancellationToken);
        }
        /// <summary>
        /// Decides from one incoming line whether the current dynamic movement is over. The line
        /// has a prefix before ':', followed by time, angle and four sensor fields. The four sensor
        /// values are averaged and compared with the idle band around the calibrated zeroes.
        /// </summary>
        internal void TestForDynamicModeEnd(string line)
        {
            String[] array = line.Split(':');
            array = array[1].Split(',');
            double strength = 0;
            for (int i = 2; i <= 5; i++)
                strength += double.Parse(array[i]);
            strength /= 4;
            // Example: zeroes averaging 2047 with _dynamicModeThresholdStop 100. An average of
            // 2200 lies outside 1947..2147, so its time becomes the latest active reading.
            if (strength <= _sensorsZeroes.Average() - _dynamicModeThresholdStop ||
                strength >= _sensorsZeroes.Average() + _dynamicModeThresholdStop)
            {
                _lastValueAboveThresholdTimestamp = double.Parse(array[0]);
            }

            //The movement ends when enough time has gone without force progression or when the expected angle is reached
            var timeCondition = double.Parse(array[0]) - _lastValueAboveThresholdTimestamp > 10000;
            // The angle field is parsed with the invariant culture. During flexion (-1) the
            // movement ends within 1 degree of FlexionAngle; during extension (1), within 1 degree
            // of ExtensionAngle. Example: with FlexionAngle 30, flexion ends at 31 degrees or
            // below.
            var goingUpCondition = double.Parse(array[1], CultureInfo.InvariantCulture) <= CurrentPatient.FlexionAngle + 1 && _angleOrientation == -1;
            var goingDownCondition = double.Parse(array[1], CultureInfo.InvariantCulture) >= CurrentPatient.ExtensionAngle - 1 && _angleOrientation == 1;
            if (timeCondition || goingUpCondition || goingDownCondition)
            {
                Console.WriteLine("Ending movement");
                // Set followed by Reset releases the WaitOne calls blocked in the dynamic sequence
                // and leaves the event closed for the next phase.
                _dynamicModeResetEvent.Set();
                _dynamicModeResetEvent.Reset();
            }
        }
        /// <summary>
        /// Runs one constant speed repetition as a chain of delays. After a pause, two beeps and a
        /// second pause, it drives to FlexionAngle for ExtensionTime and stops force capture. It
        /// then pauses with one beep, plays two beeps, pauses again and drives to ExtensionAngle
        /// for ExtensionTime. Last it stops, beeps, stores the repetition and either recurses or
        /// finishes. Unlike dynamic mode, each movement lasts a fixed time rather than waiting for
        /// an event.
        /// </summary>
        void DoConstantSpeedRepetition()
        {
            CurrentRepetition++;
            NewRepetitionFunc();
            State = SessionState.Paused;
            CurrentInstructions = _res.GetString("SessionInstructions_Pause");
            try
            {
                Task.Delay(PauseTime, cancellationToken).ContinueWith(_ =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PlaySoundTwice();
                    State = SessionState.Running;
                    CurrentInstructions = _res.GetString("SessionInstructions_Press");
                    Task.Delay(PauseTime, cancellationToken).ContinueWith(__ =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        StartTime = DateTime.Now;
                        _commandSender.Send("M r " + CurrentReport.Duration);
                        // Cleared before force capture starts, so that ProcessForceValue drops the
                        // first zero-containing line it receives.
                        _canStartProcessValues = false;
                        _commandSender.Send("F start constant");
                        _commandSender.Send("M a " + CurrentPatient.FlexionAngle);
                        // Both movements wait ExtensionTime, the time for the whole arc between
                        // the two angles at the chosen duration.
                        Task.Delay(ExtensionTime, cancellationToken).ContinueWith(___ =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            _commandSender.Send("F stop");
                            State = SessionState.Paused;
                            CurrentInstructions = _res.GetString("SessionInstructions_Pause");
                            PlaySound();
                            Task.Delay(PauseTime, cancellationToken).ContinueWith(____ =>
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                State = SessionState.Running;
                                CurrentInstructions = _res.GetString("SessionInstructions_Pull");
                                PlaySoundTwice();
                                Task.Delay(PauseTime, cancellationToken).ContinueWith(_____ =>
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    StartTime = StartTime.AddMilliseconds(6000);
                                    _angleOrientation = 1;
                                    _canStartProcessValues = false;
                                    _commandSender.Send("F start constant");
                                    _commandSender.Send("M a " + CurrentPatient.ExtensionAngle);
                                    Task.Delay(ExtensionTime, cancellationToken).ContinueWith(______ =>
                                    {
                                        cancellationToken.ThrowIfCancellationRequested();
                                        _commandSender.Send("F stop");
                                        State = SessionState.Waiting;
                                        CurrentInstructions = _res.GetString("SessionInstructions_Waiting");
                                        PlaySound();
                                        Task.Delay(200, cancellationToken).ContinueWith(_______ =>
                                        {
                                            cancellationToken.ThrowIfCancellationRequested();
                                            EndRepetitionFunc();
                                            // Same end rule as DoEndDynamicMode: recurse while
                                            // repetitions remain; otherwise clear _isRecording and
                                            // rebuild the charts after 200 ms.
                                            if (CurrentRepetition < CurrentReport.Repetition)
                                            {
                                                DoConstantSpeedRepetition();
                                            }
                                            else
                                            {
                                                Task.Delay(200, cancellationToken).ContinueWith(________ =>
                                                {
                                                    cancellationToken.ThrowIfCancellationRequested();
                                                    _isRecording = false;
                                                    UpdateButtonsStates();
                                                    LoadCharts();
                                                }, cancellationToken);
                                            }
                                        }, cancellationToken);
                                    }, cancellationToken);
                                }, cancellationToken);
                            }, cancellationToken);
                        }, cancellationToken);
                    }, cancellationToken);
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                State = SessionState.Waiting;
                CurrentInstructions = _res.GetString("SessionInstructions_Waiting");
            }


        }
        /// <summary> Invoked by the STOP button. Stops the machine then the calculator and recalibrates the machine.</summary>
        void StopRecording()
        {
            // Force capture and motor are stopped at once, before the sequence is cancelled.
            _commandSender.Send("F stop");
            _commandSender.Send("M stop");
            _isRecording = false;
            // In FixedAngle mode the captured measures are kept as a repetition and the charts are
            // rebuilt after 200 ms. In the other modes the sequence is aborted and the machine
            // must be recalibrated.
            if (DisplayFixedAngle)
            {
                // A STOP during the first pause keeps force capture from starting after it.
                cancellationTokenSource.Cancel();
                State = SessionState.Waiting;
                CurrentInstructions = _res.GetString("SessionInstructions_Waiting");
                EndRepetitionFunc();
                PlaySound();
                Task.Delay(200).ContinueWith(_ =>
                {
                    LoadCharts();
                });
            }
            else
            {
                cancellationTokenSource.Cancel();
                RecalibrateProcedure();
            }
            UpdateButtonsStates();
            this.MainViewModel.UpdateTabStates();
        }
        /// <summary>
        /// Marks the current report saved, which blocks further recording and option edits on it.
        /// It then drops calibration and asks whether to recalibrate; the answer continues in
        /// ShowValidateRecalibrationMessage.
        /// </summary>
        public void RecalibrateProcedure()
        {
            CurrentReport.Saved = true;
            Calibrated = false;
            State = SessionState.NotReady;
            CurrentInstructions = _res.GetString("SessionInstructions_Waiting");
            MessageBox_Show(ShowValidateRecalibrationMessage, _res.GetString("SystemNeedsRecalibrationMessage"), _res.GetString("Recalibrate"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None, MessageBoxOptions.None);
        }
        /// <summary>
        /// Yes leads to a second confirmation, handled by CalibrateIfValidated. No returns the main
        /// view to tab 0 and refreshes the button and tab states.
        /// </summary>
        public void ShowValidateRecalibrationMessage(MessageBoxResult result)
        {
            if (result == MessageBoxResult.Yes)
            {
                MessageBox_Show(CalibrateIfValidated, _res.GetString("SystemRecalibrationPatientSafetyMessage"), _res.GetString("Recalibrate"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None, MessageBoxOptions.None);
            }
            else
            {
                this.MainViewModel.SelectedTabIndex = 0;
                UpdateButtonsStates();
                this.MainViewModel.UpdateTabStates();
            }
        }
        public void CalibrateIfValidated(MessageBoxResult result)
        {
            if (result == MessageBoxResult.Yes)
            {
                 Calibrate();
            }
            else
            {
                this.MainViewModel.SelectedTabIndex = 0;
            }
        }
        /// <summary>
        /// Runs the calibration sequence on a thread-pool thread, because it blocks on
        /// acknowledgement events. Calibrated goes false at once and returns to true only at the
        /// end, so recording stays disabled in the meantime.
        /// </summary>
        void Calibrate()
        {
            Calibrated = false;
            int ReturnAngle = 90;
            Task.Run(() =>
            {
                _commandSender.Send("M stop");
                _commandSender.Send("F stop");
                _commandSender.Send("M r 5");
                // Each ackResetEvent.WaitOne blocks until MainViewModel signals it: the first
                // after "M f", the second after the move to ReturnAngle.
                _commandSender.Send("M f");
                this.MainViewModel.ackResetEvent.WaitOne();
                _commandSender.Send("M a " + ReturnAngle);
                System.Threading.Thread.Sleep(200);
                this.MainViewModel.ackResetEvent.WaitOne();
                // Force capture runs for about 200 ms at 90 degrees; CalibrateSensors handles the
                // line this produces.
                _commandSender.Send("F start static");
                //Start the calculator to get the zero value of this position
                System.Threading.Thread.Sleep(200);
                _commandSender.Send("F stop");
                // FullRotationTime / 4 / 1000 equals CurrentReport.Duration, so this resends the
                // report's duration, rounded to one decimal.
                _commandSender.Send("M r " + Math.Round((double)FullRotationTime / 4 / 1000, 1));

                // State becomes Waiting only when a patient is loaded; otherwise it keeps its
                // previous value.
                if (this.MainViewModel.PatientLoaded) State = SessionState.Waiting;
                Calibrated = true;
                this.MainViewModel.SetStatusBarMessage(_res.GetString("Status_Calibrated"));

            });
        }
        /// <summary> Called when the calculator is started after a calibration. It calibrated the four force sensors. </summary>
        /// <param name="line"></param>
        public void CalibrateSensors(String line)
        {
            // Takes the text after ':' and reads sensor fields 2 to 5 as the new zeroes. Example:
            // readings of 2040, 2050, 2045 and 2053 give a _dynamicModeZero of 2047.
            line = line.Split(':')[1];
            String[] array = line.Split(',');
            double averageDynamicModeThreshold = 0;
            for (int i = 2; i <= 5; i++)
            {
                _sensorsZeroes[i - 2] = double.Parse(array[i]);
                averageDynamicModeThreshold += double.Parse(array[i]);
            }

            _dynamicModeZero = averageDynamicModeThreshold / 4;

            _commandSender.Send("F centre " + GetZeroes());
        }

        public String GetZeroes()
        {
            // Joins the four zeroes with commas, formatting each number with the current culture.
            // The default zeroes give "2047,2047,2047,2047".
            return string.Join(",", _sensorsZeroes);
        }
        /// <summary> Can be used to move the machine while treading different values in the Session page.
        /// The last extension value is used, or if the mode is FixedAngle the extension value in the report is taking into account. </summary>
        public void Repositionate()
        {
            if (Calibrated)
            {
                // FixedAngle mode moves to the report's fixed angle (90 for a new report); the
                // other modes move to the patient's extension angle.
                int angle = DisplayFixedAngle ? CurrentReport.FixedAngle : CurrentPatient.ExtensionAngle;
                _commandSender.Send("M a " + angle);
            }
        }

        /// <summary> Used in order to have a dynamic axis. Since we can't work with values in milliseconds, the axis adapt around the 'now' value that moves constantly.</summary>
        /// <param name="now"> The time in ms that we want to see on the graph at the time of the call. </param>
        void SetAxisLimits(double now)
        {
            // Keeps a 7000 ms window that ends 1000 ms after now. Example: now 20000 gives
            // 14000..21000. For now up to 6000 the minimum is pinned to 1, so 3000 gives 1..4000.
            AxisMax = (long)(now + 1000);
            AxisMin = (long)(now - 6000);

            //Force the min to be 0 at first repetition
            if (now <= 6000) AxisMin = 1;
        }
        /// <summary>
        /// Scales the raw value by 0.0098, like the chart mapper, and only ever widens the range,
        /// keeping a margin of 10 units. Example: starting from -10..10, a value of 2000 becomes
        /// 19.6 and raises AxisYMax to 29.6; a later 0 leaves it there.
        /// </summary>
        void SetAxisYLimits(double value)
        {
            value *= 0.0098;
            AxisYMax = value + 10 > AxisYMax ? value + 10 : AxisYMax;
            AxisYMin = value - 10 < AxisYMin ? value - 10 : AxisYMin;
        }

        /// <summary>
        /// Linear correction using one row of calibrationValues per input: subtract the second
        /// column, then divide by the first. Row 0 serves the averaged wrist value and rows 1 to 4
        /// the four sensors. Example: with row 0, a raw 2153.59 gives (2153.59 - 2163.8) / -0.1021
        /// = 100.
        /// </summary>
        double GetCalibratedForceValue(double force, int finger)
        {
            return (force - calibrationValues[finger, 1]) / calibrationValues[finger, 0];
        }

        /// <summary> Computes the given values, most particularly the strength value from the decoded incoming message 
        /// and adds a new value to the adequate series on the charts. </summary>
        /// <param name="line"> The decoded incoming message displayed in the entry console. Only valid messages are accepted, thus no verification needed. </param>
        public void ProcessForceValue(String line)
        {
            if (!_isRecording)
                return;
            String[] data = line.Split(':');
            // After the prefix come the time in ms, the angle and four sensor values. Time and
            // sensor fields are parsed with the current culture, the angle with the invariant
            // culture.
            data = data[1].Split(',');
            // Ignore values whenever the machine is doing the quarter turn
            if (!_canStartProcessValues && (data[2] == "0" || data[3] == "0" || data[4] == "0" || data[5] == "0"))
            {
                // While the flag is false, the first line with a sensor field of exactly "0" only
                // re-arms processing and is dropped. Every other line is processed, including
                // lines that arrive before it without a zero.
                _canStartProcessValues = true;
            }
            else
            {
                // Averages the four sensors and converts the result with calibration row 0; the
                // sign of the result separates flexion force from extension force.
                var strength = (double.Parse(data[2]) + double.Parse(data[3]) + double.Parse(data[4]) + double.Parse(data[5])) / 4;
                strength = GetCalibratedForceValue(strength, 0);
                // The first processed line after LoadCharts sets the baseline and is not plotted.
                if (!_baselineSet)
                {
                    _baseline = strength;
                    _baselineSet = true;
                    _baseForce = double.Parse(data[3]);
                }
                else
                {
                    double timeDiff = double.Parse(data[0]);
                    // Test when the force orientation changes (flexion <-> extension) and determine when the correction time should be computed.
                    int currentForceOrientation = strength < 0 ? -1 : 1;
                    // _lastForceOrientation starts at 0, so the first processed sample always
                    // counts as a change. Example: a positive sample at 1000 ms sets the
                    // correction to 1000. A negative one at 4000 ms then sets it to 3000, so
                    // FixedAngle measures from then on are shifted back by 3000 ms.
                    if (currentForceOrientation != _lastForceOrientation)
                        _timeCorrection = timeDiff - _timeCorrection;
                    _lastForceOrientation = strength < 0 ? -1 : 1;
                    _lastForce = strength;

                    // The chart collections are bound to the view, so the measure is built and
                    // added on the UI thread. Invoke waits for it to finish before the axis
                    // updates below.
                    Application.Current.Dispatcher?.Invoke(new Action(() =>
                    {
                        //Update values values
                        if (DisplayFixedAngle)
                            _lastAngle = CurrentReport.FixedAngle;
                        else
                        {
                            //Displays the angle of the machine's body rotation which triggers a flexion/extension  sensor data
                            _lastAngle = double.Parse(data[1], CultureInfo.InvariantCulture);
                        }
                        Measure measure = new Measure()
                        {
                            Time = timeDiff,
                            Value = strength,
                            Angle = _lastAngle,
                            Direction = _angleOrientation,
                        };
                        // Only FixedAngle mode shifts the time by _timeCorrection before storing
                        // and plotting.
                        if (DisplayFixedAngle) measure.Time -= _timeCorrection;

                        if (CurrentReport.Type == "Fingers")
                        {
                            // For Fingers the single Value is zero, and Values holds four
                            // calibrated sensor values from rows 1 to 4. Index finger - 2 relies
                            // on PrepareRealTimeCharts having created exactly four series per
                            // direction.
                            measure.Value = 0;
                            measure.Values = new double[4];
                            // A measure counts as extension during the extension phase or, in
                            // FixedAngle mode, when the averaged force is negative. Extension
                            // finger values are negated.
                            if (_angleOrientation > 0 || (DisplayFixedAngle && currentForceOrientation < 0))
                            {
                                for (int finger = 2; finger <= 5; finger++)
                                {
                                    var fingerStrength = GetCalibratedForceValue(double.Parse(data[finger]), finger - 1) * -1;
                                    measure.Values[finger - 2] = fingerStrength;
                                    //Add fingers to charts
                                    ExtensionChartSeries[finger - 2].Values.Add(new TimeValueMeasure { Time = measure.Time, Value = fingerStrength });
                                }
                                CurrentReport.ExtensionMeasures.Add(measure);
                            }
                            else
                            {
                                for (int finger = 2; finger <= 5; finger++)
                                {
                                    var fingerStrength = GetCalibratedForceValue(double.Parse(data[finger]), finger - 1);
                                    measure.Values[finger - 2] = fingerStrength;
                                    //Add fingers to charts
                                    FlexionChartSeries[finger - 2].Values.Add(new TimeValueMeasure { Time = measure.Time, Value = fingerStrength });
                                }
                                CurrentReport.FlexionMeasures.Add(measure);

                            }
                        }
                        else if (CurrentReport.Type == "Wrist")
                        {
                            // Wrist mode uses the same extension rule; the extension value is
                            // negated before it is stored and plotted.
                            if (_angleOrientation > 0 || (DisplayFixedAngle && measure.Value < 0))
                            {
                                measure.Value *= -1;
                                ExtensionChartValues.Add(new TimeValueMeasure { Time = measure.Time, Value = measure.Value }); //We update values in this chart
                                CurrentReport.ExtensionMeasures.Add(measure);
                            }
                            else                            
                                {
                                FlexionChartValues.Add(new TimeValueMeasure { Time = measure.Time, Value = measure.Value }); //We update values in this chart
                                CurrentReport.FlexionMeasures.Add(measure);
                            }
                        }

                    }));

                    _lastTimeDiff = timeDiff;
                    // Example: strength 120 with baseline 20 displays 1.0.
                    LastStrengthValue = (strength - _baseline) / 100;
                    SetAxisLimits(timeDiff);
                    SetAxisYLimits(strength);
                    // Recording stops once the line time passes 60000 ms. Outside FixedAngle mode,
                    // StopRecording then also asks for recalibration.
                    if (timeDiff > 60000) StopRecording();
                }
            }
        }

        /// <summary> Used at the opening of the app and when clicking on the "Nouveau" button to clear all the informations about the session. </summary>
        public void InitialiseReport()
        {
            CurrentReport = new Report() { FixedAngle = 90, Repetition = -1 };
            LoadCharts();
        }

        /// <summary> Clear the series and then replace the old values based on current report and current patient's past sessions.
        /// Reset the 2 historical graph. </summary>
        public void LoadCharts()
        {
            // Clearing _baselineSet here makes the first line of the next recording set a fresh
            // baseline.
            ExtensionChartValues.Clear();
            FlexionChartValues.Clear();
            _baselineSet = false;
            OnPropertyChanged(nameof(CurrentReport));
            // With no repetitions, the series are left as they are and no historic graph is
            // rebuilt.
            if (CurrentReport.Repetitions.Count > 0)
            {
                try
                {
                    // Dispatcher.Invoke passes on exceptions thrown while the graphs are built,
                    // such as an empty measure list in LoadFixedAngleHistoricGraph; the catch
                    // below writes them to the console.
                    System.Windows.Application.Current.Dispatcher?.Invoke(new Action(() =>
                    {
                        ExtensionChartSeries.Clear();
                        FlexionChartSeries.Clear();

                        if (CurrentReport.Type == "Wrist")
                            LoadTopWristCharts();
                        else if (CurrentReport.Type == "Fingers")
                            LoadTopFingersCharts();

                        // FixedAngle reports always use the patient historic view, which is also
                        // the only view that fills the Fixed series.
                        if (DisplayFixedAngle)
                        {
                            GraphsHistoricType = "P";
                        }

                        // "S" draws flexion into Historic1Series and extension into
                        // Historic2Series, both from the current session's repetitions.
                        if (GraphsHistoricType == "S")
                        {
                            LoadSessionHistoricGraph(Historic1Series, "F");
                            LoadSessionHistoricGraph(Historic2Series, "E");
                        }
                        else if (GraphsHistoricType == "P")
                        {
                            LoadPatientHistoricGraph(Historic1Series, "F");
                            LoadPatientHistoricGraph(Historic2Series, "E");

                            if (DisplayFixedAngle)
                            {
                                LoadFixedAngleHistoricGraph(Historic1SeriesFixed, "F");
                                LoadFixedAngleHistoricGraph(Historic2SeriesFixed, "E");
                            }
                        }
                    }));
                }
                catch(Exception e)
                {
                    Console.WriteLine("MKM ERROR : " + e.Message);
                }

            }
        }

        /// <summary>
        /// Names come from the resources Finger1 to Finger4. The side argument, when given,
        /// overrides CurrentReport.Side. Example: a report with side "L" and no argument gives the
        /// reversed order; the argument "R" keeps the order even for a left report.
        /// </summary>
        public String[] GetFingerNames(String side = "")
        {
            String[] names = new String[] { _res.GetString("Finger1"), _res.GetString("Finger2"), _res.GetString("Finger3"), _res.GetString("Finger4") };
            if ((CurrentReport.Side == "L" && side == "") || side == "L")//Reverse the order of the fingers on the main screen and excel file
                Array.Reverse(names);
            return names;
        }

        /// <summary> Used when adding a new hardware to the charts. See <see cref="PrepareRealTimeCharts"/> when the user is recording live. </summary>
        void LoadTopFingersCharts()
        {
            // Adds one series per finger and repetition, finger-major: with 3 repetitions, finger
            // 0 fills series 0 to 2 and finger 1 series 3 to 5. chartSeries tracks this index
            // across both loops. Each stored measure must carry the four finger values that
            // Fingers recording writes.
            String[] names = GetFingerNames();
            int chartSeries = 0;
            for (int finger = 0; finger <= 3; finger++)
            {
                int repetition = 0;
                foreach (Model.Repetition rep in CurrentReport.Repetitions)
                {
                    ExtensionChartSeries.Add(new LineSeries
                    {
                        Title = names[finger] + ":" + _res.GetString("Repetition") + " " + (repetition + 1),
                        PointGeometry = null,
                        LineSmoothness = 0,
                        StrokeThickness = 2,
                        Stroke = Colors[finger],
                        Fill = Brushes.Transparent,
                        Values = new ChartValues<TimeValueMeasure>()
                    });
                    FlexionChartSeries.Add(new LineSeries
                    {
                        Title = names[finger] + ":" + _res.GetString("Repetition") + " " + (repetition + 1),
                        PointGeometry = null,
                        LineSmoothness = 0,
                        StrokeThickness = 2,
                        Stroke = Colors[finger],
                        Fill = Brushes.Transparent,
                        Values = new ChartValues<TimeValueMeasure>()
                    });

                    foreach (Measure measure in rep.ExtensionMeasures)
                    {
                        ExtensionChartSeries[chartSeries].Values.Add(new TimeValueMeasure { Time = measure.Time, Value = measure.Values[finger] });
                        SetAxisLimits(measure.Time);
                        SetAxisYLimits(measure.Values[finger]);
                    }
                    foreach (Measure measure in rep.FlexionMeasures)
                    {
                        FlexionChartSeries[chartSeries].Values.Add(new TimeValueMeasure { Time = measure.Time, Value = measure.Values[finger] });
                        SetAxisLimits(measure.Time);
                        SetAxisYLimits(measure.Values[finger]);
                    }
                    chartSeries++;
                    repetition++;
                }
            }
        }
        /// <summary>
        /// Adds one extension and one flexion series per stored repetition, at the same index as
        /// the repetition, and every measure also widens the axes.
        /// </summary>
        void LoadTopWristCharts()
        {
            int repetition = 0;
            foreach (Model.Repetition rep in CurrentReport.Repetitions)
            {
                ExtensionChartSeries.Add(new LineSeries
                {
                    Title = "Repetition " + (repetition + 1),
                    PointGeometry = null,
                    LineSmoothness = 0,
                    StrokeThickness = 2,
                    Stroke = null,
                    Fill = Brushes.Transparent,
                    Values = new ChartValues<TimeValueMeasure>()
                });
                FlexionChartSeries.Add(new LineSeries
                {
                    Title = "Repetition " + (repetition + 1),
                    PointGeometry = null,
                    LineSmoothness = 0,
                    StrokeThickness = 2,
                    Stroke = null,
                    Fill = Brushes.Transparent,
                    Values = new ChartValues<TimeValueMeasure>()
                });
                foreach (Measure measure in rep.ExtensionMeasures)
                {
                    ExtensionChartSeries[repetition].Values.Add(new TimeValueMeasure { Time = measure.Time, Value = measure.Value });
                    SetAxisLimits(measure.Time);
                    SetAxisYLimits(measure.Value);
                }
                foreach (Measure measure in rep.FlexionMeasures)
                {
                    FlexionChartSeries[repetition].Values.Add(new TimeValueMeasure { Time = measure.Time, Value = measure.Value });
                    SetAxisLimits(measure.Time);
                    SetAxisYLimits(measure.Value);
                }
                repetition++;
            }
        }

        /// <summary>
        /// Builds the time-based historic graph for FixedAngle reports. At every 50 ms step, from 0
        /// to the last time of the current report's first repetition, it takes from each repetition
        /// of every patient report with the same type, side and mode the first measure within ±25
        /// ms. It plots their minimum, maximum and average, plus a zero line.
        /// </summary>
        void LoadFixedAngleHistoricGraph(SeriesCollection serie, String orientation)
        {
            int startTime = 0; //Always starts at 0
            // Last() throws when the first repetition has no measures in that direction;
            // LoadCharts catches the exception.
            double endTime = orientation == "E" ? CurrentReport.Repetitions[0].ExtensionMeasures.Last().Time : CurrentReport.Repetitions[0].FlexionMeasures.Last().Time;
            serie.Clear();

            LineSeries minSerie = new LineSeries
            {
                Values = new ChartValues<Measure>(),
                Title = _res.GetString("Min"),
                Fill = Brushes.White,
                Stroke = Brushes.White,
                PointGeometry = null
            };

            LineSeries avgSerie = new LineSeries
            {
                Values = new ChartValues<Measure>(),
                Title = _res.GetString("Avg"),
                Fill = Brushes.Transparent,
                Stroke = Brushes.Black,
                PointGeometry = null
            };
            LineSeries maxSerie = new LineSeries
            {
                Values = new ChartValues<Measure>(),
                Title = _res.GetString("Max"),
                Fill = Brushes.LightBlue,
                Stroke = Brushes.LightBlue,
                PointGeometry = null
            };

            LineSeries backgroundSerie = new LineSeries
            {
                Values = new ChartValues<Measure>
                {
                    new Measure
                    {
                        Value = 0,
                        Time = startTime,

                    },
                    new Measure
                    {
                        Value = 0,
                        Time = endTime,
                    }
                },
                Stroke = Brushes.DarkSlateGray,
                StrokeThickness = 1,
                Fill = Brushes.Transparent,
                PointGeometry = null
            };


            IEnumerable<Report> reports = CurrentPatient.Reports.Where(el => el.Type == CurrentReport.Type && el.Side == CurrentReport.Side && el.Mode == CurrentReport.Mode);
            // Example: an endTime of 2430 gives steps 0, 50, ..., 2400.
            for (int time = startTime; time <= endTime; time += 50)
            {
                bool isNew = false;
                double minValue = -1;
                double maxValue = -1;
                double averageValue = 0;
                int averageItems = 0;
                foreach (Report report in reports)
                {
                    foreach (Model.Repetition repetition in report.Repetitions)
                    {
                        Measure measure = orientation == "E" ? repetition.ExtensionMeasures.FirstOrDefault(x => x.Time >= time - 25 && x.Time <= time + 25) : repetition.FlexionMeasures.FirstOrDefault(x => x.Time >= time - 25 && x.Time <= time + 25);
                        if (measure == null)
                            continue;
                        isNew = true;
                        // -1 means "no value yet" for min and max; the first match replaces it.
                        minValue = minValue != -1 && minValue < measure.Value ? minValue : measure.Value;
                        maxValue = maxValue != -1 && maxValue > measure.Value ? maxValue : measure.Value;
                        averageValue += measure.Value;
                        averageItems++;
                        // range of each series includes last sessions' ranges
                        SetAxisYLimits(measure.Value);
                    }
                }
                // When nothing matched, averageItems is 0 and the division gives NaN, but isNew is
                // false, so the step is not plotted.
                averageValue /= averageItems;

                if (isNew)
                {
                    minSerie.Values.Add(new Measure { Time = time, Value = minValue });
                    maxSerie.Values.Add(new Measure { Time = time, Value = maxValue });
                    avgSerie.Values.Add(new Measure { Time = time, Value = averageValue });
                }
            }
            serie.Add(maxSerie);
            serie.Add(avgSerie);
            serie.Add(minSerie);
            serie.Add(backgroundSerie);
        }

        /// <summary>
        /// Builds the angle-based graph from the current report only. For each whole degree between
        /// the report's MinAngle and MaxAngle, it takes from each repetition the first measure
        /// whose truncated angle equals that degree (30.9 counts as 30). It plots min, max and
        /// average with a zero line.
        /// </summary>
        void LoadSessionHistoricGraph(SeriesCollection serie, String orientation)
        {
            double startAngle = CurrentReport.MinAngle.Angle;
            double endAngle = CurrentReport.MaxAngle.Angle;
            serie.Clear();

            LineSeries minSerie = new LineSeries
            {
                Values = new ChartValues<AngleValueMeasure>(),
                Title = _res.GetString("Min"),
                Fill = Brushes.White,
                Stroke = Brushes.White,
                PointGeometry = null
            };

            LineSeries avgSerie = new LineSeries
            {
                Values = new ChartValues<AngleValueMeasure>(),
                Title = _res.GetString("Avg"),
                Fill = Brushes.Transparent,
                Stroke = Brushes.Black,
                PointGeometry = null
            };
            LineSeries maxSerie = new LineSeries
            {
                Values = new ChartValues<AngleValueMeasure>(),
                Title = _res.GetString("Max"),
                Fill = Brushes.LightBlue,
                Stroke = Brushes.LightBlue,
                PointGeometry = null
            };

            // Add a separator (0 value from start to end ang)
            LineSeries backgroundSerie = new LineSeries
            {
                Values = new ChartValues<AngleValueMeasure>
                {
                    new AngleValueMeasure
                    {
                        Value = 0,
                        Angle = startAngle,

                    },
                    new AngleValueMeasure
                    {
                        Value = 0,
                        Angle = endAngle,
                    }
                },
                Stroke = Brushes.DarkSlateGray,
                StrokeThickness = 1,
                Fill = Brushes.Transparent,
                PointGeometry = null
            };

            // Series for comparison
            LineSeries avgCompareSerie = new LineSeries
            {
                Values = new ChartValues<AngleValueMeasure>(),
                Title = _res.GetString("AvgCurrentSession"),
                Fill = Brushes.Transparent,
                Stroke = Brushes.DimGray,
                StrokeDashArray = new DoubleCollection { 2 },
                PointGeometry = null
            };

            // Set all angle + current report's average speed, etc
            for (int angle = (int)startAngle; angle <= endAngle; angle++)
            {
                bool isNew = false;
                double minValue = -1;
                double maxValue = -1;
                double averageValue = 0;
                int averageItems = 0;
                // Set current report's speed at this angle
                foreach (Model.Repetition repetition in CurrentReport.Repetitions)
                {
                    Measure measure = orientation == "E" ? repetition.ExtensionMeasures.FirstOrDefault(x => (int)x.Angle == angle) : repetition.FlexionMeasures.FirstOrDefault(x => (int)x.Angle == angle);
                    if (measure == null) continue;
                    isNew = true;
                    averageItems++;
                    if (CurrentReport.Type == "Wrist")
                    {
                        minValue = minValue != -1 && minValue < measure.Value ? minValue : measure.Value;
                        maxValue = maxValue != -1 && maxValue > measure.Value ? maxValue : measure.Value;
                        averageValue += measure.Value;
                        SetAxisYLimits(measure.Value);
                    }
                    else
                    {
                        // In Fingers mode, min and max come from the four finger values of each
                        // measure.
                        minValue = minValue != -1 && minValue < measure.Values.Min() ? minValue : measure.Values.Min();
                        maxValue = maxValue != -1 && maxValue > measure.Values.Max() ? maxValue : measure.Values.Max();
                        averageValue += measure.Value;
                        SetAxisYLimits(measure.Values.Max());
                    }
                }
                averageValue /= averageItems;

                if (isNew)
                {
                    minSerie.Values.Add(new AngleValueMeasure { Angle = angle, Value = minValue });
                    maxSerie.Values.Add(new AngleValueMeasure { Angle = angle, Value = maxValue });
                    avgSerie.Values.Add(new AngleValueMeasure { Angle = angle, Value = averageValue });
                    avgCompareSerie.Values.Add(new AngleValueMeasure { Angle = angle, Value = averageValue });
                }
            }
            serie.Add(maxSerie);
            serie.Add(avgSerie);
            serie.Add(minSerie);
            serie.Add(backgroundSerie);
        }
        /// <summary>
        /// Averages the current report's repetitions per whole degree and returns the result as a
        /// dashed line, which LoadPatientHistoricGraph overlays on the patient graph.
        /// </summary>
        LineSeries LoadSessionAverageForComparison(string orientation)
        {
            double startAngle = CurrentReport.MinAngle.Angle;
            double endAngle = CurrentReport.MaxAngle.Angle;
            LineSeries avgCompareSerie = new LineSeries
            {
                Values = new ChartValues<AngleValueMeasure>(),
                Title = _res.GetString("AvgCurrentSession"),
                Fill = Brushes.Transparent,
                Stroke = Brushes.DimGray,
                StrokeDashArray = new DoubleCollection { 2 },
                PointGeometry = null
            };

            for (int angle = (int)startAngle; angle <= endAngle; angle++)
            {
                double averageValue = 0;
                int averageItems = 0;
                bool isNew = false;
                foreach (Model.Repetition rep in CurrentReport.Repetitions)
                {
                    Measure measure = orientation == "E" ? rep.ExtensionMeasures.FirstOrDefault(x => (int)x.Angle == angle) : rep.FlexionMeasures.FirstOrDefault(x => (int)x.Angle == angle);
                    if (measure == null)
                        continue;
                    isNew = true;
                    averageItems++;
                    averageValue += measure.Value;
                }
                averageValue /= averageItems;
                if (isNew)
                {
                    avgCompareSerie.Values.Add(new AngleValueMeasure { Angle = angle, Value = averageValue });
                }
            }
            return avgCompareSerie;

        }

        /// <summary> Computes the values to display on the Historic graphs. </summary>
        void LoadPatientHistoricGraph(SeriesCollection serie, String orientation)
        {
            // Works like LoadSessionHistoricGraph, but collects measures from every patient report
            // with the same type, side, mode and duration. It adds the current session's average
            // from LoadSessionAverageForComparison as a dashed overlay.
            double startAngle = CurrentReport.MinAngle.Angle;
            double endAngle = CurrentReport.MaxAngle.Angle;
            serie.Clear();

            LineSeries minSerie = new LineSeries
            {
                Values = new ChartValues<AngleValueMeasure>(),
                Title = _res.GetString("Min"),
                Fill = Brushes.White,
                Stroke = Brushes.White,
                PointGeometry = null
            };

            LineSeries avgSerie = new LineSeries
            {
                Values = new ChartValues<AngleValueMeasure>(),
                Title = _res.GetString("Avg"),
                Fill = Brushes.Transparent,
                Stroke = Brushes.Black,
                PointGeometry = null
            };
            LineSeries maxSerie = new LineSeries
            {
                Values = new ChartValues<AngleValueMeasure>(),
                Title = _res.GetString("Max"),
                Fill = Brushes.LightBlue,
                Stroke = Brushes.LightBlue,
                PointGeometry = null
            };

            // Add a separator (0 value from start to end ang)
            LineSeries backgroundSerie = new LineSeries
            {
                Values = new ChartValues<AngleValueMeasure>
                {
                    new AngleValueMeasure
                    {
                        Value = 0,
                        Angle = startAngle,

                    },
                    new AngleValueMeasure
                    {
                        Value = 0,
                        Angle = endAngle,
                    }
                },
                Stroke = Brushes.DarkSlateGray,
                StrokeThickness = 1,
                Fill = Brushes.Transparent,
                PointGeometry = null
            };

            LineSeries avgCompareSerie = LoadSessionAverageForComparison(orientation);

            // Unlike the FixedAngle graph, this filter also requires an equal Duration.
            IEnumerable<Report> reports = CurrentPatient.Reports.Where(el => el.Type == CurrentReport.Type && el.Side == CurrentReport.Side && el.Mode == CurrentReport.Mode && el.Duration == CurrentReport.Duration);
            // Set all angle + current report's average speed, etc
            for (int angle = (int)startAngle; angle <= endAngle; angle++)
            {
                bool isNew = false;
                double minValue = -1;
                double maxValue = -1;
                double averageValue = 0;
                int averageItems = 0;
                foreach (Report report in reports)
                {
                    foreach (Model.Repetition repetition in report.Repetitions)
                    {
                        Measure measure = orientation == "E" ? repetition.ExtensionMeasures.FirstOrDefault(x => (int)x.Angle == angle) : repetition.FlexionMeasures.FirstOrDefault(x => (int)x.Angle == angle);
                        if (measure == null)
                            continue;
                        isNew = true;
                        averageItems++;
                        if (CurrentReport.Type == "Wrist")
                        {
                            minValue = minValue != -1 && minValue < measure.Value ? minValue : measure.Value;
                            maxValue = maxValue != -1 && maxValue > measure.Value ? maxValue : measure.Value;
                            averageValue += measure.Value;
                            SetAxisYLimits(measure.Value);
                        }
                        else
                        {
                            minValue = minValue != -1 && minValue < measure.Values.Min() ? minValue : measure.Values.Min();
                            maxValue = maxValue != -1 && maxValue > measure.Values.Max() ? maxValue : measure.Values.Max();
                            averageValue += measure.Value;
                            SetAxisYLimits(measure.Values.Max());
                        }
                    }
                }

                averageValue /= averageItems;

                if (isNew)
                {
                    minSerie.Values.Add(new AngleValueMeasure { Angle = angle, Value = minValue });
                    maxSerie.Values.Add(new AngleValueMeasure { Angle = angle, Value = maxValue });
                    avgSerie.Values.Add(new AngleValueMeasure { Angle = angle, Value = averageValue });
                }
            }

            serie.Add(maxSerie);
            serie.Add(avgSerie);
            serie.Add(minSerie);
            serie.Add(avgCompareSerie);
            serie.Add(backgroundSerie);
        }

        /// <summary>
        /// This class sets NotReady until calibration completes and Waiting when idle between or
        /// after repetitions. Paused covers each pause, and Running lasts from the two-beep signal
        /// until the next pause.
        /// </summary>
        public enum SessionState
        {
            Waiting,
            NotReady,
            Running,
            Paused
        }
    }
}
