/*
 * Connects to the board, shares one Patient and one command writer with the Patient, Session and
 * Comparison view models, and sends each line the board reports to the right one. ACK lines wake
 * any thread waiting on ackResetEvent, and force samples are routed by the selected tab and the
 * session's calibration state. Opening or creating a patient hands the new Patient to all three
 * view models, starts a fresh report and switches to the Patient tab. A one-second timer polls the
 * port so that BoardConnected follows the cable.
 */
using System;
using System.Configuration;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using JALTANIX.Muskelkraftmessung.Sources.Events;
using JALTANIX.Muskelkraftmessung.Sources.Model;
using JALTANIX.Muskelkraftmessung.Sources.Services;
using JALTANIX.Muskelkraftmessung.Values;
using Microsoft.Win32;
using Prism.Commands;
using ZALVAVIA.CWIBoard.CWIBoard;
using ZALVAVIA.CWIBoard.Port;

namespace JALTANIX.Muskelkraftmessung.Sources.ViewModel
{
    /// <summary>
    /// The main window's view model: holds the board's port and the three page view models, hands
    /// the board's lines on to them, and loads and saves the patient.
    /// </summary>
    public class MainViewModel : BaseViewModel
    {
        #region Properties
        public PatientViewModel PatientViewModel { get; set; }
        public SessionViewModel SessionViewModel { get; set; }
        public ComparisonViewModel ComparisonViewModel { get; set; }

        public Patient CurrentPatient
        {
            get => _currentPatient;
            set { _currentPatient = value; OnPropertyChanged(nameof(CurrentPatient)); }
        }

        public bool PatientLoaded
        {
            get => _patientLoaded;
            set { _patientLoaded = value; OnPropertyChanged(nameof(PatientLoaded)); }
        }

        /// <summary>
        /// Home 0, Patient 1, Session 2, Comparison 3.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                _selectedTabIndex = value;
                OnPropertyChanged(nameof(SelectedTabIndex));
                // The patient's reports may have changed since the lists were last read.
                if (value == 3)
                    ComparisonViewModel.RefreshLists();
            }
        }

        /// <summary>
        /// The Patient, Session and Comparison tabs; refreshed by UpdateTabStates.
        /// </summary>
        public bool PatientTabsEnabled => PatientLoaded;

        public string StatusBarMessage
        {
            get => _statusBarMessage;
            set { _statusBarMessage = value; OnPropertyChanged(nameof(StatusBarMessage)); }
        }

        public bool BoardConnected
        {
            get => _boardConnected;
            set
            {
                _boardConnected = value;
                OnPropertyChanged(nameof(BoardConnected));
                // BoardStatus is derived from BoardConnected and has no setter of its own, so its
                // change must be announced here.
                OnPropertyChanged(nameof(BoardStatus));
            }
        }

        public string BoardStatus => _res.GetString(BoardConnected ? "StatusIndicator_Connected" : "StatusIndicator_Disconnected");

        /// <summary>
        /// Set on each ACK of the board. Auto-reset, so an ACK that comes before the wait is kept
        /// for it.
        /// </summary>
        public AutoResetEvent ackResetEvent = new AutoResetEvent(false);

        public DelegateCommand<object> NewPatientCommand { get; set; }
        public DelegateCommand<object> OpenPatientCommand { get; set; }
        public DelegateCommand<object> SavePatientCommand { get; set; }
        public DelegateCommand<object> SaveReportCommand { get; set; }
        public DelegateCommand<object> CsvExportCommand { get; set; }
        #endregion

        #region Private fields
        private readonly ICWIPort _port;
        private readonly CommandSender _commandSender;
        private readonly DispatcherTimer _portTimer;
        private Patient _currentPatient;
        /// <summary>
        /// Null means the patient has no file yet, so the next save asks for one.
        /// </summary>
        private string _patientPath;
        private bool _patientLoaded;
        private int _selectedTabIndex;
        private string _statusBarMessage;
        private bool _boardConnected;
        private ResourceManager _res = Constants.GetResourceManager();
        #endregion

        public MainViewModel()
        {
            // The same object serves as the event source and, through CommandSender, as the
            // writer, so commands and answers share one connection.
            CWIPort port = new CWIPort();
            _port = port;
            _commandSender = new CommandSender(port);
            // This Patient instance is shared by reference with all three page view models until
            // LoadPatient replaces it in each.
            CurrentPatient = new Patient();

            // SessionViewModel's constructor already calls UpdateTabStates, before the view
            // models below exist.
            PatientViewModel = new PatientViewModel(this, CurrentPatient, _commandSender);
            SessionViewModel = new SessionViewModel(this, _commandSender, CurrentPatient);
            ComparisonViewModel = new ComparisonViewModel(this, CurrentPatient);

            NewPatientCommand = new DelegateCommand<object>(NewPatientFunc);
            OpenPatientCommand = new DelegateCommand<object>(OpenPatientFunc);
            SavePatientCommand = new DelegateCommand<object>(SavePatientFunc);
            SaveReportCommand = new DelegateCommand<object>(SaveReportFunc);
            CsvExportCommand = new DelegateCommand<object>(CsvExportFunc);
            MessageBoxRequest += MainVM_MessageBoxRequest;

            // Handlers are attached before Connect so that a Connected raised during the first
            // connection is not missed.
            _port.LineReceived += Port_LineReceived;
            _port.Connected += (s, e) => BoardConnected = true;
            _port.Disconnected += (s, e) => BoardConnected = false;
            // Without the board Connect returns false, and the program runs on with the board shown
            // as disconnected.
            _port.Connect(ConfigurationManager.AppSettings["CWIPortName"]);

            // Reading IsOpen is how CWIPort raises Connected and Disconnected.
            _portTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // The value is discarded; only the side effect of reading it matters.
            _portTimer.Tick += (s, e) => { _ = _port.IsOpen; };
            _portTimer.Start();
        }

        private void MainVM_MessageBoxRequest(object sender, MvvmMessageBoxEventArgs e)
        {
            // The main view model answers its own requests, so its message boxes show without a
            // view handler.
            e.Show();
        }

        public bool IsPatientLoaded()
        {
            // Same value as PatientLoaded, offered as a method for the page view models.
            return PatientLoaded;
        }

        public void UpdateTabStates()
        {
            // PatientTabsEnabled has no setter, so the binding learns of a change only through
            // this call.
            OnPropertyChanged(nameof(PatientTabsEnabled));
        }

        public void SetStatusBarMessage(string message)
        {
            StatusBarMessage = message;
        }

        /// <summary>
        /// Runs on the port's thread. Force lines go to the angle calibration on the Patient tab,
        /// else to the sensor calibration until the session is calibrated, else to the recording.
        /// </summary>
        private void Port_LineReceived(object sender, CWIPort.LineReceivedEventArgs e)
        {
            string line = e.Line;
            // ACK must match the whole line, while force lines are matched by their prefix; lines
            // starting with CWI or ERR fall through and are ignored.
            if (line == CWIConstants.CWIAckResponse)
            {
                ackResetEvent.Set();
            }
            else if (line.StartsWith(CWIConstants.CWIForcePrefix))
            {
                // For example "F:1200,45,..." with the Session tab open and Calibrated true goes
                // to ProcessForceValue, and also to TestForDynamicModeEnd when the dynamic mode is
                // shown.
                if (SelectedTabIndex == 1)
                    PatientViewModel.UpdateCalibratingAngle(line);
                else if (!SessionViewModel.Calibrated)
                    SessionViewModel.CalibrateSensors(line);
                else
                {
                    SessionViewModel.ProcessForceValue(line);
                    if (SessionViewModel.DisplayDynamicMode)
                        SessionViewModel.TestForDynamicModeEnd(line);
                }
            }
        }

        public void NewPatientFunc(object param)
        {
            // A null path makes the first save ask for a file.
            LoadPatient(new Patient(), null);
        }

        public void OpenPatientFunc(object param)
        {
            OpenFileDialog mkmDialog = new OpenFileDialog { Filter = "MKM (*.mkm)|*.mkm" };
            // A cancelled or closed dialog leaves the current patient as it is.
            if (mkmDialog.ShowDialog() != true)
                return;
            Patient patient;
            try
            {
                patient = SaveManager.Load(mkmDialog.FileName);
            }
            catch (Exception ex) when (ex.Message == "InvalidMKMFile")
            {
                MessageBox_Show(null, _res.GetString("InvalidMKMFile"), _res.GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            LoadPatient(patient, mkmDialog.FileName);
        }

        private void LoadPatient(Patient patient, string path)
        {
            _patientPath = path;
            CurrentPatient = patient;
            // Each page view model holds its own reference, so all must be reassigned or they
            // would keep showing the previous patient.
            PatientViewModel.CurrentPatient = patient;
            SessionViewModel.CurrentPatient = patient;
            ComparisonViewModel.CurrentPatient = patient;
            // Runs after SessionViewModel has the new patient, so the fresh report belongs to it.
            SessionViewModel.InitialiseReport();
            PatientLoaded = true;
            // Must come after PatientLoaded is set, since PatientTabsEnabled reads it; otherwise
            // the tabs stay disabled.
            UpdateTabStates();
            // Switching happens last, once the Patient tab is enabled.
            SelectedTabIndex = 1;
        }

        public void SavePatientFunc(object param)
        {
            SavePatient();
        }

        /// <summary>
        /// Saves to the file the patient came from, asking where to save when there is none.
        /// </summary>
        private void SavePatient()
        {
            if (_patientPath == null)
            {
                SaveFileDialog mkmDialog = new SaveFileDialog { Filter = "MKM (*.mkm)|*.mkm" };
                // Cancelling leaves _patientPath null and saves nothing.
                if (mkmDialog.ShowDialog() != true)
                    return;
                // Remembered, so later saves write to the same file without asking.
                _patientPath = mkmDialog.FileName;
            }
            SaveManager.Save(_patientPath, CurrentPatient);
        }

        public void SaveReportFunc(object param)
        {
            Report report = SessionViewModel.CurrentReport;
            // The check keeps a report saved twice from being listed twice.
            if (!CurrentPatient.Reports.Contains(report))
                CurrentPatient.Reports.Add(report);
            // Marked before saving so the flag is part of what SaveManager writes.
            report.Saved = true;
            SavePatient();
            // Raised after the save so listeners such as the comparison lists see the stored
            // report.
            CurrentPatient.TriggerReportsChanged();
            SessionViewModel.UpdateButtonsStates();
        }

        public void CsvExportFunc(object param)
        {
            // Exports the whole current patient, not only the report on screen.
            new CsvExport().Export(CurrentPatient);
        }
    }
}
