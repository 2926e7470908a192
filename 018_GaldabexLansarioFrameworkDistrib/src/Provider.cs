/*
 * Exposes ServiceDistributor<T> through the Singleton base class for contract T.
 */
using Galdabex.Lansario.Framework.Common;

namespace Galdabex.Lansario.Framework.Distributor
{
    public class Provider<T> : Singleton<ServiceDistributor<T>>
        where T : class
    {
    }
}
