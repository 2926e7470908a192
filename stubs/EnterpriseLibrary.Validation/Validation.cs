// Stand-in for Microsoft Enterprise Library Validation: Validation.Validate runs the [SelfValidation] methods of a
// [HasSelfValidation] type; results are collected in ValidationResults.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Practices.EnterpriseLibrary.Validation.Validators;

namespace Microsoft.Practices.EnterpriseLibrary.Validation
{
    /// <summary>Base of the validators (none are built by this stand-in).</summary>
    public abstract class Validator
    {
    }

    /// <summary>One validation failure.</summary>
    public class ValidationResult
    {
        public ValidationResult(string message, object target, string key, string tag, Validator validator)
        {
            Message = message;
            Target = target;
            Key = key;
            Tag = tag;
            Validator = validator;
        }

        public string Message { get; private set; }
        public object Target { get; private set; }
        public string Key { get; private set; }
        public string Tag { get; private set; }
        public Validator Validator { get; private set; }
    }

    /// <summary>The failures found; valid when there are none.</summary>
    public class ValidationResults : IEnumerable<ValidationResult>
    {
        private readonly List<ValidationResult> m_Results = new List<ValidationResult>();

        public bool IsValid
        {
            get { return m_Results.Count == 0; }
        }

        public void AddResult(ValidationResult validationResult)
        {
            m_Results.Add(validationResult);
        }

        public IEnumerator<ValidationResult> GetEnumerator()
        {
            return m_Results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Entry point of validation.</summary>
    public static class Validation
    {
        /// <summary>Runs the self-validation methods of T (and its base types) on target.</summary>
        public static ValidationResults Validate<T>(T target)
        {
            ValidationResults results = new ValidationResults();
            if (target == null || !typeof(T).IsDefined(typeof(HasSelfValidationAttribute), true))
                return results;

            for (Type type = typeof(T); type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (method.IsDefined(typeof(SelfValidationAttribute), false) && parameters.Length == 1
                        && parameters[0].ParameterType == typeof(ValidationResults))
                    {
                        method.Invoke(target, new object[] { results });
                    }
                }
            }
            return results;
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Validation.Validators
{
    /// <summary>The type holds [SelfValidation] methods.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = true)]
    public sealed class HasSelfValidationAttribute : Attribute
    {
    }

    /// <summary>void M(ValidationResults) method run by Validation.Validate.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class SelfValidationAttribute : Attribute
    {
    }
}
