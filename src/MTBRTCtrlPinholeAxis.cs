using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Controlobject for this servo
	/// </summary>
	public class MTBRTCtrlPinholeAxis : MTBRTCtrlStandAloneServoLSM, IMTBRTPinholeAxis
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="device">Reference to the MTBapiobject which represents the according device.</param>
		public MTBRTCtrlPinholeAxis (MTBCtrlDevice device)
			:
			base(device)
		{
		}
	}
}
