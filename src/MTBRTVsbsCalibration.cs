using System;
using System.IO;
using System.Collections.Generic;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTVsbsCalibration : IMTBCalibration
    {
        private MTBRTCalibrationAvailable m_AvailableCalibrations;
        private bool m_IsInitialized;

        public MTBRTVsbsCalibration()
        {
            // This list must exist before GenerateDefaultValues runs, because that method searches
            // it and appends to it.
            m_AvailableCalibrations = new MTBRTCalibrationAvailable();

            /*
             * Default Initialisieren
             */
            GenerateDefaultValues(null);

            // GenerateDefaultValues has just set the object to initialized and the active index to
            // 0. Both are reset here so the object reports uncalibrated until a load, while the
            // default entry with serial "" stays in the list.
            m_IsInitialized = false;
            m_Path = "";
            m_startSerialNumber = "";
            m_CalcIdx = -1;
        }

        /// <summary>
        /// Always returns true once the directory exists. A missing or empty file is replaced by
        /// defaults and written back; an unreadable one is kept and the defaults stay in memory.
        /// The version upgrade runs last so that it sees the entry m_CalcIdx selects.
        /// </summary>
        public bool LoadOrCreateCalibration(String pathDirectory, String mtbId, String serialNumber)
        {
            // A null serial becomes "", which matches the same entry as an empty serial in every
            // later lookup.
            m_startSerialNumber = "";
            if (serialNumber != null)
            {
                m_startSerialNumber = serialNumber;
            }

            m_IsInitialized = false;
            Boolean Returnvalue = false;
            /*
             * Verzeichnis erzeugen, falls es nicht existiert
             */
            if (!Directory.Exists(pathDirectory))
            {
                Directory.CreateDirectory(pathDirectory);
            }

            // The file name is mtbId plus .xml, joined to the directory with a backslash. Every
            // later store and reload uses the m_Path set here.
            m_Path = pathDirectory + "\\" + mtbId + ".xml";

            if (File.Exists(m_Path))
            {
                if (m_AvailableCalibrations.LoadFromFile(m_Path))
                {
                    // A readable but empty file gets a default entry for the start serial, and
                    // that entry is written straight back to the file.
                    if (m_AvailableCalibrations.AvailableCalibrations.Count == 0)
                    {
                        GenerateDefaultValues(m_startSerialNumber);
                        m_AvailableCalibrations.StoreToFile(m_Path);
                    }
                    else
                    {
                        // If no stored entry has this serial, a default one is appended in memory
                        // only. It reaches the file on the next store, because its current version
                        // keeps the conversion below from writing.
                        m_CalcIdx = GetCalibrationIndexForSerialNumber(m_startSerialNumber);
                        if (m_CalcIdx == -1)
                        {
                            GenerateDefaultValues(m_startSerialNumber);
                        }
                    }

                    m_IsInitialized = true;
                    Returnvalue = true;
                }
                else
                {
                    // An unreadable file is kept; the defaults stay in memory until the next store.
                    GenerateDefaultValues(m_startSerialNumber);

                    m_IsInitialized = true;
                    Returnvalue = true;
                }
            }
            else
            {
                // No file exists yet, so defaults are created and written, and later reloads find
                // a file.
                GenerateDefaultValues(m_startSerialNumber);
                m_AvailableCalibrations.StoreToFile(m_Path);
                m_IsInitialized = true;
                Returnvalue = true;
            }

            if (Returnvalue)
            {
                // ConvertVersion returns true only when it changed the active entry, and only then
                // is the file rewritten.
                if(this.ConvertVersion())
                {
                    this.StoreToFile();
                }
            }

            return Returnvalue;
        }

        /// <summary>
        /// Unlike StoreToFile, this method does not pass on the result of the write: true means
        /// only that the object was initialized.
        /// </summary>
        public bool StoreCalibration()
        {
            if (!m_IsInitialized)
            {
                return false;
            }

            m_AvailableCalibrations.StoreToFile(m_Path);

            return true;
        }


        /// <summary>
        /// Reuses the entry that already holds this serial (null counts as "") or appends a new
        /// one. It then replaces that entry's information and both lists, so any stored values for
        /// the serial are lost. It also sets m_IsInitialized and makes this entry the active one.
        /// </summary>
        public void GenerateDefaultValues(String serialNumber)
        {
            String WorkingSn = "";
            if (serialNumber != null)
            {
                WorkingSn = serialNumber;
            }

            int IdInList = this.GetCalibrationIndexForSerialNumber(WorkingSn);

            if (IdInList == -1)
            {
                m_AvailableCalibrations.AvailableCalibrations.Add(new MTBRTCalibration());
                IdInList = m_AvailableCalibrations.AvailableCalibrations.Count - 1;
            }

            m_AvailableCalibrations.AvailableCalibrations[IdInList].SerialNumber = WorkingSn;

            m_AvailableCalibrations.AvailableCalibrations[IdInList].CalibrationInformation = new MTBRTCalibrationInformation();
            m_AvailableCalibrations.AvailableCalibrations[IdInList].CalibrationInformation.StructureVersion = new Version(scanCalibVersionMajor, scanCalibVersionMinor, scanCalibVersionBuild, scanCalibVersionRevision).ToString(4);

            #region Initialisiere SimpleList

            MTBRTCalibrationListSimpleInOut simpleList = new MTBRTCalibrationListSimpleInOut();
            simpleList.InputUnit = "nm";
            simpleList.Interpolation = enumCalibrationIterpolationMode.Calibration_Interpolation_Linear;
            simpleList.Id = "VsdWaveLength";

            simpleList.CalibrationDataList = new List<MTBRTCalibrationListSimpleInOutValue>();
            // Each pair maps a wavelength in nm to an output value. With the 0.1 factors, 450→250,
            // 488→700, 561→1600 and 650→2600, and the interpolation mode set above is linear.
            simpleList.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(450, 0.1 * 2500.0));
            simpleList.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(488, 0.1 * 7000.0));
            simpleList.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(561, 0.1 * 16000.0));
            simpleList.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(650, 0.1 * 26000.0));

            simpleList.RecalculateMinMax();

            #endregion

            #region Initialisiere UniqueDataList

            MTBRTCalibrationListUniqueData uniqueList = new MTBRTCalibrationListUniqueData();
            uniqueList.CalibrationUniqueDataValues = new List<MTBRTCalibrationUniqueDataValue>();
            // Values are stored as strings and parsed by GetMirrorPositionSteps and
            // GetPlatePositionSteps, whose fallback values of 30.0 and 2800.0 match these
            // defaults.
            uniqueList.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "MirrorPosition", Value = "30" });
            uniqueList.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "PlatePosition", Value = "2800" });
            #endregion

            // Slot order matters: the wavelength conversions cast slot 0 to the simple list, while
            // the position getters search all slots for the key/value list.
            m_AvailableCalibrations.AvailableCalibrations[IdInList].CalibrationList = new object[2];
            m_AvailableCalibrations.AvailableCalibrations[IdInList].CalibrationList[0] = simpleList;
            m_AvailableCalibrations.AvailableCalibrations[IdInList].CalibrationList[1] = uniqueList;

            /*
             * Auf initialisiert setzen
             */
            m_IsInitialized = true;
            m_CalcIdx = IdInList;
        }

        private int GetCalibrationIndexForSerialNumber(String serialNumber)
        {
            String WorkingSn = "";
            if (serialNumber != null)
            {
                WorkingSn = serialNumber;
            }

            // A linear search that returns the first match. String == compares by value and is
            // case-sensitive, so serials that differ only in case are separate entries.
            for (int IdInCalibrationList = 0; IdInCalibrationList < m_AvailableCalibrations.AvailableCalibrations.Count; IdInCalibrationList++)
            {
                if (WorkingSn == m_AvailableCalibrations.AvailableCalibrations[IdInCalibrationList].SerialNumber)
                {
                    return IdInCalibrationList;
                }
            }

            return -1;
        }

        public bool IsCalibrated()
        {
            return (m_IsInitialized);
        }

        public bool GetCalibration(out MTBRTCalibration calibrationData)
        {
            // The parameterless overloads use serial "", the same key that
            // GenerateDefaultValues(null) creates.
            return GetCalibration(out calibrationData, "");
        }


        public bool GetCalibration(out MTBRTCalibration calibrationData, String serialNumber)
        {
            /*
             * Wenn nicht initialisiert, dann hat das alles keinen Sinn 
             */
            if (!m_IsInitialized)
            {
                calibrationData = null;
                return false;
            }

            int WorkingIdx = GetCalibrationIndexForSerialNumber(serialNumber);

            if (WorkingIdx == -1)
            {
                calibrationData = null;
                return false;
            }

            // A successful lookup also makes that entry active, so later wavelength and position
            // queries read it.
            m_CalcIdx = WorkingIdx;

            // MTBRTCalibration is a reference type (null is assigned to it above), so the caller
            // gets the stored entry itself. Changes the caller makes to it alter this list without
            // going through SetCalibration.
            calibrationData = m_AvailableCalibrations.AvailableCalibrations[WorkingIdx];

            return true;
        }

        public bool SetCalibration(MTBRTCalibration calibrationData)
        {
            return SetCalibration(calibrationData, "");
        }

        public bool SetCalibration(MTBRTCalibration calibrationData, String serialNumber)
        {
            if (!m_IsInitialized)
            {
                return false;
            }

            int WorkingIdx = GetCalibrationIndexForSerialNumber(serialNumber);
            if (WorkingIdx == -1)
            {
                // For an unknown serial, a default entry is created and made active first, then
                // replaced by calibrationData. The new object is stored with its own SerialNumber,
                // and later lookups match on that field.
                if (!GenerateStandardCalibrationData(serialNumber))
                {
                    return false;
                }
            }
            else
            {
                m_CalcIdx = WorkingIdx;
            }

            // Changes stay in memory until StoreCalibration or StoreToFile writes them.
            m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx] = calibrationData;

            return true;
        }

        public bool GenerateStandardCalibrationData(String serialNumber)
        {
            if (!m_IsInitialized)
            {
                return false;
            }

            GenerateDefaultValues(serialNumber);

            return true;
        }

        public bool SendCalibrationToHardware(MTBRTCalibration calibrationData)
        {
            return false;
        }

        public bool StoreToFile()
        {
            if (!m_IsInitialized)
            {
                return false;
            }

            return m_AvailableCalibrations.StoreToFile(m_Path);
        }

        public bool ReloadFromFile()
        {
            // Only LoadOrCreateCalibration sets m_Path, so a reload before it has run returns
            // false.
            if (this.m_Path == "")
            {
                return false;
            }

            Boolean Returnvalue = false;
            if (m_AvailableCalibrations.LoadFromFile(m_Path))
            {
                if (m_AvailableCalibrations.AvailableCalibrations.Count == 0)
                {
                    GenerateDefaultValues(m_startSerialNumber);
                    m_AvailableCalibrations.StoreToFile(m_Path);
                }
                else
                {
                    m_CalcIdx = GetCalibrationIndexForSerialNumber(m_startSerialNumber);
                    if (m_CalcIdx == -1)
                    {
                        GenerateDefaultValues(m_startSerialNumber);
                    }
                }

                m_IsInitialized = true;
                Returnvalue = true;
            }
            else
            {
                // As in LoadOrCreateCalibration, an existing file that fails to load is left
                // untouched, and defaults go to disk only when the file is missing.
                GenerateDefaultValues(m_startSerialNumber);
                if (!File.Exists(m_Path))
                {
                    m_AvailableCalibrations.StoreToFile(m_Path);
                }

                m_IsInitialized = true;
                Returnvalue = true;
            }

            if (Returnvalue)
            {
                if(this.ConvertVersion())
                {
                    this.StoreToFile();
                }
            }

            return Returnvalue;
        }

        public virtual bool ReloadFromHardware()
        {
            return false;
        }

        public double GetWaveLengthFromAbsValue(double absValue)
        {
            // Before initialization the value passes through unchanged, so callers get an identity
            // mapping rather than an error.
            if (!m_IsInitialized)
            {
                return absValue;
            }

            // Looks up the slot 0 table in reverse. With the defaults, an output of 700
            // corresponds to 488 nm.
            return
                (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[0] as MTBRTCalibrationListSimpleInOut).GetInputFromOutput(absValue);

        }

        public double GetAbsValueFromWaveLength(double waveLength)
        {
            if (!m_IsInitialized)
            {
                return waveLength;
            }

            // Looks up the same table forward. With the defaults, 561 nm gives 1600.
            return
                (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[0] as MTBRTCalibrationListSimpleInOut).GetOutputFromInput(waveLength);

        }

        public bool GetMirrorPositionSteps(out double position)
        {
            // The fallback is assigned before any check, so the caller receives 30.0 even when the
            // method returns false.
            position = 30.0;
            if (!m_IsInitialized)
            {
                return false;
            }

            // Searches every key/value list of the active entry. An unparsable MirrorPosition
            // value is skipped and the search goes on, so the first parsable one wins.
            // Double.TryParse uses the current culture.
            for(int list = 0; list < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; list ++)
            {
                if(m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[list] is MTBRTCalibrationListUniqueData)
                {
                    for(int Idx =0 ; Idx < (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[list] as MTBRTCalibrationListUniqueData).CalibrationUniqueDataValues.Count; Idx ++)
                    {
                       MTBRTCalibrationUniqueDataValue uniqueValue = (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[list] as MTBRTCalibrationListUniqueData).CalibrationUniqueDataValues[Idx];
                       if(uniqueValue.Key =="MirrorPosition")
                       {
                            double value = 30.0;
                            if (Double.TryParse(uniqueValue.Value, out value))
                            {
                                position = value;
                                return true;
                            }
                       }
                    }
                }
            }

            return false;
        }

        public bool GetPlatePositionSteps(out double position)
        {
            // Runs the same search as GetMirrorPositionSteps for the PlatePosition key and returns
            // 2800.0 whenever the result is false.
            position = 2800.0;
            if (!m_IsInitialized)
            {
                return false;
            }

            for (int list = 0; list < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; list ++)
            {
                if(m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[list] is MTBRTCalibrationListUniqueData)
                {
                    for(int Idx = 0 ; Idx < (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[list] as MTBRTCalibrationListUniqueData).CalibrationUniqueDataValues.Count; Idx ++)
                    {
                       MTBRTCalibrationUniqueDataValue uniqueValue = (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[list] as MTBRTCalibrationListUniqueData).CalibrationUniqueDataValues[Idx];
                       if(uniqueValue.Key =="PlatePosition")
                       {
                            double value = 2800.0;
                            if (Double.TryParse(uniqueValue.Value, out value))
                            {
                                position = value;
                                return true;
                            }
                       }
                    }
                }
            }

            return false;
        }

        private bool ConvertVersion()
        {
            if (!m_IsInitialized)
            {
                return false;
            }

            if (this.m_AvailableCalibrations.AvailableCalibrations == null)
            {
                return false;
            }


            Version StandardCurrentVersion = new Version(scanCalibVersionMajor, scanCalibVersionMinor, scanCalibVersionBuild, scanCalibVersionRevision);

            // Only the active entry is checked, and the other entries keep their version. new
            // Version throws on a string that is not a valid version, and that exception passes up
            // through the load and reload methods.
            Version WorkingVersion = new Version(this.m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationInformation.StructureVersion);
            if (WorkingVersion >= StandardCurrentVersion)
            {
                return false;
            }


            Boolean Returnvalue = false;
            if (WorkingVersion == new Version(1, 0, 0, 0))
            {
                // MTBRTCalibration is a reference type, so the field changes made through Working
                // land in the list entry itself.
                MTBRTCalibration Working = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx];
                Returnvalue = Convert_1_0_0_0(ref Working, StandardCurrentVersion);
            }

            return Returnvalue;
        }

        private Boolean Convert_1_0_0_0(ref MTBRTCalibration calibrationData, Version newVersion)
        {
            if (calibrationData == null)
            {
                return false;
            }

            if (newVersion == new Version(1, 0, 1, 0))
            {
                int UniqueListIndex = -1;
                if (calibrationData.CalibrationList == null)
                {
                    calibrationData.CalibrationList = new Object[0];
                }
                // The first null slot or existing key/value list, whichever comes first, is
                // reused. For example, [simple, null] reuses index 1.
                for (int list = 0; list < calibrationData.CalibrationList.Length; list ++)
                {
                    if (calibrationData.CalibrationList[list] == null)
                    {
                        UniqueListIndex = list;
                        break;
                    }
                    if(calibrationData.CalibrationList[list] is MTBRTCalibrationListUniqueData)
                    {
                        UniqueListIndex = list;
                        break;
                    }
                }

                // When no slot is found, the array grows by one and the existing entries are
                // copied. For example, [simple] becomes [simple, key/value list].
                if (UniqueListIndex == -1)
                {
                    Object[] array = new Object[calibrationData.CalibrationList.Length + 1];
                    for(int k= 0; k < calibrationData.CalibrationList.Length; k ++)
                    {
                        array[k] = calibrationData.CalibrationList[k];
                    }

                    calibrationData.CalibrationList = array;
                    UniqueListIndex = array.Length - 1;
                }

                // A fresh list with the default positions replaces any existing key/value list, so
                // any other keys in that list are dropped.
                MTBRTCalibrationListUniqueData uniqueList = new MTBRTCalibrationListUniqueData();
                uniqueList.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "MirrorPosition", Value = "30" });
                uniqueList.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "PlatePosition", Value = "2800" });

                calibrationData.CalibrationList[UniqueListIndex] = uniqueList;

                // Stamping the new version makes later ConvertVersion calls return false for this
                // entry.
                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);

                return true;
            }

            return false;
        }

        #region private member

        private const int scanCalibVersionMajor = 1;
        private const int scanCalibVersionMinor = 0;
        private const int scanCalibVersionBuild = 1;
        private const int scanCalibVersionRevision = 0;

        /// <summary>
        /// Index of the active entry. It stays -1 until a load or GenerateDefaultValues sets it,
        /// and the query methods index with it directly once m_IsInitialized is true.
        /// </summary>
        private int m_CalcIdx;
        private String m_Path;
        /// <summary>
        /// The serial given to LoadOrCreateCalibration, which ReloadFromFile reuses to choose the
        /// active entry.
        /// </summary>
        private string m_startSerialNumber;
        #endregion

    }
}
