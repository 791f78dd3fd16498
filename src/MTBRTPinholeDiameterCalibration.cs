/*
 * Supplies the pinhole diameter defaults and the version check for the base calibration store.
 * Defaults select or append the entry for a serial number and give it one linear list mapping 0 to
 * 0 and 460 to 460 µm, so values pass through unchanged. The base calls ConvertVersion after each
 * load and stores the file when it returns true.
 */
using System;
using System.Collections.Generic;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTPinholeDiameterCalibration : MTBRTCalibrationBase
    {
        private static readonly Version LatestVersion = new Version(1, 0, 1, 0);//Old Versions: 1.0.0.0

        protected override bool GenerateDefaultValues(string serialNumber)
        {
            string sn = string.Empty;
            if (serialNumber != null) sn = serialNumber;

            // Selects the matching entry or appends an empty one, so every following line writes
            // into that entry.
            GetCalibrationForSerialNumber(sn);
            CurrentCalibration.SerialNumber = sn;
            CurrentCalibration.CalibrationInformation = new MTBRTCalibrationInformation();
            CurrentCalibration.CalibrationInformation.StructureVersion = LatestVersion.ToString(4);

            MTBRTCalibrationListSimpleInOut calList = new MTBRTCalibrationListSimpleInOut();
            calList.InputUnit = "µm";
            calList.Interpolation = enumCalibrationIterpolationMode.Calibration_Interpolation_Linear;
            calList.Id = "PinholeDiameterMicrometer";
            calList.CalibrationDataList = new List<MTBRTCalibrationListSimpleInOutValue>();
            calList.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(0.0, 0.0));
            calList.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(460.0, 460.0));
            calList.RecalculateMinMax();

            CurrentCalibration.CalibrationList = new object[1];
            CurrentCalibration.CalibrationList[0] = calList;

            IsInitialized = true;

            return true;
        }

        protected override bool ConvertVersion()
        {
            if (!IsInitialized) return false;
            if (Calibrations.AvailableCalibrations == null) return false;
            Version current = new Version(CurrentCalibration.CalibrationInformation.StructureVersion);
            if (current >= LatestVersion) return false;

            bool ret = false;

            if (current == new Version(1, 0, 0, 0))
            {
                ret = Convert_1_0_0_0(CurrentCalibration, LatestVersion);
            }

            return ret;
        }

        private bool Convert_1_0_0_0(MTBRTCalibration calibrationData, Version newVersion)
        {
            return false;
        }
    }
}
