/*
 * Sends login requests as JSON to the "Login" endpoint of the shared HTTP client and reads the
 * JSON reply into a Login object. Both methods build a LoginRequest tagged with the platform,
 * serialize it, post it and stream-deserialize the response with the one JsonSerializer the
 * instance keeps. CheckLogin sends username and password and tries up to twice, counting each
 * failure in GlobalVariables.ConnectionFailed. CheckLoginQR sends the QR code once. Either method
 * returns null when no reply could be read.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using IXVANIA.Models;

namespace IXVANIA.Services
{
    public class LoginService
    {
        /// <summary>
        /// Created once in the constructor and reused for every response this instance reads.
        /// </summary>
        JsonSerializer _serializer;

        public LoginService()
        {
            _serializer = new JsonSerializer();
        }

        public async Task<Login> CheckLogin(string Username, string Password)
        {
            var loginRequest = new LoginRequest();
            loginRequest.Username = Username;
            loginRequest.Password = Password;
            // Any runtime other than Android is reported as "IOS".
            loginRequest.Platform = (Xamarin.Forms.Device.RuntimePlatform == "Android" ? "Android" : "IOS");

            string jObjString = JsonConvert.SerializeObject(loginRequest);

            Login login = null;
            // Two attempts: each exception uses up one try, so after two failures the loop ends
            // and null is returned.
            int TryCount = 2;
            while (TryCount > 0)
            {
                try
                {
                    using (HttpResponseMessage response = await GlobalVariables.GetHttpClient().PostAsync("Login", new StringContent(jObjString, Encoding.UTF8, "application/json")))
                    using (var ResponseStream = await response.Content.ReadAsStreamAsync())
                    using (var textReader = new StreamReader(ResponseStream))
                    using (var reader = new JsonTextReader(textReader))
                    {
                        login = _serializer.Deserialize<Login>(reader);
                    }
                    // A successful read returns at once, so the loop only comes round again after
                    // a failure.
                    return login;
                }
                catch (Exception X)
                {
                    GlobalVariables.ConnectionFailed++;
                    TryCount--;
                    continue;
                }
            }

            return login;
        }

        public async Task<Login> CheckLoginQR(string QRCode)
        {
            var loginRequest = new LoginRequest();
            loginRequest.QRCode = QRCode;
            loginRequest.Platform = (Xamarin.Forms.Device.RuntimePlatform == "Android" ? "Android" : "IOS");

            string jObjString = JsonConvert.SerializeObject(loginRequest);

            Login login = null;
            try
            {
                using (HttpResponseMessage response = await GlobalVariables.GetHttpClient().PostAsync("Login", new StringContent(jObjString, Encoding.UTF8, "application/json")))
                using (var ResponseStream = await response.Content.ReadAsStreamAsync())
                using (var textReader = new StreamReader(ResponseStream))
                using (var reader = new JsonTextReader(textReader))
                {
                    login = _serializer.Deserialize<Login>(reader);
                }
            }
            catch (Exception X)
            {

            }

            // Null when the request or parsing threw; unlike CheckLogin there is no second attempt
            // and ConnectionFailed is not raised.
            return login;
        }
    }
}
