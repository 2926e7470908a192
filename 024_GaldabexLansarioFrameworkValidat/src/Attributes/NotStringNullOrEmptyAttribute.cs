using System;

namespace Galdabex.Lansario.Framework.Validator.Attributes
{
	/// <summary>
	/// Validator "NotStringNullOrEmpty" : Je ne suis jamais une string null ou empty.
	/// Parameter validator. 
	/// </summary>
	/// <exception cref="ArgumentNullException">Parameter is null.</exception>
	/// <exception cref="ArgumentException">Parameter is Empty.</exception>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = true, Inherited = true)]
	public class NotStringNullOrEmptyAttribute : ArgumentValidationAttribute 
	{
		/// <summary>
		/// Validate argument.
		/// </summary>
		/// <param name="value">The value to check.</param>
		/// <param name="argumentName">The argument name to validate.</param>
		public override void Validate(object value, string argumentName)
		{
			// Null is rejected first, so ToString below is never called on null.
			base.Validate(value, argumentName);

			// Any type is converted with ToString, so a non-string argument passes when its text
			// form is non-empty; whitespace-only strings also pass.
			if (value.ToString().Length == 0)
				throw new ArgumentException("parameter must not be empty.", argumentName);
		}
	}
}
