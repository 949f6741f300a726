/*
 * Plain data shapes for sampled readings: TimeValueMeasure and AngleValueMeasure pair a value with
 * a time or an angle, CSVLine is one flat export row, and Measure is the bindable sample that
 * Report and Repetition collect, raising a property change from every setter.
 */
using System;
using System.Linq;

namespace JALTANIX.Muskelkraftmessung.Sources.Model
{
    public class TimeValueMeasure
    {
        public double Time { get; set; }
        public double Value { get; set; }
    }
    public class AngleValueMeasure
    {
        public double Angle { get; set; }
        public double Value { get; set; }
    }
    /// <summary>
    /// One output row: CsvExport fills a CSVLine per measure and copies the patient and report
    /// fields into every row, and CsvHelper writes these lowercase property names as the header.
    /// </summary>
    public class CSVLine
    {
        public string lastname { get; set; }
        public string firstname { get; set; }
        public DateTime birthdate { get; set; }
        public string sex { get; set; }
        public double weight { get; set; }
        public string patientComments { get; set; }
        public int flexionAngle { get; set; }
        public int extensionAngle { get; set; }
        public DateTime reportDate { get; set; }
        public string reportComments { get; set; }
        public string reportType { get; set; }
        public string reportSide { get; set; }
        public string reportMode { get; set; }
        public int reportFixedAngle { get; set; }
        public int reportRepetition { get; set; }
        public int reportDuration { get; set; }
        public int repetition { get; set; }
        public double time { get; set; }
        public double value { get; set; }
        public double angle { get; set; }
        public int direction { get; set; }
        public double indexFinger { get; set; }
        public double middleFinger { get; set; }
        public double ringFinger { get; set; }
        public double littleFinger { get; set; }
    }
    public class Measure : BaseModel
    {
        private double time;
        private double value;
        private double[] values;
        private double angle;
        private int direction;

        public double Time
        {
            get { return time; }
            set { time = value; OnPropertyChanged("Time"); }
        }

        public double Value
        {
            // When Values holds any entries, Value is their mean and the stored field is ignored,
            // so setting Value then has no visible effect; for example, Values {10, 20, 30} reads
            // as 20. Null or empty Values falls back to the stored field.
            get { return (Values != null && Values.Length > 0) ? Values.Average() : this.value; }
            set { this.value = value; OnPropertyChanged("Value"); }
        }

        public double Angle
        {
            get { return angle; }
            set { angle = value; OnPropertyChanged("Angle"); }
        }

        public int Direction
        {
            get { return direction; }
            set { direction = value; OnPropertyChanged("Direction"); }
        }

        public double[] Values
        {
            get { return values; }
            set { values = value; OnPropertyChanged("Values"); }
        }

        public override string ToString()
        {
            // Scales Value by 0.0098 and rounds it to a whole number, and rounds the angle to one
            // decimal: Value 1000 and Angle 45.27 give "10 | 45.3°".
            return Math.Round(Value * 0.0098, 0) + " | " + Math.Round(Angle, 1) + "°";
        }
    }
}
