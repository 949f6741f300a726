/*
 * Pins two model rules. Setting LesionLocation to 6 overwrites ASIAScale with 6, while other
 * locations leave it as it was. Once Values is set, a Measure's Value becomes their mean: 10, 20,
 * 30 and 40 give 25, replacing the earlier 7.
 */
using JALTANIX.Muskelkraftmessung.Sources.Model;
using Xunit;

namespace JALTANIX.Muskelkraftmessung.Tests
{
    public class ModelRuleTests
    {
        [Fact]
        public void Lesion_location_6_sets_the_ASIA_scale_and_others_keep_it()
        {
            var patient = new Patient { ASIAScale = 2 };

            patient.LesionLocation = 3;
            Assert.Equal(2, patient.ASIAScale);
            patient.LesionLocation = 6;
            Assert.Equal(6, patient.ASIAScale);
        }

        [Fact]
        public void Measure_value_is_the_mean_of_its_values()
        {
            var measure = new Measure { Value = 7 };
            Assert.Equal(7, measure.Value);

            measure.Values = new double[] { 10, 20, 30, 40 };
            Assert.Equal(25, measure.Value);
        }
    }
}
