using System;
using System.Collections.Generic;
using System.Linq;
using ZENLELIO.MTB.Api;
using System.IO;
using Interop;


namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base implementation of a Calibration interface for all scanner systems located in the RTKernel
    /// </summary>
    public class MTBRTScannerCalibration : IMTBCalibration 
    {
        #region Private fields
        private const int scanCalibVersionMajor = 1;
        private const int scanCalibVersionMinor = 0;
        private const int scanCalibVersionBuild = 4;
        private const int scanCalibVersionRevision = 0;

        /// <summary>
        /// All calibration sets of the XML file, one per serial number; created once here and
        /// reused by every load, default generation and store, since no other line reassigns it.
        /// </summary>
        private MTBRTCalibrationAvailable m_AvailableCalibrations;

        /// <summary>
        /// True once a usable set is active; StoreToFile, GetCalibration, SetCalibration,
        /// IsCalibrated and ConvertVersion refuse to work while it is false.
        /// </summary>
        private bool m_IsInitialized;
        /// <summary>
        /// Index of the active set in AvailableCalibrations, or -1 when none is chosen;
        /// CheckCalibrationIndex rejects values outside 0..Count-1 before they are used.
        /// </summary>
        private int m_CalcIdx;
        /// <summary>
        /// Full path of the calibration XML, built by LoadOrCreateCalibration; while it is empty
        /// ReloadFromFile fails and no template can be located.
        /// </summary>
        private string m_Path;
        /// <summary>
        /// Directory holding template XML files; while it is null or empty, GenerateDefaultValues
        /// cannot copy a template and leaves an uninitialised placeholder set.
        /// </summary>
        private string m_TemplatePath;

        /// <summary>
        /// Serial number given to the last LoadOrCreateCalibration call, with null stored as an
        /// empty string; ReloadFromFile selects or creates the set for it.
        /// </summary>
        private string m_startSerialNumber;
        #endregion

        #region IMTBCalibration Members
        public MTBRTScannerCalibration()
        {
            m_AvailableCalibrations = new MTBRTCalibrationAvailable();

            // TemplatePath is still unset here, so this call cannot reach a template and only adds
            // or resets an entry with an empty serial and no calibration list.
            GenerateDefaultValues(null);

            m_IsInitialized = false;
            m_Path = "";
            m_startSerialNumber = "";
            m_SystemApplications = (MTBRTSystemApplications)0;

            // Overrides the index GenerateDefaultValues just set, so nothing counts as active
            // until a load succeeds; the flag above is cleared for the same reason.
            m_CalcIdx = -1;
        }

        /// <summary>
        /// Needed for generation of standard calibration data
        /// </summary>
        public string TemplatePath
        {
            // Must be assigned before LoadOrCreateCalibration if defaults should come from a
            // template; whether the directory exists is checked only when defaults are generated.
            set
            {
                m_TemplatePath = value;
            }
        }

        /// <summary>
        /// Inform Calibration Interface about system applications
        /// </summary>
        protected MTBRTSystemApplications m_SystemApplications;
        /// <summary>
        /// Stored in the protected m_SystemApplications field, where derived scanner classes can
        /// read it; none of the logic in this class consults it.
        /// </summary>
        public MTBRTSystemApplications SystemApplications
        {
            set
            {
                m_SystemApplications = value;
            }
        }
        

        /// <summary>
        /// Loads calibration data or creates object of content
        /// </summary>
        /// <param name="pathDirectory">directory where to save or load the file</param>
        /// <param name="mtbId"></param>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public bool LoadOrCreateCalibration(string pathDirectory, string mtbId, string serialNumber)
        {
            // Remembered so ReloadFromFile can later select the same set; a null serial is treated
            // like an empty string here and in every lookup.
            m_startSerialNumber = "";
            if (serialNumber != null)
            {
                m_startSerialNumber = serialNumber;
            }
            // Cleared first so the result reflects only what this call finds.
            m_IsInitialized = false;


            bool ret = false;

            // The directory is created when absent so the stores below can write the file.
            if (!Directory.Exists(pathDirectory))
            {
                Directory.CreateDirectory(pathDirectory);
            }
            // The file name is the identifier plus .xml, for example directory dir and id ABC_2
            // give dir\ABC_2.xml; ReadCalibrationFromTemplate later extracts ABC_2 back from this
            // path.
            m_Path = pathDirectory + "\\" + mtbId + ".xml";

            if (File.Exists(m_Path))
            {
                // When the file parses, the outcome depends on whether it holds any set at all and
                // whether one matches the remembered serial.
                if (m_AvailableCalibrations.LoadFromFile(m_Path))
                {
                    // A file without sets gets a default set and is rewritten at once, even when
                    // no template was found and the set stays uninitialised.
                    if (m_AvailableCalibrations.AvailableCalibrations.Count == 0)
                    {
                        GenerateDefaultValues(m_startSerialNumber);
                        m_AvailableCalibrations.StoreToFile(m_Path);
                    }
                    else
                    {
                        // A set with the same serial becomes active and marks the instance
                        // initialised without consulting any template.
                        m_CalcIdx = GetCalibrationIndexForSerialNumber(m_startSerialNumber);
                        if (m_CalcIdx == -1)
                        {
                            // Unknown serial: GenerateDefaultValues appends a set for it, and
                            // nothing is written in this branch.
                            GenerateDefaultValues(m_startSerialNumber);
                        }
                        else
                        {
                            m_IsInitialized = true;
                        }
                    }
                    // The result is the flag itself, so a default set built without a template
                    // yields false even though a set now exists.
                    ret = m_IsInitialized;
                }
                else
                {
                    // An unreadable file is kept; the defaults stay in memory until the next store.
                    GenerateDefaultValues(m_startSerialNumber);
                    ret = m_IsInitialized;
                }
            }
            else
            {
                // No file yet: a default set is built and written immediately so the file exists
                // for later reloads.
                GenerateDefaultValues(m_startSerialNumber);
                // Calls the collection's StoreToFile directly, because this class's own
                // StoreToFile refuses while m_IsInitialized is false, which holds whenever no
                // template was copied.
                m_AvailableCalibrations.StoreToFile(m_Path);
                ret = m_IsInitialized;
            }
            if (ret)
            {
                // Upgrading runs only after a successful load; a true result means the active set
                // changed, so it is persisted through the guarded StoreToFile.
                if (ConvertVersion())
                {
                    StoreToFile();
                }
            }
            


            return ret;
        }


        /// <summary>
        /// Replaces the set at calibrationIndex with the first set of a template file chosen from
        /// the calibration file name; on any missing input, file or content it returns false and
        /// leaves the collection untouched.
        /// </summary>
        private bool ReadCalibrationFromTemplate(int calibrationIndex)
        {
            // Both paths must be known, which is why the constructor's default call and any call
            // before LoadOrCreateCalibration never use a template.
            if (string.IsNullOrEmpty(m_TemplatePath) || string.IsNullOrEmpty(m_Path))
            {
                return false;
            }
            if (!Directory.Exists(m_TemplatePath))
            {
                return false;
            }
            if (0 > calibrationIndex)
            {
                return false;
            }
            // Takes the text between the last backslash and the last dot: dir\ABC_2.xml yields
            // ABC_2. A path without a backslash, or with its last dot before the backslash, leaves
            // the id empty and the method fails.
            int slashpos = m_Path.LastIndexOf("\\");
            int dotpos = m_Path.LastIndexOf(".");
            string mtbRTId = "";
            if (0 <= slashpos && 0 <= dotpos && dotpos > slashpos)
            {
                mtbRTId = m_Path.Substring(slashpos + 1, dotpos - slashpos - 1);
            }
            if (mtbRTId == "")
            {
                return false;
            }
            string templateFile = m_TemplatePath + "\\" + mtbRTId + ".xml";
            if (!File.Exists(templateFile))
            {
                // Fallback drops the last underscore suffix once: ABC_2 tries ABC_2.xml first,
                // then ABC.xml, and A_B_C falls back only to A_B.xml. An id without an underscore
                // fails here.
                int p = mtbRTId.LastIndexOf("_");
                if (0 > p)
                {
                    return false;
                }
                mtbRTId = mtbRTId.Substring(0, p);
                templateFile = m_TemplatePath + "\\" + mtbRTId + ".xml";
                if (!File.Exists(templateFile))
                {
                    return false;
                }
            }
            // Loaded into a separate collection so a failing or empty template leaves the live
            // sets untouched.
            MTBRTCalibrationAvailable templateCalibs = new MTBRTCalibrationAvailable();
            if (!templateCalibs.LoadFromFile(templateFile))
            {
                return false;
            }
            if (templateCalibs.AvailableCalibrations.Count == 0)
            {
                return false;
            }
            // Only the template's first set is used; it replaces the whole slot, and
            // GenerateDefaultValues then overwrites its serial and metadata.
            m_AvailableCalibrations.AvailableCalibrations[calibrationIndex] = templateCalibs.AvailableCalibrations[0];
            return true;
        }


        /// <summary>
        /// Generates standard calibration data
        /// </summary>
        /// <param name="serialNumber">system serial number</param>
        public void GenerateDefaultValues(string serialNumber)
        {
            // Builds or resets the set for a serial, copied from a template when one is found and
            // otherwise an empty placeholder; either way m_CalcIdx ends on that set.
            string sn = "";
            if (serialNumber != null)
            {
                sn = serialNumber;
            }
            // An existing set with the same serial is reused and overwritten rather than
            // duplicated.
            int calibrationIndex = GetCalibrationIndexForSerialNumber(sn);
            if (calibrationIndex == -1)
            {
                m_AvailableCalibrations.AvailableCalibrations.Add(new MTBRTCalibration());
                // The new set sits at the end, so with two sets already present its index is 2.
                calibrationIndex = m_AvailableCalibrations.AvailableCalibrations.Count - 1;
            }
            // Template success is the only path through this method that leaves the instance
            // initialised.
            if (ReadCalibrationFromTemplate(calibrationIndex))
            {
                m_AvailableCalibrations.AvailableCalibrations[calibrationIndex].SerialNumber = sn;
                m_AvailableCalibrations.AvailableCalibrations[calibrationIndex].CalibrationInformation.Time = DateTime.Now;
                // Validate compares against this exact ToolName text to warn that the set holds
                // standard data.
                m_AvailableCalibrations.AvailableCalibrations[calibrationIndex].CalibrationInformation.ToolName = "Internal standard data.";
                m_AvailableCalibrations.AvailableCalibrations[calibrationIndex].CalibrationInformation.User = "MTBRT";

                m_IsInitialized = true;
                m_CalcIdx = calibrationIndex;
                // A template may carry an older StructureVersion, so it is upgraded at once
                // against the index set just above.
                ConvertVersion();
                return;
            }
            // No template: the slot gets fresh metadata at the current structure version and loses
            // any calibration list it had.
            m_AvailableCalibrations.AvailableCalibrations[calibrationIndex].SerialNumber = sn;
            m_AvailableCalibrations.AvailableCalibrations[calibrationIndex].CalibrationInformation = new MTBRTCalibrationInformation();
            m_AvailableCalibrations.AvailableCalibrations[calibrationIndex].CalibrationInformation.StructureVersion = new Version(scanCalibVersionMajor, scanCalibVersionMinor, scanCalibVersionBuild, scanCalibVersionRevision).ToString(4);
            m_AvailableCalibrations.AvailableCalibrations[calibrationIndex].CalibrationInformation.Time = DateTime.Now;
            m_AvailableCalibrations.AvailableCalibrations[calibrationIndex].CalibrationInformation.ToolName = "Internal standard data.";
            m_AvailableCalibrations.AvailableCalibrations[calibrationIndex].CalibrationInformation.User = "MTBRT";
            // A null list makes IsCalibrated false, so every speed and rotation query returns its
            // fallback value.
            m_AvailableCalibrations.AvailableCalibrations[calibrationIndex].CalibrationList = null;
            // Left uninitialised so the guarded StoreToFile, GetCalibration and SetCalibration
            // refuse to work on the placeholder.
            m_IsInitialized = false;
            m_CalcIdx = calibrationIndex;
        }

        /// <summary>
        /// Linear search for the first set whose SerialNumber equals the given serial, null being
        /// treated as empty; -1 when none matches.
        /// </summary>
        private int GetCalibrationIndexForSerialNumber(string serialNumber)
        {
            string sn = "";
            if (serialNumber != null)
            {
                sn = serialNumber;
            }
            for (int i = 0; i < m_AvailableCalibrations.AvailableCalibrations.Count; i++)
            {
                // String equality is ordinal and case-sensitive, so abc and ABC are different
                // sets; a set whose SerialNumber is null never matches, because sn is never null.
                if (sn == m_AvailableCalibrations.AvailableCalibrations[i].SerialNumber)
                {
                    return i;
                }
            }
            return -1;
        }
        #endregion
        #region Validation
        /// <summary>
        /// Validates calibration data that all parameters are correct. This operation is valid for standard usage
        /// only. If this function throws a exception the calibration data might be usable for custom made systems.
        /// </summary>
        /// <param name="scannerID">scanner name</param>
        /// <param name="warningMessage">warnings but still operational calibration data</param>
        /// <param name="errorMessage">errors in calibration data</param>
        public void Validate(string scannerID, ref string warningMessage, ref string errorMessage)
        {
            // Reports through the two strings instead of throwing: an uncalibrated instance gets
            // one error and no further checks, otherwise each missing required part of the active
            // set appends its own message.
            if (!IsCalibrated())
            {
                errorMessage += scannerID + " is not calibrated!\n";
                return;
            }

            // Flags and waveform lists record what the active set actually contains; the Need*
            // methods below decide which of it is required.
            bool speedCalibOk = false;
            bool dacWaitTimes = false;
            List<int> synthWaveforms = new List<int>();
            List<int> readbackWaveforms = new List<int>();
            List<Interop.RTWrapperLib.enumFrequencyReponseType> freqRespWaveforms = new List<Interop.RTWrapperLib.enumFrequencyReponseType>();

            for (int i = 0; i < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; i++)
            {
                object calibData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[i];
                // Null slots are skipped; Convert_1_0_2_0 leaves slot 0 null when the old set had
                // no unique data.
                if (calibData == null)
                {
                    continue;
                }
                if (calibData is MTBRTCalibrationListSimpleInOut)
                {
                    // A speed or DAC wait-time list counts only when it has at least one entry, so
                    // an empty list is treated like an absent one.
                    if ((calibData as MTBRTCalibrationListSimpleInOut).CalibrationDataList == null ||
                        0 >= (calibData as MTBRTCalibrationListSimpleInOut).CalibrationDataList.Count)
                    {
                        continue;
                    }
                    switch ((calibData as MTBRTCalibrationListSimpleInOut).Id)
                    {
                        case "AvailableScannerSpeeds":
                            speedCalibOk = true;
                            break;
                        case "DacWaitTimes":
                            dacWaitTimes = true;
                            break;
                        default:
                            break;
                    }
                }
                // Each entry inside the three container types contributes its waveform or response
                // type; duplicates are harmless because the lists are only searched with Contains.
                if (calibData is MTBRTCalibrationListScannerSyntheseData)
                {
                    MTBRTCalibrationListScannerSyntheseData synthData = calibData as MTBRTCalibrationListScannerSyntheseData;
                    if (synthData.ScannerSyntheseData != null && 0 < synthData.ScannerSyntheseData.Count)
                    {
                        foreach (MTBRTCalibrationListScannerCalibration calibE in synthData.ScannerSyntheseData)
                        {
                            synthWaveforms.Add(calibE.Waveform);
                        }
                    }
                }
                else if (calibData is MTBRTCalibrationListScannerReadbackData)
                {
                    MTBRTCalibrationListScannerReadbackData readData = calibData as MTBRTCalibrationListScannerReadbackData;
                    if (readData.ScannerReadbackData != null && 0 < readData.ScannerReadbackData.Count)
                    {
                        foreach (MTBRTCalibrationListReadbackCalibration calibE in readData.ScannerReadbackData)
                        {
                            readbackWaveforms.Add(calibE.Waveform);
                        }
                    }
                }
                else if (calibData is MTBRTCalibrationListScannerFrequencyResponseData)
                {
                    MTBRTCalibrationListScannerFrequencyResponseData freqRespData = calibData as MTBRTCalibrationListScannerFrequencyResponseData;
                    if (freqRespData.ScannerFrequencyResponseData != null && 0 < freqRespData.ScannerFrequencyResponseData.Count)
                    {
                        foreach (MTBRTCalibrationListFrequencyResponse freqResp in freqRespData.ScannerFrequencyResponseData)
                        {
                            freqRespWaveforms.Add(freqResp.FrequencyResponseType);
                        }
                    }
                }
            }

            // In the base class only the triangle synthesis check can add an error, since every
            // other Need* method returns false; derived classes widen the checks by overriding
            // them.
            if (NeedSpeedCalibrationData() && !speedCalibOk)
            {
                errorMessage += scannerID + ": No speed calibration data\n";
            }
            if (NeedDacWaitTimeCalibration() && !dacWaitTimes)
            {
                errorMessage += scannerID + ": No DAC wait time calibration data\n";
            }

            // Synthesis and readback lists hold waveform numbers as int, so each enum value is
            // cast before the requirement and the presence are compared.
            if (NeedSyntheseCalibrationData((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_Triangle) && !synthWaveforms.Contains((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_Triangle))
            {
                errorMessage += scannerID + ": No triangle synthese data\n";
            }
            if (NeedSyntheseCalibrationData((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_DoubleFrequencySawTooth) && !synthWaveforms.Contains((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_DoubleFrequencySawTooth))
            {
                errorMessage += scannerID + ": No double frequency sawtooth synthese data\n";
            }
            if (NeedSyntheseCalibrationData((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_SingleFrequencySawTooth) && !synthWaveforms.Contains((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_SingleFrequencySawTooth))
            {
                errorMessage += scannerID + ": No single frequency sawtooth synthese data";
            }
            if (NeedReadbackCalibrationData((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_Triangle) && !readbackWaveforms.Contains((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_Triangle))
            {
                errorMessage += scannerID + ": No triangle readback data";
            }
            if (NeedReadbackCalibrationData((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_DoubleFrequencySawTooth) && !readbackWaveforms.Contains((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_DoubleFrequencySawTooth))
            {
                errorMessage += scannerID + ": No double frequency sawtooth readback data";
            }
            if (NeedReadbackCalibrationData((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_SingleFrequencySawTooth) && !readbackWaveforms.Contains((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_SingleFrequencySawTooth))
            {
                errorMessage += scannerID + ": No single frequency sawtooth readback data";
            }
            if (NeedFrequencyResponseData(Interop.RTWrapperLib.enumFrequencyReponseType.eFrequencyReponseType_ControlVoltageToReadbackVoltage) && !freqRespWaveforms.Contains(Interop.RTWrapperLib.enumFrequencyReponseType.eFrequencyReponseType_ControlVoltageToReadbackVoltage))
            {
                errorMessage += scannerID + ": No voltage to voltage frequency response data";
            }
            if (NeedFrequencyResponseData(Interop.RTWrapperLib.enumFrequencyReponseType.eFrequencyReponseType_ControlVoltageToMechanicPosition) && !freqRespWaveforms.Contains(Interop.RTWrapperLib.enumFrequencyReponseType.eFrequencyReponseType_ControlVoltageToMechanicPosition))
            {
                errorMessage += scannerID + ": No voltage to position frequency response data";
            }
            if (NeedFrequencyResponseData(Interop.RTWrapperLib.enumFrequencyReponseType.eFrequencyReponseType_MechanicPositionToReadbackVoltage) && !freqRespWaveforms.Contains(Interop.RTWrapperLib.enumFrequencyReponseType.eFrequencyReponseType_MechanicPositionToReadbackVoltage))
            {
                errorMessage += scannerID + ": No position to voltage frequency response data";
            }

            // Sets built by GenerateDefaultValues carry this exact ToolName; they still pass
            // validation but add a warning.
            if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationInformation.ToolName == "Internal standard data.")
            {
                warningMessage += scannerID + ": Calibration data are marked as 'standard calibration data'.\nPlease use only with simulator or in offline mode!\n";
            }
        }
        /// <summary>
        /// Inform calibration interface if the hardware require speed calibration data
        /// </summary>
        /// <returns></returns>
        public virtual bool NeedSpeedCalibrationData()
        {
            // Base scanners need no speed table; returning false also keeps Convert_1_0_2_0 from
            // filling the AvailableScannerSpeeds list.
            return false;
        }
        /// <summary>
        /// Inform calibration interface if the hardware require synthese calibration data
        /// </summary>
        /// <param name="waveform"></param>
        /// <returns></returns>
        public virtual bool NeedSyntheseCalibrationData(int waveform)
        {
            // Any waveform other than triangle returns false, so Validate checks sawtooth
            // synthesis data only when a derived class overrides this.
            if (waveform == (int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_Triangle)
            {
                // always required for all scanners
                return true;
            }
            return false;
        }
        /// <summary>
        /// Inform calibration interface if the hardware require readback calibration data
        /// </summary>
        /// <param name="waveform"></param>
        /// <returns></returns>
        public virtual bool NeedReadbackCalibrationData(int waveform)
        {
            // Derived classes return true for each waveform whose readback data Validate should
            // demand.
            return false;
        }
        /// <summary>
        /// Inform calibration interface if the hardware require frequency response data
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public virtual bool NeedFrequencyResponseData(Interop.RTWrapperLib.enumFrequencyReponseType type)
        {
            // Derived classes return true for each response type that Validate should demand.
            return false;
        }
        /// <summary>
        /// Inform calibration interface if the hardware require DAC-Wait-Time calibration data
        /// </summary>
        /// <returns></returns>
        public virtual bool NeedDacWaitTimeCalibration()
        {
            // Derived classes return true when Validate should demand a non-empty DacWaitTimes
            // list.
            return false;
        }
        #endregion
        #region IMTBCalibration Members


        /// <summary>
        /// True only when the collection and its list exist and m_CalcIdx lies in 0..Count-1, so
        /// for example -1, or 3 with three sets, is rejected.
        /// </summary>
        private bool CheckCalibrationIndex()
        {
            if (null == m_AvailableCalibrations || null == m_AvailableCalibrations.AvailableCalibrations)
            {
                return false;
            }
            if (0 > m_CalcIdx || m_CalcIdx >= m_AvailableCalibrations.AvailableCalibrations.Count)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does the calibration class contain a usable calibration data set
        /// </summary>
        /// <returns></returns>
        public bool IsCalibrated()
        {
            // Requires a valid active index, a non-empty calibration list on that set and the
            // initialised flag; every scanner query below starts with this check.
            if (!CheckCalibrationIndex())
            {
                return false;
            }
            if (null == m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList ||
                0 == m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length)
            {
                return false;
            }
            return m_IsInitialized;
        }

        public bool GetCalibration(out MTBRTCalibration calibrationData)
        {
            // Uses the empty serial, so it finds the set stored without a serial number.
            return GetCalibration(out calibrationData, "");
        }
        public bool GetCalibration(out MTBRTCalibration calibrationData, string serialNumber)
        {
            if (!m_IsInitialized)
            {
                calibrationData = null;
                return false;
            }
            // The lookup runs only after the initialised check; a null serial matches the set with
            // an empty serial.
            int calibIndex = GetCalibrationIndexForSerialNumber(serialNumber);
            if (-1 == calibIndex)
            {
                calibrationData = null;
                return false;
            }

            // Moving the active index here redirects later speed, rotation and validation queries
            // to this serial's set.
            m_CalcIdx = calibIndex;
            calibrationData = m_AvailableCalibrations.AvailableCalibrations[calibIndex];
            return true;
        }

        public bool SetCalibration(MTBRTCalibration calibrationData)
        {
            return SetCalibration(calibrationData, "");
        }
        public bool SetCalibration(MTBRTCalibration calibrationData, string serialNumber)
        {
            // Stores calibrationData as the set for serialNumber and makes it active; it is
            // refused while uninitialised or when the new data has no calibration list.
            if (!m_IsInitialized)
            {
                return false;
            }
            // do not accept no calibration at all
            if (null == calibrationData.CalibrationList ||
               0 == calibrationData.CalibrationList.Length)
            {
                return false;
            }
            // check if the necessary calibration exists, if not, add it
            int calibIndex = GetCalibrationIndexForSerialNumber(serialNumber);
            // An unknown serial first gets a default set, which moves m_CalcIdx to it; without a
            // template this fails and also leaves the instance uninitialised until the next load.
            if (-1 == calibIndex)
            {
                if (!GenerateStandardCalibrationData(serialNumber))
                {
                    return false;
                }
            }
            else
            {
                m_CalcIdx = calibIndex;
            }
            // A missing serial is copied from the set being replaced, which was found or created
            // for this same serial, so later lookups by it find the new data.
            if (null == calibrationData.SerialNumber)
            {
                calibrationData.SerialNumber = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].SerialNumber;
            }
            // The new object takes the slot outright; the previous set for this serial is no
            // longer held by the collection.
            m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx] = calibrationData;
            for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
            {
                // RecalculateMinMax runs on every simple in/out list of the new data; other list
                // types are stored as given.
                if (calibrationData.CalibrationList[i] is MTBRTCalibrationListSimpleInOut)
                {
                    (calibrationData.CalibrationList[i] as MTBRTCalibrationListSimpleInOut).RecalculateMinMax();
                }
            }
            return true;
        }
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public bool GenerateStandardCalibrationData(string serialNumber)
        {
            // Returns true only when a template was copied; without one the set is still created
            // but the instance is left uninitialised.
            GenerateDefaultValues(serialNumber);
            return m_IsInitialized;
        }
        /// <param name="calibrationData"></param>
        /// <returns></returns>
        public bool SendCalibrationToHardware(MTBRTCalibration calibrationData)
        {
            // The base class has no hardware path and reports failure for every input.
            return false;
        }

        public bool StoreToFile()
        {
            // Writes the whole collection, every serial, to the path chosen by
            // LoadOrCreateCalibration, and refuses while uninitialised.
            if (!m_IsInitialized)
            {
                return false;
            }
            return m_AvailableCalibrations.StoreToFile(m_Path);
        }
        public bool ReloadFromFile()
        {
            // The constructor sets the path to empty, so this fails until LoadOrCreateCalibration
            // has run on the instance.
            if (m_Path == "")
            {
                return false;
            }
            bool ret = false;
            // Follows the same decisions as LoadOrCreateCalibration for the remembered serial,
            // except that both branches end with the flag set to true, even when the defaults came
            // without a template.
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
                ret = true;
            }
            else
            {
                GenerateDefaultValues(m_startSerialNumber);
                // An unreadable existing file is left as it is; the defaults are written only if
                // the file is missing.
                if (!File.Exists(m_Path))
                {
                    m_AvailableCalibrations.StoreToFile(m_Path);
                }
                m_IsInitialized = true;
                ret = true;
            }
            // ret is true on every path reaching this point, so each reload attempts conversion
            // and, if that changed anything, a save.
            if (ret)
            {
                if (ConvertVersion())
                {
                    StoreToFile();
                }
            }
            return ret;
        }
        /// <summary>
        /// Base scanners cannot read calibration from hardware; derived classes may override this.
        /// </summary>
        public virtual bool ReloadFromHardware()
        {
            return false;
        }
        #endregion

        #region Scanner specific functions for application using ScannerTask
        /// <summary>
        /// Get the rotation offset calibration value
        /// </summary>
        /// <returns></returns>
        public double GetScannerRotationOffset()
        {
            // Returns 0.0 for an uncalibrated instance, a set without unique data, a missing key
            // or an unparsable value.
            if (!IsCalibrated())
            {
                return 0.0;
            }
            for (int i = 0; i < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; i++)
            {
                // Only the first unique-data entry in the list is consulted; the loop returns as
                // soon as it finds one.
                MTBRTCalibrationListUniqueData uniqueData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[i] as MTBRTCalibrationListUniqueData;
                if (uniqueData != null)
                {
                    string sValue;
                    if (!uniqueData.GetValue("ScannerRotationOffset", out sValue))
                    {
                        return 0.0;
                    }
                    double offset = 0.0;
                    // Parsed with the invariant culture, so a stored 0.25 reads the same under
                    // every system locale, while 0,25 fails and yields 0.0.
                    if (double.TryParse(sValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out offset))
                    {
                        return offset;
                    }
                    return 0.0;
                }
            }
            return 0.0;
        }
        /// <summary>
        /// Get the lower bound for available scan speeds
        /// </summary>
        /// <returns></returns>
        public int GetMinimumSpeed()
        {
            if (!IsCalibrated())
            {
                return 0;
            }
            // The first simple in/out list with Id AvailableScannerSpeeds is used; other lists,
            // and later lists with the same Id, are ignored.
            for (int i = 0; i < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; i++)
            {
                if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[i] is MTBRTCalibrationListSimpleInOut)
                {
                    MTBRTCalibrationListSimpleInOut inOutList = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[i] as MTBRTCalibrationListSimpleInOut;
                    if (inOutList.Id == "AvailableScannerSpeeds")
                    {
                        if (null == inOutList.CalibrationDataList)
                        {
                            return 0;
                        }
                        if (0 == inOutList.CalibrationDataList.Count)
                        {
                            return 0;
                        }
                        // The first entry's Input is taken as the minimum, which matches the
                        // lowest speed when entries are in ascending input order, as
                        // Convert_1_0_2_0 builds them with 1, 2, 3 and so on.
                        return (int)inOutList.CalibrationDataList[0].Input;
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// Get the upper bound for available scan speeds
        /// </summary>
        /// <returns></returns>
        public int GetMaximumSpeed()
        {
            if (!IsCalibrated())
            {
                return 0;
            }
            for (int i = 0; i < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; i++)
            {
                if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[i] is MTBRTCalibrationListSimpleInOut)
                {
                    MTBRTCalibrationListSimpleInOut inOutList = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[i] as MTBRTCalibrationListSimpleInOut;
                    if (inOutList.Id == "AvailableScannerSpeeds")
                    {
                        if (null == inOutList.CalibrationDataList)
                        {
                            return 0;
                        }
                        if (0 == inOutList.CalibrationDataList.Count)
                        {
                            return 0;
                        }
                        // Mirror of GetMinimumSpeed using the last entry's Input, for example 5
                        // for a table built with speeds 1 to 5.
                        return (int)inOutList.CalibrationDataList[inOutList.CalibrationDataList.Count-1].Input;
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// Is the requested speed calibrated?
        /// </summary>
        /// <param name="speed"></param>
        /// <returns></returns>
        public bool IsSpeedCalibrated(int speed)
        {
            if (!IsCalibrated())
            {
                return false;
            }
            for (int i = 0; i < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; i++)
            {
                if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[i] is MTBRTCalibrationListSimpleInOut)
                {
                    MTBRTCalibrationListSimpleInOut inOutList = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[i] as MTBRTCalibrationListSimpleInOut;
                    if (inOutList.Id == "AvailableScannerSpeeds")
                    {
                        if (null == inOutList.CalibrationDataList)
                        {
                            return false;
                        }
                        if (0 == inOutList.CalibrationDataList.Count)
                        {
                            return false;
                        }
                        foreach (MTBRTCalibrationListSimpleInOutValue dataSet in inOutList.CalibrationDataList)
                        {
                            // Exact match against the stored inputs; a speed between two entries,
                            // or beyond the last one, counts as not calibrated.
                            if (speed == dataSet.Input)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Gets the calibrated frequency for a scanning speed
        /// </summary>
        /// <param name="speed"></param>
        /// <returns></returns>
        public double GetFrequencyFromSpeed(int speed)
        {
            if (!IsCalibrated())
            {
                // -1.0 signals that no frequency is available, and every failure path of this
                // method returns it.
                return -1.0;
            }
            for (int i = 0; i < m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList.Length; i++)
            {
                if (m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[i] is MTBRTCalibrationListSimpleInOut)
                {
                    MTBRTCalibrationListSimpleInOut inOutList = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationList[i] as MTBRTCalibrationListSimpleInOut;
                    if (inOutList.Id == "AvailableScannerSpeeds")
                    {
                        if (null == inOutList.CalibrationDataList)
                        {
                            return -1.0;
                        }
                        if (0 == inOutList.CalibrationDataList.Count)
                        {
                            return -1.0;
                        }
                        // The speed-to-frequency mapping is done by the list's GetOutputFromInput;
                        // this method adds only the availability checks.
                        return inOutList.GetOutputFromInput(speed);
                    }
                }
            }
            return -1.0;
        }
        #endregion

        private bool ConvertVersion()
        {
            if (!m_IsInitialized)
            {
                return false;
            }
            if (!CheckCalibrationIndex())
            {
                return false;
            }
            Version currentVersion = new Version(scanCalibVersionMajor, scanCalibVersionMinor, scanCalibVersionBuild, scanCalibVersionRevision);
            Version structureVersion = new Version(m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx].CalibrationInformation.StructureVersion);
            if (structureVersion >= currentVersion)
            {
                return false;
            }
            bool retVal = false;
            if (structureVersion == new Version(1, 0, 0, 0))
            {
                // calibData refers to the stored set, so the converter's changes land in the
                // collection; each step re-reads the slot before converting.
                MTBRTCalibration calibData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx];
                structureVersion = new Version(1, 0, 1, 0);
                retVal = Convert_1_0_0_0(ref calibData, structureVersion);
            }
            if (structureVersion == new Version(1, 0, 1, 0))
            {
                MTBRTCalibration calibData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx];
                structureVersion = new Version(1, 0, 2, 0);
                retVal = Convert_1_0_1_0(ref calibData, structureVersion);
            }
            if (structureVersion == new Version(1, 0, 2, 0))
            {
                MTBRTCalibration calibData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx];
                structureVersion = new Version(1, 0, 3, 0);
                retVal = Convert_1_0_2_0(ref calibData, structureVersion);
            }
            if (structureVersion == new Version(1, 0, 3, 0))
            {
                MTBRTCalibration calibData = m_AvailableCalibrations.AvailableCalibrations[m_CalcIdx];
                structureVersion = new Version(1, 0, 4, 0);
                retVal = Convert_1_0_3_0(ref calibData, structureVersion);
            }
            return retVal;
        }

        private bool Convert_1_0_0_0(ref MTBRTCalibration calibrationData, Version newVersion)
        {
            if (null == calibrationData)
            {
                return false;
            }
            if (newVersion == new Version(1, 0, 1, 0))
            {
                int index = -1;
                if (null == calibrationData.CalibrationList)
                {
                    calibrationData.CalibrationList = new object[0];
                }
                // The first slot that is null or already holds unique data is chosen, whichever
                // comes first, so a list of A, null, U picks index 1.
                for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
                {
                    if (null == calibrationData.CalibrationList[i])
                    {
                        index = i;
                        break;
                    }
                    if (calibrationData.CalibrationList[i] is MTBRTCalibrationListUniqueData)
                    {
                        index = i;
                        break;
                    }
                }
                // With no candidate slot, the array is copied into one that is one element longer
                // and the new last slot is used; an empty list becomes a single-slot array.
                if (-1 == index)
                {
                    object[] newCalibrationList = new object[calibrationData.CalibrationList.Length + 1];
                    for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
                    {
                        newCalibrationList[i] = calibrationData.CalibrationList[i];
                    }
                    calibrationData.CalibrationList = newCalibrationList;
                    index = newCalibrationList.Length - 1;
                }
                // A fresh list replaces whatever unique data was in the slot, so earlier keys
                // there are dropped, not merged.
                MTBRTCalibrationListUniqueData listUniqueData = new MTBRTCalibrationListUniqueData();
                listUniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "AmplitudeZoom1", Value = "0.3365715632" });
                listUniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "VelocityCorrection", Value = "0.1875" });
                listUniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "PositionCorrection", Value = "0.4570" });
                listUniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "ErrorCorrection", Value = "0.3125" });
                listUniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "GainCorrection", Value = "0.3125" });
                listUniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "OffsetCorrection", Value = "0.50" });
                calibrationData.CalibrationList[index] = listUniqueData;
                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);
                return true;
            }
            return false;
        }

        private bool Convert_1_0_1_0(ref MTBRTCalibration calibrationData, Version newVersion)
        {
            if (null == calibrationData)
            {
                return false;
            }
            if (newVersion == new Version(1, 0, 2, 0))
            {
                int index = -1;
                if (null == calibrationData.CalibrationList)
                {
                    calibrationData.CalibrationList = new object[0];
                }
                for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
                {
                    if (null == calibrationData.CalibrationList[i])
                    {
                        index = i;
                        break;
                    }
                    if (calibrationData.CalibrationList[i] is MTBRTCalibrationListUniqueData)
                    {
                        index = i;
                        break;
                    }
                }
                if (-1 == index)
                {
                    return false;
                }
                if ((calibrationData.CalibrationList[index] as MTBRTCalibrationListUniqueData).HasKey("ScannerRotationOffset"))
                {
                    (calibrationData.CalibrationList[index] as MTBRTCalibrationListUniqueData).SetValue("ScannerRotationOffset", "0.0");
                }
                else
                {
                    (calibrationData.CalibrationList[index] as MTBRTCalibrationListUniqueData).CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "ScannerRotationOffset", Value = "0.0" });
                }
                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);
                return true;
            }
            return false;
        }

        private bool Convert_1_0_2_0(ref MTBRTCalibration calibrationData, Version newVersion)
        {
            if (null == calibrationData || null == calibrationData.CalibrationList)
            {
                return false;
            }
            if (newVersion == new Version(1, 0, 3, 0))
            {
                MTBRTCalibrationListUniqueData uniqueData = null;
                // Containers are created empty up front, so every slot of the rebuilt list except
                // slot 0 is non-null even when the old list had nothing of that type.
                MTBRTCalibrationListSimpleInOut inOutData = new MTBRTCalibrationListSimpleInOut();
                inOutData.Id = "AvailableScannerSpeeds";
                inOutData.Interpolation = ZENLELIO.MTB.Api.enumCalibrationIterpolationMode.Calibration_Interpolation_Linear;
                MTBRTCalibrationListScannerSyntheseData synthData = new MTBRTCalibrationListScannerSyntheseData();
                MTBRTCalibrationListScannerReadbackData readbackData = new MTBRTCalibrationListScannerReadbackData();
                MTBRTCalibrationListScannerFrequencyResponseData freqRespData = new MTBRTCalibrationListScannerFrequencyResponseData();
                MTBRTCalibrationListSimpleInOut dacWaitTimes = new MTBRTCalibrationListSimpleInOut();
                dacWaitTimes.Id = "DacWaitTimes";
                dacWaitTimes.Interpolation = ZENLELIO.MTB.Api.enumCalibrationIterpolationMode.Calibration_Interpolation_Linear;
                // convert
                for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
                {
                    if (calibrationData.CalibrationList[i] is MTBRTCalibrationListUniqueData)
                    {
                        // When several unique-data entries exist, each is updated, but only the
                        // last one found ends up in slot 0.
                        uniqueData = calibrationData.CalibrationList[i] as MTBRTCalibrationListUniqueData;
                        if (uniqueData.HasKey("AmplitudeZoom1"))
                        {
                            uniqueData.RemoveValue("AmplitudeZoom1");
                        }
                        uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "CalibrationUsedOpticalDetectorPipelineDelay", Value = "3" });
                        uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "CalibrationUsedReadbackDetectorPipelineDelay", Value = "4" });
                        // The synthesis pixel delay comes from the overridable
                        // DefaultScannerSynthesePixelDelay; the base value 0.0 is written as the
                        // text 0.
                        uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "CalibrationUsedScannerSynthesePixelDelay", Value = DefaultScannerSynthesePixelDelay().ToString() });
                        uniqueData.CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "CalibrationUsedScannerReadbackPixelDelay", Value = "0" });
                    }
                    else if (calibrationData.CalibrationList[i] is MTBRTCalibrationListScannerCalibration)
                    {
                        MTBRTCalibrationListScannerCalibration synthCalib = calibrationData.CalibrationList[i] as MTBRTCalibrationListScannerCalibration;
                        // Every old scanner calibration entry is relabelled as triangle data
                        // before it moves into the synthesis container.
                        synthCalib.Waveform = (int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_Triangle;
                        int speed = 0;
                        foreach (MTBRTCalibrationListFrequencyCalibration scannerdata in synthCalib.ScannerData)
                        {
                            // With speed data required, each frequency entry becomes one speed row
                            // numbered from 1: entries at 100, 200 and 400 give speeds 1, 2 and 3
                            // mapped to those frequencies. The counter restarts at 1 for each old
                            // scanner calibration entry.
                            if (NeedSpeedCalibrationData())
                            {
                                MTBRTCalibrationListSimpleInOutValue inOutValue = new MTBRTCalibrationListSimpleInOutValue();
                                speed++;
                                inOutValue.Input = speed;
                                inOutValue.Output = scannerdata.Frequency;
                                inOutData.CalibrationDataList.Add(inOutValue);
                            }
                            scannerdata.NominalCenterPosition = 0.0;
                            scannerdata.NominalFieldWidth = 0.8;
                            // Field width stays 0.8 up to a frequency of 800 and shrinks above it:
                            // at 1600 the ratio is 2, its fourth power 16, and 0.8 / sqrt(17) is
                            // about 0.194.
                            if (scannerdata.Frequency > 800.0)
                            {
                                scannerdata.NominalFieldWidth = 0.8 / System.Math.Sqrt(1.0 + System.Math.Pow((scannerdata.Frequency / 800.0), 4.0));
                            }
                            // Areas of operation come from the overridable
                            // DefaultAreasOfOperation, which returns null in the base class.
                            scannerdata.AreasOfOperation = DefaultAreasOfOperation((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_Triangle);
                            foreach (MTBRTCalibrationListFrequencyCalibrationValue calibrationValue in scannerdata.CalibrationData)
                            {
                                // Each amplitude is multiplied by a fixed factor, divided by the
                                // order squared when the order exceeds 1: an amplitude of 1.0 at
                                // order 3 becomes 0.81057 / 9, about 0.0901, while orders of 1 or
                                // less take the factor alone.
                                calibrationValue.Amplitude *= 0.8105694691387022 / (calibrationValue.Order > 1.0 ? (calibrationValue.Order * calibrationValue.Order) : 1.0);
                            }
                        }
                        synthData.ScannerSyntheseData.Add(synthCalib);
                    }
                    else if (calibrationData.CalibrationList[i] is MTBRTCalibrationListReadbackCalibration)
                    {
                        MTBRTCalibrationListReadbackCalibration readbackCalib = calibrationData.CalibrationList[i] as MTBRTCalibrationListReadbackCalibration;
                        readbackCalib.Waveform = (int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_Triangle;
                        // Readback entries without data are dropped rather than moved into the
                        // container; non-empty ones get the same field-width and amplitude
                        // treatment as synthesis data.
                        if (0 < readbackCalib.ReadbackData.Count)
                        {
                            foreach (MTBRTCalibrationListFrequencyCalibration scannerdata in readbackCalib.ReadbackData)
                            {
                                scannerdata.NominalCenterPosition = 0.0;
                                scannerdata.NominalFieldWidth = 0.8;
                                if (scannerdata.Frequency > 800.0)
                                {
                                    scannerdata.NominalFieldWidth = 0.8 / System.Math.Sqrt(1.0 + System.Math.Pow((scannerdata.Frequency / 800.0), 4.0));
                                }
                                scannerdata.AreasOfOperation = DefaultAreasOfOperation((int)Interop.RTWrapperLib.enumScanningWaveform.eScanningWaveform_Triangle);
                                foreach (MTBRTCalibrationListFrequencyCalibrationValue calibrationValue in scannerdata.CalibrationData)
                                {
                                    calibrationValue.Amplitude *= 0.8105694691387022 / (calibrationValue.Order > 1.0 ? (calibrationValue.Order * calibrationValue.Order) : 1.0);
                                }
                            }
                            readbackData.ScannerReadbackData.Add(readbackCalib);
                        }
                    }
                    else if (calibrationData.CalibrationList[i] is MTBRTCalibrationListFrequencyResponse)
                    {
                        MTBRTCalibrationListFrequencyResponse freqResp = calibrationData.CalibrationList[i] as MTBRTCalibrationListFrequencyResponse;
                        // Every old frequency response is labelled as
                        // mechanic-position-to-readback-voltage data, and empty ones are dropped.
                        freqResp.FrequencyResponseType = Interop.RTWrapperLib.enumFrequencyReponseType.eFrequencyReponseType_MechanicPositionToReadbackVoltage;
                        if (0 < freqResp.FrequencyResponseData.Count)
                        {
                            freqRespData.ScannerFrequencyResponseData.Add(freqResp);
                        }
                    }
                }
                // The new layout is fixed: 0 unique data, 1 speed table, 2 synthesis, 3 readback,
                // 4 frequency response, 5 an empty DAC wait-time table. Entries of any other type
                // in the old list are discarded.
                calibrationData.CalibrationList = new object[6];
                calibrationData.CalibrationList[0] = uniqueData;
                calibrationData.CalibrationList[1] = inOutData;
                calibrationData.CalibrationList[2] = synthData;
                calibrationData.CalibrationList[3] = readbackData;
                calibrationData.CalibrationList[4] = freqRespData;
                calibrationData.CalibrationList[5] = dacWaitTimes;
                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);
                return true;
            }
            return false;
        }

        private bool Convert_1_0_3_0(ref MTBRTCalibration calibrationData, Version newVersion)
        {
            if (null == calibrationData)
            {
                return false;
            }
            if (newVersion == new Version(1, 0, 4, 0))
            {
                int index = -1;
                if (null != calibrationData.CalibrationList)
                {
                    for (int i = 0; i < calibrationData.CalibrationList.Length; i++)
                    {
                        if (calibrationData.CalibrationList[i] is MTBRTCalibrationListUniqueData)
                        {
                            index = i;
                            break;
                        }
                    }
                }
                if (-1 == index)
                {
                    return false;
                }
                if (!(calibrationData.CalibrationList[index] as MTBRTCalibrationListUniqueData).HasKey("ReadbackCorrectionFactor"))
                {
                    (calibrationData.CalibrationList[index] as MTBRTCalibrationListUniqueData).CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "ReadbackCorrectionFactor", Value = "1.0" });
                }
                if (!(calibrationData.CalibrationList[index] as MTBRTCalibrationListUniqueData).HasKey("ReadbackCorrectionOffset"))
                {
                    (calibrationData.CalibrationList[index] as MTBRTCalibrationListUniqueData).CalibrationUniqueDataValues.Add(new MTBRTCalibrationUniqueDataValue() { Key = "ReadbackCorrectionOffset", Value = "0.0" });
                }
                calibrationData.CalibrationInformation.StructureVersion = newVersion.ToString(4);
                return true;
            }
            return false;
        }
        internal virtual List<MTBRTCalibrationAreaOfOperation> DefaultAreasOfOperation(int waveform)
        {
            return null;
        }
        internal virtual double DefaultScannerSynthesePixelDelay()
        {
            return 0.0;
        }
    }
}
