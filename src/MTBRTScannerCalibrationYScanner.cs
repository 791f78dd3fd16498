using System;
using ZENLELIO.MTB.Api;
using CalibType = System.String;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Realtime calibration for y scanner.
    /// </summary>
    public class MTBRTScannerCalibrationYScanner : MTBRTScannerCalibrationXYScanner
    {
        /// <summary>
        /// Creates a new instance of <see cref="MTBRTScannerCalibrationYScanner"/>
        /// </summary>
        public MTBRTScannerCalibrationYScanner() : base()
        {
        }
    }

}
