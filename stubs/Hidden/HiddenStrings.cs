// Stand-in of the plug-in's hidden string tables (_003Ca_003Ebro, StringDecoder): each call returns a
// marker naming the hidden entry, never its text; nothing here decodes anything.
public static class _003Ca_003Ebro
{
    private static string Marker(string table, int entry) => $"[hidden {table}:{entry}]";

    public static string _0024411(int entry) => Marker("0024411", entry);
    public static string _0024412(int entry) => Marker("0024412", entry);
    public static string _0024413(int entry) => Marker("0024413", entry);
    public static string _0024414(int entry) => Marker("0024414", entry);
    public static string _0024415(int entry) => Marker("0024415", entry);
}

namespace MelveVo.Plugin.Payments.BarionPayment
{
    public static class StringDecoder
    {
        public static string Decode(string value, int key) => $"[hidden {value}:{key}]";
    }
}
