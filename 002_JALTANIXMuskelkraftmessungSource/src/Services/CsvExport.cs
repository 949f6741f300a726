/*
 * Flattens a patient into one CSV row per measure, repeating the patient and report fields on each
 * row, then asks for a file name and writes the rows with CsvHelper. Export fills the lines list
 * and calls WriteFile at its end. The lines list is never cleared, so a second Export on the same
 * instance writes the earlier rows again as well.
 */
using CsvHelper;
using JALTANIX.Muskelkraftmessung.Sources.Model;
using JALTANIX.Muskelkraftmessung.Values;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows;
using Microsoft.Win32;

namespace JALTANIX.Muskelkraftmessung.Sources.Services
{
    class CsvExport
    {
        private ResourceManager _res = Constants.GetResourceManager();
        /// <summary>
        /// Indexed by Patient.Sex; a value outside 0 to 3 throws inside the try below, so that
        /// measure's row is skipped.
        /// </summary>
        string[] genders = new string[] { "empty", "Male", "Female", "Other" };
        List<CSVLine> lines;

        public CsvExport()
        {
            lines = new List<CSVLine>();
        }

        public void Export(Patient patient)
        { 
            int repetition = 0;
            foreach (Report rep in patient.Reports)
            {
                // Numbering restarts at 1 for each report and rises by one after each repetition,
                // filling the repetition column.
                repetition = 1;
                foreach (Repetition r in rep.Repetitions)
                {
                    // Within a repetition, flexion rows come before extension rows.
                    foreach (Measure m in r.FlexionMeasures.Concat(r.ExtensionMeasures))
                    {
                        try
                        {
                            // The value column is scaled by 0.0098, the same factor that
                            // Measure.ToString uses.
                            var line = new CSVLine
                            {
                                lastname = patient.Lastname,
                                firstname = patient.Firstname,
                                birthdate = patient.Birthdate,
                                sex = genders[patient.Sex],
                                weight = patient.Weight,
                                patientComments = patient.Comments,
                                flexionAngle = patient.FlexionAngle,
                                extensionAngle = patient.ExtensionAngle,
                                reportDate = rep.Date,
                                reportComments = rep.Comments,
                                reportType = rep.Type,
                                reportSide = rep.Side,
                                reportMode = rep.Mode,
                                reportFixedAngle = rep.FixedAngle,
                                reportRepetition = rep.Repetition,
                                reportDuration = rep.Duration,
                                repetition = repetition,
                                time = m.Time,
                                value = m.Value * 0.0098,
                                angle = m.Angle,
                                direction = m.Direction,
                            };
                            // For finger reports, a right side maps Values 0 to 3 to the index
                            // through little finger columns, while any other side reverses that
                            // order. Values must hold at least four entries, otherwise the catch
                            // drops the row.
                            if (rep.Type == "Fingers")
                            {
                                line.indexFinger = rep.Side == "R" ? m.Values[0] * 0.0098 : m.Values[3] * 0.0098;
                                line.middleFinger = rep.Side == "R" ? m.Values[1] * 0.0098 : m.Values[2] * 0.0098;
                                line.ringFinger = rep.Side == "R" ? m.Values[2] * 0.0098 : m.Values[1] * 0.0098;
                                line.littleFinger = rep.Side == "R" ? m.Values[3] * 0.0098 : m.Values[0] * 0.0098;
                            }
                            lines.Add(line);
                        }
                        catch(Exception ex)
                        {
                            // A failure while building a row only logs the report date and the
                            // message to the console, then moves on to the next measure.
                            Console.Write(rep.Date +":");
                            Console.WriteLine(ex.Message);
                        }
                    }
                    repetition += 1;
                }
            }
            WriteFile();
        }
        public void WriteFile()
        {
           // With no rows, no dialog is shown. A cancelled dialog returns false or null, which the
           // == true test treats as no save.
           if(lines.Count > 0)
           {
                SaveFileDialog csvDialog = new SaveFileDialog { Filter = "MKM export (*.csv)|*.csv" };
                var dialogResult = csvDialog.ShowDialog();
                if (dialogResult == true )
                {
                    string path = csvDialog.FileName;
                    // StreamWriter replaces an existing file; the invariant culture keeps a dot as
                    // the decimal separator whatever the system locale.
                    using (var writer = new StreamWriter(path))
                    using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
                    {
                        csv.WriteRecords(lines);
                    }
                }               
           } 
        }
    }
}
