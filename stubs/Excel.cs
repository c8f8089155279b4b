// Stand-in for Excel's interop types (Microsoft.Office.Interop.Excel): the two RTD interfaces
// that Excel, the host program, uses to drive an RTD server. Excel itself is not rebuilt here.
using System;

namespace Microsoft.Office.Interop.Excel
{
    /**
     * @interface IRtdServer
     * 
     * What Excel calls on an RTD server.
     */
    public interface IRtdServer
    {
        int ServerStart(IRTDUpdateEvent CallbackObject);
        object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues);
        Array RefreshData(ref int TopicCount);
        void DisconnectData(int TopicID);
        int Heartbeat();
        void ServerTerminate();
    }

    /**
     * @interface IRTDUpdateEvent
     * 
     * Excel's callback: tells Excel that new values wait in RefreshData.
     */
    public interface IRTDUpdateEvent
    {
        void UpdateNotify();
    }
}
