/*
 * Runs one payment-terminal job from launch parameters. Launch parses the JSON extra data, checks
 * with the back-end status API that the request is still pending, and then starts either a balance
 * or a sale, refund or void on a TimApi Terminal. All state is held in static fields: the
 * terminal, the view model, the status id, the transaction type and the parsed extra data, so one
 * process handles one job at a time. The terminal reports results through event handlers, which
 * post the outcome to the back end, send a final status code, disconnect and shut the desktop
 * application down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ObvoDex.ViewModels;
using SIX.TimApi;
using SIX.TimApi.Constants;
using static ObvoDex.SSAPI;

// ANZ Model

namespace ObvoDex.Models
{
    class ANZTerminal
    {

        /// <summary>
        /// The live terminal object, where null means none exists; IsConnected and Shutdown go by
        /// this field alone. Connect sets it and Disconnect clears it, including after a failed
        /// connect.
        /// </summary>
        public static Terminal? terminal = null;
        /// <summary>
        /// Receives the status text shown in the window; it is set by Launch, and UpdateStatus
        /// skips the UI while it is null.
        /// </summary>
        public static MainViewModel? mainView = null;
        /// <summary>
        /// Sent to the terminal as the ECR application version when Connect registers the ECR info.
        /// </summary>
        private const string version = "1.0";
        /// <summary>
        /// The back-end status record id from Launch, used by every poll and status update so that
        /// all reports go to the same record.
        /// </summary>
        static private int StatusID = 0;
        /// <summary>
        /// Set in Transact and read again in onTransactionCompleted to sign the amount and to
        /// choose between payment delete and add, so it must be assigned before the terminal raises
        /// completion.
        /// </summary>
        static private TransactionType type = TransactionType.Sale;

        /// <summary>
        /// Starts as an empty instance so UpdateStatus can read api_url before Launch replaces it;
        /// while api_url is null, nothing is reported to the back end.
        /// </summary>
        static private ExtraData ED = new ExtraData();
        /// <summary>
        /// Once true, terminal display changes are no longer forwarded; it is set just before each
        /// final status so a late display event cannot replace "error", "cancelled" or "complete".
        /// Nothing resets it.
        /// </summary>
        static bool ignoreTerminalStatusUpdates = false;

        /// <summary>
        /// Shape of the JSON in the extraData launch parameter; amount stays positive here and is
        /// made negative only in the saved payment for refunds and voids.
        /// </summary>
        public class ExtraData
        {
            public int? transaction_id { get; set; }
            public string? currency { get; set; }
            public decimal amount { get; set; }
            public int? payment_type_id { get; set; }
            /// <summary>
            /// Any value other than these three makes Transact fail with "Invalid transaction
            /// type".
            /// </summary>
            public string? type { get; set; } // "sale/refund/void"
            /// <summary>
            /// The back-end payment removed when a void succeeds.
            /// </summary>
            public int? linked_payment_id { get; set; }
            /// <summary>
            /// The original transaction's terminal sequence number; a void requires it and sends it
            /// as TransSeq.
            /// </summary>
            public string? void_reference { get; set; }
            public string? api_url { get; set; }
            public string? api_token { get; set; }
            /// <summary>
            /// Passed to Connect as the terminal id, and parsed by onBalanceCompleted as the
            /// activity-log item id.
            /// </summary>
            public string? terminal_id { get; set; }

            /// <summary>
            /// Marks the parameterless constructor for System.Text.Json, so deserialisation fills
            /// the properties through their setters.
            /// </summary>
            [JsonConstructor]
            public ExtraData()
            {
            }
        }

        /// <summary>
        /// Entry point for a launch. It returns silently when extraData is missing or has no
        /// api_url or api_token, since without them no status can be reported. It then reads the
        /// status record, proceeds only for the four known caller codes, restores the window,
        /// starts a background poll for cancellation and hands over to Balance or Transact.
        /// </summary>
        public static async void Launch(int companyID, int statusID, Dictionary<string, string>? prms, MainViewModel mv)
        {
            if (prms == null || !prms.ContainsKey("extraData") || prms["extraData"] == null) return;
            mainView = mv;
            ExtraData? ed = Utils.JSONDeserialise<ExtraData>(prms["extraData"]);
            if (ed == null || ed.api_url == null || ed.api_token == null)
            {
                return;
            }
            StatusID = statusID;
            ED = ed;
            // A null code only updates the window; the back-end record is first written when
            // "received" is sent below.
            UpdateStatus(null, "Attempting to contact ZalreRix");
            // Fetches the status record for StatusID; its caller_code names the requested
            // operation and must still be one of the pending values.
            var r = await StatusUpdate.API_Get(new StatusUpdateRequest { status_id = StatusID }, ED.api_url, ED.api_token);
            if (r == null || !r.success || r.status == null)
            {
                UpdateStatus(null, "Could not contact ZalreRix, please try again later");
                return;
            }
            // Any other caller_code ends the job before the terminal is touched, for example a
            // request already marked "cancelled".
            if (r.status.caller_code != "payment_sale" && r.status.caller_code != "payment_refund" && r.status.caller_code != "payment_void" && r.status.caller_code != "balance")
            {
                // Unexpected status from SS, or it is no longer pending - cancel request
                UpdateStatus(null, "Payment request cancelled in ZalreRix.");
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
                return;
            }
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                if (desktop?.MainWindow != null)
                {
                    // Restores the window from minimised or maximised so the operator sees the
                    // terminal progress.
                    desktop.MainWindow.WindowState = WindowState.Normal;
                }
            }
            // Keep polling for a cancellation from ZalreRix
            Task.Run(async () =>
            {
                // Checks the status record once a second until caller_code turns "cancelled"; the
                // loop runs on a thread-pool thread, so the teardown is posted to the UI thread.
                while (true)
                {
                    var latest = await StatusUpdate.API_Get(new StatusUpdateRequest { status_id = StatusID }, ED.api_url, ED.api_token);
                    if (latest != null && latest.success && latest.status != null && latest.status.caller_code == "cancelled")
                    {
                        // Cancel in UI thread
                        Dispatcher.UIThread.Post(() =>
                        {
                            // Raised before Disconnect so that terminal display events fired
                            // during teardown cannot overwrite the cancellation message.
                            ignoreTerminalStatusUpdates = true;
                            UpdateStatus(null, "Payment request cancelled in ZalreRix.");
                            Disconnect();
                            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lt)
                            {
                                lt.Shutdown();
                            }
                        });
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);
                }
            });
            // The first status code the back end sees, marking the request as picked up by this
            // application.
            UpdateStatus("received", "Attempting to contact the terminal");
            // Balance and Transact both connect and log in themselves, then finish through their
            // own completion handlers.
            if (r.status.caller_code == "balance")
            {
                Balance(ed);
            }
            else
            {
                Transact(ed);
            }
        }

        /// <summary>
        /// Shows the message in the window and, when code is non-null and api_url is set, writes
        /// the code and message to the status record. awaitResponse is passed through to
        /// API_Update; every "error", "cancelled" and "complete" report made through here passes
        /// true.
        /// </summary>
        private static void UpdateStatus(string? code, string message, bool awaitResponse = false)
        {
            mainView?.UpdateStatus(message);
            if (code != null && ED.api_url != null)
            {
                StatusUpdate.API_Update(new UpdateStatusUpdateRequest { status = new StatusUpdate { status_id = StatusID, code = code, text = message } }, ED.api_url, ED.api_token, awaitResponse);
            }
        }

        /// <summary>
        /// Builds Protocol-mode settings for the given terminal id, creates the Terminal,
        /// subscribes the status, transaction and balance handlers, registers ECR info and
        /// connects. Any exception reports "error", disconnects and shuts the application down,
        /// leaving terminal null for the caller to check.
        /// </summary>
        public static void Connect(string TerminalID)
        {
            var settings = new TerminalSettings
            {
                ConnectionMode = ConnectionMode.Protocol,
                TerminalId = TerminalID
            };

            // Guides can be null on fresh settings, so the list is created before Balance is
            // added, and Balance is only added if it is not already listed.
            if (settings.Guides == null)
                settings.Guides = new List<Guides>();

            if (!settings.Guides.Contains(Guides.Balance))
                settings.Guides.Add(Guides.Balance);

            settings.IntegratorId = "YOUR_INTEGRATOR_ID";
            UpdateStatus("connecting", "Connecting to terminal...");
            terminal = new Terminal(settings)
            {
                PosId = "SSC",
                PrintOptions = new PrintOptionList
                {
                    Cardholder = new PrintOption(Recipient.Cardholder),
                    Merchant = new PrintOption(Recipient.Merchant)
                }
            };
            // The handlers are attached before Connect so that events raised while connecting are
            // not missed.
            terminal.TerminalStatusChanged += onTerminalStatusChanged;
            terminal.TransactionCompleted += onTransactionCompleted;
            terminal.BalanceCompleted += onBalanceCompleted;
            terminal.AddEcrData(new EcrInfo
            {
                EcrInfoArchitecture = "Desktop",
                EcrInfoManufacturerName = "ZalreRix",
                EcrInfoName = "ObvoDex",
                EcrInfoType = EcrInfoType.Application,
                EcrInfoVers = version
            });
            try
            {
                terminal.Connect();
            }
            catch (TimException ex)
            {
                ignoreTerminalStatusUpdates = true;
                // Uses the TimApi ErrorMessage, or falls back to the exception Message when
                // ErrorMessage is empty.
                UpdateStatus("error", String.IsNullOrEmpty(ex.ErrorMessage) ? ex.Message : ex.ErrorMessage, true);
                Disconnect();
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
                return;
            }
            catch (Exception e)
            {
                ignoreTerminalStatusUpdates = true;
                UpdateStatus("error", "Error connecting to terminal: " + e.Message, true);
                Disconnect();
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
                return;
            }
            // Window only; the back end last received "connecting".
            mainView?.UpdateStatus("Terminal connected successfully.");
        }

        /// <summary>
        /// Tears down in order: logout, disconnect, dispose, and then the library-wide
        /// TimApiDispose. Each step has its own try so that a failure does not skip the later
        /// steps, and terminal is null afterwards in every case. With no terminal, only
        /// TimApiDispose runs.
        /// </summary>
        public static void Disconnect()
        {
            try
            {
                terminal?.Logout();
            }
            catch { }
            try
            {
                terminal?.Disconnect();
            }
            catch { }
            try
            {
                terminal?.Dispose();
            }
            catch { }
            try
            {
                Terminal.TimApiDispose();
            }
            catch { }
            terminal = null;
        }

        /// <summary>
        /// Only tells whether a Terminal object exists, not whether its link is up.
        /// </summary>
        public static bool IsConnected()
        {
            return terminal != null;
        }

        /// <summary>
        /// Records whether a terminal existed before Disconnect clears it; the back end is told
        /// "cancelled" only in that case, because a job was then in progress.
        /// </summary>
        public static void Shutdown()
        {
            bool waitingOnTerminal = true;
            if (terminal == null) waitingOnTerminal = false;
            Disconnect();
            if (waitingOnTerminal)
            {
                ignoreTerminalStatusUpdates = true;
                // User is waiting on payment - message that it has been cancelled
                UpdateStatus("cancelled", "Cancelled by operator", true);
            }
        }

        /// <summary>
        /// Connects on first use, logs in, builds a TransactionRequest from ed and starts an
        /// asynchronous transaction whose result arrives in onTransactionCompleted. Each failure
        /// path sets the ignore flag, reports "error", disconnects and shuts down. It returns with
        /// no report when terminal_id is null.
        /// </summary>
        public static void Transact(ExtraData ed)
        {
            if (ed.terminal_id == null) return;
            if (terminal == null)
            {
                Connect(ed.terminal_id);
            }
            // A failed Connect has already reported, shut down and left terminal null, so nothing
            // more is done.
            if (terminal == null) return;
            try
            {
                UpdateStatus("terminal_status", "Logging in to terminal...");
                terminal.Login();
            }
            catch (TimException timEx)
            {
                ignoreTerminalStatusUpdates = true;
                // Appends the native error message after a space when it is present and non-empty.
                UpdateStatus("error", timEx.Message + (timEx.NativeError != null && !String.IsNullOrEmpty(timEx.NativeError.Message) ? " " + timEx.NativeError.Message : ""), true);
                Disconnect();
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
                return;
            }
            catch (Exception e)
            {
                ignoreTerminalStatusUpdates = true;
                UpdateStatus("error", "Error: " + e.Message, true);
                Disconnect();
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
                return;
            }
            UpdateStatus("terminal_status", "Starting transaction...");
            try
            {
                TransactionRequest transactionRequest = new();
                // The terminal gets the amount exactly as given, which is positive; only the
                // payment saved to the back end is negated.
                transactionRequest.Amount = new Amount(ed.amount, ed.currency);

                if (ed.type == "sale")
                {
                    type = TransactionType.Sale;
                }
                else if (ed.type == "refund")
                {
                    type = TransactionType.Refund;
                }
                else if (ed.type == "void")
                {
                    // A void needs the sequence number of the original transaction, which
                    // onTransactionCompleted saves as the void_reference extra field after a sale
                    // or refund.
                    if (String.IsNullOrEmpty(ed.void_reference))
                    {
                        ignoreTerminalStatusUpdates = true;
                        UpdateStatus("error", "Missing original transaction void reference", true);
                        Disconnect();
                        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                        {
                            lifetime.Shutdown();
                        }
                        return;
                    }
                    type = TransactionType.Void;
                    transactionRequest.TransactionData = new TransactionData();
                    transactionRequest.TransactionData.TransSeq = ed.void_reference;
                }
                else
                {
                    ignoreTerminalStatusUpdates = true;
                    UpdateStatus("error", "Invalid transaction type", true);
                    Disconnect();
                    if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                    {
                        lifetime.Shutdown();
                    }
                    return;
                }

                // Starting the transaction returns at once: errors raised while starting fall to
                // the catch below, and later failures arrive as TimError in
                // onTransactionCompleted.
                terminal.TransactionAsync(type, transactionRequest);
            }
            catch (Exception e)
            {
                ignoreTerminalStatusUpdates = true;
                UpdateStatus("error", "Error: " + e.Message, true);
                Disconnect();
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
            }
        }

        private static void onTerminalStatusChanged(object sender, TerminalStatus trmStatus)
        {
            if (ignoreTerminalStatusUpdates) return;
            // Joins the display lines with newlines, so ["Insert card", "AUD 10.00"] becomes
            // "Insert card\nAUD 10.00".
            UpdateStatus("terminal_status", String.Join("\n", trmStatus.DisplayContent));
        }

        /// <summary>
        /// On TimError it reports "cancelled" for TransactionCancelled, or "error" otherwise, and
        /// shuts down. On success it builds a Payment tagged with a new GUID pos_id. A void posts a
        /// delete of linked_payment_id; otherwise card and reference fields are added and the
        /// payment is posted. Back-end failures disconnect without shutting down; success sends
        /// "complete", disconnects and shuts down.
        /// </summary>
        private static async void onTransactionCompleted(object sender, Terminal.TransactionCompletedEventArgs transactionCompletedEventArgs)
        {
            if (transactionCompletedEventArgs.TimError != null)
            {
                if (transactionCompletedEventArgs.TimError.ResultCode == ResultCode.TransactionCancelled)
                {
                    ignoreTerminalStatusUpdates = true;
                    UpdateStatus("cancelled", "User cancelled", true);
                }
                else
                {
                    ignoreTerminalStatusUpdates = true;
                    UpdateStatus("error", transactionCompletedEventArgs.TimError.Message, true);
                }
                Disconnect();
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
                return;
            }
            // The terminal part is finished, so the display text is frozen from here on.
            ignoreTerminalStatusUpdates = true;
            UpdateStatus(null, "Sending payment data to ZalreRix");
            // A unique marker used to find this payment in the list that the add call returns.
            var posId = Guid.NewGuid().ToString();
            // Refunds and voids are stored with a negative amount, so ED.amount 25.00 is saved as
            // -25.00 while a sale stays 25.00. Status is always APPROVED because failed results
            // returned above.
            Payment p = new Payment
            {
                payment_type_id = ED.payment_type_id,
                amount = type == TransactionType.Void || type == TransactionType.Refund ? -ED.amount : ED.amount, // amount
                                                                                // credit_card - it is undecideable what this should be so logging it in extra_fields instead
                gateway = "worldline",
                pos_id = posId,
                extra_fields = new List<ExtraField> { // extra fields
                    new ExtraField("currency", ED.currency ?? "AUD"),
                    new ExtraField("status", "APPROVED"),
                    new ExtraField("receipt_customer", transactionCompletedEventArgs.TransactionResponse.PrintData?.CardholderReceipt),
                    new ExtraField("receipt_merchant", transactionCompletedEventArgs.TransactionResponse.PrintData?.MerchantReceipt),
                    new ExtraField("reference_number", transactionCompletedEventArgs.TransactionResponse.TransactionInformation?.TransRef),
                }
            };
            // Holds a reference to p, so the extra fields added to p below are included when
            // apiRequest is serialised.
            AddPaymentRequest apiRequest = new AddPaymentRequest
            {
                transaction_id = ED.transaction_id,
                payments = new List<Payment> { p }
            };
            string? transactionResult = null;
            Error? transactionErr = null;
            if (type == TransactionType.Void)
            {
                // The void removes the linked payment and sends p, with its negative amount and
                // receipts, as the payment data.
                DeletePaymentRequest deletePaymentRequest = new()
                {
                    payment_id = ED.linked_payment_id,
                    payment = p
                };
                (transactionResult, transactionErr) = await SSAPI.CallAPIAsync(ED.api_url ?? "", "/v1/transaction/payment/delete", ED.api_token ?? "", HttpMethod.Post, Utils.JSONSerialise(deletePaymentRequest));
            }
            else
            {
                if (p.extra_fields != null)
                {
                    if (transactionCompletedEventArgs?.TransactionResponse?.CardData != null)
                    {
                        // Only in a transaction, not a void
                        p.extra_fields.Add(new ExtraField("card_number", transactionCompletedEventArgs.TransactionResponse.CardData.CardNumberPrintable));
                        p.extra_fields.Add(new ExtraField("card_type", transactionCompletedEventArgs.TransactionResponse.CardData.BrandName));
                    }
                    if (transactionCompletedEventArgs?.TransactionResponse?.TransactionInformation != null)
                    {
                        // Add void reference
                        p.extra_fields.Add(new ExtraField("void_reference", transactionCompletedEventArgs.TransactionResponse.TransactionInformation.TransSeq));
                        if (transactionCompletedEventArgs.TransactionResponse.TransactionInformation.AuthCode != null)
                        {
                            p.extra_fields.Add(new ExtraField("auth_code", transactionCompletedEventArgs.TransactionResponse.TransactionInformation.AuthCode));
                        }
                    }
                }
                (transactionResult, transactionErr) = await SSAPI.CallAPIAsync(ED.api_url ?? "", "/v1/transaction/payment/add", ED.api_token ?? "", HttpMethod.Post, Utils.JSONSerialise(apiRequest));
            }
            // A call failure is reported and the terminal is disconnected, but this path does not
            // shut the application down.
            if (transactionErr != null)
            {
                UpdateStatus("error", transactionErr.message ?? "Unknown error", true);
                Disconnect();
                return;
            }
            if (transactionResult == null)
            {
                UpdateStatus("error", "Could not save payment to ZalreRix", true);
                Disconnect();
                return;
            }
            // Check response is valid, follow path to payment
            if (type == TransactionType.Void)
            {
                // void - just check for success
                APIResult? resp = Utils.JSONDeserialise<APIResult>(transactionResult);
                if (resp == null || !resp.success)
                {
                    UpdateStatus("error", "Error saving payment to ZalreRix - invalid response returned", true);
                    Disconnect();
                    return;
                }
                // Finish everything up
                UpdateStatus("complete", "Ready.", true);
            }
            else
            {
                // pay - re-deserialise to get the payment ID to put in the activity log
                AddPaymentResponse? resp = Utils.JSONDeserialise<AddPaymentResponse>(transactionResult);
                if (resp == null || resp.payments == null)
                {
                    UpdateStatus("error", "Error saving payment to ZalreRix - invalid response returned", true);
                    Disconnect();
                    return;
                }
                // Get the payment back - next bit (logging refunds) requires knowledge of payment_id
                Payment? addedPayment = resp.payments.FirstOrDefault(p => p.pos_id == posId);
                if (addedPayment == null)
                {
                    UpdateStatus("error", "Error saving payment to ZalreRix - payment not added", true);
                    Disconnect();
                    return;
                }
                // Finish everything up
                UpdateStatus(null, "Ready.");
                // Once the above is confirmed, update the activity log
                string paymentJSON = Utils.JSONSerialise(addedPayment);
                // The final report links the status record to the saved payment through item_id
                // and carries the payment as extra_data.
                StatusUpdate.API_Update(new UpdateStatusUpdateRequest { status = new StatusUpdate { status_id = StatusID, code = "complete", text = "Ready.", item_id = addedPayment.payment_id, extra_data = paymentJSON } }, ED.api_url, ED.api_token, true);

            }
            Disconnect();
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lt)
            {
                lt.Shutdown();
            }
        }

        /// <summary>
        /// On TimError it reports "error" and shuts down. Otherwise it writes an activity-log entry
        /// with the merchant receipt, sends "complete", disconnects and shuts down. A failed log
        /// call reports "error" and disconnects without shutting down.
        /// </summary>
        private static async void onBalanceCompleted(object sender, Terminal.BalanceCompletedEventArgs balanceCompletedEventArgs)
        {
            if (balanceCompletedEventArgs.TimError != null)
            {
                ignoreTerminalStatusUpdates = true;
                UpdateStatus("error", balanceCompletedEventArgs.TimError.Message, true);
                Disconnect();
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
                return;
            }
            ignoreTerminalStatusUpdates = true;
            // Add to the activity log for the terminal - we use a special type of terminal called "third_party"
            UpdateStatus(null, "Sending balance data to ZalreRix");
            int iid;
            // Turns terminal_id into the item id: "123" gives 123, while a non-numeric id or "0"
            // gives 0, which is sent as a null item_id.
            if (!Int32.TryParse(ED.terminal_id, out iid))
            {
                iid = 0;
            }
            AddActivityLogRequest apiRequest = new AddActivityLogRequest
            {
                activity_log = new ActivityLog
                {
                    // activity_id - leave empty to create a new record
                    activity_type = "update",
                    description = "Balance Terminal " + ED.terminal_id,
                    item_type = "third_party",
                    item_sub_type = "worldline",
                    item_id = iid != 0 ? iid : default(int?),
                    extra_fields = new List<ExtraField>{ // extra fields
                        new ExtraField("receipt", balanceCompletedEventArgs.BalanceResponse.PrintData?.MerchantReceipt)
                }
                }
            };
            // Only the error matters here; the response body is discarded.
            var (_, logErr) = await SSAPI.CallAPIAsync(ED.api_url ?? "", "/v1/activity_log/add", ED.api_token ?? "", HttpMethod.Post, Utils.JSONSerialise(apiRequest));
            if (logErr != null)
            {
                UpdateStatus("error", logErr.message ?? "Unknown error", true);
                Disconnect();
                return;
            }
            UpdateStatus("complete", "Ready.", true);
            Disconnect();
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lt)
            {
                lt.Shutdown();
            }
        }

        /// <summary>
        /// Follows the same connect and login sequence as Transact, then starts BalanceAsync; the
        /// result arrives in onBalanceCompleted. It returns with no report when terminal_id is
        /// null.
        /// </summary>
        public static void Balance(ExtraData ed)
        {
            if (ed.terminal_id == null) return;
            if (terminal == null)
            {
                Connect(ed.terminal_id);
            }
            if (terminal == null) return;
            try
            {
                UpdateStatus("terminal_status", "Logging in to terminal...");
                terminal.Login();
            }
            catch (TimException timEx)
            {
                ignoreTerminalStatusUpdates = true;
                UpdateStatus("error", timEx.Message + (timEx.NativeError != null && !String.IsNullOrEmpty(timEx.NativeError.Message) ? " " + timEx.NativeError.Message : ""), true);
                Disconnect();
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
                return;
            }
            catch (Exception e)
            {
                ignoreTerminalStatusUpdates = true;
                UpdateStatus("error", "Error: " + e.Message, true);
                Disconnect();
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
                return;
            }
            UpdateStatus("terminal_status", "Starting balance...");
            try
            {
                terminal.BalanceAsync();
            }
            catch (Exception e)
            {
                ignoreTerminalStatusUpdates = true;
                UpdateStatus("error", "Error: " + e.Message, true);
                Disconnect();
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown();
                }
            }
        }

    }
}
