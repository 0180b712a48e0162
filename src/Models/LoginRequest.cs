/*
 * Credentials and platform sent to log in; QRCode defaults to empty.
 */
namespace IXVANIA.Models
{
    public class LoginRequest
    {
        public string Username;
        public string Password;
        public string Platform;
        public string QRCode = "";

    }
}
