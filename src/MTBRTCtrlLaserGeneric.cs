/*
 * Generic laser control that adds no behaviour to the LSM laser base.
 */
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTCtrlLaserGeneric : MTBRTCtrlLaserLSM, IMTBRTLaserGeneric
    {
        public MTBRTCtrlLaserGeneric(MTBCtrlDevice device)
            : base(device) { }
    }
}
