/*
 * Observable list of encoded options; the string indexer returns the first item whose Key matches,
 * else default.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace Galdabex.Uranus.Framework.LicenseFactory.Model
{
    public class EncodedOptionCollection : ObservableCollection<EncodedOption>
    {
        public EncodedOption this[string key]
        {
            get { return this.Where(x => x.Key == key).FirstOrDefault(); }
        }
    }
}
