// Stand-in for the card terminal's library (SIX TimApi), which cannot be had here: an in-process
// terminal that connects, logs in and answers a transaction or balance after a pause that stands
// for the cardholder. It holds only the types and members that ObvoDex calls.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SIX.TimApi.Constants;

namespace SIX.TimApi.Constants
{
    public enum ConnectionMode { Protocol }
    public enum Guides { Balance }
    public enum Recipient { Merchant, Cardholder }
    public enum EcrInfoType { Application }
    public enum ResultCode { TransactionCancelled }
    public enum TransactionType { Sale, Refund, Void }
}

namespace SIX.TimApi
{
    public class TerminalSettings
    {
        public ConnectionMode ConnectionMode { get; set; }
        public string? TerminalId { get; set; }
        public string? IntegratorId { get; set; }
        public List<Guides>? Guides { get; set; }
    }

    public class PrintOption
    {
        public Recipient Recipient { get; }
        public PrintOption(Recipient recipient) { Recipient = recipient; }
    }

    public class PrintOptionList
    {
        public PrintOption? Cardholder { get; set; }
        public PrintOption? Merchant { get; set; }
    }

    public class EcrInfo
    {
        public string? EcrInfoArchitecture { get; set; }
        public string? EcrInfoManufacturerName { get; set; }
        public string? EcrInfoName { get; set; }
        public EcrInfoType EcrInfoType { get; set; }
        public string? EcrInfoVers { get; set; }
    }

    public class NativeError
    {
        public string? Message { get; set; }
    }

    public class TimException : Exception
    {
        public ResultCode ResultCode { get; }
        public string? ErrorMessage { get; }
        public NativeError? NativeError { get; set; }
        public TimException(ResultCode resultCode, string message) : base(message) { ResultCode = resultCode; ErrorMessage = message; }
    }

    public class TerminalStatus
    {
        public List<string> DisplayContent { get; } = new();
    }

    public class Amount
    {
        public decimal Value { get; }
        public string? Currency { get; }
        public Amount(decimal value, string? currency) { Value = value; Currency = currency; }
    }

    public class TransactionData
    {
        public string? TransSeq { get; set; }
    }

    public class TransactionRequest
    {
        public Amount? Amount { get; set; }
        public TransactionData? TransactionData { get; set; }
    }

    public class PrintData
    {
        public string? CardholderReceipt { get; set; }
        public string? MerchantReceipt { get; set; }
    }

    public class TransactionInformation
    {
        public string? TransRef { get; set; }
        public string? TransSeq { get; set; }
        public string? AuthCode { get; set; }
    }

    public class CardData
    {
        public string? CardNumberPrintable { get; set; }
        public string? BrandName { get; set; }
    }

    public class TransactionResponse
    {
        public PrintData PrintData { get; set; } = new();
        public TransactionInformation TransactionInformation { get; set; } = new();
        public CardData? CardData { get; set; }
    }

    public class BalanceResponse
    {
        public PrintData PrintData { get; set; } = new();
    }

    public class Terminal : IDisposable
    {
        // How long the cardholder takes at the terminal.
        const int CardholderPauseMs = 3000;
        static int sequence;

        readonly TerminalSettings settings;
        readonly SynchronizationContext? context = SynchronizationContext.Current;
        bool connected;

        public string? PosId { get; set; }
        public PrintOptionList? PrintOptions { get; set; }
        public event EventHandler<TerminalStatus>? TerminalStatusChanged;
        public event EventHandler<TransactionCompletedEventArgs>? TransactionCompleted;
        public event EventHandler<BalanceCompletedEventArgs>? BalanceCompleted;

        public Terminal(TerminalSettings settings) { this.settings = settings; }

        public void AddEcrData(EcrInfo ecrInfo) { }
        /// <summary>
        /// In this stub Connect only sets a flag that lets events through and reaches no device,
        /// unlike the real library, which opens a connection to the payment terminal.
        /// </summary>
        public void Connect() { connected = true; }
        public void Login() { }
        public void Logout() { }
        public void Disconnect() { connected = false; }
        public void Dispose() { connected = false; }
        public static void TimApiDispose() { }

        public void TransactionAsync(TransactionType type, TransactionRequest request)
        {
            int seq = Interlocked.Increment(ref sequence);
            var amount = request.Amount ?? new Amount(0, null);
            var info = new TransactionInformation
            {
                TransRef = seq.ToString("D6"),
                TransSeq = type == TransactionType.Void ? request.TransactionData?.TransSeq : seq.ToString(),
                AuthCode = (100000 + seq).ToString()
            };
            string receipt = $"{type.ToString().ToUpper()}\n{amount.Value:0.00} {amount.Currency}\nREF {info.TransRef}\nAUTH {info.AuthCode}";
            var response = new TransactionResponse
            {
                PrintData = new PrintData { CardholderReceipt = receipt + "\nCARDHOLDER COPY", MerchantReceipt = receipt + "\nMERCHANT COPY" },
                TransactionInformation = info,
                CardData = type == TransactionType.Void ? null : new CardData { CardNumberPrintable = "XXXX XXXX XXXX " + (seq % 10000).ToString("D4"), BrandName = "VISA" }
            };
            // Every transaction here succeeds after the fixed pause and TimError is never set,
            // while the real terminal reports failures and cancellations through TimError.
            Present(() => TransactionCompleted?.Invoke(this, new TransactionCompletedEventArgs { TransactionResponse = response }));
        }

        public void BalanceAsync()
        {
            var response = new BalanceResponse { PrintData = new PrintData { MerchantReceipt = $"BALANCE\nTERMINAL {settings.TerminalId}\nTRANSACTIONS {sequence}" } };
            Present(() => BalanceCompleted?.Invoke(this, new BalanceCompletedEventArgs { BalanceResponse = response }));
        }

        async void Present(Action complete)
        {
            var status = new TerminalStatus();
            status.DisplayContent.Add("Present card");
            Raise(() => TerminalStatusChanged?.Invoke(this, status));
            await Task.Delay(CardholderPauseMs);
            Raise(complete);
        }

        // Events reach the caller on the context it created the terminal on, and none after Disconnect.
        void Raise(Action raise) => (context ?? new SynchronizationContext()).Post(_ => { if (connected) raise(); }, null);

        public class TransactionCompletedEventArgs : EventArgs
        {
            public TimException? TimError { get; set; }
            public TransactionResponse TransactionResponse { get; set; } = new();
        }

        public class BalanceCompletedEventArgs : EventArgs
        {
            public TimException? TimError { get; set; }
            public BalanceResponse BalanceResponse { get; set; } = new();
        }
    }
}
