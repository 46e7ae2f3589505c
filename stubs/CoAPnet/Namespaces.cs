// Stand-in for the CoAPnet package (not served here), written from the program's callers
// (CoAP_Pdu.cs, WifiHelper.cs). The callers import CoAPnet and CoAPnet.Client but use nothing
// from them; a namespace only reaches a referencing project through a type declared in it.
namespace CoAPnet
{
    internal static class NamespaceMarker { }
}

namespace CoAPnet.Client
{
    internal static class NamespaceMarker { }
}
