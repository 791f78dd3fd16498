namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// The keyed properties other than DiscriCoarse, the gain mappings and ConvertVersion all
    /// return their fallback, or do nothing, while IsInitialized is false or
    /// Calibrations.AvailableCalibrations is null.
    /// </summary>
    public class MTBRTDetectorCalibration : MTBRTCalibrationBase
    {
	    /// <summary>
	    /// Builds a complete default record for the given serial number, marks the instance
	    /// initialized and always returns true.
	    /// </summary>
	    protected override bool GenerateDefaultValues(string serialNumber)
	    {
            // A null serial number is stored as an empty string, so SerialNumber is never null
            // after this call.
            string sn = string.Empty;
            if (serialNumber != null)
                sn = serialNumber;
	        // GetCalibrationForSerialNumber runs before CurrentCalibration is touched; the lines
	        // below write straight into CurrentCalibration.
	        this.GetCalibrationForSerialNumber(sn);
            this.CurrentCalibration.SerialNumber = sn;

            this.CurrentCalibration.CalibrationInformation = new MTBRTCalibrationInformation();
            this.CurrentCalibration.CalibrationInformation.StructureVersion = MTBRTDetectorCalibration.LatestVersion.ToString(4);

            // These seed strings are the ones the properties parse back, e.g. "8.6E-27" becomes
            // 8.6e-27 under NumberStyles.Any; they differ from the getters' fallbacks (Gamma falls
            // back to 7, BFactor to 1e-14).
            MTBRTCalibrationListUniqueData uniqueList = new MTBRTCalibrationListUniqueData();
            uniqueList.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "NullOffset", Value = "3700" });
            uniqueList.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "GainCorrection", Value = "1" });
            uniqueList.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Gamma", Value = "7.3" });
            uniqueList.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "BFactor", Value = "8.6E-27" });
            uniqueList.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "FcsVoltage", Value = "900" });
            uniqueList.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "PhotonCountingVoltage", Value = "900" });
            // Adds DiscriCoarse = "0", so the default list ends up with seven keys, the same set a
            // record upgraded through every step carries.
            AddDiscriCoarse(uniqueList);

            // The gain table starts empty and linear; with no points in it, the gain mappings
            // return whatever the in/out list returns for an empty table.
            MTBRTCalibrationListSimpleInOut gainCalibration = new MTBRTCalibrationListSimpleInOut();
            gainCalibration.InputUnit = "";
            gainCalibration.Interpolation = enumCalibrationIterpolationMode.Calibration_Interpolation_Linear;
            gainCalibration.Id = "GainCalibration";
            gainCalibration.CalibrationDataList = new List<MTBRTCalibrationListSimpleInOutValue>();
            // Called after the empty list is assigned so that the stored min/max match the (empty)
            // data.
            gainCalibration.RecalculateMinMax();

            // Order in the array matters: the properties use the first unique-data entry and the
            // gain mappings use the first in/out entry they find.
            this.CurrentCalibration.CalibrationList = new object[] { uniqueList, gainCalibration };
            // Set last, so the guards in the properties keep rejecting access until the record is
            // fully built.
            this.IsInitialized = true;
            return true;
        }

	    /// <summary>
	    /// Reads and writes the "NullOffset" key; the getter returns 0 when the key is missing or
	    /// does not parse, e.g. a stored "3700" gives 3700.0.
	    /// </summary>
	    public double NullOffset
	    {
	        get
	        {
	            if (!this.IsInitialized)
	                return 0;
                if (this.Calibrations.AvailableCalibrations == null)
	                return 0;
                // Requires CalibrationList to be non-null. Only the first unique-data list is
                // consulted, because every branch inside the match returns.
                for (int i = 0; i < this.CurrentCalibration.CalibrationList.Length; i++)
	            {
	                MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
                    if (uniqueData != null)
                    {
                        string hlpString;
                        // A missing key gives the fallback at once, without looking at later
                        // unique-data lists.
                        if (!uniqueData.GetValue("NullOffset", out hlpString))
                            return 0;
                        double hlpDouble;
                        // InvariantCulture keeps "7.3" meaning 7.3 on machines whose decimal
                        // separator is a comma.
                        if (double.TryParse(hlpString, NumberStyles.Any, CultureInfo.InvariantCulture, out hlpDouble))
                            return hlpDouble;
                        return 0;
                    }
	            }
                return 0;
	        }

	        // Does nothing when the guards fail or no unique-data list exists, so a write before
	        // initialization is silently dropped.
	        set
	        {
	            if (!this.IsInitialized)
	                return;
                if (this.Calibrations.AvailableCalibrations == null)
	                return;
                for (int i = 0; i < this.CurrentCalibration.CalibrationList.Length; i++)
	            {
	                MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
	                if (uniqueData != null) 
                    {
                        // Written in the invariant culture so the getter's invariant parse reads
                        // the same number back, e.g. 3650.5 is stored as "3650.5".
                        uniqueData.SetValue("NullOffset", value.ToString(CultureInfo.InvariantCulture));
                        return;
                    }
	            }
	        }
	    }

	    /// <summary>
	    /// Same lookup as NullOffset but for "GainCorrection"; the fallback 0 is also returned
	    /// before initialization, while the seeded default is "1".
	    /// </summary>
	    public double GainCorrection
	    {
	        get
	        {
	            if (!this.IsInitialized)
	                return 0;
	            if (this.Calibrations.AvailableCalibrations == null)
	                return 0;
	            for (int i = 0; i < this.CurrentCalibration.CalibrationList.Length; i++)
	            {
	                MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
	                if (uniqueData != null)
	                {
	                    string hlpString;
	                    if (!uniqueData.GetValue("GainCorrection", out hlpString))
	                        return 0;
	                    double hlpDouble;
	                    if (double.TryParse(hlpString, NumberStyles.Any, CultureInfo.InvariantCulture, out hlpDouble))
	                        return hlpDouble;
	                    return 0;
	                }
	            }
	            return 0;
	        }

	        set
	        {
	            if (!this.IsInitialized)
	                return;
	            if (this.Calibrations.AvailableCalibrations == null)
	                return;
	            for (int i = 0; i < this.CurrentCalibration.CalibrationList.Length; i++)
	            {
	                MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
	                if (uniqueData != null)
	                {
	                    uniqueData.SetValue("GainCorrection", value.ToString(CultureInfo.InvariantCulture));
	                    return;
	                }
	            }
	        }
	    }

	    public double Gamma
	    {
	        get
	        {
	            if (!this.IsInitialized)
	                return 7;
	            if (this.Calibrations.AvailableCalibrations == null)
	                return 7;
	            for (int i = 0; i < this.CurrentCalibration.CalibrationList.Length; i++)
	            {
	                MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
	                if (uniqueData != null)
	                {
	                    string hlpString;
	                    if (!uniqueData.GetValue("Gamma", out hlpString))
	                        return 7;
	                    double hlpDouble;
	                    if (double.TryParse(hlpString, NumberStyles.Any, CultureInfo.InvariantCulture, out hlpDouble))
	                        return hlpDouble;
	                    return 7;
	                }
	            }
	            return 7;
	        }

	        set
	        {
	            if (!this.IsInitialized)
	                return;
	            if (this.Calibrations.AvailableCalibrations == null)
	                return;
	            for (int i = 0; i < this.CurrentCalibration.CalibrationList.Length; i++)
	            {
	                MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
	                if (uniqueData != null)
	                {
	                    uniqueData.SetValue("Gamma", value.ToString(CultureInfo.InvariantCulture));
	                    return;
	                }
	            }
	        }
	    }

	    /// <summary>
	    /// "BFactor" lookup with fallback 1e-14 (0.00000000000001); the stored default "8.6E-27"
	    /// parses to 8.6e-27, so the fallback and the seed differ by many orders of magnitude.
	    /// </summary>
	    public double BFactor
	    {
	        get
	        {
	            if (!this.IsInitialized)
	                return 0.00000000000001;
	            if (this.Calibrations.AvailableCalibrations == null)
	                return 0.00000000000001;
	            for (int i = 0; i < this.CurrentCalibration.CalibrationList.Length; i++)
	            {
	                MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
	                if (uniqueData != null)
	                {
	                    string hlpString;
	                    if (!uniqueData.GetValue("BFactor", out hlpString))
	                        return 0.00000000000001;
	                    double hlpDouble;
	                    if (double.TryParse(hlpString, NumberStyles.Any, CultureInfo.InvariantCulture, out hlpDouble))
	                        return hlpDouble;
	                    return 0.00000000000001;
	                }
	            }
	            return 0.00000000000001;
	        }

	        set
	        {
	            if (!this.IsInitialized)
	                return;
	            if (this.Calibrations.AvailableCalibrations == null)
	                return;
	            for (int i = 0; i < this.CurrentCalibration.CalibrationList.Length; i++)
	            {
	                MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
	                if (uniqueData != null)
	                {
	                    uniqueData.SetValue("BFactor", value.ToString(CultureInfo.InvariantCulture));
	                    return;
	                }
	            }
	        }
	    }

	    public double FcsVoltage
	    {
	        get
	        {
	            if (!this.IsInitialized)
	                return 0;
	            if (this.Calibrations.AvailableCalibrations == null)
	                return 0;
	            for (int i = 0; i < this.CurrentCalibration.CalibrationList.Length; i++)
	            {
	                MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
	                if (uniqueData != null)
	                {
	                    string hlpString;
	                    if (!uniqueData.GetValue("FcsVoltage", out hlpString))
	                        return 0;
	                    double hlpDouble;
	                    if (double.TryParse(hlpString, NumberStyles.Any, CultureInfo.InvariantCulture, out hlpDouble))
	                        return hlpDouble;
	                    return 0;
	                }
	            }
	            return 0;
	        }

	        set
	        {
	            if (!this.IsInitialized)
	                return;
	            if (this.Calibrations.AvailableCalibrations == null)
	                return;
	            for (int i = 0; i < this.CurrentCalibration.CalibrationList.Length; i++)
	            {
	                MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
	                if (uniqueData != null)
	                {
	                    uniqueData.SetValue("FcsVoltage", value.ToString(CultureInfo.InvariantCulture));
	                    return;
	                }
	            }
	        }
	    }

	    /// <summary>
	    /// "PhotonCountingVoltage" lookup with fallback 0; seeded as "900" like FcsVoltage.
	    /// </summary>
	    public double PhotonCountingVoltage
	    {
	        get
	        {
	            if (!this.IsInitialized)
	                return 0;
	            if (this.Calibrations.AvailableCalibrations == null)
	                return 0;
	            for (int i = 0; i < this.CurrentCalibration.CalibrationList.Length; i++)
	            {
	                MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
	                if (uniqueData != null)
	                {
	                    string hlpString;
	                    if (!uniqueData.GetValue("PhotonCountingVoltage", out hlpString))
	                        return 0;
	                    double hlpDouble;
	                    if (double.TryParse(hlpString, NumberStyles.Any, CultureInfo.InvariantCulture, out hlpDouble))
	                        return hlpDouble;
	                    return 0;
	                }
	            }
	            return 0;
	        }

	        set
	        {
	            if (!this.IsInitialized)
	                return;
	            if (this.Calibrations.AvailableCalibrations == null)
	                return;
	            for (int i = 0; i < this.CurrentCalibration.CalibrationList.Length; i++)
	            {
	                MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList[i] as MTBRTCalibrationListUniqueData;
	                if (uniqueData != null)
	                {
	                    uniqueData.SetValue("PhotonCountingVoltage", value.ToString(CultureInfo.InvariantCulture));
	                    return;
	                }
	            }
	        }
	    }

	    /// <summary>
	    /// Unlike the other keyed properties this one does not check IsInitialized or
	    /// AvailableCalibrations, and only requires CalibrationList to be non-null.
	    /// </summary>
	    public double DiscriCoarse
	    {
	        get
	        {
	            // OfType skips null and non-unique entries; FirstOrDefault on an empty sequence
	            // yields 0.0, so no unique-data list also gives 0.
	            return this.CurrentCalibration.CalibrationList.OfType<MTBRTCalibrationListUniqueData>().Select(u =>
	            {
	                string hlpString;
	                double val;
	                // A missing key or an unparsable value gives 0.0 for the first list; later
	                // lists are never looked at.
	                return u.GetValue("DiscriCoarse", out hlpString) && double.TryParse(hlpString, NumberStyles.Any, CultureInfo.InvariantCulture, out val) ? val : 0.0;
	            }).FirstOrDefault();
	        }
	        // Writes into the first unique-data list only; with none present the value is
	        // discarded.
	        set
	        {
	            MTBRTCalibrationListUniqueData uniqueData = this.CurrentCalibration.CalibrationList.OfType<MTBRTCalibrationListUniqueData>().FirstOrDefault();
	            if (uniqueData != null)
	                uniqueData.SetValue("DiscriCoarse", value.ToString(CultureInfo.InvariantCulture));
	        }
	    }

        /// <summary>
        /// Maps a gain back through the first in/out list; without one, or before initialization,
        /// it is the identity, e.g. 5.0 returns 5.0.
        /// </summary>
        public double GetInputFromOutput(double outputGain)
        {
            if (!this.IsInitialized)
                return outputGain;
            if (this.Calibrations.AvailableCalibrations == null)
                return outputGain;
            // The first MTBRTCalibrationListSimpleInOut found does the conversion and later ones
            // are ignored.
            foreach (object datalist in this.CurrentCalibration.CalibrationList)
                if (datalist is MTBRTCalibrationListSimpleInOut)
                    return (datalist as MTBRTCalibrationListSimpleInOut).GetInputFromOutput(outputGain);
            return outputGain;
        }

        /// <summary>
        /// Forward counterpart of GetInputFromOutput with the same guards and identity fallback.
        /// </summary>
        public double GetOutputFromInput(double inputGain)
        {
            if (!this.IsInitialized)
                return inputGain;
            if (this.Calibrations.AvailableCalibrations == null)
                return inputGain;
            foreach (object datalist in this.CurrentCalibration.CalibrationList)
                if (datalist is MTBRTCalibrationListSimpleInOut)
                    return (datalist as MTBRTCalibrationListSimpleInOut).GetOutputFromInput(inputGain);
            return inputGain;
        }

	    /// <summary>
	    /// Target of the upgrade chain and the version stamped on new defaults; the upgrade steps
	    /// below must end at this value.
	    /// </summary>
	    private static readonly Version LatestVersion = new Version(1, 0, 3, 0);

	    /// <summary>
	    /// Returns false when nothing was converted (guards fail, the stored version is already
	    /// current or matches no step) and otherwise the result of the last step that ran.
	    /// </summary>
	    protected override bool ConvertVersion()
	    {
	        if (!this.IsInitialized)
	            return false;
	        if (this.Calibrations.AvailableCalibrations == null)
	            return false;
	        Version currenVersion = new Version(this.CurrentCalibration.CalibrationInformation.StructureVersion);
	        if (currenVersion >= MTBRTDetectorCalibration.LatestVersion)
	            return false;
	        bool retVal = false; // false bedeuetet: keine Konvertierung notwendig
	        // Initial Unique Version
	        if (currenVersion == new Version(1, 0, 0, 0))
	        {
	            MTBRTCalibration tmpCalib = this.CurrentCalibration;
	            // currenVersion moves forward before the step runs and whatever it returns, so the
	            // next block's check does not depend on this step succeeding.
	            currenVersion = new Version(1, 0, 1, 0);
	            retVal = Convert_1_0_0_0(ref tmpCalib, currenVersion);
	        }
	        // Additional Gains
	        if (currenVersion == new Version(1, 0, 1, 0))
	        {
	            MTBRTCalibration tmpCalib = this.CurrentCalibration;
	            currenVersion = new Version(1, 0, 2, 0);
	            // retVal is overwritten by each step, so a failure here is hidden if the following
	            // step returns true.
	            retVal = Convert_1_0_1_0(ref tmpCalib, currenVersion);
	        }
	        // Additional DiscriCoarse value
	        if (currenVersion == new Version(1, 0, 2, 0))
	        {
	            MTBRTCalibration tmpCalib = this.CurrentCalibration;
	            currenVersion = new Version(1, 0, 3, 0);
	            retVal = Convert_1_0_2_0(ref tmpCalib, MTBRTDetectorCalibration.LatestVersion);
	        }
	        return retVal;
	    }

	    private bool Convert_1_0_0_0(ref MTBRTCalibration calibrationData, Version newVersion)
	    {
	        if (calibrationData == null)
	            return false;
	        // Any other target version is refused with false and nothing changes.
	        if (newVersion == new Version(1, 0, 1, 0))
	        {
	            // -1 means no usable slot has been found yet.
	            int uniqueDataIndex = -1;
	            // Okay, scheinbar gibt es noch kein UniqueVersion der CalibrationData => hinzufügen
	            if (calibrationData.CalibrationList == null)
	                calibrationData.CalibrationList = new object[] { };
	            // Picks the first slot that is null or already holds unique data; null slots are
	            // reused rather than growing the array.
	            for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
	            {
	                if (calibrationData.CalibrationList[i] == null)
	                {
	                    uniqueDataIndex = i;
	                    break;
	                }
	                if (calibrationData.CalibrationList[i] is MTBRTCalibrationListUniqueData)
	                {
	                    uniqueDataIndex = i;
	                    break;
	                }
	            }
	            // No usable slot: grow by one, e.g. [gainList] becomes [gainList, null], and the
	            // new list goes in at index 1.
	            if (uniqueDataIndex == -1)
	            {
	                // Okay, noch nicht vorhanden  => hinzufügen!
	                object[] tmpArray = new object[calibrationData.CalibrationList.Length + 1];
	                for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
	                    tmpArray[i] = calibrationData.CalibrationList[i];
	                calibrationData.CalibrationList = tmpArray;
	                uniqueDataIndex = tmpArray.Length - 1;
	            }
	            // A fresh list replaces whatever was in the chosen slot, so any existing unique
	            // entries there are replaced; Gamma, BFactor and DiscriCoarse are left to later
	            // steps.
	            MTBRTCalibrationListUniqueData uniqueData = new MTBRTCalibrationListUniqueData();
	            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "NullOffset", Value = "3700" });
	            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "GainCorrection", Value = "1" });
	            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "FcsVoltage", Value = "900" });
	            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "PhotonCountingVoltage", Value = "900" });
	            calibrationData.CalibrationList[uniqueDataIndex] = uniqueData;
	            calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);
	            return true;
	        }
	        return false;
	    }

        /// <summary>
        /// Adds DiscriCoarse = "0" only when the key is absent, so calling it again or on an
        /// upgraded list never adds a second copy.
        /// </summary>
        protected void AddDiscriCoarse(MTBRTCalibrationListUniqueData uniqueList)
        {
            // All() is true for an empty list, so an empty unique list also gets the key.
            if (uniqueList.CalibrationUniqueDataValues.All(c => c.Key != "DiscriCoarse"))
                uniqueList.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "DiscriCoarse", Value = "0" });
        }

	    private bool Convert_1_0_1_0(ref MTBRTCalibration calibrationData, Version newVersion)
	    {
	        if (calibrationData == null)
	            return false;
	        if (newVersion == new Version(1, 0, 2, 0))
	        {
	            int uniqueDataIndex = -1;
	            // Okay, scheinbar gibt es noch kein UniqueVersion der CalibrationData => hinzufügen
	            if (calibrationData.CalibrationList == null)
	                calibrationData.CalibrationList = new object[] { };
	            for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
	            {
	                if (calibrationData.CalibrationList[i] == null)
	                {
	                    uniqueDataIndex = i;
	                    break;
	                }
	                if (calibrationData.CalibrationList[i] is MTBRTCalibrationListUniqueData)
	                {
	                    uniqueDataIndex = i;
	                    break;
	                }
	            }
	            if (uniqueDataIndex == -1)
	            {
	                // Okay, noch nicht vorhanden  => hinzufügen!
	                object[] tmpArray = new object[calibrationData.CalibrationList.Length + 1];
	                for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
	                    tmpArray[i] = calibrationData.CalibrationList[i];
	                calibrationData.CalibrationList = tmpArray;
	                uniqueDataIndex = tmpArray.Length - 1;
	            }
	            // Unlike the previous step, an existing list is kept and extended, so the four
	            // keys added earlier survive.
	            MTBRTCalibrationListUniqueData uniqueData = calibrationData.CalibrationList[uniqueDataIndex] as MTBRTCalibrationListUniqueData;
	            if (uniqueData == null)
	                uniqueData = new MTBRTCalibrationListUniqueData();
	            // Entries are appended without checking for existing keys, unlike AddDiscriCoarse.
	            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Gamma", Value = "7.3" });
	            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "BFactor", Value = "8.6E-27" });
	            calibrationData.CalibrationList[uniqueDataIndex] = uniqueData;
	            calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);
	            return true;
	        }
	        return false;
        }

        private bool Convert_1_0_2_0(ref MTBRTCalibration calibrationData, Version newVersion)
        {
            // Only the first unique-data list is extended; a record without one keeps its old
            // StructureVersion.
            MTBRTCalibrationListUniqueData uniqueData = calibrationData.CalibrationList.OfType<MTBRTCalibrationListUniqueData>().FirstOrDefault();
            if (uniqueData != null)
            {
                AddDiscriCoarse(uniqueData);
                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);
            }
            return true;
        }
	}
}
