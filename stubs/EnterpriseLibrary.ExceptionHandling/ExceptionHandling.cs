// Stand-in for Microsoft Enterprise Library Exception Handling (ExceptionManager, ExceptionPolicyFactory,
// ExceptionPolicyDefinition) with its logging handler. Policies come from the "exceptionHandling" section:
//   <section name="exceptionHandling" type="Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionHandlingSettings, Microsoft.Practices.EnterpriseLibrary.ExceptionHandling" />
//   <exceptionHandling><exceptionPolicies>
//     <add name="Default"><exceptionTypes>
//       <add name="All Exceptions" type="System.Exception, mscorlib" postHandlingAction="None|NotifyRethrow|ThrowNewException">
//         <exceptionHandlers><add name="Logging" logCategory="General" /></exceptionHandlers>
//       </add>
//     </exceptionTypes></add>
//   </exceptionPolicies></exceptionHandling>
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Microsoft.Practices.EnterpriseLibrary.ExceptionHandling
{
    /// <summary>What the caller should do once the handlers have run.</summary>
    public enum PostHandlingAction
    {
        None,
        NotifyRethrow,
        ThrowNewException
    }

    /// <summary>Raised when a policy is not configured.</summary>
    [Serializable]
    public class ExceptionHandlingException : Exception
    {
        public ExceptionHandlingException(string message) : base(message)
        {
        }
    }

    /// <summary>One exception type of a policy: its post-handling action and the log categories it writes to.</summary>
    public class ExceptionPolicyEntry
    {
        public ExceptionPolicyEntry(Type exceptionType, PostHandlingAction postHandlingAction, IEnumerable<string> logCategories)
        {
            ExceptionType = exceptionType;
            PostHandlingAction = postHandlingAction;
            LogCategories = logCategories.ToList();
        }

        public Type ExceptionType { get; private set; }

        public PostHandlingAction PostHandlingAction { get; private set; }

        public List<string> LogCategories { get; private set; }
    }

    /// <summary>A named policy.</summary>
    public class ExceptionPolicyDefinition
    {
        public ExceptionPolicyDefinition(string policyName, IEnumerable<ExceptionPolicyEntry> entries)
        {
            PolicyName = policyName;
            Entries = entries.ToList();
        }

        public string PolicyName { get; private set; }

        public List<ExceptionPolicyEntry> Entries { get; private set; }

        /// <summary>Runs the entry of the closest configured base type; an exception no entry matches is to be rethrown.</summary>
        public bool HandleException(Exception exception, out Exception exceptionToThrow)
        {
            exceptionToThrow = null;
            ExceptionPolicyEntry entry = null;
            for (Type type = exception.GetType(); type != null && entry == null; type = type.BaseType)
            {
                entry = Entries.FirstOrDefault(x => x.ExceptionType == type);
            }

            if (entry == null)
            {
                return true;
            }

            foreach (string category in entry.LogCategories)
            {
                Logger.Write(exception.ToString(), category);
            }

            if (entry.PostHandlingAction == PostHandlingAction.ThrowNewException)
            {
                exceptionToThrow = exception;
            }

            return entry.PostHandlingAction != PostHandlingAction.None;
        }
    }

    /// <summary>Applies the configured policies.</summary>
    public class ExceptionManager
    {
        public ExceptionManager(IEnumerable<ExceptionPolicyDefinition> policies)
        {
            Policies = policies.ToList();
        }

        public IEnumerable<ExceptionPolicyDefinition> Policies { get; private set; }

        /// <summary>Handles the exception with the named policy; true when a rethrow is recommended.</summary>
        public bool HandleException(Exception exceptionToHandle, string policyName, out Exception exceptionToThrow)
        {
            ExceptionPolicyDefinition policy = Policies.FirstOrDefault(x => x.PolicyName == policyName);
            if (policy == null)
            {
                throw new ExceptionHandlingException(string.Format("The policy with name '{0}' cannot be found.", policyName));
            }

            return policy.HandleException(exceptionToHandle, out exceptionToThrow);
        }
    }

    /// <summary>Builds the exception manager from the "exceptionHandling" section of a configuration source.</summary>
    public class ExceptionPolicyFactory
    {
        private readonly IConfigurationSource m_Source;

        public ExceptionPolicyFactory(IConfigurationSource configurationSource)
        {
            m_Source = configurationSource;
        }

        public ExceptionManager CreateManager()
        {
            IEnumerable<ExceptionPolicyDefinition> policies = m_Source.GetSection(ExceptionHandlingSettings.SectionName) as IEnumerable<ExceptionPolicyDefinition>;
            return new ExceptionManager(policies ?? Enumerable.Empty<ExceptionPolicyDefinition>());
        }
    }

    /// <summary>Reads the "exceptionHandling" section into policy definitions.</summary>
    public class ExceptionHandlingSettings : IConfigurationSectionHandler
    {
        public const string SectionName = "exceptionHandling";

        public object Create(object parent, object configContext, XmlNode section)
        {
            return section.SelectNodes("exceptionPolicies/add").Cast<XmlElement>()
                .Select(policy => new ExceptionPolicyDefinition(
                    policy.GetAttribute("name"),
                    policy.SelectNodes("exceptionTypes/add").Cast<XmlElement>().Select(entry => new ExceptionPolicyEntry(
                        Type.GetType(entry.GetAttribute("type"), true),
                        (PostHandlingAction)Enum.Parse(typeof(PostHandlingAction), entry.GetAttribute("postHandlingAction")),
                        entry.SelectNodes("exceptionHandlers/add[@logCategory]").Cast<XmlElement>().Select(x => x.GetAttribute("logCategory"))))))
                .ToList();
        }
    }
}
