/*
 * Reads and writes decimals in Barion JSON using invariant-culture rules.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.BarionPayment.Helpers;

public class BarionDecimalConverter : JsonConverter<decimal>
{
    /// <summary>
    /// Keeps at most two decimals and drops trailing zeros: 12.50 gives 12.5, 100.00 gives 100 and
    /// 3.456 gives 3.46. WriteJson emits this unquoted as a raw number.
    /// </summary>
    public static string Format(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    public override void WriteJson(JsonWriter writer, decimal value, JsonSerializer serializer)
        => writer.WriteRawValue(Format(value));

    /// <summary>
    /// Numeric tokens convert directly. Strings are parsed by invariant rules. Unparsable strings
    /// and any other token read as 0.
    /// </summary>
    public override decimal ReadJson(JsonReader reader, Type objectType, decimal existingValue, bool hasExistingValue, JsonSerializer serializer)
        => reader.TokenType switch
        {
            JsonToken.Integer or JsonToken.Float => Convert.ToDecimal(reader.Value, CultureInfo.InvariantCulture),
            JsonToken.String => decimal.TryParse((string)reader.Value!, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? number : 0m,
            _ => 0m,
        };
}
