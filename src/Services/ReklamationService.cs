using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Newtonsoft.Json;
using IXVANIA.Models;

namespace IXVANIA.Services
{
    /// <summary>
    /// The complaint calls of the "Reklamation" endpoint, each for the order of
    /// GlobalVariables.SelectedVehicle.
    /// </summary>
    public class ReklamationService
    {
        string Url(string path)
        {
            return Uri.EscapeUriString("Reklamation/" + GlobalVariables.SelectedVehicle.OrderNr + path);
        }

        /// <summary>
        /// Any failure yields 0, the status of a vehicle without a complaint.
        /// </summary>
        public async Task<int> GetReklamationStatus()
        {
            try
            {
                using (HttpResponseMessage response = await GlobalVariables.GetHttpClient().GetAsync(Url("/Status")))
                {
                    if (!response.IsSuccessStatusCode)
                        return 0;
                    return JsonConvert.DeserializeObject<int>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Asks the server to record a call request for support; true when it did.
        /// </summary>
        public async Task<bool> CreateReklamation()
        {
            try
            {
                using (HttpResponseMessage response = await GlobalVariables.GetHttpClient().PostAsync(Url(""), new StringContent("")))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task SetReklamationStatus(int status)
        {
            try
            {
                using (await GlobalVariables.GetHttpClient().PutAsync(Url("/Status/" + status), new StringContent("")))
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The media stored on the server; any failure yields an empty array.
        /// </summary>
        public async Task<UploadData[]> GetReklamationData()
        {
            try
            {
                using (HttpResponseMessage response = await GlobalVariables.GetHttpClient().GetAsync(Url("/Data")))
                {
                    if (response.IsSuccessStatusCode)
                        return JsonConvert.DeserializeObject<UploadData[]>(await response.Content.ReadAsStringAsync()) ?? new UploadData[0];
                }
            }
            catch (Exception)
            {
            }
            return new UploadData[0];
        }

        /// <summary>
        /// Sends the message with each unsent media item of GlobalVariables.Reklamation, one request
        /// per item, and moves the progress dialog; true when the server took all of it.
        /// </summary>
        public async Task<bool> SyncData(IProgressDialog progress, string message)
        {
            var media = GlobalVariables.Reklamation.ReklamationMedia.Where(m => !m.OnServer).ToList();
            int sent = 0;
            do
            {
                var data = new ReklamationData
                {
                    Message = Encoding.UTF8.GetBytes(message ?? ""),
                    Data = media.Skip(sent).Take(1).Select(m => new UploadData { Type = m.Type, Length = m.Binary.Length, Guid = m.ID, Data = m.Binary }).ToList()
                };
                try
                {
                    using (HttpResponseMessage response = await GlobalVariables.GetHttpClient().PostAsync(Url("/Data"), new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")))
                    {
                        if (!response.IsSuccessStatusCode)
                            return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                sent++;
                if (progress != null)
                    progress.PercentComplete = Math.Min(sent, media.Count) * 100 / Math.Max(media.Count, 1);
            }
            while (sent < media.Count);
            return true;
        }
    }
}
