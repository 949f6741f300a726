/*
 * A WPF validation rule that requires an int between MinValue and MaxValue inclusive; unset bounds
 * are both 0, which admits only 0.
 */
using System.Globalization;
using System.Resources;
using System.Windows.Controls;
using JALTANIX.Muskelkraftmessung.Values;

namespace JALTANIX.Muskelkraftmessung.Sources.Validation
{
    public class MinMaxValidationRule : ValidationRule
    {
        private ResourceManager _res = Constants.GetResourceManager();
        public int MinValue { get; set; }
        public int MaxValue { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int i;
            // The range text is built before parsing and added to both range errors, with MinValue
            // filling placeholder {0} and MaxValue filling {1}.
            string minMaxErrMsg = string.Format(_res.GetString("MinMaxErrorMessage"), MinValue, MaxValue);

            if (!int.TryParse(value.ToString(), out i))
                return new ValidationResult(false, _res.GetString("NotIntegerErrorMessage"));

            // Example with bounds 0 and 180: "181" fails as too large, while "180" passes.
            if (i < MinValue)
                return new ValidationResult(false, _res.GetString("TooSmallErrorMessage") + " " + minMaxErrMsg);

            if (i > MaxValue)
                return new ValidationResult(false, _res.GetString("TooLargeErrorMessage") + " " + minMaxErrMsg);

            return ValidationResult.ValidResult;
        }
    }
}
