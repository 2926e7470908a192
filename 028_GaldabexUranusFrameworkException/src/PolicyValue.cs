using System;

namespace Galdabex.Uranus.Framework.Exception
{
    /// <summary>
    /// Policy values
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class PolicyValue : Attribute
    {
        /// <summary>
        /// The name must match a policy name in configuration exactly, since the lookup compares
        /// names with ordinal equality.
        /// </summary>
        public PolicyValue(string policy)
        {
            PolicyName = policy;
        }

        /// <summary>
        /// Policy name
        /// </summary>
        public string PolicyName { get; set; }
    }
}
