/*
 * Configures the SR module component once in its constructor, on top of the base component: it is
 * not treated as CAN29, EXECUTE runs synchronously, and no monitoring threads are used.
 */
#region Using-Directives

using CZCANSRVLib;
using ZENLELIO.MTB;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Can29.Constants;
using ZENLELIO.MTB.CanApi;
using ZENLELIO.MTB.Stands;
using ZENLELIO.MTB.Stands.StandAlone.LSM;
using ZENLELIO.MTB.PluginServices;

#endregion // Using-Directives

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
	/// RT-Controlklasse, die das SR-Modul repräsentiert
	/// </summary>
	public class MTBRTCtrlSRModul : MTBCtrlComponent
	{
        public MTBRTCtrlSRModul(MTBCtrlDevice device)
            :base(device)
        {
            m_IsCan29 = false;

            m_AvailableCmdSetModes["EXECUTE"] = MTBCmdSetModes.Synchronous;

            m_UseMonitoringThreads = false;
        }
    }
}
