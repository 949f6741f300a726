/*
 * Backs the patient screen with the current patient, its reports and localized choice lists, plus
 * commands to open or delete a report and to calibrate the flexion or extension angle on the
 * board. Opening a report hands it to the main view model's SessionViewModel and switches tab.
 * Calibration is a chain of message box callbacks: the flexion or extension command sets
 * CalibratingAngle, a confirmation starts the motor and the angle measurement, and a second answer
 * stores or discards the result. Meanwhile UpdateCalibratingAngle receives the board's lines and
 * tracks the angle. CalibratingAngle is the shared state that picks the patient field to write and
 * decides whether incoming lines are parsed or cause a stop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using JALTANIX.Muskelkraftmessung.Sources.Events;
using JALTANIX.Muskelkraftmessung.Sources.Model;
using JALTANIX.Muskelkraftmessung.Values;
using ZALVAVIA.CWIBoard.CWIBoard;
using Prism.Commands;

namespace JALTANIX.Muskelkraftmessung.Sources.ViewModel
{
    public class PatientViewModel : BaseViewModel
    {
        /*** Declariations and properties ***/

        // External properties
        private Patient _currentPatient;
        public Patient CurrentPatient { get => _currentPatient; set { _currentPatient = value; OnPropertyChanged(); } }
        private MainViewModel _mainViewModel;
        /// <summary>
        /// Unlike the other setters, this one raises the change only when a different instance is
        /// assigned.
        /// </summary>
        public MainViewModel MainViewModel { get => _mainViewModel; set { if (value != _mainViewModel) { _mainViewModel = value; OnPropertyChanged(); } } }

        // View properties
        private int _selectedReportIndex;
        public int SelectedReportIndex { get => _selectedReportIndex; set { _selectedReportIndex = value; OnPropertyChanged(); } }
        private Report _selectedReport;
        public Report SelectedReport { get => _selectedReport; set { _selectedReport = value; OnPropertyChanged(); } }

        // Angles calibration properties
        private string _calibratingAngle;
        public string CalibratingAngle { get => _calibratingAngle; set { _calibratingAngle = value; OnPropertyChanged(); } }
        private double _calibratedAngle;
        public double CalibratedAngle { get => _calibratedAngle; set { _calibratedAngle = value; OnPropertyChanged(); } }

        // Internal properties
        private ResourceManager _res = Constants.GetResourceManager();
        private readonly CommandSender _commandSender;
        private List<KeyValuePair<Int32, string>> _genders;
        /// <summary>
        /// Keys are the stored codes; values are resource keys translated through _res each time
        /// the list is enumerated, so the list is rebuilt on every read.
        /// </summary>
        public IEnumerable<KeyValuePair<Int32, string>> Genders { get { return _genders.Select(o => new KeyValuePair<Int32, string>(o.Key, _res.GetString(o.Value))); } }
        private List<KeyValuePair<Int32, string>> _lesionLocations;
        public IEnumerable<KeyValuePair<Int32, string>> LesionLocations { get { return _lesionLocations.Select(o => new KeyValuePair<Int32, string>(o.Key, _res.GetString(o.Value))); } }
        private List<KeyValuePair<Int32, string>> _asiaScales;
        public IEnumerable<KeyValuePair<Int32, string>> ASIAScales { get { return _asiaScales.Select(o => new KeyValuePair<Int32, string>(o.Key, _res.GetString(o.Value))); } }

        public PatientViewModel(MainViewModel mainVM, Patient currentPatient, CommandSender commandSender)
        {
            this.MainViewModel = mainVM;
            this.CurrentPatient = currentPatient;
            _commandSender = commandSender;
            LoadReportCommand = new DelegateCommand<object>(LoadReportFunc);
            DeleteReportCommand = new DelegateCommand<object>(AskDeleteReportFunc);
            PrepareAngleCalibrationCommand = new DelegateCommand<object>(PrepareAngleCalibrationFunc);
            CalibrateFlexionAngleCommand = new DelegateCommand<object>(CalibrateFlexionAngleFunc);
            CalibrateExtensionAngleCommand = new DelegateCommand<object>(CalibrateExtensionAngleFunc);
            CalibratingAngle = null;
            // Handling its own MessageBoxRequest lets the view model show each dialog it asks for
            // by calling e.Show().
            this.MessageBoxRequest += PatientVM_MessageBoxRequest;
            _genders = new List<KeyValuePair<Int32, string>>()
            {
                new KeyValuePair<Int32, string>(1, "GenderMale"),
                new KeyValuePair<Int32, string>(2, "GenderFemale"),
                new KeyValuePair<Int32, string>(3, "GenderOther")
            };
            _lesionLocations = new List<KeyValuePair<Int32, string>>()
            {
                new KeyValuePair<Int32, string>(1, "LesionLocation1"),
                new KeyValuePair<Int32, string>(2, "LesionLocation2"),
                new KeyValuePair<Int32, string>(3, "LesionLocation3"),
                new KeyValuePair<Int32, string>(4, "LesionLocation4"),
                new KeyValuePair<Int32, string>(5, "LesionLocation5"),
                new KeyValuePair<Int32, string>(6, "LesionLocation6")
            };
            _asiaScales = new List<KeyValuePair<Int32, string>>()
            {
                new KeyValuePair<Int32, string>(1, "ASIAScale1"),
                new KeyValuePair<Int32, string>(2, "ASIAScale2"),
                new KeyValuePair<Int32, string>(3, "ASIAScale3"),
                new KeyValuePair<Int32, string>(4, "ASIAScale4"),
                new KeyValuePair<Int32, string>(5, "ASIAScale5"),
                new KeyValuePair<Int32, string>(6, "ASIAScale6")
            };
        }

        private void PatientVM_MessageBoxRequest(object sender, MvvmMessageBoxEventArgs e)
        {
            e.Show();
        }

        /*** Public commands and private functions (methods) ***/

        // Commands
        public DelegateCommand<object> LoadReportCommand { get; set; }
        public DelegateCommand<object> DeleteReportCommand { get; set; }
        public DelegateCommand<object> PrepareAngleCalibrationCommand { get; set; }
        public DelegateCommand<object> CalibrateFlexionAngleCommand { get; set; }
        public DelegateCommand<object> CalibrateExtensionAngleCommand { get; set; }

        // Functions (methods)
        public void LoadReportFunc(object param)
        {
            // Nothing happens unless a patient is loaded and a report is selected.
            if (this.MainViewModel.IsPatientLoaded() && SelectedReport != null)
            {
                // Loads the selected Report 
                this.MainViewModel.SessionViewModel.JustLoaded = true;
                this.MainViewModel.SessionViewModel.CanRepositionate = false;
                this.MainViewModel.SessionViewModel.CurrentReport = SelectedReport;
                this.MainViewModel.SessionViewModel.LoadCharts();
                this.MainViewModel.SessionViewModel.UpdateButtonsStates();
                // Navigates to Session
                this.MainViewModel.SelectedTabIndex = 2;
                // Tab states are refreshed after the index changes, so they reflect the session
                // tab being active.
                this.MainViewModel.UpdateTabStates();
            }
        }

        public void AskDeleteReportFunc(object param)
        {
            // DeleteReportFunc is passed as the callback and receives the user's answer.
            MessageBox_Show(DeleteReportFunc, _res.GetString("ValidateReportDeletion"), _res.GetString("DeleteConfirmation"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        public void DeleteReportFunc(MessageBoxResult result)
        {
            // The conditions are checked again because the patient or selection may have changed
            // while the dialog was open. SelectedReport is not cleared after removal.
            if (result == MessageBoxResult.Yes && this.MainViewModel.IsPatientLoaded() && SelectedReport != null)
            {
                CurrentPatient.Reports.Remove(SelectedReport);
            }
        }

        public void PrepareAngleCalibrationFunc(object param)
        {
            // Runs on the thread pool so the wait of up to five seconds does not block the UI
            // thread. The wait's result is ignored: if no acknowledgement arrives, the slow brake
            // is sent anyway after five seconds.
            Task.Run(() =>
            {
                _commandSender.Send("M r 4"); // Make sure the Brake is de-engaged
                _commandSender.Send("M a 90"); // Move to the middle position (90°)
                this.MainViewModel.ackResetEvent.WaitOne(TimeSpan.FromSeconds(5)); // Waits for motor to reach position
                _commandSender.Send("M r 10"); // Slowly brake the robot
            });
        }

        public void CalibrateFlexionAngleFunc(object param)
        {
            // "F" later makes StartCalibratingAngle drive towards 0 and makes StopCalibratingAngle
            // write FlexionAngle.
            CalibratingAngle = "F";
            MessageBox_Show(CalibrateAngleIfValidated, _res.GetString("ConfirmStartAngleCalibration"), _res.GetString("AngleCalibration"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        public void CalibrateExtensionAngleFunc(object param)
        {
            // "E" makes the motor drive towards 180 and the result go to ExtensionAngle.
            CalibratingAngle = "E";
            MessageBox_Show(CalibrateAngleIfValidated, _res.GetString("ConfirmStartAngleCalibration"), _res.GetString("AngleCalibration"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        public void CalibrateAngleIfValidated(MessageBoxResult result)
        {
            if (result == MessageBoxResult.Yes)
            {
                StartCalibratingAngle();
                // The second dialog stays open while the motor moves; its answer decides whether
                // the last measured angle is kept.
                MessageBox_Show(ValidateAngle, _res.GetString("ConfirmAngleCalibrationFinished"), _res.GetString("AngleCalibration"), MessageBoxButton.OKCancel, MessageBoxImage.Asterisk);
            }
            else
            {
                // Clearing the marker cancels the calibration before anything is sent to the
                // board.
                CalibratingAngle = null;
            }
        }

        public void ValidateAngle(MessageBoxResult result)
        {
            if(result == MessageBoxResult.OK)
            {
                // OK stores the angle; any other answer only stops the motor and measurement.
                StopCalibratingAngle(true);
            }
            else
            {
                StopCalibratingAngle();
            }
        }

        private void StartCalibratingAngle()
        {
            // The display is reset to 90, the middle position that PrepareAngleCalibrationFunc
            // moves to. For example, CalibratingAngle "F" sends "M a 0", while any other value
            // sends "M a 180".
            CalibratedAngle = 90;
            double angle = (CalibratingAngle == "F" ? 0 : 180);
            _commandSender.Send("M r 10"); // Slowly brake the robot
            _commandSender.Send("F start dynamic 1"); // Begin angle measurement
            _commandSender.Send("M a " + angle); // Go towards the end position
        }

        /// <summary>
        /// Each line received while a calibration runs replaces CalibratedAngle, so the value shown
        /// when the user presses OK is the last one parsed.
        /// </summary>
        public void UpdateCalibratingAngle(string line)
        {
            if (CalibratingAngle != null)
            {
                // The second comma-separated field is the angle. A line without a comma or with a
                // non-numeric field there throws. The board writes the angle with a dot, whatever
                // the machine's culture.
                string[] angleSplit = line.Split(',');
                // Update displayed angle
                CalibratedAngle = Double.Parse(angleSplit[1], CultureInfo.InvariantCulture);
            }
            else
            {
                // Lines that arrive while no calibration runs send the stop commands again, once
                // for every such line.
                StopCalibratingAngle();
            }
        }

        private void StopCalibratingAngle(bool success = false)
        {
            if (success)
            {
                // The cast truncates: a measured 45.8 is stored as 45.
                if(CalibratingAngle == "F")
                    CurrentPatient.FlexionAngle = (int)CalibratedAngle;
                else
                    CurrentPatient.ExtensionAngle = (int)CalibratedAngle;
            }
            // The marker is cleared before the stop commands, so measurement lines still arriving
            // take the stopping branch of UpdateCalibratingAngle instead of changing the angle.
            CalibratingAngle = null;
            _commandSender.Send("M stop"); // Stop moving
            _commandSender.Send("F stop"); // Stop angle measurement
        }
    }
}
