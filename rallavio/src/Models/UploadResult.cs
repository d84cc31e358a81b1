/*
 * Holds an upload outcome: a guid string and a success flag.
 */
namespace rallavio.Models
{
    public class UploadResult
    {
        public UploadResult() { }

        public string guid { get; set; }
        public bool success { get; set; }
    }
}
