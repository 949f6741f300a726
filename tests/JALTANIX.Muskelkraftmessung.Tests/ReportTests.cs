/*
 * Pins Report's statistics on small hand-built data: peak and mean couples, power and energy at
 * constant speed, time per direction, per-finger quartiles, and the texts built from resources.
 * Measures builds a list from time and value pairs. FingerMeasures puts each value on the first of
 * four fingers and sets the other three to zero.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using JALTANIX.Muskelkraftmessung.Sources.Model;
using Xunit;

namespace JALTANIX.Muskelkraftmessung.Tests
{
    public class ReportTests
    {
        private static ObservableCollection<Measure> Measures(params double[] timeValuePairs)
        {
            var measures = new ObservableCollection<Measure>();
            // Arguments come as time and value pairs: Measures(1000, 10000, 2500, 6000) gives two
            // measures, at times 1000 and 2500.
            for (int i = 0; i < timeValuePairs.Length; i += 2)
                measures.Add(new Measure { Time = timeValuePairs[i], Value = timeValuePairs[i + 1] });
            return measures;
        }

        private static ObservableCollection<Measure> FingerMeasures(params double[] firstFinger)
        {
            return new ObservableCollection<Measure>(firstFinger.Select(v => new Measure { Values = new[] { v, 0, 0, 0 } }));
        }

        /// <summary>
        /// Flexion peaks 10000 and 8000, extension peaks 8000 and 4000; Duration 15 gives a speed
        /// of 1.
        /// </summary>
        private static Report TwoRepetitions(string mode)
        {
            var report = new Report { Mode = mode, Duration = 15 };
            report.Repetitions.Add(new Repetition
            {
                FlexionMeasures = Measures(1000, 10000, 2500, 6000),
                ExtensionMeasures = Measures(1000, 4000, 3000, 8000),
            });
            report.Repetitions.Add(new Repetition
            {
                FlexionMeasures = Measures(2000, 8000),
                ExtensionMeasures = Measures(2000, 4000),
            });
            return report;
        }

        [Fact]
        public void Statistics_of_two_repetitions()
        {
            Report report = TwoRepetitions("ConstantSpeed");

            // The flexion peaks of the two repetitions are 10000 and 8000, giving a maximum of
            // 8.33 and, from their mean of 9000, 7.5. The extension peaks are 8000 and 4000,
            // giving 6.66 and, from their mean of 6000, 5.0.
            Assert.Equal(8.33, report.MaxCoupleFlexion);
            Assert.Equal(6.66, report.MaxCoupleExtension);
            Assert.Equal(7.5, report.MaxAverageCoupleFlexion);
            Assert.Equal(5.0, report.MaxAverageCoupleExtension);
            // Flexion mean 8000 gives 6.664 N m, times 2π/60 at speed 1: 0.70.
            Assert.Equal(0.70.ToString(), report.AveragePowerFlexion);
            Assert.Equal(0.47.ToString(), report.AveragePowerExtension);
            // The final time of each repetition (here also its largest) is summed. Flexion gives
            // 2500 + 2000 ms = 4.5 s and extension 3000 + 2000 ms = 5.0 s; with no direction
            // given, the two add up to 9.5. Energy is power times this time.
            Assert.Equal(4.5, report.GetCumulatedTime(-1));
            Assert.Equal(5.0, report.GetCumulatedTime(1));
            Assert.Equal(9.5, report.GetCumulatedTime());
            Assert.Equal((0.70 * 4.5).ToString(), report.FlexionEnergy);
            Assert.Equal((0.47 * 5.0).ToString(), report.ExtensionEnergy);
        }

        [Fact]
        public void Power_and_energy_apply_only_at_constant_speed()
        {
            // The same data in Dynamic mode gives NA for all four power and energy texts.
            Report report = TwoRepetitions("Dynamic");

            Assert.Equal("NA", report.AveragePowerFlexion);
            Assert.Equal("NA", report.AveragePowerExtension);
            Assert.Equal("NA", report.FlexionEnergy);
            Assert.Equal("NA", report.ExtensionEnergy);
        }

        [Fact]
        public void A_report_without_repetitions_gives_zero_measures()
        {
            // With no repetitions, Min, MaxAngle and MaxTime are still non-null measures whose
            // fields are all zero.
            var report = new Report();

            foreach (Measure measure in new[] { report.Min, report.MaxAngle, report.MaxTime })
            {
                Assert.Equal(0, measure.Value);
                Assert.Equal(0, measure.Angle);
                Assert.Equal(0, measure.Time);
            }
        }

        [Fact]
        public void Finger_statistics_over_all_repetitions()
        {
            var report = new Report { Type = "Fingers" };
            report.Repetitions.Add(new Repetition { FlexionMeasures = FingerMeasures(3, 1, 5), ExtensionMeasures = FingerMeasures(7) });
            report.Repetitions.Add(new Repetition { FlexionMeasures = FingerMeasures(4, 2), ExtensionMeasures = FingerMeasures(9) });

            // The first finger's flexion values over both repetitions are 3, 1, 5, 4 and 2, so min
            // 1, max 5 and median 3. Q1 1.5 and Q3 4.5 are the medians of the values below the
            // median (1, 2) and above it (4, 5). Extension values 7 and 9 give a median of 8, and
            // an empty list gives 0.
            double median = report.GetFingerMedian(report.GetAllFingerValues(0, "F"));

            Assert.Equal(1, report.GetMinFinger(0, "F"));
            Assert.Equal(5, report.GetMaxFinger(0, "F"));
            Assert.Equal(3, median);
            Assert.Equal(1.5, report.GetQ1Finger(0, "F", median));
            Assert.Equal(4.5, report.GetQ3Finger(0, "F", median));
            Assert.Equal(8, report.GetFingerMedian(report.GetAllFingerValues(0, "E")));
            Assert.Equal(0, report.GetFingerMedian(new System.Collections.Generic.List<double>()));
        }

        [Fact]
        public void Setup_and_description_read_the_embedded_texts()
        {
            // Type, side and mode codes become French texts from resources, and the date is
            // written day.month.year. Repetitions and duration appear in the long description in
            // ConstantSpeed mode but not in FixedAngle mode.
            var report = new Report { Type = "Wrist", Side = "L", Mode = "ConstantSpeed", Repetition = 3, Duration = 5, Date = new DateTime(2026, 3, 5, 14, 30, 0) };

            Assert.Equal("Poignet - Gauche - Vitesse constante", report.ReportSetup);
            Assert.Equal("05.03.2026 14:30 Poignet - Gauche - Vitesse constante - 3 Répétitions - 5 Secondes", report.LongDescription);

            report.Side = "R";
            report.Mode = "FixedAngle";
            Assert.Equal("05.03.2026 14:30 Poignet - Droite - Angle fixe", report.LongDescription);
        }
    }
}
