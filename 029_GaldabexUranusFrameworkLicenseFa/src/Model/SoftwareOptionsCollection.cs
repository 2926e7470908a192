/*
 * Observable list of software options that adds no members of its own.
 */
using System.Collections.ObjectModel;

namespace Galdabex.Uranus.Framework.LicenseFactory.Model
{
    public class SoftwareOptionsCollection : ObservableCollection<SoftwareOptions>
    {
    }
}
