/*
 * Sends blocking HTTP requests to a cookie-authenticated JSON service and builds a Microsoft Graph
 * client from a bearer token. Get, Put, Upload, Post and Delete each build their own cookie
 * container, handler and HttpClient for a single request, add the fixed EAAH header, and wait
 * synchronously for the response. A JSON body is parsed by Json.NET into a dynamic object and then
 * converted to T. Failed statuses are logged with reason phrase, URL and body, and in the methods
 * that take suppressException they are thrown unless the caller sets it. Calls share only the
 * static logger, so they can be made in any order.
 */
namespace PlannerAddIn.Consent
{
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows.Media.Imaging;

    using log4net;

    using Microsoft.Graph;

    using Newtonsoft.Json;

    /// <summary>
    /// Static request helpers; each call is self-contained and keeps no connection, cookie or token
    /// between calls.
    /// </summary>
    public class Api
    {
        /// <summary>
        /// Named after the declaring type through reflection, so log entries are grouped under this
        /// class.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// NoInlining keeps this method in its own stack frame, so GetFrame(0) on the next line
        /// reports "Get" and not the name of the caller it would have been inlined into.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static T Get<T>(CookieCollection accessToken, string url, bool isCollection = true, bool suppressException = false)
        {
            // Writes the current method's name before the URL, so every request's log entries
            // start with its verb helper.
            Log.Info(new StackTrace().GetFrame(0).GetMethod().Name);
            // Get is the only helper that refuses null cookies; the others send the request
            // without any cookies.
            if (accessToken == null)
            {
                throw new System.ArgumentNullException("Sitecore cookie is null");
            }

            // A fresh container per call means cookies the server sets in its response do not
            // carry over to later calls.
            var cookieContainer = new CookieContainer();
            cookieContainer.Add(accessToken);

            using (HttpClientHandler clientHandler = new HttpClientHandler { CookieContainer = cookieContainer })
            using (var client = new HttpClient(clientHandler))
            {
                Log.Info(url);
                // Replaces any default Accept value so the service is asked for JSON only.
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("EAAH", "EAAH");

                // Blocks the calling thread until the response arrives.
                var httpResponseMessage = client.GetAsync(url).Result;

                if (httpResponseMessage.IsSuccessStatusCode)
                {
                    // The response's media type picks the branch: JSON is deserialized, JPEG
                    // becomes an image, and anything else counts as unauthorized.
                    if (httpResponseMessage.Content.Headers.ContentType.MediaType.Equals("application/json", System.StringComparison.OrdinalIgnoreCase))
                    {
                        dynamic result = JsonConvert.DeserializeObject(httpResponseMessage.Content.ReadAsStringAsync().Result, new JsonSerializerSettings() { MissingMemberHandling = MissingMemberHandling.Ignore, NullValueHandling = NullValueHandling.Ignore });
                        // With isCollection the payload is read from the top-level "value"
                        // property, so {"value":[{..},{..}]} with T = List<X> yields two items;
                        // with false the whole object is converted.
                        return isCollection ? result.value.ToObject<T>() : result.ToObject<T>();
                    }
                    else if (httpResponseMessage.Content.Headers.ContentType.MediaType.Equals("image/jpeg", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // JPEG bytes are loaded into a BitmapImage, so T must be BitmapImage or a
                        // type it converts to, or the cast on return throws InvalidCastException.
                        byte[] bytes = httpResponseMessage.Content.ReadAsByteArrayAsync().Result;
                        BitmapImage bi = new BitmapImage();
                        MemoryStream ms = new MemoryStream(bytes);
                        bi.BeginInit();
                        bi.StreamSource = ms;
                        bi.EndInit();
                        return (T)(object)bi;
                    }
                    else
                        throw new System.UnauthorizedAccessException();
                }
                else
                {
                    // A 401 is thrown before logging and regardless of suppressException.
                    if (httpResponseMessage.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        throw new System.UnauthorizedAccessException();

                    Log.Error(httpResponseMessage.ReasonPhrase);
                    Log.Error($"Url: {url}");
                    Log.Error(httpResponseMessage.Content.ReadAsStringAsync().Result);

                    // With suppressException set, control falls through to default(T), which is
                    // null for reference types and 0 for numeric ones.
                    if (!suppressException)
                    {
                        throw new System.Exception(httpResponseMessage.ReasonPhrase);
                    }
                }
            }

            // Reached only when a failed, non-401 status is suppressed.
            return default(T);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static T Put<T>(CookieCollection accessToken, string url, string input, string requestVerificationToken = null, bool suppressException = false)
        {
            Log.Info(new StackTrace().GetFrame(0).GetMethod().Name);

            var cookieContainer = new CookieContainer();

            // Null cookies are allowed here; the PUT then goes out without any cookies.
            if (accessToken != null)
            {
                cookieContainer.Add(accessToken);
            }

            using (HttpClientHandler clientHandler = new HttpClientHandler { CookieContainer = cookieContainer })
            using (var client = new HttpClient(clientHandler))
            {
                Log.Info(url);
                Log.Info(input);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("EAAH", "EAAH");

                // The verification header is added only when a token is given.
                if (requestVerificationToken != null)
                {
                    client.DefaultRequestHeaders.Add("X-RequestVerificationToken", requestVerificationToken);
                }

                // The string input is sent unchanged as a UTF-8 body with content type
                // application/json.
                var requestMessage = new HttpRequestMessage(new HttpMethod("PUT"), new System.Uri(url)) { Content = new StringContent(input, Encoding.UTF8, "application/json") };
                var httpResponseMessage = client.SendAsync(requestMessage).Result;

                if (httpResponseMessage.IsSuccessStatusCode)
                {
                    // A response without a Content-Type header is treated as JSON rather than
                    // rejected.
                    if (httpResponseMessage.Content.Headers.ContentType == null || httpResponseMessage.Content.Headers.ContentType.MediaType.Equals("application/json", System.StringComparison.OrdinalIgnoreCase))
                    {
                        var str = httpResponseMessage.Content.ReadAsStringAsync().Result;

                        // An empty success body, as with a 204 reply, gives default(T) without
                        // calling the parser.
                        if (string.IsNullOrEmpty(str))
                            return default(T);

                        dynamic result = JsonConvert.DeserializeObject(str, new JsonSerializerSettings() { MissingMemberHandling = MissingMemberHandling.Ignore, NullValueHandling = NullValueHandling.Ignore });
                        // Unlike Get, there is no "value" unwrapping; the whole JSON object is
                        // converted to T.
                        return result.ToObject<T>();
                    }
                    else
                    {
                        throw new System.UnauthorizedAccessException();
                    }
                }
                else
                {
                    Log.Error(httpResponseMessage.ReasonPhrase);
                    Log.Error($"Url: {url}");
                    Log.Error(httpResponseMessage.Content.ReadAsStringAsync().Result);

                    if (!suppressException)
                    {
                        throw new System.Exception(httpResponseMessage.ReasonPhrase);
                    }
                }

            }

            return default(T);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static T Upload<T>(CookieCollection accessToken, string url, string filename, string filePath, string requestVerificationToken = null)
        {
            Log.Info(new StackTrace().GetFrame(0).GetMethod().Name);

            // The file is opened before any request object exists, so a missing path throws from
            // File.OpenRead before anything is sent.
            var imageContent = new StreamContent(File.OpenRead(filePath));
            var cookieContainer = new CookieContainer();

            if (accessToken != null)
            {
                cookieContainer.Add(accessToken);
            }

            using (HttpClientHandler clientHandler = new HttpClientHandler { CookieContainer = cookieContainer })
            using (var client = new HttpClient(clientHandler))
            using (var formData = new MultipartFormDataContent())
            {
                // Upload sends no Accept header, unlike the other helpers.
                client.DefaultRequestHeaders.Add("EAAH", "EAAH");
                if (requestVerificationToken != null)
                {
                    client.DefaultRequestHeaders.Add("X-RequestVerificationToken", requestVerificationToken);
                }

                // The part's Content-Disposition carries the given filename inside quotes, exactly
                // as passed in.
                imageContent.Headers.Add("Content-Disposition", "form-data; name=\"fileBBB\"; filename=\"" + filename + "\"");
                // The file is added as a multipart part named "file" with the given filename.
                formData.Add(imageContent, "file", filename);

                // The multipart body is sent with PUT, not POST.
                var httpResponseMessage = client.PutAsync(url, formData).Result;

                // On success the body is parsed as JSON without checking its content type.
                if (httpResponseMessage.IsSuccessStatusCode)
                {
                    dynamic result = JsonConvert.DeserializeObject(httpResponseMessage.Content.ReadAsStringAsync().Result, new JsonSerializerSettings() { MissingMemberHandling = MissingMemberHandling.Ignore, NullValueHandling = NullValueHandling.Ignore });
                    return result.ToObject<T>();
                }
                else
                {
                    // Upload never throws on a failed status; it logs and returns default(T).
                    Log.Error(httpResponseMessage.ReasonPhrase);
                    Log.Error($"Url: {url}");
                    Log.Error(httpResponseMessage.Content.ReadAsStringAsync().Result);
                }
            }

            return default(T);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static T Post<T>(CookieCollection accessToken, string url, string requestVerificationToken, string input, bool suppressException = false)
        {
            Log.Info(new StackTrace().GetFrame(0).GetMethod().Name);

            var cookieContainer = new CookieContainer();

            if (accessToken != null)
            {
                cookieContainer.Add(accessToken);
            }

            using (HttpClientHandler clientHandler = new HttpClientHandler { CookieContainer = cookieContainer })
            using (var client = new HttpClient(clientHandler))
            {
                Log.Info(url);
                Log.Info(input);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("EAAH", "EAAH");
                // Post adds the verification header on every call, unlike Put and Upload, which
                // add it only when a token is given.
                client.DefaultRequestHeaders.Add("X-RequestVerificationToken", requestVerificationToken);

                var requestMessage = new HttpRequestMessage(new HttpMethod("POST"), new System.Uri(url)) { Content = new StringContent(input, Encoding.UTF8, "application/json") };
                var httpResponseMessage = client.SendAsync(requestMessage).Result;

                if (httpResponseMessage.IsSuccessStatusCode)
                {
                    if (httpResponseMessage.Content.Headers.ContentType == null || httpResponseMessage.Content.Headers.ContentType.MediaType.Equals("application/json", System.StringComparison.OrdinalIgnoreCase))
                    {
                        var str = httpResponseMessage.Content.ReadAsStringAsync().Result;

                        // A body that bool.TryParse accepts, such as "true" or " False ", gives
                        // default(T) instead of being deserialized, so a bare boolean reply counts
                        // as success without a result.
                        if (string.IsNullOrEmpty(str) || bool.TryParse(str, out var dummy))
                            return default(T);

                        // Any other JSON body is converted as a whole object, with no "value"
                        // unwrapping.
                        dynamic result = JsonConvert.DeserializeObject(str, new JsonSerializerSettings() { MissingMemberHandling = MissingMemberHandling.Ignore, NullValueHandling = NullValueHandling.Ignore });
                        return result.ToObject<T>();
                    }
                    else
                    {
                        throw new System.UnauthorizedAccessException();
                    }
                }
                else
                {
                    Log.Error(httpResponseMessage.ReasonPhrase);
                    Log.Error($"Url: {url}");
                    Log.Error(httpResponseMessage.Content.ReadAsStringAsync().Result);

                    if (!suppressException)
                    {
                        throw new System.Exception(httpResponseMessage.ReasonPhrase);
                    }
                }
            }
            // Reached only when a failed status is suppressed.
            return default(T);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static T Delete<T>(CookieCollection accessToken, string url, string requestVerificationToken, string input, bool suppressException = false)
        {
            Log.Info(new StackTrace().GetFrame(0).GetMethod().Name);

            var cookieContainer = new CookieContainer();

            if (accessToken != null)
            {
                cookieContainer.Add(accessToken);
            }

            using (HttpClientHandler clientHandler = new HttpClientHandler { CookieContainer = cookieContainer })
            using (var client = new HttpClient(clientHandler))
            {
                Log.Info(url);
                // Logs the verb instead of the input, so DELETE bodies do not appear in the log.
                Log.Info("DELETE");
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("EAAH", "EAAH");
                client.DefaultRequestHeaders.Add("X-RequestVerificationToken", requestVerificationToken);

                // DELETE here carries a JSON body, so input is sent just as Post sends it.
                var requestMessage = new HttpRequestMessage(new HttpMethod("DELETE"), new System.Uri(url)) { Content = new StringContent(input, Encoding.UTF8, "application/json") };
                var httpResponseMessage = client.SendAsync(requestMessage).Result;

                if (httpResponseMessage.IsSuccessStatusCode)
                {
                    if (httpResponseMessage.Content.Headers.ContentType == null || httpResponseMessage.Content.Headers.ContentType.MediaType.Equals("application/json", System.StringComparison.OrdinalIgnoreCase))
                    {
                        var str = httpResponseMessage.Content.ReadAsStringAsync().Result;

                        // Empty and bare boolean bodies give default(T), as in Post.
                        if (string.IsNullOrEmpty(str) || bool.TryParse(str, out var dummy))
                            return default(T);

                        dynamic result = JsonConvert.DeserializeObject(str, new JsonSerializerSettings() { MissingMemberHandling = MissingMemberHandling.Ignore, NullValueHandling = NullValueHandling.Ignore });
                        return result.ToObject<T>();
                    }
                    else
                        throw new System.UnauthorizedAccessException();
                }
                else
                {
                    Log.Error(httpResponseMessage.ReasonPhrase);
                    Log.Error($"Url: {url}");
                    Log.Error(httpResponseMessage.Content.ReadAsStringAsync().Result);

                    if (!suppressException)
                    {
                        throw new System.Exception(httpResponseMessage.ReasonPhrase);
                    }
                }

            }

            return default(T);
        }

        /// <summary>
        /// The token is captured once when the client is built; Graph calls made with this client
        /// keep sending that same string, so a new token needs a new client.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static GraphServiceClient GetGraphServiceClient(string accessToken)
        {
            Log.Info(new StackTrace().GetFrame(0).GetMethod().Name);

            return new GraphServiceClient(
                new DelegateAuthenticationProvider(
                async (requestMessage) =>
                {
                    // The header is set inside Task.Run and awaited, so it is in place before the
                    // Graph SDK sends each request.
                    await Task.Run(() =>
                    {
                        // Every outgoing Graph request gets an Authorization header with scheme
                        // "bearer" and the captured token.
                        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("bearer", accessToken);
                    });
                }));
        }
    }
}
