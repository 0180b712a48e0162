/*
 * Keeps app-wide state in static fields and derives the web service address and one shared HTTP
 * client from it. GetServiceAddress chooses between test and production hosts, and GetHttpClient
 * reads that address only when it creates the client. UseTestSystem and UseProductionSystem drop
 * the client, so the next GetHttpClient call rebuilds it for the chosen system. The credentials on
 * the client come from LoggedInUser and are set again on each call.
 */
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Xamarin.Forms;

namespace IXVANIA.Models
{
    public static class GlobalVariables
    {
        public static bool TESTVERSION = false;

        public static string WebserviceHost = "https://service.fleetportal.example";
        /// <summary>
        /// As initialized, the Android host equals WebserviceHost, so both Android branches give
        /// the same address unless one of these fields is reassigned.
        /// </summary>
        public static string WebserviceHostAndroid = WebserviceHost;
        public static string WebserviceHostTest = "https://testservice.fleetportal.example";
        public static string WebserviceHostTestAndroid = WebserviceHostTest;

        public static string WebservicePort = "";
        public static string WebserviceService = "/TAX7Services/api/";

        public static Vehicle LastSelectedVehicle;

        public static bool FirstRefreshDone = false;

        public static bool LocationPermissionAsked = false;


        public static Reklamation LastReklamation;

        public static User LoggedInUser;
        public static Vehicle SelectedVehicle;

        public static Reklamation Reklamation;

        public static ObservableCollection<Vehicle> Vehicles;

        public static bool QRCodeLogin = false;

        //Server
        public static int ConnectionFailed = 0;





        public static bool USETEST = false;

        /// <summary>
        /// Joins host, port and service path directly, so with the empty default port the result is
        /// the host followed by /TAX7Services/api/. Either USETEST or TESTVERSION selects the test
        /// hosts. On Android, a ConnectionFailed above zero switches from the Android host field to
        /// the general one.
        /// </summary>
        public static string GetServiceAddress()
        {
            string ServerAddress = "";

            if (Device.RuntimePlatform == "Android")
            {
                if ((USETEST || TESTVERSION))
                {
                    if (ConnectionFailed > 0)
                    {
                        ServerAddress = WebserviceHostTest + WebservicePort + WebserviceService;
                    }
                    else
                    {
                        ServerAddress = WebserviceHostTestAndroid + WebservicePort + WebserviceService;
                    }
                }
                else
                {
                    if (ConnectionFailed > 0)
                    {
                        ServerAddress = WebserviceHost + WebservicePort + WebserviceService;
                    }
                    else
                    {
                        ServerAddress = WebserviceHostAndroid + WebservicePort + WebserviceService;
                    }
                }

            }
            else
            {
                if ((USETEST || TESTVERSION))
                {
                    ServerAddress = WebserviceHostTest + WebservicePort + WebserviceService;
                }
                else
                {
                    ServerAddress = WebserviceHost + WebservicePort + WebserviceService;
                }
            }

            return ServerAddress;
        }

       

        private static HttpClient httpClient;
        /// <summary>
        /// Creates one client lazily and reuses it. The auth headers are set again on every call, so
        /// a change of user takes effect here; a change of system drops the client, and the next
        /// call builds one with the new BaseAddress.
        /// </summary>
        public static HttpClient GetHttpClient()
        {
            if (httpClient == null)
            {
                httpClient = new HttpClient();
                // There is no client-side timeout, so a request waits until the server or the
                // network ends it.
                httpClient.Timeout = Timeout.InfiniteTimeSpan;
                httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
                // This is set only at creation. Later changes to USETEST, TESTVERSION or
                // ConnectionFailed take effect only after the client is dropped.
                httpClient.BaseAddress = new Uri(GetServiceAddress());
            }

            // With no logged-in user, headers from earlier calls stay in place, including a
            // previous user's Authorization.
            if (LoggedInUser != null)
            {
                try
                {
                    // The credential string is username:password:ID as UTF-8 bytes in Base64; a
                    // null member joins as empty text.
                    var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(LoggedInUser.Username + ":" + LoggedInUser.Password + ":" + LoggedInUser.ID));

                    // Clear also removes the gzip Accept-Encoding added at creation, so it is
                    // added again after the Authorization header.
                    httpClient.DefaultRequestHeaders.Clear();
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                    httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
                }
                catch (Exception)
                {
                }
            }

            return httpClient;
        }

        public static void UseTestSystem() 
        {
            // Dropping the client makes the next GetHttpClient call build a new one with the test
            // BaseAddress.
            httpClient = null;
            USETEST = true;
        }

        public static void UseProductionSystem() 
        {
            httpClient = null;
            USETEST = false;
        }
    }
}
