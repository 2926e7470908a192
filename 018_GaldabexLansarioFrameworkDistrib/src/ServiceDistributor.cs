/*
 * Resolves an implementation of contract T either from a Unity container or as a WCF client
 * channel, with both sources read from application configuration. The constructor loads the Unity
 * containers first and records each registered type. It then maps each configured WCF client
 * endpoint's contract name to its endpoint name. GetService checks the recorded Unity types before
 * the WCF map, so a contract present in both is resolved by Unity. SetSingletonService registers
 * or replaces an instance and records T, so later GetService calls resolve it from the container.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using Unity;
using Unity.Lifetime;
using Microsoft.Practices.Unity.Configuration;

namespace Galdabex.Lansario.Framework.Distributor
{
    /// <summary>
    /// Service Distributor is a singleton class responsible for returning
    /// the service implementation
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ServiceDistributor<T> where T : class
    {
        private IUnityContainer m_Container;
        /// <summary>
        /// Created on the first SetSingletonService call; later calls reuse it to swap the held
        /// instance.
        /// </summary>
        private ContainerControlledLifetimeManager m_ContainerControlledLifetimeManager;
        /// <summary>
        /// An entry is null when neither the registration's type name nor a matching alias resolves
        /// to a type.
        /// </summary>
        private IList<Type> m_UnityServiceTypes;
        /// <summary>
        /// Keys are the contract names exactly as configured, and GetService compares them with
        /// typeof(T).FullName.
        /// </summary>
        private IDictionary<string, string> m_WcfServiceEndpoints;

        /// <summary>
        /// Constructeur
        /// </summary>
        public ServiceDistributor()
        {
            InitUnityContainers();
            InitServicesWcf();
        }

        /// <summary>
        /// Destructuer 
        /// </summary>
        ~ServiceDistributor()
        {
            if (m_Container != null)
            {
                m_Container.Dispose();
                m_Container = null;
            }
        }

        private void InitServicesWcf()
        {
            try
            {
                m_WcfServiceEndpoints = new Dictionary<string, string>();

                // If the client section is absent, the cast yields null and the loop throws, which
                // surfaces as a configuration error.
                var serviceModel = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");

                foreach (ChannelEndpointElement endpoint in serviceModel.Endpoints)
                {
                    // Two endpoints declaring the same contract make Add throw, so each contract
                    // may appear only once.
                    m_WcfServiceEndpoints.Add(endpoint.Contract,endpoint.Name);
                }
            }
            catch (Exception ex)
            {
                throw new ServiceDistributorException("Error in WCF service's configuration", ex);
            }
        }

        private void InitUnityContainers()
        {
            try
            {
                m_UnityServiceTypes = new List<Type>();
                m_Container = new UnityContainer();
                var section = (UnityConfigurationSection)ConfigurationManager.GetSection("unity"); 
                // A missing unity section leaves the container empty without raising an error.
                if ((section != null) && (section.Containers != null))
                {
                    foreach (ContainerElement container in section.Containers)
                    {
                        // Every named container is applied to the one shared container, so
                        // registrations from all of them accumulate there.
                        section.Configure(m_Container, container.Name);
                        foreach (var register in container.Registrations)
                        {
                            var type = Type.GetType(register.TypeName);
                            if (type == null)
                            {
                                // Type.GetType returned null, so the name is looked up as a
                                // case-sensitive alias.
                                var alias = section.TypeAliases.FirstOrDefault(x => string.Compare(x.Alias, register.TypeName) == 0);
                                if (alias != null)
                                    type = Type.GetType(alias.TypeName);
                            }                            
                            m_UnityServiceTypes.Add(type);                            
                        }
                    }
                } 
            }
            catch (TypeLoadException ex)
            {
                // Caught before the general handler so the message can include the type name that
                // failed to load.
                throw new ServiceDistributorException(string.Format(CultureInfo.CurrentCulture, "Error in unity service's configuration : {0}", ex.TypeName), ex);
            }
            catch (Exception ex)
            {
                throw new ServiceDistributorException("Error in unity service's configuration", ex);
            }
        }

        /// <summary>
        /// Invocation du singleton
        /// </summary>
        /// <returns>
        /// Retourne l'instance de la classe
        /// </returns>
        public T GetService()
        {
            try
            {
                T service = null;
                ChannelFactory<T> channelFactory = null;
                Type currentType = typeof(T);
                
                // Unity takes precedence over WCF for the same contract.
                if (m_UnityServiceTypes.Contains(currentType))
                { 
                    service = m_Container.Resolve<T>();
                }
                else if (m_WcfServiceEndpoints.ContainsKey(currentType.FullName))
                {   
                    // The endpoint name selects which configured client endpoint the factory uses.
                    channelFactory = new ChannelFactory<T>(m_WcfServiceEndpoints[currentType.FullName]);    
                    
                    if (channelFactory != null) service = channelFactory.CreateChannel();
                }
                else
                {
                    throw new ServiceDistributorException(
                        string.Format(CultureInfo.InvariantCulture,
                                      "An error occured in ServiceDistributor : Service '{0}' can't be invoked by WCF or Unity",
                                      typeof(T).FullName));
                }               

                return service;
            }
            catch (ServiceDistributorException)
            {
                // Rethrown unchanged so the not-found message is not wrapped a second time.
                throw;
            }
            catch (Exception ex)
            {
                throw new ServiceDistributorException(
                    "An error occured in ServiceDistributor.", ex);
            }
        }

        /// <summary>
        /// Register singleton services.
        /// </summary>
        /// <param name="instance"></param>
        public void SetSingletonService(T instance)
        {
            Type currentServiceType = typeof(T);

            if (m_ContainerControlledLifetimeManager == null)
            {
                m_ContainerControlledLifetimeManager = new ContainerControlledLifetimeManager();
                // The instance is registered once; afterwards only the lifetime manager's value
                // changes.
                m_Container.RegisterInstance(instance, m_ContainerControlledLifetimeManager);
            }
            else
            {
                m_ContainerControlledLifetimeManager.SetValue(instance);
            }

            // The check keeps repeated calls from adding duplicate entries.
            if (!m_UnityServiceTypes.Contains(currentServiceType)) m_UnityServiceTypes.Add(currentServiceType);
        }
    }
}
