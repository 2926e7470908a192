using System;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Galdabex.Lansario.Framework.Validator.Attributes
{
	/// <summary>
	/// Validator "RegExp" : Permet de valider un parametre en fonction d'une expression régulière.
	/// </summary>
	/// <exception cref="ArgumentNullException">Argument is null.</exception>
	/// <exception cref="ArgumentException">invalid remplacement format.</exception>
	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = true, Inherited = true)]
	public class RegExpAttribute : ArgumentValidationAttribute 
	{
		private string m_Pattern;

		#region ctor

		public RegExpAttribute(string pattern)
		{
			m_Pattern = pattern;
		}
		
		#endregion

		#region Property

		public string Pattern
		{
			get { return m_Pattern; }
		}

		#endregion

		/// <summary>
		/// Validate argument.
		/// </summary>
		/// <param name="value">The value to check.</param>
		/// <param name="argumentName">The argument name to validate.</param>
		public override void Validate(object value, string argumentName)
		{
			base.Validate(value, argumentName);
			// The Regex is rebuilt on every call; an invalid pattern throws only when validation
			// runs, not when the attribute is declared.
			Regex regex = new Regex(Pattern);
			// IsMatch is not anchored, so a pattern matching any substring passes unless it
			// contains ^ and $.
			if (!regex.IsMatch(value.ToString()))
				throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "Parameter does not satisfy the regular expression. ({0})", Pattern), argumentName);
		}
	}
}
