using System;
using System.Collections.Generic;
using Interop.RTWrapperLib;
using ZENLELIO.MTB.Api;
using CalibType = System.String;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Realtime calibration for x y scanner.
    /// </summary>
    public abstract class MTBRTScannerCalibrationXYScanner : MTBRTScannerCalibration
    {
        /// <summary>
        /// Creates a new instance of <see cref="MTBRTScannerCalibration"/>
        /// </summary>
        protected MTBRTScannerCalibrationXYScanner()
            : base()
        {
        }

        public override bool NeedSpeedCalibrationData()
        {
            return true;
        }

        /// <summary>
        /// Checks if synthesis calibration data is avaliable for the specified waveform.
        /// </summary>
        /// <param name="waveform">The waveform type.</param>
        /// <returns>
        /// <c>true</c> if the calibration data for the waveform is avaliable, otherwise <c>false</c>.
        /// </returns>
        public override bool NeedSyntheseCalibrationData(int waveform)
        {
            // The reflected bidirectional sawtooth needs synthesis data on every system. The two
            // flyback alternating waveforms need it only when the LSM application flag is set.
            if (waveform == (int)enumScanningWaveform.eScanningWaveform_Triangle)
            {
                return true;
            }

            if ((m_SystemApplications & MTBRTSystemApplications.Lsm) != 0)
            {
                if (waveform == (int)enumScanningWaveform.eScanningWaveform_DoubleFrequencySawTooth)
                {
                    return true;
                }

                if (waveform == (int)enumScanningWaveform.eScanningWaveform_SingleFrequencySawTooth)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if readback calibration data is avaliable for the specified waveform.
        /// </summary>
        /// <param name="waveform">The waveform type.</param>
        /// <returns>
        /// <c>true</c> if the calibration data for the waveform is avaliable, otherwise <c>false</c>.
        /// </returns>
        public override bool NeedReadbackCalibrationData(int waveform)
        {
            // Only the reflected bidirectional sawtooth needs readback calibration.
            if (waveform == (int)enumScanningWaveform.eScanningWaveform_Triangle)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if frequency response data is avaliable for the specified type.
        /// </summary>
        /// <param name="type">'ControlVoltageToMechanicPosition', 'ControlVoltageToReadbackVoltage' or 'MechanicPositionToReadbackVoltage'.</param>
        /// <returns>
        /// <c>true</c> if the calibration data for the frequency response type is available, otherwise <c>false</c>.
        /// </returns>
        public override bool NeedFrequencyResponseData(enumFrequencyReponseType type)
        {
            // Control-to-readback response data is always needed. Control-to-mechanic position is
            // needed only with the LSM flag set. Mechanic-to-readback is never requested here.
            if (type == enumFrequencyReponseType.eFrequencyReponseType_ControlVoltageToReadbackVoltage)
            {
                return true;
            }

            if ((m_SystemApplications & MTBRTSystemApplications.Lsm) != 0)
            {
                if (type == enumFrequencyReponseType.eFrequencyReponseType_ControlVoltageToMechanicPosition)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds two areas of operation per period, centred on phase 0.25 and 0.75, each 0.25 *
        /// DanpingFactorScan wide on both sides. With DanpingFactorScan = 0.8533…, the first area
        /// spans phase 0.0367 to 0.4633 and the second 0.5367 to 0.9633.
        /// </summary>
        internal override List<MTBRTCalibrationAreaOfOperation> DefaultAreasOfOperation(int waveform)
        {
            // Sets both the phase width and the amplitude reached at the area edges, so changing
            // it moves every point in all three waveform cases.
            double DanpingFactorScan = 0.8533333333333334;

            MTBRTCalibrationAreaOfOperation cao1 = new MTBRTCalibrationAreaOfOperation();
            MTBRTCalibrationAreaOfOperation cao2 = new MTBRTCalibrationAreaOfOperation();

            // Only these three waveforms fill the areas. Any other value returns two areas with no
            // points.
            switch (waveform)
            {
                case (int)(enumScanningWaveform.eScanningWaveform_Triangle):
                    {
                        cao1.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.25 * (1.0 - DanpingFactorScan), +DanpingFactorScan));
                        cao1.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.25 * (1.0 + DanpingFactorScan), -DanpingFactorScan));

                        // In the reflected sawtooth the second area runs from -D back up to +D,
                        // mirroring the first. So amplitude falls during the first half and rises
                        // during the second.
                        cao2.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.25 * (3.0 - DanpingFactorScan), -DanpingFactorScan));
                        cao2.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.25 * (3.0 + DanpingFactorScan), +DanpingFactorScan));
                    }
                    break;

                case (int)(enumScanningWaveform.eScanningWaveform_DoubleFrequencySawTooth):
                    {
                        cao1.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.25 * (1.0 - DanpingFactorScan), +DanpingFactorScan));
                        cao1.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.25 * (1.0 + DanpingFactorScan), -DanpingFactorScan));

                        cao2.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.25 * (3.0 - DanpingFactorScan), +DanpingFactorScan));
                        cao2.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.25 * (3.0 + DanpingFactorScan), -DanpingFactorScan));
                    }
                    break;

                case (int)(enumScanningWaveform.eScanningWaveform_SingleFrequencySawTooth):
                    {
                        // In flyback alternating II each half covers only half the range: the
                        // first goes from 0.5*(1+D)=0.927 down to 0.5*(1-D)=0.073, and the second
                        // goes from -0.073 down to -0.927.
                        cao1.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.25 * (1.0 - DanpingFactorScan), 0.5 * (1 + DanpingFactorScan)));
                        cao1.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.25 * (1.0 + DanpingFactorScan), 0.5 * (1 - DanpingFactorScan)));

                        cao2.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.25 * (3.0 - DanpingFactorScan), 0.5 * (-1 + DanpingFactorScan)));
                        cao2.AreaOfOperation.Add(new MTBRTCalibrationAreaOfOperationPoint(0.25 * (3.0 + DanpingFactorScan), 0.5 * (-1 - DanpingFactorScan)));
                    }
                    break;
            }

            return new List<MTBRTCalibrationAreaOfOperation>() { cao1, cao2 };
        }

        internal override double DefaultScannerSynthesePixelDelay()
        {
            return 2.5;
        }
    }
}
