using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorviRia.Engine.Network.Rest.Models.Responses;
using Newtonsoft.Json;

namespace EvnoVia.Engine.Network.Rest
{
    /// <summary>
    /// Posts requests to the payment service at BaseAddress. The session token, once set, goes with
    /// every request as a bearer token.
    /// </summary>
    abstract class BaseRestService
    {
        #region Declares

        static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Time limit of one request.
        /// </summary>
        static readonly TimeSpan requestTimeout = TimeSpan.FromSeconds(30);

        internal string BaseAddress { get; set; }

        internal string token { get; set; }

        #endregion

        #region Requests

        protected CancellationToken GetCancellationToken()
        {
            return new CancellationTokenSource(requestTimeout).Token;
        }

        /// <summary>
        /// Posts the body as JSON and returns the reply body as T, whatever the HTTP status.
        /// </summary>
        protected Task<T> SendPostAsync<T>(string path, object body, CancellationToken cancellationToken)
        {
            return SendAsync<T>(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"), cancellationToken);
        }

        /// <summary>
        /// Posts the raw bytes and returns the reply body as T.
        /// </summary>
        protected Task<T> UploadDataAsync<T>(string path, byte[] data, CancellationToken cancellationToken)
        {
            return SendAsync<T>(path, new ByteArrayContent(data), cancellationToken);
        }

        /// <summary>
        /// A request that fails (no service, time-out, a reply that is not JSON) comes back as a T
        /// holding code -1 and the failure's message, so callers report it like a refusal.
        /// </summary>
        async Task<T> SendAsync<T>(string path, HttpContent content, CancellationToken cancellationToken)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, BaseAddress + path) { Content = content };
                if (token != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
                var response = await httpClient.SendAsync(request, cancellationToken);
                var reply = JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
                if (reply == null)
                {
                    throw new JsonSerializationException("empty reply from " + path);
                }
                return reply;
            }
            catch (Exception e)
            {
                // Read through the reply's own JSON names, so a model that maps "code" to another
                // member (PaymentReversalResponse) sees the failure too.
                var failure = new ErrorResponseModel { ErrorCode = -1, ErrorDescription = e.Message };
                return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(failure));
            }
        }

        #endregion
    }
}
