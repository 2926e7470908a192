using System;
using System.Globalization;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;
using Galdabex.Uranus.Framework.Extension;
using Galdabex.Uranus.Framework.Infrastructure;

namespace Galdabex.Uranus.Framework.Exception
{
    /// <summary>
    /// Every overload ends in the policyName overload, so the null checks and default fallback
    /// there apply to all of them.
    /// </summary>
    public static class ExceptionHandler
    {
        private const string POLICY_DEFAULT_NAME = "Default";

        /// <summary>
        /// Handle exception with the default policy
        /// </summary>
        /// <param name="ex">exception to handle</param>
        public static bool HandleException(System.Exception ex)
        {
            return HandleException(ex, POLICY_DEFAULT_NAME);
        }

        /// <summary>
        /// Handle exception with the default policy and set the new exception to throw
        /// </summary>
        /// <param name="ex">exception to handle</param>
        /// <param name="exceptionToThrow">new exception to throw</param>
        public static bool HandleException(System.Exception ex, out System.Exception exceptionToThrow)
        {
            return HandleException(ex, POLICY_DEFAULT_NAME, out exceptionToThrow);
        }

        /// <summary>
        /// Handle exception with the policy specified
        /// </summary>
        /// <param name="ex">exception to handle</param>
        /// <param name="policyName">name of the policy to apply</param>
        public static bool HandleException(System.Exception ex, string policyName)
        {
            // Callers that only need the rethrow flag get the replacement exception discarded.
            System.Exception unused;
            return HandleException(ex, policyName, out unused);
        }

        /// <summary>
        /// Handle exception with the policy specified and set the new exception to throw
        /// </summary>
        /// <param name="ex">exception to handle</param>
        /// <param name="policyName">name of the policy to apply</param>
        /// <param name="exceptionToThrow">new exception to throw re-wrapped</param>
        /// <remarks>
        /// If the policy can't be found, the Default policy is used
        /// </remarks>
        public static bool HandleException(System.Exception ex, string policyName, out System.Exception exceptionToThrow)
        {
            if (ex == null)
            {
                throw new ArgumentNullException(nameof(ex), "The exception is not defined (NULL)");
            }

            // Checked before the manager loads, so a bad name fails fast without touching
            // configuration.
            if (string.IsNullOrEmpty(policyName))
            {
                throw new ArgumentException("policyName can't null or empty", nameof(policyName));
            }

            ExceptionManager exceptionManager;
            try
            {
                // The first call builds the cache and reads configuration; a configuration error
                // surfaces here on that call.
                exceptionManager = Singleton<ExceptionManagerCache>.Instance.Manager;
            }
            catch (System.Exception exception)
            {
                // The message carries the load failure, but the inner exception is the one being
                // handled, so its details stay reachable for the caller.
                throw new ExceptionHandlerException(
                    string.Format(CultureInfo.CurrentCulture, "Loading manager exception erreur.\nPlease check your configuration file.\n Details : {0}", exception.Message),
                    ex);
            }

            // An unknown policy name silently falls back to "Default"; if "Default" is not
            // configured either, the manager call itself fails.
            return exceptionManager.Policies.All(x => x.PolicyName != policyName)
                ? exceptionManager.HandleException(ex, POLICY_DEFAULT_NAME, out exceptionToThrow) : exceptionManager.HandleException(ex, policyName, out exceptionToThrow);
        }

        /// <summary>
        /// Handle exception with the policy related to the LayerPolicy
        /// </summary>
        /// <param name="ex">exception to handle</param>
        /// <param name="policy">policy to apply, corresponding to a layer</param>
        public static bool HandleException(System.Exception ex, LayerPolicy policy)
        {
            System.Exception unused;
            return HandleException(ex, policy, out unused);
        }

        /// <summary>
        /// Handle exception with the policy related to LayerPolicy and set the new exception to throw
        /// </summary>
        /// <param name="ex">exception to handle</param>
        /// <param name="policy">policy to apply, corresponding to a layer</param>
        /// <param name="exceptionToThrow">new exception to throw re-wrapped</param>
        public static bool HandleException(System.Exception ex, LayerPolicy policy, out System.Exception exceptionToThrow)
        {
            if (ex == null)
            {
                throw new ArgumentNullException(nameof(ex), "The exception is not defined (NULL)");
            }

            // Checked because a cast integer such as (LayerPolicy)7 passes the type check but has
            // no attribute mapping.
            return System.Enum.IsDefined(typeof(LayerPolicy), policy)
                       ? HandleException(ex, policy.ToPolicyName(), out exceptionToThrow)
                       : throw new ArgumentException("The policy is not defined in the enumeration", nameof(policy));
        }

        public static string ToPolicyName(this Enum value)
        {
            // Fields without a PolicyValue attribute fall back to the enum member name, so
            // "Default" maps either way.
            return value.GetAttribute<PolicyValue>()?.PolicyName ?? value.ToString();
        }
    }
}
