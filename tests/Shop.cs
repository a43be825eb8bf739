using System.Text.RegularExpressions;
using Xunit;

namespace BarionPayment.Tests;

/// <summary>
/// What a shopper does in the host example and at the Barion stand-in's gateway page.
/// </summary>
public static class Shop
{
    public const string EBook = "1", Mug = "2";

    public static async Task AddToCartAsync(this Browser browser, params string[] products)
    {
        foreach (var product in products)
            await browser.PostAsync("/cart/add", ("productId", product), ("quantity", "1"));
    }

    /// <summary>Places the order at checkout; the answer is the post-process redirect to the plug-in.</summary>
    public static async Task<Browser> PlaceOrderAsync(this Browser browser, params string[] products)
    {
        await browser.AddToCartAsync(products.Length == 0 ? [EBook, Mug] : products);
        await browser.PostAsync("/checkout", ("billingAddressId", "1"), ("shippingOption", "Courier"),
            ("paymentMethod", "MelveVo.Barion"), ("placeorder", "1"));
        Assert.Contains("RedirectHandler", browser.Location);
        return browser;
    }

    /// <summary>Follows the redirects up to the gateway page; returns the Barion payment id.</summary>
    public static async Task<string> GoToGatewayAsync(this Browser browser)
    {
        while (browser.Location != null && !browser.Location.Contains("/Pay?Id="))
            await browser.GetAsync(browser.Location);
        Assert.Contains("/Pay?Id=", browser.Location);
        var paymentId = Regex.Match(browser.Location, "Id=([0-9a-f-]+)").Groups[1].Value;
        await browser.GetAsync(browser.Location);
        return paymentId;
    }

    /// <summary>Pays (or cancels) at the gateway page and comes back to the shop, following its redirects.</summary>
    public static async Task<Browser> AtGatewayAsync(this Browser browser, TestHost host, string paymentId, bool pay = true)
    {
        await browser.PostAsync($"{host.BarionUrl}/Pay/{(pay ? "Pay" : "Cancel")}", ("Id", paymentId));
        return await browser.FollowAsync();
    }

    public static string OrderId(this Browser browser) => Regex.Match(browser.Response.RequestMessage.RequestUri.AbsolutePath, @"/(\d+)$").Groups[1].Value;
}
