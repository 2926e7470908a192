/*
 * Holds five integer counts that Product carries as its Operation section, each a plain settable
 * property with no checks.
 */
namespace Galdabex.Lansario.Application.Kernel.Kernel.BusinessObject {

    public class Operation {

        public int NumberOfAS { get; set; }

        public int NumberOfClients { get; set; }

        public int NumberOfDL { get; set; }

        public int NumberOfS4 { get; set; }

        public int NumberOfS500 { get; set; }
    }
}
