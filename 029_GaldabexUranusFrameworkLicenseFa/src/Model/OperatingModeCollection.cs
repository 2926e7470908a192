/*
 * Observable list of operating modes; the string indexer returns the first match by Key, else
 * default.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace Galdabex.Uranus.Framework.LicenseFactory.Model
{
    public class OperatingModeCollection : ObservableCollection<OperatingMode>
    {
        public OperatingMode this[string key]
        {
            get { return this.Where(x => x.Key == key).FirstOrDefault(); }
        }
    }
}
