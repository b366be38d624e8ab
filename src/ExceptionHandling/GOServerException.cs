using Newtonsoft.Json;
using System.Net;

namespace QuaraDor.Practices.ExceptionHandling
{
    /// <summary>
    /// An error raised by the server side of an application: a reason (a short key), a message and the HTTP status it maps to.
    /// </summary>
    public class GOServerException : Exception
    {
        public string Reason { get; private set; }

        public int HttpResponseCode { get; private set; }

        /// <summary>
        /// No reason is given; the status is 500.
        /// </summary>
        public GOServerException(string message) : this(null, message)
        {
        }

        public GOServerException(string reason, string message) : this(reason, message, null)
        {
        }

        /// <summary>
        /// The HTTP status defaults to 500.
        /// </summary>
        public GOServerException(string reason, string message, Exception inner) : this(reason, message, inner, 500)
        {
        }

        public GOServerException(string reason, string message, Exception inner, int httpResponseCode) : base(message, inner)
        {
            Reason = reason;
            HttpResponseCode = httpResponseCode;
        }

        /// <summary>
        /// Reads the body of a failed response, {"error":{"reason":..,"message":..,"code":..}}; null when the body is not of that form.
        /// </summary>
        public static GOServerException FromWebResponse(WebException webException)
        {
            try
            {
                // Response is null when no response was received; the resulting exception is
                // caught below and gives null.
                using (var reader = new StreamReader(webException.Response.GetResponseStream()))
                {
                    dynamic body = JsonConvert.DeserializeObject(reader.ReadToEnd());
                    // A body that isn't JSON, or has no "error" member, gives null.
                    if (body?.error == null) return null;
                    string reason = body.error.reason != null ? body.error.reason.Value : string.Empty;
                    string message = body.error.message != null ? body.error.message.Value : string.Empty;
                    // A missing code means 500. A code that doesn't convert to int throws, and the
                    // whole result is null.
                    int code = body.error.code != null ? (int)body.error.code : 500;
                    return new GOServerException(reason, message, webException, code);
                }
            }
            catch
            {
                // Any failure reading or parsing the body yields null; this method never throws.
                return null;
            }
        }
    }

    public class ForbiddenAccessException : Exception
    {
        public ForbiddenAccessException(string message) : base(message)
        {
        }
    }

    public class ResourceNotFoundException : Exception
    {
        public ResourceNotFoundException(string message) : base(message)
        {
        }
    }
}
