/*
 * Event argument types that carry lists of Equipment: one splits a configuration change into
 * modified, added and deleted equipment, and the other carries the equipment offered as available
 * configurations.
 */
using System;
using System.Collections.Generic;
using System.Security.Policy;


namespace Galdabex.Lansario.Application.Cooperate.ConfigurationManager
{
    public class ConfigurationChangedEventArgs : System.EventArgs
    {
        public System.Collections.Generic.List<Equipment> ModifiedEquipments;
        public System.Collections.Generic.List<Equipment> AddedEquipments;
        public System.Collections.Generic.List<Equipment> DeletedEquipments;

        /// <summary>
        /// The constructor sets no lists, so each of the three fields is null until the raiser
        /// assigns it.
        /// </summary>
        public ConfigurationChangedEventArgs()
        {
        }
    }

    public class AvailableConfigurationEventArgs : System.EventArgs
    {
        public System.Collections.Generic.List<Equipment> AvailableConfigurations;
    }
}
