/*
 * Configures an LVDS device as the LSM variant that does not use CAN29, with no behaviour beyond
 * its constructor.
 */
using System.ComponentModel;
using System.CodeDom.Compiler;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.RT.Api;
using ZENLELIO.MTB.RT.Tool;
using ZENLELIO.MTB.RT.Actuators;

namespace ZENLELIO.MTB.MicControl
{
  /// <summary>
  /// Description of MTBRTCtrlDeviceLSM.
  /// </summary>
  public class MTBRTCtrlDeviceLSM : MTBRTCtrlLVDSDevice
  {
    public MTBRTCtrlDeviceLSM(MTBCtrlRoot root)
      : base(root)
    {
      // The CAN29 flag is cleared before the application name define is set.
      m_IsCan29 = false;
      m_ApplicationNameDefine = "LSM";
    }
  }
}
