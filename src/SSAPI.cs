/*
 * Wraps a JSON-over-HTTP service. The nested classes mirror the service's snake_case fields, and
 * because default System.Text.Json options keep property names as written, those names are the
 * wire names. Every request in this file goes through CallAPIAsync as a POST, which returns the
 * raw body paired with an Error. The typed status calls and Generic_API_Call build on it, mostly
 * turning missing configuration, transport failures and success=false replies into an Error value
 * instead of an exception. Callers should check success and error rather than rely on catching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json.Serialization;

namespace ObvoDex
{
    using static ObvoDex.SSAPI;

    class SSAPI
    {
        /// <summary>
        /// Common reply envelope. CallAPIAsync reads only these fields to decide whether a call
        /// failed, and typed responses inherit them. The zzz in DateFormat yields an offset such as
        /// +10:00.
        /// </summary>
        public class APIResult
        {
            public const string DateFormat = @"yyyy-MM-ddTHH:mm:sszzz";

            public bool success { get; set; }
            public Error? error { get; set; }
            public string? request_id { get; set; }
            public List<Error>? warnings { get; set; }
            public ErrorUserMessage? user_message { get; set; }
        }

        /// <summary>
        /// The two constants supply the code and message for every error created on the client
        /// side. The specific reason goes into details, for example "Invalid API details" or an
        /// HTTP status name.
        /// </summary>
        public class Error
        {
            public const string Code_UnknownError = "UNKNOWNERROR";
            public const string Message_UnknownError = "Unknown error occurred";

            public string? code { get; set; }
            public string? message { get; set; }
            public List<string>? details { get; set; }
        }

        public class ErrorUserMessage
        {
            public string? title { get; set; }
            public string? body { get; set; }
        }

        public class StatusUpdate
        {
            public int? status_id { get; set; }
            public int? company_id { get; set; }
            public string? text { get; set; }
            public string? code { get; set; }
            public int? item_id { get; set; }
            public string? extra_data { get; set; }
            public string? caller_code { get; set; }
            public string? date_created { get; set; }
            public string? date_updated { get; set; }
            public string? expiry_date { get; set; }

            // A static method for getting the current status
            public static async Task<StatusUpdateResponse> API_Get(StatusUpdateRequest req, string? api_url, string? api_token)
            {
                // A missing URL or token returns success=false before any request is sent.
                if(api_url == null || api_token == null)
                    return new StatusUpdateResponse { success = false, error = new Error { code = Error.Code_UnknownError, message = Error.Message_UnknownError, details = new List<string>(new[] { "Invalid API details" }) } };

                var response = await CallAPIAsync(api_url ?? "", "/v1/status/get", api_token ?? "", HttpMethod.Post, Utils.JSONSerialise(req));

                string? res = response.Item1;
                Error? err = response.Item2;
                // Transport, HTTP and service failures arrive already classified by CallAPIAsync
                // and are passed on unchanged.
                if (err != null)
                    return new StatusUpdateResponse { success = false, error = err };
                
                if (res == null)
                    return new StatusUpdateResponse { success = false, error = new Error { code = Error.Code_UnknownError, message = Error.Message_UnknownError, details = new List<string>(new[] {"Empty response returned"}) } };
                    
                // Form the class from the JSON returned
                var status = Utils.JSONDeserialise<StatusUpdateResponse>(res);
                if (status == null)
                    return new StatusUpdateResponse { success = false, error = new Error { code = Error.Code_UnknownError, message = Error.Message_UnknownError, details = new List<string>(new[] { "No response returned" }) } };

                // A reply that claims success but carries no status is turned into a failure, so a
                // caller that sees success=true can use status without a null check.
                if (status.success && status.status == null)
                    return new StatusUpdateResponse { success = false, error = new Error { code = Error.Code_UnknownError, message = Error.Message_UnknownError, details = new List<string>(new[] { "No status returned" }) } };

                return status;
            }

            /// <summary>
            /// The result is never returned; with awaitResponse false the request is started and
            /// not awaited, so failures go unseen by the caller. With awaitResponse true the caller
            /// is held until the service answers, so an update sent just before closing arrives.
            /// </summary>
            public static void API_Update(UpdateStatusUpdateRequest req, string? api_url, string? api_token, bool awaitResponse = false)
            {
                // When the URL or token is missing, nothing is sent and nothing is reported.
                if (api_url == null || api_token == null)
                    return;

                // Task.Run moves the call onto the thread pool before Wait blocks. Without it, the
                // awaits inside CallAPIAsync could need the blocked calling thread, such as the UI
                // thread, to resume.
                if (awaitResponse)
                    Task.Run(() => CallAPIAsync(api_url ?? "", "/v1/status/update", api_token ?? "", HttpMethod.Post, Utils.JSONSerialise(req))).Wait();
                else
                    CallAPIAsync(api_url ?? "", "/v1/status/update", api_token ?? "", HttpMethod.Post, Utils.JSONSerialise(req));
            }
        }

        /// <summary>
        /// status_id is not nullable, so it is always sent, and it is 0 when unset.
        /// </summary>
        public class StatusUpdateRequest
        {
            public int status_id { get; set; }
        }
        public class StatusUpdateResponse : APIResult
        {
            public StatusUpdate? status { get; set; }
        }

        public class UpdateStatusUpdateRequest
        {
            public StatusUpdate? status { get; set; }
        }

        public class AddPaymentRequest
        {
            public int? transaction_id { get; set; }
            public List<Payment>? payments { get; set; }
        }

        public class AddPaymentResponse : APIResult
        {
            public int? transaction_id { get; set; }
            public List<SSAPI.Payment>? payments { get; set; }
            public Transaction? transaction { get; set; }
        }

        public class DeletePaymentRequest
        {
            public int? payment_id { get; set; }
            public Payment? payment { get; set; }
        }

        /// <summary>
        /// With the default serializer options, unset nullable fields are written as JSON null, not
        /// omitted.
        /// </summary>
        public class Payment
        {
            public int? payment_id { get; set; }
            public int? payment_type_id { get; set; }
            public decimal? amount { get; set; }
            public string? gateway { get; set; }
            public int? linked_payment_id { get; set; }
            public string? mode { get; set; }
            public string? pos_id { get; set; }
            public int? transaction_id { get; set; }
            public List<ExtraField>? extra_fields { get; set; }
        }

        public class Transaction
        {
            public int? transaction_id { get; set; }
        }

        /// <summary>
        /// With two public constructors and no attribute choosing one, the deserializer uses the
        /// parameterless constructor. It starts both strings as empty, so neither is null.
        /// </summary>
        public class ExtraField
        {
            public string extra_field { get; set; }
            public string value { get; set; }
            public ExtraField() { extra_field = ""; value = ""; }
            public ExtraField(string field, string val) { extra_field = field; value = val; }
        }

        public class AddActivityLogRequest
        {
            public ActivityLog? activity_log { get; set; }
        }

        public class ActivityLog
        {
            public int? activity_log_id { get; set; }
            public string? activity_type { get; set; }
            public string? description { get; set; }
            public int? item_id { get; set; }
            public string? item_type { get; set; }
            public string? item_sub_type { get; set; }
            public List<ExtraField>? extra_fields { get; set; }
        }

        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Returns (body, error), where error is null only for a 2xx reply whose envelope has
        /// success=true. The body comes back on every path except an exception, so callers can
        /// still read a failed reply. The URL is plain concatenation of URI and path, so a base
        /// ending in "/" followed by "/v1/status/get" yields a double slash.
        /// </summary>
        public static async Task<(string?, Error?)> CallAPIAsync(string URI, string path, string token, HttpMethod method, string data)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    using (var requestMessage = new HttpRequestMessage(method, URI + path))
                    {
                        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        requestMessage.Content = new StringContent(data, System.Text.Encoding.UTF8, "application/json");
                        // A fresh client per call sends the bearer token and JSON body; any
                        // failure, a timeout included, comes back as an error.
                        var response = await httpClient.SendAsync(requestMessage);
                        // The body is read before the status check so that it is returned on every
                        // non-exception path.
                        var jsonResponse = await response.Content.ReadAsStringAsync();

                        // For a non-2xx reply, details holds the HttpStatusCode name, for example
                        // NotFound for 404.
                        if (!response.IsSuccessStatusCode)
                            return (jsonResponse, new Error { code = Error.Code_UnknownError, message = Error.Message_UnknownError, details = new List<string>(new[] { response.StatusCode.ToString() }) });

                        // Only the envelope is read here, and typed callers deserialise the same
                        // body again into their own type. Malformed JSON makes Deserialize throw,
                        // which the catch below reports with a null body.
                        APIResult? res = Utils.JSONDeserialise<APIResult>(jsonResponse);
                        if (res == null)
                            return (jsonResponse, new Error { code = Error.Code_UnknownError, message = Error.Message_UnknownError, details = new List<string>(new[] { "Invalid API response" }) });

                        if (!res.success)
                        {
                            // A reply with success=false and no error object still gets a generic
                            // Error, so failure is never reported as null.
                            if (res.error == null)
                                return (jsonResponse, new Error { code = Error.Code_UnknownError, message = Error.Message_UnknownError, details = new List<string>(new[] { "API call failed, no error returned" }) });

                            return (jsonResponse, res.error);
                        }

                        return (jsonResponse, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes the sole detail, and the body is null.
                return (null, new Error { code = Error.Code_UnknownError, message = Error.Message_UnknownError, details = new List<string>(new[] { ex.Message }) });
            }
        }

        /// <summary>
        /// Always returns a JSON string, either the service's own body or a serialised
        /// success=false envelope. A null api_path is sent as an empty path, so the request goes to
        /// api_url alone.
        /// </summary>
        public static async Task<string> Generic_API_Call(string req, string? api_url, string? api_path, string? api_token)
        {
            if (api_url == null || api_token == null)
                return Utils.JSONSerialise(new APIResult { success = false, error = new Error { code = Error.Code_UnknownError, message = Error.Message_UnknownError, details = new List<string>(new[] { "Invalid API details" }) } });

            var response = await CallAPIAsync(api_url, api_path ?? "", api_token ?? "", HttpMethod.Post, req);

            string? res = response.Item1;
            Error? err = response.Item2;
            // A null body only follows an exception, in which case err holds its message.
            if (res == null)
            {
                if (err == null)
                    return Utils.JSONSerialise(new APIResult { success = false, error = new Error { code = Error.Code_UnknownError, message = Error.Message_UnknownError, details = new List<string>(new[] { "Empty response returned" }) } });

                return Utils.JSONSerialise(new APIResult { success = false, error = err });
            }
            
            // The raw body is returned even when err is set, so a non-2xx reply or a success=false
            // reply reaches the caller in the service's own words, not as the local Error.
            return res;
        }
    }
}
