using System;
using ZENLELIO.MTB.Api;
using CalibType = System.String;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Realtime calibration for x scanner.
    /// </summary>
    public class MTBRTScannerCalibrationXScanner : MTBRTScannerCalibrationXYScanner
    {
        /// <summary>
        /// Creates a new instance of <see cref="MTBRTScannerCalibrationXScanner"/>
        /// </summary>
        public MTBRTScannerCalibrationXScanner() : base()
        {
        }
    }

}
