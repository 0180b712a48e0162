/*
 * Complaint text plus its media; the constructor starts an empty collection, so a new instance can
 * take items at once.
 */
using System.Collections.ObjectModel;

namespace IXVANIA.Models
{
    public class Reklamation 
    { 
        public ObservableCollection<ReklamationMedia> ReklamationMedia { get; set; } 
        public string Message { get; set; }

        public Reklamation()
        {
            ReklamationMedia = new ObservableCollection<ReklamationMedia>();
        }
    }
}
