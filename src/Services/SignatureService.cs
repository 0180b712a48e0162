/*
 * Uploads a signature image for the selected vehicle's order and reports whether the server
 * accepted it.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using IXVANIA.Models;

namespace IXVANIA.Services
{
    /// <summary>
    /// Posts the signature image of the selected vehicle's order to the "Signature" endpoint.
    /// </summary>
    public class SignatureService
    {
        public async Task<bool> SendSignature(byte[] signature)
        {
            try
            {
                // SelectedVehicle must be set; if it is null, the access throws inside the try and
                // the method returns false.
                string url = Uri.EscapeUriString("Signature/" + GlobalVariables.SelectedVehicle.OrderNr);
                // The relative path resolves against the client's base address; without one, the
                // call throws and false is returned.
                using (HttpResponseMessage response = await GlobalVariables.GetHttpClient().PostAsync(url, new ByteArrayContent(signature)))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                // Every exception, whether from the network or not, ends here as false.
                return false;
            }
        }
    }
}
