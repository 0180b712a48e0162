/*
 * User record with login credentials, name and ID.
 */
namespace IXVANIA.Models
{
    public class User
    {
        public string Username;
        public string Password;
        public string FirstName;
        public string LastName;
        public string ID;
    }
}
