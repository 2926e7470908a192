using System;

namespace Galdabex.Lansario.Framework.Validator.Attributes
{
	/// <summary>
	/// Validator "NotNull" : Je ne suis jamais null. Parameter validator. 
	/// </summary>
	/// <exception cref="ArgumentNullException">Argument is null.</exception>
	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = true, Inherited = true)]
	public class NotNullAttribute : ArgumentValidationAttribute  
	{
		/// <summary>
		/// Validate argument.
		/// </summary>
		/// <param name="value">The value to check.</param>
		/// <param name="argumentName">The argument name to validate.</param>
		public override void Validate(object value, string argumentName)
		{
			// This adds nothing to the base null check; it exists so that the check can be placed
			// as a parameter attribute.
			base.Validate(value, argumentName);
		}
	}
}
