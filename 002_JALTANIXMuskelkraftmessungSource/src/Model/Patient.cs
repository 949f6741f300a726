/*
 * Bindable patient record holding personal data, range-of-motion settings and the collection of
 * Reports; SaveManager serializes the whole object graph to XML and CsvExport flattens it into
 * rows. Each setter stores its value and raises a property change.
 */
using System;
using System.Collections.ObjectModel;

namespace JALTANIX.Muskelkraftmessung.Sources.Model
{
    public class Patient : BaseModel
    {
        #region private member fields
        string lastname;
        string firstname;
        DateTime birthdate;
        /// <summary>
        /// CsvExport uses this as an index into its four-entry gender table, so only values 0 to 3
        /// produce export rows.
        /// </summary>
        int sex;
        double weight;
        int lesionLocation;
        private int asiaScale;
        string comments;
        int flexionAngle;
        int extensionAngle;
        private ObservableCollection<Report> reports;
        #endregion

        #region public properties
        public string Lastname
        {
            get { return lastname; }
            set { lastname = value; OnPropertyChanged("Lastname"); }
        }
        public string Firstname
        {
            get { return firstname; }
            set { firstname = value; OnPropertyChanged("Firstname"); }
        }
        public DateTime Birthdate
        {
            get { return birthdate; }
            set { birthdate = value; OnPropertyChanged("Birthdate"); }
        }
        public int Sex
        {
            get { return sex; }
            set { sex = value; OnPropertyChanged("Sex"); }
        }
        public double Weight
        {
            get { return weight; }
            set { weight = value; OnPropertyChanged("Weight"); }
        }
        public int LesionLocation
        {
            get { return lesionLocation; }
            set
            {
                lesionLocation = value;

                // Setting the location to 6 also sets ASIAScale to 6 through its setter, so both
                // change notifications fire; other values leave ASIAScale untouched.
                if (value == 6)
                    ASIAScale = value;

                OnPropertyChanged("LesionLocation");
            }
        }

        public int ASIAScale
        {
            get { return asiaScale; }
            set
            {
                asiaScale = value;
                OnPropertyChanged("ASIAScale");
            }
        }

        public string Comments
        {
            get { return comments; }
            set { comments = value; OnPropertyChanged("Comments"); }
        }
        public int FlexionAngle
        {
            get { return flexionAngle; }
            set { flexionAngle = value; OnPropertyChanged("FlexionAngle"); }
        }
        public int ExtensionAngle
        {
            get { return extensionAngle; }
            set { extensionAngle = value; OnPropertyChanged("ExtensionAngle"); }
        }
        public ObservableCollection<Report> Reports
        {
            get { return reports; }
            set { reports = value; OnPropertyChanged("Reports"); }
        }

        /// <summary>
        /// XmlSerializer runs this constructor before it applies stored elements, so any element
        /// missing from a file keeps these defaults: an empty report list, the current date and 90
        /// for both angles.
        /// </summary>
        public Patient()
        {
            Reports = new ObservableCollection<Report>();
            Birthdate = DateTime.Now;
            ExtensionAngle = 90;
            FlexionAngle = 90;
        }

        public void TriggerReportsChanged()
        {
            OnPropertyChanged("Reports");
        }
        #endregion
    }
}
