/*
 * Main beam splitter that adds nothing to its filter changer base class.
 */
using log4net;
using ZENLELIO.MTB.Api;
namespace ZENLELIO.MTB.MicControl
{
  public class MTBRTCtrlMainBeamSplitter : MTBRTCtrlCan29StandAloneFilterChangerLSM
  {
    public MTBRTCtrlMainBeamSplitter(MTBCtrlDevice device) : base(device)
    {
    }

   }
}
