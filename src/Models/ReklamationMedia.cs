/*
 * One media item of a complaint, kept as an image source and as bytes; each new instance gets a
 * fresh Guid as its ID.
 */
using System;
using Xamarin.Forms;

namespace IXVANIA.Models
{
    public class ReklamationMedia
    {
        public string Type;
        public bool OnServer;

       public ImageSource Source { get; set; } 
       public byte[] Binary { get; set; } 
       public Guid ID { get; set; }

        public ReklamationMedia()
        {
            ID = Guid.NewGuid();
        }
    }
}
