/*
 * Runs the built program with payment links against one replacement service shared by every test
 * in the class, and judges each run only by what that service received. Each test first creates a
 * pending status with its own id through Pending, then starts the program with a link for that id.
 * It then reads back the status updates, payments and logs the program sent, by parsing the
 * service's output lines. The close and cancel tests also watch the process exit, and the launch
 * test builds the view model in-process without a terminal.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using ObvoDex.ViewModels;
using Xunit;

namespace ObvoDex.Tests;

// Runs the program with a payment link, as the service launches it, on the display the tests run under.
public class CardPaymentTests : IClassFixture<Service>
{
    /// <summary>
    /// Static and bumped with Interlocked so that every test, on the shared service, gets a status
    /// id no other test used; the first one is 101.
    /// </summary>
    static int nextStatusId = 100;
    readonly Service service;

    public CardPaymentTests(Service service) => this.service = service;

    /// <summary>
    /// The service's update endpoint creates a status whose id is new, so this call makes the
    /// status with code pending and the given caller_code before the program reads it.
    /// </summary>
    int Pending(string callerCode)
    {
        int id = Interlocked.Increment(ref nextStatusId);
        service.Call("/v1/status/update", new { status = new { status_id = id, caller_code = callerCode, code = "pending" } });
        return id;
    }

    /// <summary>
    /// The amount is always 25.5 AUD and the terminal id 12345678; api_url and api_token default to
    /// the shared service and its token, and tests override them to make the program's calls fail.
    /// </summary>
    string Link(int statusId, string type, object? voidReference = null, int? linkedPaymentId = null, string? token = Service.Token, string? apiUrl = null) =>
        Support.Link($"payment/anzwl/{statusId}", new
        {
            transaction_id = 77, currency = "AUD", amount = 25.5, payment_type_id = 3, type, void_reference = voidReference,
            linked_payment_id = linkedPaymentId, api_url = apiUrl ?? service.Url, api_token = token, terminal_id = "12345678"
        });

    /// <summary>
    /// Every update the service logged for this id, oldest first, including the pending one this
    /// test sent itself.
    /// </summary>
    List<JsonNode> Updates(int statusId) =>
        service.Received("/v1/status/update").Select(u => u["status"]!).Where(s => (int)s["status_id"]! == statusId).ToList();

    // Updates sent without waiting may arrive out of order.
    JsonNode Update(int statusId, string code)
    {
        // Waits up to 5 seconds for the code, then takes the latest update that carries it.
        Support.Until(() => Updates(statusId).Any(u => (string?)u["code"] == code), 5);
        return Updates(statusId).Last(u => (string?)u["code"] == code);
    }

    static Process Start(string link) => Process.Start("dotnet", [Support.Built("src", "ObvoDex.dll"), link]);

    /// <summary>
    /// A "Present card" status text means the program is inside the stub terminal's pause, before
    /// it answers, which is when the cancel tests act.
    /// </summary>
    Process WaitingForTheCard(int statusId)
    {
        var program = Start(Link(statusId, "sale"));
        Support.Until(() => Updates(statusId).Any(u => (string?)u["text"] == "Present card"));
        return program;
    }

    /// <summary>
    /// Allows 30 seconds, longer than the terminal's pause plus the service calls.
    /// </summary>
    static void Closes(Process program) => Assert.True(program.WaitForExit(30000), "the program did not close");

    void Run(string link) => Closes(Start(link));

    /// <summary>
    /// Turns the extra_fields array of name and value pairs into a dictionary; a repeated name
    /// would make ToDictionary throw.
    /// </summary>
    static Dictionary<string, string> Fields(JsonNode payment) =>
        payment["extra_fields"]!.AsArray().ToDictionary(f => (string)f!["extra_field"]!, f => (string)f!["value"]!);

    [Theory]
    [InlineData("payment_sale", "sale", 25.5)]
    [InlineData("payment_refund", "refund", -25.5)]
    public void SaleOrRefundPostsThePaymentThenCompletes(string callerCode, string type, decimal amount)
    {
        // The link always carries 25.5, so the refund row expects the saved payment to carry
        // -25.5.
        int id = Pending(callerCode);
        Run(Link(id, type));

        var complete = Update(id, "complete");
        var saved = JsonNode.Parse((string)complete["extra_data"]!)!;
        // The shared service holds payments from other tests, so the payment is found through the
        // pos_id that the complete update saved in extra_data.
        var payment = service.Received("/v1/transaction/payment/add").Select(a => a["payments"]![0]!).Single(p => (string?)p["pos_id"] == (string?)saved["pos_id"]);
        var fields = Fields(payment);
        Assert.Equal("Ready.", (string)complete["text"]!);
        Assert.Equal((int)complete["item_id"]!, (int)saved["payment_id"]!);
        Assert.Equal(amount, (decimal)payment["amount"]!);
        Assert.Equal("AUD", fields["currency"]);
        Assert.Contains(type.ToUpper() + "\n25.50 AUD", fields["receipt_customer"]);
        Assert.All(new[] { "receipt_merchant", "reference_number", "card_number", "card_type", "void_reference", "auth_code" }, f => Assert.NotEmpty(fields[f]));
    }

    [Fact]
    public void VoidDeletesTheLinkedPaymentThenCompletes()
    {
        // Adds a payment straight to the service, so that the void has a real payment id to
        // delete.
        var added = service.Call("/v1/transaction/payment/add", new { transaction_id = 77, payments = new[] { new { amount = 25.5, pos_id = "x" } } });
        int paymentId = (int)added["payments"]![0]!["payment_id"]!;
        int id = Pending("payment_void");
        Run(Link(id, "void", "41", paymentId));

        Assert.Equal("Ready.", (string)Update(id, "complete")["text"]!);
        var deleted = service.Received("/v1/transaction/payment/delete").Last();
        Assert.Equal(paymentId, (int)deleted["payment_id"]!);
        // The delete request carries the voided payment with its amount negated.
        Assert.Equal(-25.5m, (decimal)deleted["payment"]!["amount"]!);
    }

    [Fact]
    public void BalanceLogsTheMerchantReceiptThenCompletes()
    {
        int id = Pending("balance");
        // The caller code "balance" decides the request here, even though the link's type is sale.
        Run(Link(id, "sale"));

        Assert.Equal("Ready.", (string)Update(id, "complete")["text"]!);
        var log = service.Received("/v1/activity_log/add").Last()["activity_log"]!;
        // 12345678 is the terminal_id put in every link.
        Assert.Equal(12345678, (int)log["item_id"]!);
        Assert.StartsWith("BALANCE", (string)log["extra_fields"]![0]!["value"]!);
    }

    [Theory]
    [InlineData("void", null, "Missing original transaction void reference")]
    [InlineData("gift", "41", "Invalid transaction type")]
    public void BadTransactionEndsInError(string type, string? voidReference, string error)
    {
        int id = Pending("payment_void");
        // Both rows use caller code payment_void: the first gives no void reference, and the
        // second gives a type the program does not know.
        Run(Link(id, type, voidReference, 1));

        Assert.Equal(error, (string)Update(id, "error")["text"]!);
    }

    [Fact]
    public void CancellationFromTheServiceStopsTheTerminal()
    {
        int id = Pending("payment_sale");
        // Counted first, so the last assertion shows that the cancelled payment added nothing.
        int payments = service.Received("/v1/transaction/payment/add").Count;
        var program = WaitingForTheCard(id);
        // The update only changes the fields it is given, so only caller_code turns to cancelled
        // while the program is waiting for the card.
        service.Call("/v1/status/update", new { status = new { status_id = id, caller_code = "cancelled" } });

        Closes(program);
        Assert.Equal(payments, service.Received("/v1/transaction/payment/add").Count);
    }

    [Fact]
    public void ClosingTheWindowCancelsThePayment()
    {
        int id = Pending("payment_sale");
        int payments = service.Received("/v1/transaction/payment/add").Count;
        var program = WaitingForTheCard(id);
        // Closes the window by process id and exact title through xdotool, which needs the X
        // display the tests run under.
        Process.Start("xdotool", ["search", "--pid", program.Id.ToString(), "--name", "^ObvoDex$", "windowclose"]).WaitForExit();

        Closes(program);
        Assert.Equal("Cancelled by operator", (string)Update(id, "cancelled")["text"]!);
        Assert.Equal(payments, service.Received("/v1/transaction/payment/add").Count);
    }

    [Theory]
    [InlineData("payment_sale", "wrong", false, "Could not contact ZalreRix, please try again later")]
    [InlineData("payment_sale", Service.Token, true, "Could not contact ZalreRix, please try again later")]
    [InlineData("cancelled", Service.Token, false, "Payment request cancelled in ZalreRix.")]
    public void LaunchStopsWhenTheServiceSaysNo(string callerCode, string token, bool unreachable, string message)
    {
        // The three rows make the service refuse the token with 401, point at a free port where
        // nothing listens, or give a status already marked cancelled.
        var view = new MainViewModel(Link(Pending(callerCode), "sale", token: token, apiUrl: unreachable ? $"http://127.0.0.1:{Support.FreePort()}" : null));

        Support.Until(() => view.Status == message);
    }
}
