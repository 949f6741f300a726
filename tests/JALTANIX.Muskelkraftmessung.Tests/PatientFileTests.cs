/*
 * Round-trips a patient through SaveManager's file format and checks its edge cases. Each test
 * gets its own temporary path, and Dispose deletes that file afterwards, so tests share no files.
 * The first test saves a patient with one report and reads the fields back. The others load a path
 * with no file, which gives default values, and a file whose root is a Report, which is refused
 * with an exception.
 */
using System;
using System.IO;
using JALTANIX.Muskelkraftmessung.Sources.Model;
using JALTANIX.Muskelkraftmessung.Sources.Services;
using Xunit;

namespace JALTANIX.Muskelkraftmessung.Tests
{
    public class PatientFileTests : IDisposable
    {
        /// <summary>
        /// The name is a fresh GUID per instance, and xUnit creates one instance per test, so each
        /// test writes a separate file.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mkm");

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, so tests that never write one
            // still clean up.
            File.Delete(_path);
        }

        [Fact]
        public void Save_then_load_keeps_the_patient_and_the_measures()
        {
            var patient = new Patient { Lastname = "Muster", Firstname = "Anna", Sex = 2, Weight = 61.5, LesionLocation = 3, ASIAScale = 4, Comments = "Gauche", FlexionAngle = 30, ExtensionAngle = 150 };
            var report = new Report { Type = "Fingers", Side = "R", Mode = "Dynamic", Repetition = 1, Duration = 5, Saved = true };
            report.FlexionMeasures.Add(new Measure { Time = 1 });
            report.Repetitions.Add(new Repetition
            {
                FlexionMeasures = new System.Collections.ObjectModel.ObservableCollection<Measure> { new Measure { Time = 20, Angle = 88, Direction = -1, Values = new double[] { 10, 20, 30, 40 } } },
                ExtensionMeasures = new System.Collections.ObjectModel.ObservableCollection<Measure> { new Measure { Time = 40, Angle = 92, Direction = 1, Value = 900 } },
            });
            patient.Reports.Add(report);

            SaveManager.Save(_path, patient);
            Patient loaded = SaveManager.Load(_path);

            Assert.Equal("Muster", loaded.Lastname);
            Assert.Equal("Anna", loaded.Firstname);
            Assert.Equal(2, loaded.Sex);
            Assert.Equal(61.5, loaded.Weight);
            Assert.Equal(3, loaded.LesionLocation);
            Assert.Equal(4, loaded.ASIAScale);
            Assert.Equal(30, loaded.FlexionAngle);
            Assert.Equal(150, loaded.ExtensionAngle);
            Report loadedReport = Assert.Single(loaded.Reports);
            Assert.Equal("Dynamic", loadedReport.Mode);
            Assert.True(loadedReport.Saved);
            // The report-level measure lists come back empty even though one flexion measure was
            // added before saving. Only the measures inside repetitions survive the round trip.
            Assert.Empty(loadedReport.FlexionMeasures);
            Assert.Empty(loadedReport.ExtensionMeasures);
            Repetition repetition = Assert.Single(loadedReport.Repetitions);
            Measure flexion = Assert.Single(repetition.FlexionMeasures);
            Assert.Equal(new double[] { 10, 20, 30, 40 }, flexion.Values);
            // The loaded Value is again the mean of the saved Values: 25 for 10, 20, 30 and 40.
            Assert.Equal(25, flexion.Value);
            Assert.Equal(88, flexion.Angle);
            Measure extension = Assert.Single(repetition.ExtensionMeasures);
            Assert.Equal(900, extension.Value);
            Assert.Equal(1, extension.Direction);
        }

        [Fact]
        public void Load_of_a_missing_file_gives_a_default_patient()
        {
            Patient patient = SaveManager.Load(_path);

            Assert.Null(patient.Lastname);
            // A missing file yields a patient with both angles at 90 rather than an error.
            Assert.Equal(90, patient.FlexionAngle);
            Assert.Equal(90, patient.ExtensionAngle);
            Assert.Empty(patient.Reports);
        }

        [Fact]
        public void Load_of_a_file_that_is_no_patient_is_refused()
        {
            File.WriteAllText(_path, "<Report><Type>Wrist</Type></Report>");

            Exception ex = Assert.Throws<Exception>(() => SaveManager.Load(_path));
            Assert.Equal("InvalidMKMFile", ex.Message);
        }
    }
}
