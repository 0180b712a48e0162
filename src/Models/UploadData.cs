/*
 * One uploaded item, written by Newtonsoft.Json under the lowercase keys type, length, guid and
 * data; the byte array becomes a Base64 string.
 */
using System;
using Newtonsoft.Json;

namespace IXVANIA.Models
{

    public class UploadData
    {
        [JsonProperty("type")]
        public string Type;
        [JsonProperty("length")]
        public int Length;
        [JsonProperty("guid")]
        public Guid Guid;
        [JsonProperty("data")]
        public byte[] Data;
    }
}
