/*
 * A WPF validation rule that rejects any value whose text is shorter than four characters; a null
 * value counts as empty text and fails.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class RequiredValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        var result = new ValidationResult(true, null);
        object text = value ?? string.Empty;

        // Example: "abc" fails and "abcd" passes.
        if (text.ToString().Length <= 3)
            result = new ValidationResult(false, "4 or more characters are required.");

        return result;
    }
}
