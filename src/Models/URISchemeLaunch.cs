/*
 * Parses a custom-scheme launch URI and dispatches it. After the scheme, the path is split on '/'
 * into a company id, a kind, and then either a status id (http) or a provider and transaction id
 * (payment). ParseParams turns the query after '?' into a parameter dictionary, which is handed to
 * GenericHTTPRequest.Launch or ANZTerminal.Launch. Any malformed part makes ParseURI return
 * without doing anything.
 */
using System;
using System.Collections.Generic;

namespace ObvoDex.Models {
    class URISchemeLaunch {
        /// <summary>
        /// Public and mutable; both the prefix check and the prefixes rebuilt for ParseParams read
        /// it.
        /// </summary>
        public static string URIScheme = "ssconnect";

        public static void ParseURI(string uri, ObvoDex.ViewModels.MainViewModel mainView) {
            // The scheme check ignores case, but the rest of the URI keeps its original case.
            if (string.IsNullOrEmpty(uri) || !uri.ToLower().StartsWith(URIScheme + "://")) {
                return;
            }
            if (string.IsNullOrEmpty(uri)) {
                return;
            }
            var path = uri.Substring(URIScheme.Length + 3).Split('/');
            if (path.Length < 2 || !int.TryParse(path[0], out int companyID) || companyID < 1) {
                return;
            }
            switch (path[1]) {
                case "http":
                    if (path.Length < 3) {
                        return;
                    }
                    mainView.UpdateStatus("HTTP request detected");
                    if (path.Length < 3 || string.IsNullOrEmpty(path[2]) || path[2].IndexOf('?') < 0) {
                        return;
                    }
                    var statusAndQuery = path[2].Split('?');
                    // A status id of 0 passes this check; negative ids are rejected.
                    if (statusAndQuery.Length < 2 || !int.TryParse(statusAndQuery[0], out int statusID) || statusID < 0) {
                        return;
                    }
                    // The prefix is rebuilt from the parsed ids, so for the example above
                    // ParseParams sees only extraData=abc.
                    var httpPrms = ParseParams(uri, $"{URIScheme}://{companyID}/http/{statusID}?");
                    GenericHTTPRequest.Launch(companyID, statusID, httpPrms, mainView);
                    return;
                case "payment":
                    if (path.Length < 3) {
                        return;
                    }
                    // Only the anzwl provider is handled; other providers and unknown kinds return
                    // silently.
                    if (path[2] == "anzwl") {
                        mainView.UpdateStatus("ANZ Worldline request detected");
                        if (path.Length < 4 || string.IsNullOrEmpty(path[3]) || path[3].IndexOf('?') < 0) {
                            return;
                        }
                        var transactionAndQuery = path[3].Split('?');
                        // Transaction ids must be at least 1.
                        if (transactionAndQuery.Length < 2 || !int.TryParse(transactionAndQuery[0], out int transactionID) || transactionID < 1) {
                            return;
                        }
                        var paymentPrms = ParseParams(uri, $"{URIScheme}://{companyID}/payment/anzwl/{transactionID}?");
                        ANZTerminal.Launch(companyID, transactionID, paymentPrms, mainView);                        
                    }
                    return;
            }
        }

        /// <summary>
        /// Splits the text after pathSoFar on '&amp;', then each pair on '='. The first occurrence
        /// of a key wins, pairs without '=' are skipped, and values are URL-decoded while keys are
        /// not.
        /// </summary>
        private static Dictionary<string, string> ParseParams(string uri, string pathSoFar) {
            var prms = new Dictionary<string, string>();
            string[] pairs = uri.Substring(pathSoFar.Length).Split('&');
            if (pairs.Length < 1) {
                return prms;
            }
            foreach (var param in pairs) {
                if (!string.IsNullOrEmpty(param)) {
                    var kv = param.Split('=');
                    if (kv.Length >= 2 && !prms.ContainsKey(kv[0])) {
                        prms[kv[0]] = System.Web.HttpUtility.UrlDecode(kv[1]);
                    }
                }
            }
            return prms;
        }
    }
}
