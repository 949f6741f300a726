/*
 * A WPF validation rule that accepts input only if its text parses as an int, and returns a
 * localized error otherwise.
 */
using JALTANIX.Muskelkraftmessung.Values;
using System.Globalization;
using System.Resources;
using System.Windows.Controls;

namespace JALTANIX.Muskelkraftmessung.Sources.Validation
{
    public class IntegerValidationRule : ValidationRule
    {
        private ResourceManager _res = Constants.GetResourceManager();

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int i;

            // Parsing uses the current culture and allows surrounding spaces and a sign, so " -3 "
            // passes, while "12.5" or a value beyond int range fails.
            if (!int.TryParse(value.ToString(), out i))
                return new ValidationResult(false, _res.GetString("NotIntegerErrorMessage"));

            return ValidationResult.ValidResult;
        }
    }
}
