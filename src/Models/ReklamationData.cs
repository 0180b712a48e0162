/*
 * Complaint payload holding the message as bytes and a list of upload items.
 */
using System.Collections.Generic;

namespace IXVANIA.Models
{
    public class ReklamationData
    {
        public byte[] Message;
        public List<UploadData> Data { get; set; }
    }
}
