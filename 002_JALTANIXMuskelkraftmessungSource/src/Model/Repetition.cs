/*
 * Holds the measures of one repetition split into flexion and extension; Report keeps a list of
 * these and computes its statistics per repetition from them. Neither collection is created here,
 * so both stay null until set.
 */
using System.Collections.ObjectModel;

namespace JALTANIX.Muskelkraftmessung.Sources.Model
{
    public class Repetition : BaseModel
    {
        #region private member fields
        private ObservableCollection<Measure> flexionMeasures;
        private ObservableCollection<Measure> extensionMeasures;

        #endregion

        #region public properties

        public ObservableCollection<Measure> FlexionMeasures
        {
            get { return flexionMeasures; }
            set { flexionMeasures = value; OnPropertyChanged("FlexionMeasures"); }
        }

        public ObservableCollection<Measure> ExtensionMeasures
        {
            get { return extensionMeasures; }
            set { extensionMeasures = value; OnPropertyChanged("ExtensionMeasures"); }
        }
        #endregion
    }
}
