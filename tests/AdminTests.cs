/*
 * Tests of the plug-in's admin side through a started host and a signed-in admin browser. They
 * cover the configuration page's warnings, validation and saving, store-scope overrides, and the
 * debug log file's download and clearing. They also cover the licence server's refusals shown on
 * the page and on the system warnings page, and the blocking of checkout once the trial has ended.
 * Each test starts its own host, so settings changed in one test do not reach another.
 */
using MelveVo.Plugin.Payments.BarionPayment;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Xunit;

namespace BarionPayment.Tests;

/// <summary>
/// The configuration page, the debug log, the licence and trial, and the system warning.
/// </summary>
public class AdminTests
{
    private const string Configure = "/Admin/BarionPaymentSettings/Configure";

    /// <summary>
    /// The "save" field is the submit button the action selector requires. The three period fields
    /// are added after the caller's fields, so a caller that posts its own value for one of them
    /// wins: binding a single value takes the first one posted, as with PaymentWindowMinutes 99999
    /// below.
    /// </summary>
    private static Task<Browser> SaveAsync(Browser admin, params (string, string)[] fields)
        => admin.PostAsync(Configure, [.. fields, ("save", "save"), ("PaymentWindowMinutes", "30"), ("ReservationPeriodDays", "7"), ("DelayedCapturePeriodDays", "7")]);

    [Fact]
    public async Task The_page_opens_with_its_warnings_and_saves_the_settings_keeping_the_stored_key_when_its_box_is_empty()
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.AdminAsync();

        // On a fresh host the page warns about test mode, the callback URL and the empty Pixel ID.
        // The trial end shown is today plus TrialDays.
        await admin.GetAsync(Configure);
        Assert.Contains("Barion runs in test mode", admin.Body);
        Assert.Contains("The callback URL can&#x27;t be reached from the internet", admin.Body);
        Assert.Contains("The Barion Pixel ID is empty.", admin.Body);
        Assert.Equal("Unregistered", admin.Text("license-status"));
        Assert.Equal(host.Url + "/", admin.Text("store-url"));
        Assert.Equal(DateTime.UtcNow.AddDays(TestDataPlugin.TrialDays).ToString("yyyy-MM-dd"), admin.Text("trial-end"));

        // The unknown funding source "Nonsense" is dropped, leaving "BankCard". 99999 minutes is
        // cut down to PaymentWindowMaxMinutes. PaymentTypeId 1 is stored as Reservation. After the
        // save the key is shown only masked.
        await SaveAsync(admin, ("TestMode", "true"), ("PosKey", TestHost.PosKey), ("Payee", TestHost.Payee), ("PixelId", "BP-0123456789-01"),
            ("PaymentTypeId", "1"), ("SelectedFundingSources", "BankCard"), ("SelectedFundingSources", "Nonsense"), ("PaymentWindowMinutes", "99999"));
        Assert.Contains("The settings have been saved.", admin.Body);
        Assert.DoesNotContain("The Barion Pixel ID", admin.Body);
        Assert.Contains($"value=\"{TestHost.Payee}\"", admin.Body);
        Assert.Equal("d2…70", admin.Text("pos-key-masked"));
        var settings = await host.SettingsAsync<BarionPaymentSettings>();
        Assert.Equal((TestHost.PosKey, BarionPaymentType.Reservation, "BankCard", BarionDefaults.PaymentWindowMaxMinutes),
            (settings.PosKey, settings.PaymentType, settings.FundingSources, settings.PaymentWindowMinutes));

        // An empty POS key box keeps the stored key, as the last assertion checks. The bad payee,
        // the bad Pixel ID and the missing key each produce their own message.
        await SaveAsync(admin, ("PosKey", ""), ("Payee", "not an e-mail"), ("PixelId", "BP-1"));
        Assert.Contains("The payee is the e-mail address of the Barion wallet.", admin.Body);
        Assert.Contains("The Barion Pixel ID is malformed", admin.Body);
        Assert.Contains("The POS key and the payee are required.", admin.Body);
        Assert.Equal(TestHost.PosKey, (await host.SettingsAsync<BarionPaymentSettings>()).PosKey);

        await SaveAsync(admin, ("PosKey", "not-a-guid"), ("Payee", TestHost.Payee));
        Assert.Contains("The POS key is malformed", admin.Body);
    }

    [Fact]
    public async Task An_override_saved_in_a_store_scope_holds_for_that_store_only()
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.AdminAsync();
        await SaveAsync(admin, ("PosKey", TestHost.PosKey), ("Payee", TestHost.Payee));

        // Store scope 1 is chosen first. Only Payee is posted with its _OverrideForStore flag, so
        // only Payee gets a store value. The Description posted without a flag leaves both the
        // store and the all-store value unchanged.
        await admin.PostAsync("/Admin/StoreScope", ("storeId", "1"));
        await SaveAsync(admin, ("Payee", "store@example.com"), ("Payee_OverrideForStore", "true"), ("Description", "Store order {orderNumber}"));

        var (all, store) = await host.WithAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            return (await settingService.LoadSettingAsync<BarionPaymentSettings>(), await settingService.LoadSettingAsync<BarionPaymentSettings>(1));
        });
        Assert.Equal((TestHost.Payee, "store@example.com"), (all.Payee, store.Payee));
        Assert.Equal(all.Description, store.Description);
        Assert.NotEqual("Store order {orderNumber}", all.Description);
    }

    [Fact]
    public async Task With_debug_info_on_a_checkout_step_writes_the_log_which_downloads_and_then_clears()
    {
        await using var host = await TestHost.StartAsync();
        // The log is cleared first, so the download shows only what this checkout step wrote.
        await host.ConfigureAsync(s => s.showDebugInfo = true);
        var admin = await host.AdminAsync();
        await admin.GetAsync("/Admin/BarionPaymentSettings/ClearLogFile");

        var shopper = await host.ShopperAsync();
        await shopper.PlaceOrderAsync(Shop.EBook);
        await shopper.GoToGatewayAsync();

        await admin.GetAsync("/Admin/BarionPaymentSettings/GetLogFile");
        Assert.Equal("text/plain", admin.Response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("RedirectHandler started", admin.Body);

        // Both calls are followed because they redirect back to the page that shows their
        // notification. Once the log is cleared, a download gives the "No logfile" message instead
        // of a file.
        await (await admin.GetAsync("/Admin/BarionPaymentSettings/ClearLogFile")).FollowAsync();
        Assert.Contains("Successfully cleared!", admin.Body);
        await (await admin.GetAsync("/Admin/BarionPaymentSettings/GetLogFile")).FollowAsync();
        Assert.Contains("No logfile created yet!", admin.Body);
    }

    [Fact]
    public async Task The_licence_server_refuses_the_trial_extension_and_the_serial_and_the_warnings_page_shows_the_licence_message()
    {
        await using var host = await TestHost.StartAsync();
        var admin = await host.AdminAsync();

        // The test's licence server refuses every request. The refusal names the request,
        // extend-trial or check, and the status stays Unregistered. The system warnings page then
        // shows the licence message after the plug-in's system name.
        await (await admin.GetAsync("/Admin/BarionPaymentSettings/ExtendTrial")).FollowAsync();
        Assert.Contains("The licence server refused the request (extend-trial)", admin.Body);

        await SaveAsync(admin, ("SerialNumber", "SERIAL-1234"));
        Assert.Contains("The licence server refused the request (check)", admin.Body);
        Assert.Equal("Unregistered", admin.Text("license-status"));

        await admin.GetAsync("/Admin/SystemWarnings");
        Assert.Contains($"{PluginLog.SystemName}[hidden U5WT5Tq3daGcho_8:62036]Unregistered copy: the trial ends on", admin.Body);
    }

    [Fact]
    public async Task Once_the_trial_has_ended_the_shopper_sees_the_licence_message_instead_of_the_payment_and_no_order_is_placed()
    {
        await using var host = await TestHost.StartAsync();
        await host.ConfigureAsync(s => s.CreateOrderMode = CreateOrderMode.AfterPayment);
        var shopper = await host.ShopperAsync();
        await shopper.AddToCartAsync(Shop.EBook);
        await shopper.GetAsync("/checkout");
        Assert.Contains("id=\"barion-start\"", shopper.Body);

        // Moving the trial start TrialDays + 1 days back puts the trial's end in the past, so the
        // same checkout page loses the Barion start button.
        await host.WithAsync(services => services.GetRequiredService<ISettingService>()
            .SetSettingAsync(TestDataPlugin.TrialStartKey, DateTime.UtcNow.AddDays(-TestDataPlugin.TrialDays - 1)));

        await shopper.GetAsync("/checkout");
        Assert.Contains("The trial period of the Barion payment has ended", shopper.Body);
        Assert.DoesNotContain("id=\"barion-start\"", shopper.Body);

        // With BeforePayment mode an order would be placed before paying. The place-order post is
        // still refused with the licence message, and the order history has no order link.
        await host.ConfigureAsync(s => s.CreateOrderMode = CreateOrderMode.BeforePayment);
        await shopper.PostAsync("/checkout", ("billingAddressId", "1"), ("paymentMethod", "MelveVo.Barion"), ("placeorder", "1"));
        await shopper.FollowAsync();
        Assert.Contains("The trial period of the Barion payment has ended", shopper.Body);
        await shopper.GetAsync("/order/history");
        Assert.DoesNotContain("/orderdetails/", shopper.Body);
    }
}
