/*
 * A WPF validation rule that rejects input whose text is empty, reporting "Required".
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);

            // Null becomes an empty string so it fails too, while whitespace such as " " has
            // length 1 and passes.
            var val = value ?? string.Empty;

            if (val.ToString().Length <= 0)
                result = new ValidationResult(false, "Required");

            return result;
        }
    }
}
