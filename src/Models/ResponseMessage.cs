/*
 * A status code paired with a message text for API replies.
 */
using System.Web;

namespace KravMagaMobile.Models
{
    public class ResponseMessage
    {
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
