// Stand-in for the host types that an Office COM add-in implements (Extensibility's
// IDTExtensibility2 and Office's ribbon interfaces), for machines without Office. Only the members
// that the stand-in host calls, named and shaped as in Office's own interop.
using System;

namespace Extensibility
{
    public enum ext_ConnectMode
    {
        ext_cm_Startup
    }

    public enum ext_DisconnectMode
    {
        ext_dm_HostShutdown
    }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
    }
}

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}
