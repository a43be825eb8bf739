namespace MelveVo.Plugin.Payments.BarionPayment.Domain;

/// <param name="ok">true -&gt; a Barion-nak HTTP 200-at adunk (lezártuk az eseményt), false -&gt; hibát jelzünk,
/// és a Barion addig ismétli a callback-et, amíg nem kapunk 200-at.</param>
/// <param name="message">Diagnosztikai szöveg (naplóba kerül).</param>
public class BarionCallbackResult(bool ok, string message)
{
    public bool Ok { get; } = ok;
    public string Message { get; } = message;

    public static BarionCallbackResult Success(string message) => new(true, message);
    public static BarionCallbackResult Retry(string message) => new(false, message);
}
