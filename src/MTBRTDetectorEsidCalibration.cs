using System;
using System.Collections.Generic;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Detector-specific calibration built on the base calibration class; it supplies default
    /// values and version conversion through the overridden hooks and adds typed access to the null
    /// offsets.
    /// </summary>
    public class MTBRTDetectorEsidCalibration : MTBRTDetectorCalibration
    {
        // History:
        // 1.0.0.0 -> 1.0.1.0 : Added NullOffset, GainCorrection, FcsVoltage and PhotonCountingVoltage
        // 1.0.1.0 -> 1.0.2.0 : Added Gamma and BFactor
        // 1.0.2.0 -> 1.0.3.0 : Added NullOffset on gain level

        //-------------------------------
        // internal data section
        //-------------------------------
        private static readonly Version LatestVersion = new Version(1, 0, 3, 0);
        private const int GainLevels = 4;
        
        /// <summary>
        /// General method to generate default values.
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        protected override bool GenerateDefaultValues(string serialNumber)
        {
            // Check serial number
            string sn = string.Empty;
            // A null serial number is replaced by the empty string, so neither the lookup nor the
            // stored SerialNumber ever receives null.
            if (serialNumber != null) sn = serialNumber;

            // Load current calibration for the serial number
            GetCalibrationForSerialNumber(sn);
            
            // Always set the serial number for the current calibration
            // object.
            CurrentCalibration.SerialNumber = sn;

            // Initialize calibration information...
            CurrentCalibration.CalibrationInformation = new MTBRTCalibrationInformation();
            CurrentCalibration.CalibrationInformation.StructureVersion = LatestVersion.ToString(4);

            // Create single values ...
            MTBRTCalibrationListUniqueData uniqueObject = new MTBRTCalibrationListUniqueData();
            uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "NullOffset_0", Value = "3700" });
            uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "NullOffset_1", Value = "3700" });
            uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "NullOffset_2", Value = "3700" });
            uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "NullOffset_3", Value = "3700" });
            uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "GainCorrection", Value = "0.85" });
            uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Gamma", Value = "7.3" });
            uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "BFactor", Value = "8.6E-27" });
            uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "FcsVoltage", Value = "900" });
            uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "PhotonCountingVoltage", Value = "900" });

            // The second slot is the gain table, with linear interpolation and no input unit.
            MTBRTCalibrationListSimpleInOut gainCalibrationObject = new MTBRTCalibrationListSimpleInOut();
            gainCalibrationObject.InputUnit = "";
            gainCalibrationObject.Interpolation = enumCalibrationIterpolationMode.Calibration_Interpolation_Linear;
            gainCalibrationObject.Id = "GainCalibration";

            gainCalibrationObject.CalibrationDataList = new List<MTBRTCalibrationListSimpleInOutValue>();
            // RecalculateMinMax is called only after the point list exists, and the list is still
            // empty at that point.
            gainCalibrationObject.RecalculateMinMax();

            // Slot order is the key/value store at index 0 and the gain table at index 1. The
            // accessors locate the store by type, not by index, so the order only decides which
            // store is found first.
            CurrentCalibration.CalibrationList = new object[2];
            CurrentCalibration.CalibrationList[0] = uniqueObject;
            CurrentCalibration.CalibrationList[1] = gainCalibrationObject;

            // Set "Initialized.
            IsInitialized = true;

            // leave
            return true;
        }

        /// <summary>
        /// Gets the value that is used as an offset for a specific gain level 
        /// </summary>
        /// <param name="gainIndex"></param>
        /// <returns></returns>
        public double GetNullOffset(int gainIndex)
        {
            // Without an initialized calibration there is nothing to read, so 0 serves as the
            // fallback result; callers cannot tell it apart from a stored offset of 0.
            if (this.IsInitialized == false)
                return 0;
            if (this.Calibrations.AvailableCalibrations == null)
                return 0;
            
            // Scans for the first entry that is a key/value store; entries of other types, such as
            // the gain table, give null from the as-cast and are skipped.
            for (int i = 0; i < CurrentCalibration.CalibrationList.Length; i++)
            {
                MTBRTCalibrationListUniqueData currentCalibrationItem = CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
                if (currentCalibrationItem != null)
                {
                    // check range
                    if (gainIndex < 0)
                        gainIndex = 0;
                    else if (gainIndex >= GainLevels)
                        gainIndex = GainLevels - 1;

                    string valueString;
                    // After clamping, gainIndex 7 becomes 3 and -2 becomes 0, so the key is
                    // "NullOffset_3" or "NullOffset_0".
                    string key = "NullOffset_" + gainIndex;
                    if (currentCalibrationItem.GetValue(key, out valueString) == false)
                        return 0;

                    double val = 0;
                    // Parsing with the invariant culture matches how SetNullOffset writes, so
                    // "3700.5" reads the same under any system locale. Text that fails to parse
                    // falls through to a result of 0.
                    if (double.TryParse(valueString, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out val))
                        return val;
                    return 0;
                }
            }

            // Reached when the list contains no key/value store at all.
            return 0;

        }


        /// <summary>
        /// Sets the value that is used as an offset for a specific gain level 
        /// </summary>
        /// <param name="gainIndex"></param>
        /// <param name="value"></param>
        public void SetNullOffset(int gainIndex, double value)
        {
            // Uses the same guards as GetNullOffset, so a write made before initialization is
            // dropped without notice.
            if (this.IsInitialized == false)
                return;
            if (this.Calibrations.AvailableCalibrations == null)
                return;

            for (int i = 0; i < CurrentCalibration.CalibrationList.Length; i++)
            {
                MTBRTCalibrationListUniqueData currentCalibrationItem = CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
                if (currentCalibrationItem != null)
                {
                    // check range
                    if (gainIndex < 0)
                        gainIndex = 0;
                    else if (gainIndex >= GainLevels)
                        gainIndex = GainLevels - 1;

                    // The clamping mirrors the reader, so a value written with an out-of-range
                    // index lands on the key later read for that index; index 9 writes
                    // "NullOffset_3".
                    string key = string.Concat("NullOffset_", gainIndex);
                    // The value is stored as invariant-culture text, so 3712.5 becomes "3712.5"
                    // even under a comma-decimal locale. Only the first store found is written
                    // before returning.
                    currentCalibrationItem.SetValue(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    return;
                }
            }
            
        }



        /// <summary>
        /// General method to convert the data structure of the current
        /// calibration into the newest format.
        /// </summary>
        /// <returns></returns>
        protected override bool ConvertVersion()
        {
            // Not initialized (file read) -> go away
            if (IsInitialized == false) return false;
            // A result of false means nothing was converted.
            if (Calibrations.AvailableCalibrations == null) return false;

            Version version = new Version(CurrentCalibration.CalibrationInformation.StructureVersion);

            // Nothing to convert any more ...
            if (version >= LatestVersion) return false;

            bool retval = false;

            // Version 1.0.0.0 -> Version 1.0.1.0
            if (version == new Version(1, 0, 0, 0))
            {
                MTBRTCalibration calibrationData = CurrentCalibration;
                version = new Version(1, 0, 1, 0);
                // Each converter only acts when it receives exactly its own target version.
                // Whatever a converter returns becomes the result of this method.
                retval = Convert_1_0_0_0(ref calibrationData, version);
            }
            // Version 1.0.1.0 -> Version 1.0.2.0
            if (version == new Version(1, 0, 1, 0))
            {
                MTBRTCalibration calibrationData = CurrentCalibration;
                version = new Version(1, 0, 2, 0);
                retval = Convert_1_0_1_0(ref calibrationData, version);
            }
            // Version 1.0.2.0 -> Version 1.0.3.0
            if (version == new Version(1, 0, 2, 0))
            {
                MTBRTCalibration calibrationData = CurrentCalibration;
                version = new Version(1, 0, 3, 0);
                retval = Convert_1_0_2_0(ref calibrationData, version);
            }
            

            // Only the result of the last converter that ran is returned.
            return retval;
        }

        /// <summary>
        /// Converting calibration data structure from version 1.0.0.0 to "newVersion".
        /// </summary>
        private bool Convert_1_0_0_0(ref MTBRTCalibration calibrationData, Version newVersion)
        {
            // Null data is left alone and reported as not converted.
            if (calibrationData == null) return false;

            if (newVersion == new Version(1, 0, 1, 0))
            {
                // find the slot for the unique data object
                int targetIndex = -1;

                // A null list is replaced by an empty one so the slot search and the growth below
                // can run.
                if (calibrationData.CalibrationList == null) { calibrationData.CalibrationList = new object[0]; }
                // Picks whichever comes first: an empty slot or an existing key/value store. For a
                // list of [gain table, null], the chosen index is 1.
                for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
                {
                    if (calibrationData.CalibrationList[i] == null) { targetIndex = i; break; }
                    if (calibrationData.CalibrationList[i] is MTBRTCalibrationListUniqueData) { targetIndex = i; break; }
                }
                // is there no object found...
                if (targetIndex == -1)
                {
                    // Grows the array by one and copies the existing entries, so length 2 becomes
                    // 3 and the store goes into index 2.
                    object[] newData = new object[calibrationData.CalibrationList.Length + 1];
                    for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
                    {
                        newData[i] = calibrationData.CalibrationList[i];
                    }
                    // take new data...
                    calibrationData.CalibrationList = newData;
                    targetIndex = newData.Length - 1;
                }

                MTBRTCalibrationListUniqueData uniqueObject = new MTBRTCalibrationListUniqueData();
                uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "NullOffset", Value = "3700" });
                uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "GainCorrection", Value = "0.85" });
                uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "FcsVoltage", Value = "900" });
                uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "PhotonCountingVoltage", Value = "900" });

                calibrationData.CalibrationList[targetIndex] = uniqueObject;

                // set version information
                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Converting calibration data structure from version 1.0.1.0 to "newVersion".
        /// </summary>
        private bool Convert_1_0_1_0(ref MTBRTCalibration calibrationData, Version newVersion)
        {
            if (calibrationData == null) return false;

            if (newVersion == new Version(1, 0, 2, 0))
            {
                // find the slot for the unique data object
                int targetIndex = -1;

                // Slot search and growth work exactly as in the first converter.
                if (calibrationData.CalibrationList == null) { calibrationData.CalibrationList = new object[0]; }
                for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
                {
                    if (calibrationData.CalibrationList[i] == null) { targetIndex = i; break; }
                    if (calibrationData.CalibrationList[i] is MTBRTCalibrationListUniqueData) { targetIndex = i; break; }
                }
                // is there no object found...
                if (targetIndex == -1)
                {
                    object[] newData = new object[calibrationData.CalibrationList.Length + 1];
                    for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
                    {
                        newData[i] = calibrationData.CalibrationList[i];
                    }
                    // take new data...
                    calibrationData.CalibrationList = newData;
                    targetIndex = newData.Length - 1;
                }

                // Unlike the first step, this one keeps the existing store and its earlier keys
                // and extends it.
                MTBRTCalibrationListUniqueData uniqueObject = calibrationData.CalibrationList[targetIndex] as MTBRTCalibrationListUniqueData;
                // Gamma and BFactor are appended with Add, without any lookup for keys that
                // already exist.
                uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Gamma", Value = "7.3" });
                uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "BFactor", Value = "8.6E-27" });

                calibrationData.CalibrationList[targetIndex] = uniqueObject;

                // set version information
                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Converting calibration data structure from version 1.0.2.0 to "newVersion".
        /// </summary>
        private bool Convert_1_0_2_0(ref MTBRTCalibration calibrationData, Version newVersion)
        {
            if (calibrationData == null) return false;

            if (newVersion == new Version(1, 0, 3, 0))
            {
                // find the slot for the unique data object
                int targetIndex = -1;

                // Slot search and growth work exactly as in the earlier converters.
                if (calibrationData.CalibrationList == null) { calibrationData.CalibrationList = new object[0]; }
                for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
                {
                    if (calibrationData.CalibrationList[i] == null) { targetIndex = i; break; }
                    if (calibrationData.CalibrationList[i] is MTBRTCalibrationListUniqueData) { targetIndex = i; break; }
                }
                // is there no object found...
                if (targetIndex == -1)
                {
                    object[] newData = new object[calibrationData.CalibrationList.Length + 1];
                    for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
                    {
                        newData[i] = calibrationData.CalibrationList[i];
                    }
                    // take new data...
                    calibrationData.CalibrationList = newData;
                    targetIndex = newData.Length - 1;
                }

                // The existing store is reused here as well, so Gamma, BFactor and the voltage
                // keys carry over.
                MTBRTCalibrationListUniqueData uniqueObject = calibrationData.CalibrationList[targetIndex] as MTBRTCalibrationListUniqueData;

                // The single offset key is removed before the per-level keys are added. Its old
                // value is not copied over, so every level starts at 3700.
                uniqueObject.RemoveValue("NullOffset");
                
                uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "NullOffset_0", Value = "3700" });
                uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "NullOffset_1", Value = "3700" });
                uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "NullOffset_2", Value = "3700" });
                uniqueObject.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "NullOffset_3", Value = "3700" });
                // GainCorrection is written through SetValue rather than Add, which targets the
                // existing entry and sets it to 0.85.
                uniqueObject.SetValue("GainCorrection", "0.85");

                calibrationData.CalibrationList[targetIndex] = uniqueObject;

                // set version information
                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);

                return true;
            }
            else
                return false;
        }

    }
}
