using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace PelraRio.Common.Attributes.Validators
{
    /// <summary>
    /// Rejects a number lower than the given minimum. In the error message {0} is the field's name and
    /// {1} the minimum. A null value passes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class MinValueAttribute : ValidationAttribute
    {
        private readonly int _minValue;

        public MinValueAttribute(int minValue)
        {
            _minValue = minValue;
        }

        public override bool IsValid(object? value)
        {
            return value is null || Convert.ToDecimal(value, CultureInfo.InvariantCulture) >= _minValue;
        }

        public override string FormatErrorMessage(string name)
        {
            return string.Format(CultureInfo.CurrentCulture, ErrorMessageString, name, _minValue);
        }
    }
}
