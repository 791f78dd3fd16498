using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using ZENLELIO.MTB.MicControl;
using ZENLELIO.MTB.Api;
using System.Globalization;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTLaserLineCalibration : IMTBCalibration
    {
        /// <summary>
        /// The four constants form the current structure version, 1.0.2.0. GenerateDefaultValues
        /// stamps it into new entries, and ConvertVersion treats it as the upgrade target. A stored
        /// version below it that matches no conversion step is left unchanged.
        /// </summary>
        private const int scanCalibVersionMajor = 1;
        private const int scanCalibVersionMinor = 0;
        private const int scanCalibVersionBuild = 2;
        private const int scanCalibVersionRevision = 0;
        private MTBRTCalibrationAvailable m_AvailableCalibrations; //all data contained in file
        /// <summary>
        /// True once data for the chosen serial number is in memory; most public members refuse to
        /// act while it is false.
        /// </summary>
        private bool m_IsInitialized;
        /// <summary>
        /// Index in the calibration list of the entry the properties and ConvertVersion act on; -1
        /// means none is selected. Loading, GenerateDefaultValues, GetCalibration and
        /// SetCalibration all move it, so reads and writes follow the last of these calls.
        /// </summary>
        private int m_CalcIdx;
        /// <summary>
        /// Full file path, set by LoadOrCreateCalibration; it stays empty until then, which
        /// ReloadFromFile checks before loading.
        /// </summary>
        private string m_Path;
        /// <summary>
        /// Serial number given to LoadOrCreateCalibration, with null kept as empty; ReloadFromFile
        /// uses it to select the entry again.
        /// </summary>
        private string m_startSerialNumber;

        public MTBRTLaserLineCalibration()
        {
            m_AvailableCalibrations = new MTBRTCalibrationAvailable();
            // This builds a default entry with an empty serial number in memory at once and sets
            // both flags. The lines below reset them, so the instance still reports not calibrated
            // and has no selected entry until a load.
            GenerateDefaultValues(null);
            m_IsInitialized = false;
            m_Path = "";
            m_startSerialNumber = "";
            m_CalcIdx = -1;
        }

        #region IMTBCalibration Members

        /// <summary>
        /// Loads or creates the calibration.
        /// </summary>
        /// <param name="pathDirectory">The path directory.</param>
        /// <param name="mtbId">The MTB id.</param>
        /// <param name="serialNumber">The serial number.</param>
        public bool LoadOrCreateCalibration(String pathDirectory, String mtbId, String serialNumber)
        {
            // Null becomes the empty string, the same key the lookups use when given a null
            // serial.
            m_startSerialNumber = "";
            if (serialNumber != null)
                m_startSerialNumber = serialNumber;

            //reset data
            m_IsInitialized = false;

            //define return value
            Boolean result = false;

            //create directory if not exists
            if (!Directory.Exists(pathDirectory))
                Directory.CreateDirectory(pathDirectory);

            //define path to file
            m_Path = pathDirectory + "\\" + mtbId + ".xml";

            //try load file
            if (File.Exists(m_Path))
            {
                if (m_AvailableCalibrations.LoadFromFile(m_Path))
                {
                    // A file that loads but holds no entries gets a default entry, which is saved
                    // to disk at once.
                    if (m_AvailableCalibrations.AvailableCalibrations.Count == 0)
                    {
                        GenerateDefaultValues(m_startSerialNumber);
                        m_AvailableCalibrations.StoreToFile(m_Path);
                    }
                    else
                    {
                        // An unknown serial gets a default entry appended and selected. It stays
                        // in memory only until StoreCalibration, StoreToFile or a version
                        // conversion writes it.
                        m_CalcIdx = GetCalibrationIndexForSerialNumber(m_startSerialNumber);
                        if (m_CalcIdx == -1)
                            GenerateDefaultValues(m_startSerialNumber);
                    }

                    //set finals
                    m_IsInitialized = true;
                    result = true;
                }
                else //if not succeeded generate default values
                {
                    // When the file cannot be read, it is kept; the defaults stay in memory until
                    // the next store.
                    GenerateDefaultValues(m_startSerialNumber);
                    m_IsInitialized = true;
                    result = true;
                }
            }
            else //if file not exists generate default values
            {
                // With no file yet, defaults for the start serial are created and written, so the
                // file exists from here on.
                GenerateDefaultValues(m_startSerialNumber);
                m_AvailableCalibrations.StoreToFile(m_Path);
                m_IsInitialized = true;
                result = true;
            }
            // All three branches above set result to true, so the upgrade check runs whenever data
            // is in memory. The file is rewritten only when ConvertVersion reports that the
            // selected entry changed.
            if (result)
                if (ConvertVersion())
                    StoreToFile();
            //return
            return result;
        }

        /// <summary>
        /// Stores the calibration.
        /// </summary>
        public Boolean StoreCalibration()
        {
            //test if data is present
            if (!m_IsInitialized)
                return false;

            //store data
            m_AvailableCalibrations.StoreToFile(m_Path);

            //return
            return true;
        }

        /// <summary>
        /// Generates the default values.
        /// </summary>
        /// <param name="serialNumber">The serial number.</param>
        public void GenerateDefaultValues(String serialNumber)
        {
            // Null is treated as empty, so defaults built without a serial share the empty-serial
            // entry.
            String snTemp = "";
            if (serialNumber != null)
                snTemp = serialNumber;

            // An existing entry for the serial is reused and fully overwritten, which discards its
            // current values. Only an unknown serial appends a new entry at the end of the list.
            int idx = GetCalibrationIndexForSerialNumber(snTemp);
            if (idx == -1)
            {
                m_AvailableCalibrations.AvailableCalibrations.Add(new MTBRTCalibration());
                idx = m_AvailableCalibrations.AvailableCalibrations.Count - 1;
            }
            m_AvailableCalibrations.AvailableCalibrations[idx].SerialNumber = snTemp;

            m_AvailableCalibrations.AvailableCalibrations[idx].CalibrationInformation = new MTBRTCalibrationInformation();
            m_AvailableCalibrations.AvailableCalibrations[idx].CalibrationInformation.StructureVersion = new System.Version(scanCalibVersionMajor, scanCalibVersionMinor, scanCalibVersionBuild, scanCalibVersionRevision).ToString(4);

            MTBRTCalibrationListUniqueData uniqueData = new MTBRTCalibrationListUniqueData();
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "DelayOnAttenuator", Value = "0" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "DelayOffAttenuator", Value = "0" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "PixelDelayAttenuator", Value = "0" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Stokes_0_I", Value = "1.0" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Stokes_1_Q", Value = "1.0" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Stokes_2_U", Value = "0.0" });
            uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Stokes_3_V", Value = "0.0" });
            
            // The default linearisation is the identity line through two points, 0 % to 0 and 100
            // % to 100. RecalculateMinMax runs once both points are in the list.
            MTBRTCalibrationListSimpleInOut simpleInOut = new MTBRTCalibrationListSimpleInOut();
            simpleInOut.Interpolation = enumCalibrationIterpolationMode.enumCalibrationIterpolationMode_LinearExact;
            simpleInOut.Id = "LaserLinearisation";
            simpleInOut.InputUnit = "%";
            simpleInOut.CalibrationDataList = new List<MTBRTCalibrationListSimpleInOutValue>();
            simpleInOut.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(0.0,0.0));
            simpleInOut.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(100.0,100.0));
            simpleInOut.RecalculateMinMax();
            // Slot 0 holds the settings and slot 1 the linearisation. The properties search the
            // list by type, not by slot, so they do not depend on this order.
            m_AvailableCalibrations.AvailableCalibrations[idx].CalibrationList = new object[2];
            m_AvailableCalibrations.AvailableCalibrations[idx].CalibrationList[0] = uniqueData;
            m_AvailableCalibrations.AvailableCalibrations[idx].CalibrationList[1] = simpleInOut;

            // Building defaults also marks the instance initialized and selects this entry; that
            // is why the constructor clears both afterwards.
            m_IsInitialized = true;
            m_CalcIdx = idx;
        }

        /// <summary>
        /// Gets the index of the calibratioin for serial number.
        /// </summary>
        /// <param name="serialNumber">The serial number.</param>
        private int GetCalibrationIndexForSerialNumber(String serialNumber)
        {
            // Null matches the empty serial number. The comparison is ordinal and case-sensitive,
            // and the first match wins when serials repeat. The result is -1 when nothing matches,
            // including on an empty list.
            String snTemp = "";
            if (serialNumber != null)
                snTemp = serialNumber;

            for (int c = 0; c < m_AvailableCalibrations.AvailableCalibrations.Count; c++)
                if (snTemp == m_AvailableCalibrations.AvailableCalibrations[c].SerialNumber)
                    return c;
            return -1;
        }

        /// <summary>
        /// Determines whether this instance is calibrated.
        /// </summary>
        public Boolean IsCalibrated()
        {
            // Reports only that data is loaded or defaulted; an entry just filled with defaults
            // also counts as calibrated.
            return m_IsInitialized;
        }


        /// <summary>
        /// Gets the calibration.
        /// </summary>
        /// <param name="calibrationData">The calibration data.</param>
        public Boolean GetCalibration(out MTBRTCalibration calibrationData)
        {
            // Without a serial, the empty serial number is looked up, not the start serial given
            // at load time.
            return GetCalibration(out calibrationData,"");
        }

        /// <summary>
        /// Gets the calibration.
        /// </summary>
        /// <param name="calibrationData">The calibration data.</param>
        /// <param name="serialNumber">The serial number.</param>
        public Boolean GetCalibration(out MTBRTCalibration calibrationData, String serialNumber)
        {
            if (!m_IsInitialized)
            {
                calibrationData = null;
                return false;
            }
            // A successful lookup also selects the entry, so later property reads and writes go to
            // it.
            int idx = GetCalibrationIndexForSerialNumber(serialNumber);
            if (idx == -1)
            {
                calibrationData = null;
                return false;
            }
            m_CalcIdx = idx;
            // MTBRTCalibration is a reference type, so this hands out the stored object itself.
            // Changes the caller makes alter the in-memory data and reach disk on the next store.
            calibrationData = m_AvailableCalibrations.AvailableCalibrations[idx];
            return true;
        }

        /// <summary>
        /// Sets the calibration.
        /// </summary>
        /// <param name="calibrationData">The calibration data.</param>
        public Boolean SetCalibration(MTBRTCalibration calibrationData)
        {
            // As with GetCalibration, the empty serial number is used when none is given.
            return SetCalibration(calibrationData, "");
        }

        /// <summary>
        /// Sets the calibration.
        /// </summary>
        /// <param name="calibrationData">The calibration data.</param>
        /// <param name="serialNumber">The serial number.</param>
        public Boolean SetCalibration(MTBRTCalibration calibrationData, String serialNumber)
        {
            if (!m_IsInitialized)
                return false;

            int idx = GetCalibrationIndexForSerialNumber(serialNumber);
            if (idx == -1)
            {
                // For an unknown serial, a default entry is appended and selected first, giving a
                // slot for the caller's object to replace.
                if (!GenerateStandardCalibrationData(serialNumber))
                    return false;
            }
            else
                m_CalcIdx = idx;

            // The stored entry is replaced by the caller's object as it is. Later lookups match on
            // that object's own SerialNumber, not on the serialNumber argument. Nothing is written
            // to file here.
            m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx] = calibrationData;

            return true;
        }

        /// <summary>
        /// Generates the standard calibration data.
        /// </summary>
        public Boolean GenerateStandardCalibrationData(String serialNumber)
        {
            // Unlike a direct call to GenerateDefaultValues, this works only after loading. It
            // resets any existing entry for the serial.
            if (!m_IsInitialized)
                return false;

            GenerateDefaultValues(serialNumber);
            return true;
        }

        /// <summary>
        /// Sends the calibration to hardware.
        /// </summary>
        /// <param name="calibrationData">The calibration data.</param>
        public Boolean SendCalibrationToHardware(MTBRTCalibration calibrationData)
        {
            // Always returns false; nothing is sent anywhere.
            return false;
        }


        /// <summary>
        /// Stores to file.
        /// </summary>
        public Boolean StoreToFile()
        {
            if (!m_IsInitialized)
                return false;

            // Saving needs the initialized flag, unlike ReloadFromFile, which only needs a path;
            // the container's own result is passed through.
            return m_AvailableCalibrations.StoreToFile(m_Path);
        }

        /// <summary>
        /// Reloads from file.
        /// </summary>
        public Boolean ReloadFromFile()
        {
            //test if path is valid
            if (m_Path == "")
                return false;

            //define return data
            Boolean result = false;

            //try load file
            if (m_AvailableCalibrations.LoadFromFile(m_Path))
            {
                // Selection follows the same rules as in LoadOrCreateCalibration, using the serial
                // number remembered from that call.
                if (m_AvailableCalibrations.AvailableCalibrations.Count == 0)
                {
                    GenerateDefaultValues(m_startSerialNumber);
                    m_AvailableCalibrations.StoreToFile(m_Path);
                }
                else
                {
                    m_CalcIdx = GetCalibrationIndexForSerialNumber(m_startSerialNumber);
                    if (m_CalcIdx == -1)
                        GenerateDefaultValues(m_startSerialNumber);
                }

                //set finals
                m_IsInitialized = true;
                result = true;
            }
            else //if not succeeded generate default values
            {
                // The defaults replace the selected entry's data in memory whenever the read
                // fails.
                GenerateDefaultValues(m_startSerialNumber);
                // An existing file that cannot be read is left on disk untouched; defaults are
                // written only when the file has disappeared.
                if (!File.Exists(m_Path))
                    m_AvailableCalibrations.StoreToFile(m_Path);
                m_IsInitialized = true;
                result = true;
            }
            if (result)
                if (ConvertVersion())
                    StoreToFile();
            //return
            return result;
        }


        /// <summary>
        /// Reloads from hardware.
        /// </summary>
        public virtual Boolean ReloadFromHardware()
        {
            // Always false in this class; being virtual, it can be overridden in a derived class.
            return false;
        }

        #endregion

        //Properties
        /// <summary>
        /// Gets or sets the delay on attenuator.
        /// </summary>
        /// <value>The delay on attenuator.</value>
        public double DelayOnAttenuator
        {
            set
            {
                // Writes into the first settings block of the selected entry, as invariant-culture
                // text, so 1.5 is stored as "1.5" whatever the thread culture is. If the entry has
                // no settings block, the value is dropped.
                if (!m_IsInitialized)
                    return;

                if (m_AvailableCalibrations.AvailableCalibrations == null)
                    return;

                for (int c = 0; c < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; c++)
                    if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] is MTBRTCalibrationListUniqueData)
                    {
                        MTBRTCalibrationListUniqueData uniqueData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] as MTBRTCalibrationListUniqueData;
                        uniqueData.SetValue("DelayOnAttenuator", (value.ToString(CultureInfo.InvariantCulture)));
                        return;
                    }
            }
            get
            {
                // Every failure yields 0.0: not initialized, no settings block, missing key or
                // unparsable text. A stored zero and a missing value therefore look the same to
                // callers.
                if (!m_IsInitialized)
                    return 0.0;

                if (m_AvailableCalibrations.AvailableCalibrations == null)
                    return 0.0;

                for (int c = 0; c < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; c++)
                    if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] is MTBRTCalibrationListUniqueData)
                    {
                        MTBRTCalibrationListUniqueData uniqueData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] as MTBRTCalibrationListUniqueData;

                        String result;
                        if (!uniqueData.GetValue("DelayOnAttenuator", out result))
                            return 0.0;

                        double dResult = 0.0;
                        // Parsing uses the invariant culture, as the setter does, so a stored
                        // value reads back the same under any system locale.
                        if (double.TryParse(result, NumberStyles.Any, CultureInfo.InvariantCulture, out dResult))
                            return dResult;
                        else
                            return 0.0;
                    }
                return 0.0;
            }
        }

        /// <summary>
        /// Gets or sets the delay off attenuator.
        /// </summary>
        /// <value>The delay off attenuator.</value>
        public double DelayOffAttenuator
        {
            set
            {
                // Uses the same lookup and invariant-culture text as DelayOnAttenuator, under its
                // own key.
                if (!m_IsInitialized)
                    return;

                if (m_AvailableCalibrations.AvailableCalibrations == null)
                    return;

                for (int c = 0; c < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; c++)
                    if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] is MTBRTCalibrationListUniqueData)
                    {
                        MTBRTCalibrationListUniqueData uniqueData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] as MTBRTCalibrationListUniqueData;
                        uniqueData.SetValue("DelayOffAttenuator", (value.ToString(CultureInfo.InvariantCulture)));
                        return;
                    }
            }
            get
            {
                // Falls back to 0.0 on every failure, as DelayOnAttenuator does.
                if (!m_IsInitialized)
                    return 0.0;

                if (m_AvailableCalibrations.AvailableCalibrations == null)
                    return 0.0;

                for (int c = 0; c < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; c++)
                    if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] is MTBRTCalibrationListUniqueData)
                    {

                        MTBRTCalibrationListUniqueData uniqueData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] as MTBRTCalibrationListUniqueData;

                        String result;
                        if (!uniqueData.GetValue("DelayOffAttenuator", out result))
                            return 0.0;

                        double dResult = 0.0;
                        if (double.TryParse(result, NumberStyles.Any, CultureInfo.InvariantCulture, out dResult))
                            return dResult;
                        else
                            return 0.0;
                    }
                return 0.0;
            }
        }

        /// <summary>
        /// Gets or sets the pixel delay attenuator.
        /// </summary>
        /// <value>The pixel delay attenuator.</value>
        public int PixelDelayAttenuator
        {
            set
            {
                if (!m_IsInitialized)
                    return;

                if (m_AvailableCalibrations.AvailableCalibrations == null)
                    return;

                for (int c = 0; c < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; c++)
                    if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] is MTBRTCalibrationListUniqueData)
                    {
                        MTBRTCalibrationListUniqueData uniqueData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] as MTBRTCalibrationListUniqueData;
                        // The integer is written with ToString() and no explicit culture.
                        uniqueData.SetValue("PixelDelayAttenuator", (value.ToString()));
                        return;
                    }
            }
            get
            {
                // Returns 0 when not initialized, when there is no settings block or when the key
                // is missing.
                if (!m_IsInitialized)
                    return 0;

                if (m_AvailableCalibrations.AvailableCalibrations == null)
                    return 0;

                for (int c = 0; c < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; c++)
                    if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] is MTBRTCalibrationListUniqueData)
                    {

                        MTBRTCalibrationListUniqueData uniqueData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] as MTBRTCalibrationListUniqueData;
                        
                        String result;
                        if (!uniqueData.GetValue("PixelDelayAttenuator", out result))
                            return 0;

                        int iResult = 0;
                        // int.TryParse uses integer style only, so stored text such as "2.5", or a
                        // number beyond the int range, reads as 0.
                        if (int.TryParse(result, out iResult))
                            return iResult;
                        else
                            return 0;
                    }
                return 0;
            }
        }

        /// <summary>
        /// Gets or sets the linearisation list.
        /// </summary>
        /// <value>The linearisation list.</value>
        public MTBRTCalibrationListSimpleInOut LinearisationList
        {
            set
            {
                // The setter and getter both need an initialized instance and act on the selected
                // entry only.
                if (!m_IsInitialized)
                    return;

                if (m_AvailableCalibrations.AvailableCalibrations == null)
                    return;

                // Replaces the first linearisation slot with the given object. If the entry has
                // none, the value is dropped. Setting null empties the slot, after which neither
                // getter nor setter finds a linearisation in that entry.
                for (int c = 0; c < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; c++)
                    if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] is MTBRTCalibrationListSimpleInOut)
                    {
                        m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] = value;
                        return;
                    }
            }
            get
            {
                if (!m_IsInitialized)
                    return null;

                if (m_AvailableCalibrations.AvailableCalibrations == null)
                    return null;

                for (int c = 0; c < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; c++)
                    if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c] is MTBRTCalibrationListSimpleInOut)
                    {
                        // Returns the stored object itself, so edits through it change the
                        // calibration directly.
                        return (MTBRTCalibrationListSimpleInOut)m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[c];
                    }
                return null;
            }
        }

        private Boolean ConvertVersion()
        {
            // ConvertVersion checks only the selected entry; other entries in the file are not
            // converted here.
            if (!m_IsInitialized)
                return false;

            if (m_AvailableCalibrations.AvailableCalibrations == null)
                return false;

            Version scanCalibCurrentVersion = new System.Version(scanCalibVersionMajor, scanCalibVersionMinor, scanCalibVersionBuild, scanCalibVersionRevision);
            // A StructureVersion that is null or not a valid version string makes the Version
            // constructor throw.
            System.Version dataVersion = new System.Version(m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationInformation.StructureVersion);
            if (dataVersion >= scanCalibCurrentVersion)
                return false;

            bool result = false;
            if (dataVersion == new System.Version (1, 0, 0, 0))
            {
                MTBRTCalibration calibrationData;
                calibrationData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx];
                dataVersion = new System.Version(1, 0, 1, 0);
                result = Convert_1_0_0_0(ref calibrationData, dataVersion);
            }
            if (dataVersion == new System.Version(1, 0, 1, 0))
            {
                MTBRTCalibration calibrationData;
                calibrationData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx];
                dataVersion = new System.Version(1, 0, 2, 0);
                result = Convert_1_0_1_0(ref calibrationData, scanCalibCurrentVersion);
            }
            return result;
        }

        private Boolean Convert_1_0_0_0(ref MTBRTCalibration calibrationData, System.Version newVersion )
        {
            if (calibrationData == null)
                return false;

            if (newVersion == new System.Version(1, 0, 1, 0))
            {
                int idxTarget = -1;
                // A missing list is treated as empty, so the table then ends up in a new one-slot
                // array.
                if (calibrationData.CalibrationList == null)
                    calibrationData.CalibrationList = new object[0];
                // Takes the first slot that is empty or already holds a linearisation, whichever
                // comes first. A table found there is replaced by the default one.
                for (int c = 0; c < calibrationData.CalibrationList.Length; c++)
                {
                    if (calibrationData.CalibrationList[c] == null)
                    {
                        idxTarget = c;
                        break;
                    }
                    if (calibrationData.CalibrationList[c] is MTBRTCalibrationListSimpleInOut)
                    {
                        idxTarget = c;
                        break;
                    }
                }
                // With no such slot the array grows by one. For example, a list holding only the
                // settings block becomes length 2, and the table lands at index 1.
                if (idxTarget == -1)
                {
                    object[] newCalibrationList = new object[calibrationData.CalibrationList.Length + 1];
                    for (int c = 0; c < calibrationData.CalibrationList.Length; c++)
                        newCalibrationList[c] = calibrationData.CalibrationList[c];
                    calibrationData.CalibrationList = newCalibrationList;
                    idxTarget = newCalibrationList.Length - 1;
                }

                MTBRTCalibrationListSimpleInOut simpleInOut = new MTBRTCalibrationListSimpleInOut();
                simpleInOut.Interpolation = enumCalibrationIterpolationMode.enumCalibrationIterpolationMode_LinearExact;
                simpleInOut.Id = "LaserLinearisation";
                simpleInOut.InputUnit = "%";
                simpleInOut.CalibrationDataList = new List<MTBRTCalibrationListSimpleInOutValue>();
                simpleInOut.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(0.0, 0.0));
                simpleInOut.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(100.0, 100.0));
                calibrationData.CalibrationList[idxTarget] = simpleInOut;

                // The version is stamped only after the table is in place.
                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);
                
                return true;
            }
            return false;
        }

        private Boolean Convert_1_0_1_0(ref MTBRTCalibration calibrationData, System.Version newVersion)
        {
            if (calibrationData == null)
                return false;

            if (newVersion == new System.Version(1, 0, 2, 0))
            {
                int idxTarget = -1;
                if (calibrationData.CalibrationList == null)
                    calibrationData.CalibrationList = new object[0];
                // Takes the first slot that is empty or holds the settings block. For a list of
                // [settings, linearisation] that is index 0.
                for (int c = 0; c < calibrationData.CalibrationList.Length; c++)
                {
                    if (calibrationData.CalibrationList[c] == null)
                    {
                        idxTarget = c;
                        break;
                    }
                    if (calibrationData.CalibrationList[c] is MTBRTCalibrationListUniqueData)
                    {
                        idxTarget = c;
                        break;
                    }
                }
                // With neither kind of slot, the array grows by one and the new last slot is used,
                // as in the previous step.
                if (idxTarget == -1)
                {
                    object[] newCalibrationList = new object[calibrationData.CalibrationList.Length + 1];
                    for (int c = 0; c < calibrationData.CalibrationList.Length; c++)
                        newCalibrationList[c] = calibrationData.CalibrationList[c];
                    calibrationData.CalibrationList = newCalibrationList;
                    idxTarget = newCalibrationList.Length - 1;
                }

                MTBRTCalibrationListUniqueData uniqueData;
                uniqueData = calibrationData.CalibrationList[idxTarget] as MTBRTCalibrationListUniqueData;
                // An empty slot gets a new settings block, so the Stokes keys are then its only
                // entries.
                if (uniqueData == null)
                    uniqueData = new MTBRTCalibrationListUniqueData();
                uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Stokes_0_I", Value = "1.0" });
                uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Stokes_1_Q", Value = "1.0" });
                uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Stokes_2_U", Value = "0.0" });
                uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "Stokes_3_V", Value = "0.0" });
                // Storing back is needed for a newly created block; for an existing one it
                // reassigns the same object.
                calibrationData.CalibrationList[idxTarget] = uniqueData;

                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);

                return true;
            }
            return false;
        }
    }
}
