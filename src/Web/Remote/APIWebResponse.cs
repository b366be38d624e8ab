/*
 * Wraps an HttpWebResponse, which may be null, together with an optional error text, and exposes
 * its status, its body and a server exception parsed from an error body. The body is read once and
 * cached, and Dispose closes the underlying response.
 */
using QuaraDor.Practices.ExceptionHandling;
using Newtonsoft.Json;
using System.Net;

namespace QuaraDor.Practices.Web.Remote {

    public class APIWebResponse: IDisposable {

        private HttpWebResponse response;
        private string error;

        public APIWebResponse(HttpWebResponse response) { 
            this.response = response;
        }
        
        public APIWebResponse(HttpWebResponse response, string error) {
            this.response = response;
            this.error = error;
        }

        public HttpStatusCode? StatusCode { get { return response?.StatusCode; } }
        
        /// <summary>
        /// A non-empty error text takes the place of the response's status description.
        /// </summary>
        public string Status { get { return string.IsNullOrEmpty(error) ? response?.StatusDescription : error; } }

        string _body = null;

        public string Body { 
            get {
                // The body is read only on first access; the stream is disposed after reading, so
                // later calls return the cached text instead of touching the stream.
                if (_body == null) {
                    using (var responseStream = ResponseStream) {
                        using (var readerStream = new StreamReader(responseStream)) {
                             _body = readerStream.ReadToEnd();
                        }
                    }
                }
                return _body;
            } 
        }

        public Stream ResponseStream { get { return response?.GetResponseStream(); } }

        public GOServerException Exception {
            get {
                GOServerException exception = null;
                // Any non-OK status, including having no response at all, triggers parsing of a
                // JSON body shaped like error with reason, message and code; any failure while
                // reading or parsing leaves the result null.
                if (response?.StatusCode != HttpStatusCode.OK) { 
                    try {
                        dynamic body = JsonConvert.DeserializeObject(Body);
                        string reason = (body.error.reason != null) ? body.error.reason.Value : string.Empty;
                        string message = (body.error.message != null) ? body.error.message.Value : string.Empty;
                        // A missing reason or message becomes an empty string, but code must be
                        // present or parsing fails.
                        int code = body.error.code;
                        exception = new GOServerException(reason, message, null, code);
                    } 
                    catch { 
                    }
                }
                return exception;
            }
        }

        public void Dispose() { 
            if (response != null) {
                response.Close();
                response.Dispose();
            }
        }

        /// <summary>
        /// Returns the status text, not the response body.
        /// </summary>
        public string getContent() {
             return Status;
        }
        public int getStatusCode() {
            // Returns 0 when there is no response.
            return (int)(StatusCode ?? 0);
        }
        public Stream getResponseStream() {
            return ResponseStream;
        }
        public string getResponseBody() {
            return Body;
        }
    }
}
