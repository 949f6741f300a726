/*
 * Describes one recorded test: its metadata, localized display strings and statistics computed
 * over the measures of its repetitions. The statistics read only Repetitions and never the
 * report-level FlexionMeasures and ExtensionMeasures; those two are also excluded from XML, so
 * Repetitions carries the stored samples. Many methods take a direction code where 0 means both,
 * -1 flexion and 1 extension, while the finger methods take "F" for flexion instead. Sample values
 * are scaled by 0.0098, and the statistics also use a distance of 0.085 that every property passes
 * in.
 */
using JALTANIX.Muskelkraftmessung.Values;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Resources;
using System.Xml.Serialization;

namespace JALTANIX.Muskelkraftmessung.Sources.Model
{
    public class Report : BaseModel
    {
        #region private member fields
        /// <summary>
        /// Looks up display texts by key; GetString returns null for a missing key, which string
        /// concatenation renders as empty text.
        /// </summary>
        private ResourceManager _res = Constants.GetResourceManager();
        private DateTime date;
        private string comments;
        private string type;
        private string side;
        private string mode;
        private int fixedAngle;
        private int repetition;
        private int duration;
        private ObservableCollection<Measure> flexionMeasures;
        private ObservableCollection<Measure> extensionMeasures;
        private Collection<Repetition> repetitions;
        private bool saved;

        #endregion

        #region public properties
        public DateTime Date
        {
            get { return date; }
            set { date = value; OnPropertyChanged("Date"); }
        }
        public string Comments
        {
            get { return comments; }
            set { comments = value; OnPropertyChanged("Comments"); }
        }
        public string Type
        {
            get { return type; }
            set { type = value; OnPropertyChanged("Type"); }
        }
        public string Side
        {
            get { return side; }
            set { side = value; OnPropertyChanged("Side"); }
        }
        public string Mode
        {
            get { return mode; }
            set { mode = value; OnPropertyChanged("Mode"); }
        }
        /// <summary>
        /// Excluded from XML, so after loading a saved patient these hold the empty collections
        /// created by the parameterless constructor, while the samples live in Repetitions.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<Measure> FlexionMeasures
        {
            get { return flexionMeasures; }
            set { flexionMeasures = value; OnPropertyChanged("FlexionMeasures"); }
        }
        [XmlIgnore]
        public ObservableCollection<Measure> ExtensionMeasures
        {
            get { return extensionMeasures; }
            set { extensionMeasures = value; OnPropertyChanged("ExtensionMeasures"); }
        }
        public Collection<Repetition> Repetitions
        {
            get { return repetitions; }
            set { repetitions = value; OnPropertyChanged("Repetitions"); }
        }
        public bool Saved
        {
            get => saved;
            set { saved = value; OnPropertyChanged("Saved"); }
        }

        public int FixedAngle
        {
            get => fixedAngle;
            set { fixedAngle = value;  OnPropertyChanged("FixedAngle"); }
        }

        public int Repetition
        {
            get => repetition;
            set { repetition = value; OnPropertyChanged("Repetition"); }
        }

        public int Duration
        {
            get => duration;
            set { duration = value; OnPropertyChanged("Duration"); }
        }

        public string ReportHeading
        {
            get
            {
                // Takes the first line of the comments: splitting on both '\r' and '\n' makes
                // "Knee\r\nleft" yield "Knee", and comments that start with a line break give an
                // empty heading.
                return Comments != null ? Comments.Split('\r', '\n').FirstOrDefault() : "";
            }
        }

        public string ReportSetup
        {
            // Any Side other than "L" is shown as Right. Type and Mode serve as resource keys, so
            // they must not be null.
            get => _res.GetString(Type) + " - " + _res.GetString((Side == "L" ? "Left" : "Right")) + " - " + _res.GetString(Mode);
        }

        public string RepetitionDisplay
        {
            // A repetition count of zero or less shows as "NA".
            get => Repetition >= 1 ? Repetition.ToString() : "NA";
        }

        #region Statistics
        public double MaxCoupleFlexion
        {
            get => GetMaxCouple(0.085, -1);
        }
        public double MaxCoupleExtension
        {
            get => GetMaxCouple(0.085, 1);
        }

        public double MaxAverageCoupleFlexion
        {
            get => GetMaxAverageCouple(0.085, -1);
        }
        public double MaxAverageCoupleExtension
        {
            get => GetMaxAverageCouple(0.085, 1);
        }
        public string AveragePowerFlexion
        {
            // Power and energy are computed only in ConstantSpeed mode; any other mode shows "NA"
            // without calling the computation.
            get => Mode == "ConstantSpeed" ? GetAveragePower(0.085, -1).ToString() : "NA";
        }
        public string AveragePowerExtension
        {
            get => Mode == "ConstantSpeed" ? GetAveragePower(0.085, 1).ToString() : "NA";
        }
        public string FlexionEnergy
        {
            get => Mode == "ConstantSpeed" ? GetEnergy(0.085, -1).ToString() : "NA";
        }
        public string ExtensionEnergy
        {
            get => Mode == "ConstantSpeed" ? GetEnergy(0.085, 1).ToString() : "NA";
        }
        #endregion

        public string LongDescription
        {
            get
            {
                var ret = Date.ToString("dd.MM.yyyy HH:mm") + " " + _res.GetString(Type) + " - " + _res.GetString((Side == "L" ? "Left" : "Right")) + " - " + _res.GetString(Mode);

                // FixedAngle reports have no repetition count or duration in their description;
                // every other mode appends both with localized units.
                if (Mode != "FixedAngle")
                    ret  = ret + " - " + Repetition + " " + _res.GetString("Repetitions") + " - " + Duration + " " + _res.GetString("Seconds");

                return ret; 
            }
        }

        public IEnumerable<Measure> AllMeasures
        {
            get
            {
                // This is a lazy sequence that is rebuilt on each read, so Min and Max below walk
                // it twice, once for Count and once for Aggregate.
                return GetAllMeasures(0);
            }
        }

        public Measure Min
        {
            get
            {
                // With no samples, an all-zero Measure is returned instead of throwing. On equal
                // values the comparison keeps x, so ties resolve to the later sample; the same
                // holds for every Min and Max property below.
                Measure ret = new Measure { Angle = 0, Direction = 0, Time = 0, Value = 0 };
                if (AllMeasures.Count() > 0)
                    ret = AllMeasures.Aggregate((curMin, x) => (curMin.Value < x.Value ? curMin : x));
                return ret;
            }
        }
        public Measure MinAngle
        {
            get
            {
                Measure ret = new Measure { Angle = 0, Direction = 0, Time = 0, Value = 0 };
                if (AllMeasures.Count() > 0)
                    ret = AllMeasures.Aggregate((curMin, x) => (curMin.Angle < x.Angle ? curMin : x));
                return ret;
            }
        }
        public Measure MinTime
        {
            get
            {
                Measure ret = new Measure { Angle = 0, Direction = 0, Time = 0, Value = 0 };
                if (AllMeasures.Count() > 0)
                    ret = AllMeasures.Aggregate((curMin, x) => (curMin.Time < x.Time ? curMin : x));
                return ret;
            }
        }

        public Measure Max
        {
            get
            {
                Measure ret = new Measure { Angle = 0, Direction = 0, Time = 0, Value = 0 };
                if (AllMeasures.Count() > 0)
                    ret = AllMeasures.Aggregate((curMax, x) => (curMax.Value > x.Value ? curMax : x));
                return ret;
            }
        }
        public Measure MaxAngle
        {
            get
            {
                Measure ret = new Measure { Angle = 0, Direction = 0, Time = 0, Value = 0 };
                if (AllMeasures.Count() > 0)
                    ret = AllMeasures.Aggregate((curMax, x) => (curMax.Angle > x.Angle ? curMax : x));
                return ret;
            }
        }
        public Measure MaxTime
        {
            get
            {
                Measure ret = new Measure { Angle = 0, Direction = 0, Time = 0, Value = 0 };
                if (AllMeasures.Count() > 0)
                    ret = AllMeasures.Aggregate((curMax, x) => (curMax.Time > x.Time ? curMax : x));
                return ret;
            }
        }
        #endregion
        #region constructor
        public Report()
        {
            FlexionMeasures = new ObservableCollection<Measure>();
            ExtensionMeasures = new ObservableCollection<Measure>();
            Repetitions = new Collection<Repetition>();
            Saved = false;
            Date = DateTime.Now;
        }

        /// <summary>
        /// Stores the caller's collections by reference, so later changes to them show in this
        /// report.
        /// </summary>
        public Report(ObservableCollection<Measure> flexionMeasures, ObservableCollection<Measure> extensionMeasures)
        {
            FlexionMeasures = flexionMeasures;
            ExtensionMeasures = extensionMeasures;
            Repetitions = new Collection<Repetition>();
            Saved = false;
            Date = DateTime.Now;
        }
        public IEnumerable<Measure> GetAllMeasures(int direction = 0)
        {
            // Concat builds a lazy chain per repetition, so the result reflects the collections at
            // enumeration time. For direction 0, each repetition yields extension before flexion;
            // a code other than 0, -1 or 1 adds nothing and gives an empty sequence.
            IEnumerable<Measure> ret = Enumerable.Empty<Measure>();
            foreach (Repetition r in Repetitions)
            {
                switch (direction)
                {
                    case 0:
                        ret = ret.Concat(r.ExtensionMeasures).Concat(r.FlexionMeasures);
                        break;
                    case -1:
                        ret = ret.Concat(r.FlexionMeasures);
                        break;
                    case 1:
                        ret = ret.Concat(r.ExtensionMeasures);
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Sums the Time of the last sample of each repetition in the chosen direction, divided by
        /// 1000; for example, flexion last times of 2500 and 3000 give 5.5. Last() throws on an
        /// empty collection, so every repetition needs a sample in each direction that is read.
        /// </summary>
        public double GetCumulatedTime(int direction = 0)
        {
            double ret = 0;
            foreach (Repetition r in Repetitions)
            {
                switch (direction)
                {
                    case 0:
                        ret += (r.FlexionMeasures.Last().Time / 1000) + (r.ExtensionMeasures.Last().Time / 1000);
                        break;
                    case -1:
                        ret += (r.FlexionMeasures.Last().Time / 1000);
                        break;
                    case 1:
                        ret += (r.ExtensionMeasures.Last().Time / 1000);
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Uses the same tie rule and all-zero fallback as Max, limited to one direction.
        /// </summary>
        public Measure GetMaxMeasure(int direction = 0)
        {
            Measure maxMeasure = new Measure { Angle = 0, Direction = 0, Time = 0, Value = 0 };
            var all = GetAllMeasures(direction);
            if (all.Count() > 0)
                maxMeasure = all.Aggregate((curMax, x) => (curMax.Value > x.Value ? curMax : x));
            return maxMeasure;
        }

        public double GetMaxCouple(double distance, int direction)
        {
            // Example: a peak Value of 2000 gives 2000 * 0.0098 * 0.085 = 1.666, rounded to 1.67.
            var value = GetMaxMeasure(direction).Value;
            return Math.Round(value * 0.0098 * distance, 2);
        }

        /// <summary>
        /// Takes the peak sample of each repetition, averages these peaks over the repetition
        /// count, then scales the result like GetMaxCouple; for example, peaks of 1000 and 2000
        /// average 1500, giving 1500 * 0.0098 * 0.085 = 1.2495, rounded to 1.25. Aggregate throws
        /// on an empty sequence, so each repetition needs at least one sample in the chosen
        /// direction.
        /// </summary>
        public double GetMaxAverageCouple(double distance, int direction)
        {
            double max = 0;
            foreach (Repetition r in Repetitions)
            {
                var all = Enumerable.Empty<Measure>();
                switch (direction)
                {
                    case 0:
                        all = all.Concat(r.ExtensionMeasures).Concat(r.FlexionMeasures);
                        break;
                    case -1:
                        all = all.Concat(r.FlexionMeasures);
                        break;
                    case 1:
                        all = all.Concat(r.ExtensionMeasures);
                        break;
                }
                max += all.Aggregate((curMax, x) => (curMax.Value > x.Value ? curMax : x)).Value;
            }
            return Math.Round((max / Repetitions.Count) * 0.0098 * distance, 2);
        }

        public double GetAveragePower(double distance, int direction)
        {
            // The mean of all sample values, scaled to a couple; Average throws when the direction
            // has no samples.
            var average = GetAllMeasures(direction).Average(x => x.Value) * 0.0098 * distance;
            // Derived from Duration as 60.0 / (Duration * 4), so Duration 5 gives 3; the result is
            // then multiplied by 2π/60. With a mean Value of 1000 this gives 0.833 * 3 * 0.1047 ≈
            // 0.26.
            var speed = 60.0 / (Duration * 4);
            return Math.Round(average * speed * (2 * Math.PI / 60), 2);
        }
        public double GetEnergy(double distance, int direction)
        {
            // Multiplies the already-rounded power by the summed time from GetCumulatedTime; the
            // product itself is not rounded, for example 0.26 * 5.5 = 1.43.
            double averagePower = GetAveragePower(distance, direction);
            double cumulatedTime = GetCumulatedTime(direction);

            return averagePower * cumulatedTime;
        }

        /// <summary>
        /// Min and Max throw on an empty list, so the direction must have samples.
        /// </summary>
        public double GetMinFinger(int fingerIndex, string direction)
        {
            return GetAllFingerValues(fingerIndex, direction).Min();
        }

        public double GetMaxFinger(int fingerIndex, string direction)
        {
            return GetAllFingerValues(fingerIndex, direction).Max();
        }

        /// <summary>
        /// Collects one entry per sample: "F" selects flexion and any other string selects
        /// extension, and each sample's Values array must reach fingerIndex.
        /// </summary>
        public List<double> GetAllFingerValues(int fingerIndex, string direction)
        {
            List<double> list = new List<double>();
            foreach (var repetition in Repetitions)
            {
                var measures = direction == "F" ? repetition.FlexionMeasures : repetition.ExtensionMeasures;
                foreach (var measure in measures)
                {
                    list.Add(measure.Values[fingerIndex]);
                }
            }
            return list;
        }

        public double GetFingerMedian(List<double> list)
        {
            double count = list.Count;
            if (count == 0)
            { //no median
                return 0;
            }
            // OrderBy returns a new sorted list, so the caller's list keeps its order.
            list = list.OrderBy(x => x).ToList();
            double medianValue = 0;
            // Example: {4, 1, 3, 2} sorts to 1, 2, 3, 4 and gives (2 + 3) / 2 = 2.5; {5, 1, 3}
            // gives the middle entry 3. An empty list gives 0.
            if (count % 2 == 0)
            { //even number of values
                int num1 = (list.Count / 2);
                medianValue = (list[num1 - 1] + list[num1]) / 2;
            }
            else
            { //odd number of values
                int num = (list.Count / 2);
                medianValue = list[num];
            }
            return medianValue;
        }

        public double GetQ1Finger(int fingerIndex, string direction, double median)
        {
            // Takes the median of the values strictly below the given median, so values equal to
            // it drop out; for 1 to 5 with median 3 this is the median of {1, 2}, which is 1.5,
            // and GetQ3Finger likewise gives 4.5.
            return GetFingerMedian(GetAllFingerValues(fingerIndex, direction).Where(x => x < median).ToList());
        }
        public double GetQ3Finger(int fingerIndex, string direction, double median)
        {
            return GetFingerMedian(GetAllFingerValues(fingerIndex, direction).Where(x => x > median).ToList());
        }
        #endregion
    }
}
