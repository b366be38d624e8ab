/*
 * Sends HTTP requests to a REST API with HttpWebRequest and wraps the replies in APIWebResponse.
 * An instance holds a single request: prepareHttpWebRequest creates it, fillInRequestBody writes a
 * POST body into it, and GetResponse sends it, in that order. ProcessAPIWebRequest turns a
 * TypeCall into a URL and verb, adds the optional user token as the _user_token parameter, and
 * turns HTTP error statuses into a response object instead of an exception. getToken logs in by
 * posting credentials as URL query parameters and returns the JSON reply as text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using NLog;
using NLog.Fluent;

using QuaraDor.Practices.ExceptionHandling;

namespace QuaraDor.Practices.Web.Remote
{
    public  class APIWebRequest
    {
        private static readonly Logger techLogger = LogManager.GetCurrentClassLogger();

        public APIWebRequest()
        {

        }

        /// <summary>
        /// Sends the username and password URL-encoded in the query string of an empty POST. It
        /// parses the reply as JSON and returns its ToString text, so an unparseable reply throws
        /// and is logged by the general catch.
        /// </summary>
        public string getToken(string loginUrl, string username, string password)
        {           
            string separator = loginUrl.Contains("?") ? "&" : "?";
            string authUrl = $"{loginUrl}{separator}username={HttpUtility.UrlEncode(username)}&password={HttpUtility.UrlEncode(password)}";

            try
            {
                var request = ( HttpWebRequest ) System.Net.WebRequest.Create( authUrl );

                request.ContentType = "application/json";
                request.Method = "POST";

                using( var streamWriter = new StreamWriter( request.GetRequestStream() ) )
                {
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                using( var httpResponse = ( HttpWebResponse ) request.GetResponse() )
                {
                    using( var streamReader = new StreamReader( httpResponse.GetResponseStream() ) )
                    {
                        var responseText = streamReader.ReadToEnd();
                        dynamic jsonResponse = JsonConvert.DeserializeObject( responseText );
                        httpResponse.Close();
                        return jsonResponse.ToString();

                    }

                }
            }
            catch (WebException webex)
            {
                // Logs loginUrl rather than authUrl, so the credentials stay out of the log. A
                // server error that GOServerException can parse is rethrown as that type; any
                // other error is rethrown unchanged.
                techLogger.Error("Failed to authenticate (getToken), url = "+ loginUrl+" "+ webex.Message);
                GOServerException goEx = GOServerException.FromWebResponse(webex);
                if ( goEx != null )
                    throw goEx;

                throw;
            }
            catch (Exception ex)
            {
                techLogger.Error(ex, $"url={loginUrl}");
                throw;
            }
        
        }
        
        /// <summary>
        /// Sends the JSON as a form body "entity=&lt;url-encoded json&gt;" to url unchanged. The
        /// token, if any, is appended to the body as "&amp;_user_token=…".
        /// </summary>
        public static  APIWebResponse Post(string url, string json, string token, Dictionary<string, string> queryParams = null)
        {

            return new APIWebRequest().ProcessAPIWebRequest(url,  APIWebRequest.TypeCall.Save, doPostRequestBody("entity", json,null), token, queryParams);
        }
       
        /// <summary>
        /// Unlike ProcessAPIWebRequest, Delete and Get pass a WebException, including HTTP error
        /// statuses, straight to the caller.
        /// </summary>
        public static APIWebResponse Delete(string url, string token, Dictionary<string, string> queryParams = null)
        {
            APIWebRequest api = new APIWebRequest();
            api.prepareHttpWebRequest(url, "DELETE", token, ref queryParams);
            return api.GetResponse();
        }

        public static APIWebResponse Get(string url, string token, Dictionary<string, string> queryParams = null)
        {
            APIWebRequest api = new APIWebRequest();
            api.prepareHttpWebRequest(url, "GET", token, ref queryParams);
            return api.GetResponse();
        }
        /// <summary>
        /// Calls the API without a token and deserializes the response body into ReturnType. The
        /// response is disposed before the method returns.
        /// </summary>
        public static ReturnType Get<ReturnType>(string baseApiUrl, Dictionary<string, string> parameters)
        {
            using (var response = Get(baseApiUrl, null, parameters))
            {
                return JsonConvert.DeserializeObject<ReturnType>(response.Body);
            }
        }

        public APIWebResponse ProcessAPIWebRequest(string url, TypeCall api_method, string json, string token, Dictionary<string, string> queryParams = null )
        {

            APIWebResponse response = null;

            string madeUrl = url;
            var method = "";
            try
            {

                switch (api_method)
                {
                    case TypeCall.Get:
                        // Skips the suffix when url already holds "byid", or "/list" or "/count"
                        // in the cases below, so a complete URL passes through unchanged.
                        if (!madeUrl.Contains("byid"))
                            madeUrl = url + "byid/" + json.ToString();
                        method = "GET";
                        break;
                    case TypeCall.GetCollection:
                        if (!madeUrl.Contains("/list"))
                            madeUrl = url + "list?" + json.ToString();
                        method = "GET";
                        break;
                    case TypeCall.GetDocument:
                        method = "GET";
                        break;
                    case TypeCall.Count:
                        if (!madeUrl.Contains("/count"))
                            madeUrl = url + "count?" + json.ToString();
                        method = "GET";
                        break;
                    case TypeCall.Save:
                        method = "POST";
                        break;
                    case TypeCall.Delete:
                        madeUrl = url + json.ToString();
                        method = "DELETE";
                        break;

                }

                // queryParams is passed by ref, so after this call it holds a copy that includes
                // _user_token. That copy is what gets appended to the POST body below.
                prepareHttpWebRequest(madeUrl, method, token, ref queryParams);
                
                //Adding Body to the Request (post only)
                if ( method.Equals( "POST" ) )
                {
                    fillInRequestBody(httpWebRequest, json, queryParams);
                }
                
                response = GetResponse();
                


            }
            catch (System.Net.WebException wex)
            {
                APIWebRequest.techLogger.Error(wex);

                GOServerException goEx = GOServerException.FromWebResponse(wex);
                if ( goEx != null )
                    throw goEx;

                // An HTTP error status with a response body becomes a normal APIWebResponse
                // carrying the message. Timeouts and connection failures are rethrown.
                if (wex.Status == WebExceptionStatus.ProtocolError && wex.Response != null)
                {
                    response = new APIWebResponse( wex.Response as HttpWebResponse, wex.Message);
                }
                else
                {
                    throw;
                }

            }
            catch( Exception ex ) {

                APIWebRequest.techLogger.Error(ex);

                Console.Out.WriteLine("Exception message: "+ ex.Message);
                Console.Out.WriteLine("Exception stacktrace: "+ ex.StackTrace);
                throw;

            }

            return response;

        }


        /// <summary>
        /// Copies queryParams so the caller's dictionary is never changed, and hands the copy back
        /// through ref. For every verb except POST, the parameters go into the query string, joined
        /// with "&amp;" if the URL already has "?". An empty dictionary still appends the separator
        /// alone.
        /// </summary>
        private void prepareHttpWebRequest(string url, string method, string token, ref Dictionary<string, string> queryParams)
        {
            var madeURL = url;

            queryParams = queryParams == null ? new Dictionary<string, string>() : new Dictionary<string, string>(queryParams);
          
            if (!string.IsNullOrEmpty(token))
            {
                if (queryParams == null )
                {
                    queryParams = new Dictionary<string, string>();
                }

                //Just for if permision check is enabled
                queryParams.Add( "_user_token", token );
            }

            //Adding query params to the URL (get, list and count)
            if ( method != "POST" )
                madeURL = madeURL + (madeURL.Contains("?") ? "&" : "?") + String.Join( "&", queryParams.Select( p => HttpUtility.UrlEncode( p.Key ) + "=" + HttpUtility.UrlEncode( p.Value ) ) );


            //Preper HTTP request
            httpWebRequest = ( HttpWebRequest ) HttpWebRequest.Create( madeURL );
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.Method = method;
            // Timeout is in milliseconds, so 6000000 allows 100 minutes.
            httpWebRequest.Timeout = 6000000;
            
            
            
        }

        /// <summary>
        /// Writes json as UTF-8, then "&amp;key=value" for each parameter. For example,
        /// "entity=%7b%7d" with token abc becomes "entity=%7b%7d&amp;_user_token=abc", which
        /// matches the form-urlencoded content type set earlier.
        /// </summary>
        private void fillInRequestBody( HttpWebRequest httpWebRequest, string json, Dictionary<string, string> queryParams = null )
        {

            byte[] data = UTF8Encoding.UTF8.GetBytes( json );

            using( var requestStream = httpWebRequest.GetRequestStream() )
            {
                requestStream.Write( data, 0, data.Length );

                if ( queryParams != null && queryParams.Any())
                {
                    foreach ( KeyValuePair<string, string> param in queryParams )
                    {
                        byte[] paramData = UTF8Encoding.UTF8.GetBytes( "&" + HttpUtility.UrlEncode( param.Key ) + "=" + HttpUtility.UrlEncode( param.Value ) );

                        requestStream.Write( paramData, 0, paramData.Length );
                    }

                }


                requestStream.Flush();
                requestStream.Close();
            }
        }

        /// <summary>
        /// Must follow prepareHttpWebRequest, since httpWebRequest is null until then. A
        /// WebException for an HTTP error status is thrown here.
        /// </summary>
        private APIWebResponse GetResponse()
        {
            return new APIWebResponse( (HttpWebResponse)httpWebRequest.GetResponse() );

        }


        /// <summary>
        /// Get, GetCollection, GetDocument and Count map to GET, Save maps to POST, and Delete maps
        /// to DELETE in ProcessAPIWebRequest.
        /// </summary>
        public enum TypeCall{ Get, GetCollection, GetDocument, Save, Count, Delete };

        /// <summary>
        /// The single request shared by the prepare, fill and send steps. A second request on the
        /// same instance replaces it.
        /// </summary>
        private HttpWebRequest httpWebRequest;
        
        /// <summary>
        /// Builds "key=&lt;url-encoded json&gt;" and adds "&amp;include=&lt;url-encoded
        /// include&gt;" only when include is non-empty. For example, ("entity", "{}", null) gives
        /// "entity=%7b%7d".
        /// </summary>
        public static String doPostRequestBody( string key, string jsonObject, String include )
        {

            string body = "";

            body = key + "=" + HttpUtility.UrlEncode( jsonObject );

            if( !string.IsNullOrEmpty( include ) )
            {
                body = body + "&include=" + HttpUtility.UrlEncode( include );

            }


            return body;

        }
    }
   
}
