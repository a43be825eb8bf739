using MelveVo.Plugin.Payments.BarionPayment.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Payments.BarionPayment.Data;

/// <summary>
/// The table names of the plug-in's entities (the ones the schema migration indexes)
/// </summary>
public class BarionNameCompatibility : INameCompatibility
{
    public Dictionary<Type, string> TableNames => new()
    {
        [typeof(BarionTransaction)] = "ZENDATRA_BarionTransaction",
        [typeof(BarionRefund)] = "ZENDATRA_BarionRefund"
    };

    public Dictionary<(Type, string), string> ColumnName => new();
}
