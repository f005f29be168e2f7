/*
 * Validation attribute that fails when the value, cast to a SecureString, is null or has zero
 * characters, and reports the error message formatted with the member's display name.
 */
using Tallatix.Kodo.Core.Properties;
using System.ComponentModel.DataAnnotations;

namespace Tallatix.Kodo.Core.Mvvm.Configuration.Attributes
{
	public class PasswordRequired : ValidationAttribute
	{
		public PasswordRequired()
		{
		}

		protected override ValidationResult IsValid(object value, ValidationContext validationContext)
		{
			var secureString = (System.Security.SecureString)value;
			if (secureString == null || secureString.Length == 0)
				return new ValidationResult(FormatErrorMessage(validationContext.DisplayName));
			return null;
		}
	}

}
