/*
 * Checks that PatientViewModel reads the angle field of a force line with a dot as the decimal
 * sign. The thread culture is switched to German, which writes decimals with a comma, yet "87.5"
 * must still give 87.5. The old culture is restored in finally.
 */
using System.Globalization;
using System.Threading;
using JALTANIX.Muskelkraftmessung.Sources.Model;
using JALTANIX.Muskelkraftmessung.Sources.ViewModel;
using Xunit;

namespace JALTANIX.Muskelkraftmessung.Tests
{
    public class AngleCalibrationTests
    {
        [Fact]
        public void Calibration_line_angle_is_read_with_a_dot_in_every_culture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var viewModel = new PatientViewModel(null, new Patient(), null) { CalibratingAngle = "F" };

                viewModel.UpdateCalibratingAngle("F:120,87.5,2047,2047,2047,2047");

                Assert.Equal(87.5, viewModel.CalibratedAngle);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
