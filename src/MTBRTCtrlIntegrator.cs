/*
 * Component whose constructor clears m_IsCan29 and turns off monitoring threads.
 */
namespace ZENLELIO.MTB.MicControl
{
  internal class MTBRTCtrlIntegrator : MTBCtrlComponent
  {
    #region Construction
    public MTBRTCtrlIntegrator (MTBCtrlDevice device) : base (device)
    {
      m_IsCan29 = false;
      m_UseMonitoringThreads = false;
    }
    #endregion
  }

}
