/*
 * Gives the z piezo calibration its default areas of operation. There are two areas of two points
 * each: the first runs from (0.0, 1.0) to (0.5, -1.0), and the second runs from (0.5, -1.0) back
 * to (1.0, 1.0), so the two areas meet at 0.5.
 */
using System;
using System.Collections.Generic;
using ZENLELIO.MTB.Api;
using CalibType = System.String;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Realtime calibration for scanner.
    /// </summary>
    public class MTBRTScannerCalibrationZPiezo : MTBRTScannerCalibration
    {
        public MTBRTScannerCalibrationZPiezo()
            : base()
        {
        }

        /// <summary>
        /// waveform is never read, so every waveform gets the same two areas.
        /// </summary>
        internal override List<MTBRTCalibrationAreaOfOperation> DefaultAreasOfOperation(int waveform)
        {
            MTBRTCalibrationAreaOfOperation cao1 = new MTBRTCalibrationAreaOfOperation();
            cao1.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.0, 1.0));
            cao1.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.5, -1.0));

            MTBRTCalibrationAreaOfOperation cao2 = new MTBRTCalibrationAreaOfOperation();
            cao2.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.5, -1.0));
            cao2.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(1.0, 1.0));

            return new List<MTBRTCalibrationAreaOfOperation>() { cao1, cao2 };
        }
    }
}
