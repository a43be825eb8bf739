/*
 * Immutable POS key, payee and mode; TestMode picks the test or live API and gateway base URLs.
 */
namespace MelveVo.Plugin.Payments.BarionPayment.Domain;

public record BarionCredentials(string PosKey, string Payee, bool TestMode)
{
    public string ApiBaseUrl => TestMode ? BarionDefaults.TestApiUrl : BarionDefaults.LiveApiUrl;

    public string GatewayBaseUrl => TestMode ? BarionDefaults.TestGatewayUrl : BarionDefaults.LiveGatewayUrl;
}
