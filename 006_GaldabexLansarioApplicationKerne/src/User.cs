/*
 * Holds six contact strings that Product carries as its User element; each stays null unless set
 * or read from XML.
 */
namespace Galdabex.Lansario.Application.Kernel.Kernel.BusinessObject {
    public class User {
        public string Company { get; set; }
        public string Country { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
    }
}
