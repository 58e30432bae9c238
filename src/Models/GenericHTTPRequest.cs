/*
 * Runs an outbound HTTP call that is described by JSON in a launch parameter, and can post the
 * result back to a callback endpoint. Launch deserialises the wrapper, keeps the callback host,
 * token and status id in static fields, minimises the main window and hands off to RunRequest.
 * RunRequest can wait first, then calls SendRequest. After that it either shuts the desktop app
 * down or forwards the response to response_url. A reply from the callback that carries a further
 * request is run the same way, so requests can chain. UpdateStatus writes to the view, and coded
 * messages are also reported to the stored host once that host and a status id are known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ObvoDex.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia;
using System.Threading;

namespace ObvoDex.Models {
    class GenericHTTPRequest {
        /// <summary>
        /// Set by Launch; while it is null, UpdateStatus shows nothing on screen.
        /// </summary>
        public static MainViewModel? mainView = null;
        /// <summary>
        /// Only set when Launch receives a positive status id; while it is null, UpdateStatus never
        /// posts a remote status.
        /// </summary>
        private static int? status_id = null;
        private static string? api_url = null;
        /// <summary>
        /// Passed with remote status updates; it stays null when the wrapper has no token.
        /// </summary>
        private static string? api_token = null;
        

        /// <summary>
        /// Deserialised from the extraData launch parameter. request is the call to make, and the
        /// response_* fields say where and how to forward the result.
        /// </summary>
        public class HTTPRequestWrapper {
            public string? api_path { get; set; }
            public string? response_url { get; set; }
            public string? response_token { get; set; }
            public Request? request { get; set; }

            /// <summary>
            /// Delay before sending; null, zero or negative means the request is sent at once.
            /// </summary>
            public int? wait_ms { get; set; }

            /// <summary>
            /// Copied unchanged onto the forwarded Response.
            /// </summary>
            public List<ExtraField>? response_extra_fields { get; set; }

            [JsonConstructorAttribute]
            public HTTPRequestWrapper() {

            }
        }
        /// <summary>
        /// SendRequest sends any method other than POST, PUT or DELETE, including null, as GET.
        /// </summary>
        public class Request {
            public const string method_POST = "POST";
            public const string method_PUT = "PUT";
            public const string method_DELETE = "DELETE";
            public const string method_GET = "GET";
            public string? method { get; set; }
            
            public string? body { get; set; }

            public List<KeyValue>? headers { get; set; }
            public string url { get; set; }

            [JsonConstructorAttribute]
            public Request() {

            }
            /// <summary>
            /// Renders a curl-like dump: the method and url, then one -H line per header, then a
            /// blank line and the body when there is one.
            /// </summary>
            public override string ToString() {
                string str = "";
                if (!string.IsNullOrEmpty(method)) {
                    str += method + " ";
                }
                str += url;
                if (headers != null) {
                    foreach (KeyValue header in headers) {
                        str += "\n-H \"" + header.key + ": " + header.value + "\"";
                    }
                }
                if (body != null) {
                    str += "\n\n" + body;
                }
                return str;
            }
        }

        /// <summary>
        /// Payload forwarded to response_url; RunRequest fills status_id from the static field.
        /// </summary>
        public class HTTPResponseRequest {
            public int? status_id { get; set; }
            
            public Response? response { get; set; }
        }
        
        /// <summary>
        /// SendRequest sets success to true for any HTTP reply it receives, even one with a non-2xx
        /// status; it is false only when sending throws.
        /// </summary>
        public class Response : SSAPI.APIResult {
            public int? status_code { get; set; }
            public string? body { get; set; }

            public List<KeyValue>? headers { get; set; }

            public List<ExtraField>? extra_fields { get; set; }

            [JsonConstructorAttribute]
            public Response() {

            }
            /// <summary>
            /// Same layout as Request.ToString but with no method or url line, so non-empty output
            /// starts with a newline.
            /// </summary>
            public override string ToString() {
                string str = "";
                if (headers != null) {
                    foreach (KeyValue header in headers) {
                        str += "\n-H \"" + header.key + ": " + header.value + "\"";
                    }
                }
                if (body != null) {
                    str += "\n\n" + body;
                }
                return str;
            }
        }

        public class KeyValue {
            public string? key { get; set; }
            public string? value { get; set; }
        }

        public class ExtraField {
            public string? extra_field { get; set; }
            public string? value { get; set; }
        }

        /// <summary>
        /// Reply shape from response_url; when request is non-null, RunRequest runs it next.
        /// </summary>
        public class LivePaymentResult : SSAPI.APIResult {
            public HTTPRequestWrapper? request { get; set; }
        }

        /// <summary>
        /// companyID is not used here. When extraData is absent, Launch returns silently and
        /// nothing reaches the view.
        /// </summary>
        public static void Launch(int companyID, int statusID, Dictionary<string, string> prms, MainViewModel mv) {
            if (prms == null || !prms.ContainsKey("extraData") || prms["extraData"] == null) {
                return;
            }
            mainView = mv;
            HTTPRequestWrapper? rw = Utils.JSONDeserialise<HTTPRequestWrapper>(prms["extraData"]);
            // A response_url without a token aborts before any call is made. A wrapper with no
            // response_url may have no token.
            if (rw == null || (!string.IsNullOrEmpty(rw.response_url) && rw.response_token == null)) {
                UpdateStatus(null, "Did not make request as response path is invalid - missing token");
                return;
            }
            if (!string.IsNullOrEmpty(rw.response_url)) {
                
                var apiURI = new Uri(rw.response_url);
                api_url = apiURI.GetLeftPart(UriPartial.Authority);
            }
            api_token = rw.response_token;
            // A zero id from the URI parser is not stored, so status_id keeps whatever value it
            // already had.
            if (statusID > 0) {
                status_id = statusID;
            }
            // Minimises the window only under a classic desktop lifetime; other lifetimes are left
            // alone.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lt) {
                if (lt.MainWindow != null) {
                    lt.MainWindow.WindowState = WindowState.Minimized;
                }
            }
            // Not awaited: RunRequest is async void, so Launch returns before the request
            // completes.
            RunRequest(rw);
        }
        /// <summary>
        /// Recursive: each follow-up request from a forwarding reply re-enters here with the new
        /// wrapper. The static host, token and status id stay as Launch set them.
        /// </summary>
        public static async void RunRequest(HTTPRequestWrapper req) {
            if (req == null || req.request == null) {
                return;
            }
            if (req.wait_ms.HasValue) {
                if (req.wait_ms.Value > 0) {
                    UpdateStatus(null, "Waiting " + req.wait_ms + "ms before making request...");
                    await Task.Delay(req.wait_ms.Value);
                }
            }
            UpdateStatus(null, "Attempting to make request");
            HTTPResponseRequest? response = await SendRequest(req.request);
            // With no callback, the app shuts down after the single call, whether it succeeded or
            // not.
            if (string.IsNullOrEmpty(req.response_url)) {
                if (response?.response != null) {
                    UpdateStatus(null, "Response received");
                }
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lt) {
                    lt.Shutdown();
                }
            } else {
                UpdateStatus(null, "Response received - attempting to forward it back");
                // Guards make sure a Response exists so that extra_fields can be attached before
                // forwarding.
                if (response == null) {
                    response = new HTTPResponseRequest();
                }
                if (response.response == null) {
                    response.response = new Response();
                }
                response.response.extra_fields = req.response_extra_fields;
                response.status_id = status_id;
                // Posts the serialised HTTPResponseRequest to the full response_url; a null token
                // is sent as an empty string.
                var result = await SSAPI.Generic_API_Call(Utils.JSONSerialise<HTTPResponseRequest>(response), req.response_url, null, req.response_token ?? "");
                // A null result stops here without shutting down, so the window stays open with
                // the error shown.
                if (result == null) {
                    UpdateStatus("error", "Unknown error - null returned from ZalreRix");
                    return;
                }
                UpdateStatus(null, "Response forwarded");
                // The reply is parsed twice: first as a plain APIResult to check success, then as
                // LivePaymentResult to look for a follow-up request.
                var apiResp = Utils.JSONDeserialise<SSAPI.APIResult>(result);
                // A reply that parses to null passes this check and moves on to the follow-up
                // lookup.
                if (apiResp != null && !apiResp.success) {
                    UpdateStatus("error", apiResp.error?.message ?? "Unknown error");
                    return;
                }
                var liveResp = Utils.JSONDeserialise<LivePaymentResult>(result);
                if (liveResp != null && liveResp.request != null) {
                    // Not awaited; this call ends and the next request carries on by itself.
                    RunRequest(liveResp.request);
                } else {
                    // With no follow-up request, the chain ends and the app shuts down.
                    if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lt) {
                        lt.Shutdown();
                    }
                }
            }
        }

        /// <summary>
        /// A null code shows the message on the view only. A non-null code (only "error" in the
        /// calls shown) also posts to api_url when both api_url and status_id are set. Every call
        /// shown leaves awaitResponse false.
        /// </summary>
        private static void UpdateStatus(string? code, string message, bool awaitResponse = false) {
            mainView?.UpdateStatus( message);
            if (code != null && api_url != null && status_id != null) {
                SSAPI.StatusUpdate.API_Update(new SSAPI.UpdateStatusUpdateRequest() { status = new SSAPI.StatusUpdate() { status_id = status_id.Value, code = code, text = message } }, api_url, api_token, awaitResponse);
            }
        }

        /// <summary>
        /// Shared for the life of the process and reused across chained requests.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
        public static async Task<HTTPResponseRequest?> SendRequest(Request request) {
            try {
                HttpRequestMessage? httpRequest;
                // POST and PUT carry the body as UTF-8 bytes; a null body is sent as empty
                // content.
                switch (request.method) {
                    case Request.method_POST:
                    case Request.method_PUT:
                        var content = new ByteArrayContent(Encoding.UTF8.GetBytes(request.body ?? ""));
                        httpRequest = new HttpRequestMessage(request.method == Request.method_POST ? HttpMethod.Post : HttpMethod.Put, request.url) { Content = content };
                        if (request.headers != null) {
                            foreach (KeyValue header in request.headers) {
                                // A Content-Type header with a null value falls back to
                                // application/json. If Parse throws on the value, the general
                                // catch below reports it.
                                if (!string.IsNullOrEmpty(header.key) && header.key.ToLower() == "content-type") {
                                    // try to set the value on the content msg headers
                                    content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(header.value ?? "application/json");
                                }
                            }
                        }
                        break;
                    default:
                        // DELETE and GET, and any other method string, carry no body; the filter
                        // below drops their Content-Type headers.
                        httpRequest = new HttpRequestMessage( request.method == Request.method_DELETE ? HttpMethod.Delete : HttpMethod.Get, request.url);
                        break;
                }
                if (request.headers != null) {
                    foreach (KeyValue header in request.headers) {
                        // Headers.Add throws for content-only headers other than Content-Type, and
                        // the general catch below handles that.
                        if (!string.IsNullOrEmpty(header.key) && header.key.ToLower() != "content-type") {
                            // try to set the header on the request - if content-type and we have a content, we will set that above in POST/PUT
                            httpRequest.Headers.Add(header.key ?? "", header.value);
                        }
                    }
                }
                // Non-success status codes do not throw here; they come back with success true and
                // their status_code.
                var response = await client.SendAsync(httpRequest);
                var responseBody = await response.Content.ReadAsStringAsync();
                var ret = new HTTPResponseRequest() {
                    response = new Response() {
                        success = true,
                        body = responseBody,
                        status_code = (int)response.StatusCode,
                        headers = new List<KeyValue>()
                    }
                };
                // Response headers and content headers are merged into one list.
                foreach (var header in response.Headers.Concat(response.Content.Headers)) {
                    ret.response.headers.Add(new KeyValue() {
                        key = header.Key,
                        value = string.Join(", ", header.Value) // Join multiple values if there are any
                    });
                }
                return ret;
            } catch (HttpRequestException ex) {
                // Only transport failures land here. A message containing "failed to respond" is
                // replaced with the text Timed Out.
                string errorMsg = ex.Message;
                if (!string.IsNullOrEmpty(errorMsg) && errorMsg.Contains("failed to respond")) {
                    errorMsg = "Timed Out";
                }
                // Reports on screen and remotely, then returns an error Response so RunRequest
                // still has something to forward to the callback.
                UpdateStatus("error", errorMsg);
                return new HTTPResponseRequest() {
                    response = new Response() {
                        success = false,
                        error = new SSAPI.Error() {
                            code = SSAPI.Error.Code_UnknownError,
                            message = errorMsg
                        }
                    }
                };
            } catch (Exception ex) {
                // Any other exception, such as a header parse failure, is reported and wrapped the
                // same way.
                UpdateStatus("error", ex.Message);
                return new HTTPResponseRequest() {
                    response = new Response() {
                        success = false,
                        error = new SSAPI.Error() {
                            code = SSAPI.Error.Code_UnknownError,
                            message = ex.Message
                        }
                    }
                };
            }
        }
    }
}
