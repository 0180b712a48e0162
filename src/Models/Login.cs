/*
 * Result of a login: a permission flag, a message with its title, and the user.
 */
namespace IXVANIA.Models
{
    public class Login
    {
        public bool LoginAllowed;
        public string Message = "";
        public string MessageTitle = "";
        public User User;
    }
}
