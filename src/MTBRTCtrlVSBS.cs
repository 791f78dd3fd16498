/*
 * Controls a variable secondary beam splitter servo that keeps a per-device calibration store and
 * can push calibration data to the hardware. InitFromXML reads the device kind and the successor
 * IDs from configuration. InitFromHardware locates the calibration directory, loads or creates the
 * calibration for this ID and sends it to the device. FinishInitialization then moves the device
 * to 50 percent. Most calibration methods forward to the store and return false, with a zero or
 * null output, when there is no store.
 */
using System;
using System.Xml;
using System.Linq;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl.Calibration;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTCtrlVSBS : MTBRTCtrlStandAloneCalibratedServoLSM, IMTBCalibration, IMTBRTVariableSecondaryDichroic, IMTBRTSecondaryBeamSplitter
    {
        /// <summary>
        /// Replaced with a fresh instance on every InitFromHardware call, so any previously loaded
        /// calibration is dropped when the device is reinitialized.
        /// </summary>
        private MTBRTVsbsCalibration m_CalibrationData;

        private string m_CalibrationFilesDirectory;

        private string m_TransmissionSuccessorID;
        private string m_ReflectionSuccessorID;

        /// <summary>
        /// Defaults to DM in the constructor, and again whenever the XML attribute is absent or
        /// fails to parse.
        /// </summary>
        private MTBRTvSbsKind m_Kind;

        public MTBRTCtrlVSBS(MTBCtrlDevice device) : base(device)
        {
            m_CalibrationData = new MTBRTVsbsCalibration();
            m_Kind = MTBRTvSbsKind.DM;
        }

        public override bool InitFromHardware()
        {
            // This base result is what the method returns, so a missing or unloadable calibration
            // never fails hardware initialization.
            bool ret = base.InitFromHardware();

            m_CalibrationFilesDirectory = "";
            m_CalibrationData = new MTBRTVsbsCalibration();
            MTBRTCalibration tmpCalibration;

            // The conditions short-circuit, so each step runs only if the one before it succeeded.
            // If no directory is found, nothing is loaded and no calibration is sent.
            if (MTBRTCalibrationHelper.FindCalibrationFilesDirectory(this, out m_CalibrationFilesDirectory)
            &&  m_CalibrationData.LoadOrCreateCalibration(m_CalibrationFilesDirectory, ID, null)
            && m_CalibrationData.GetCalibration(out tmpCalibration))
            {
                // Init positions if the calibration exists
                SendCalibrationToHardware(tmpCalibration);
            }

            return ret;
        }


        public override bool FinishInitialization()
        {
            if (!base.FinishInitialization())
                return false;
            else 
                return this.SetPosition(50.0, "%", 0);
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            if (node.Attributes["Kind"] != null)
            {
                // An unrecognised value falls back to DM instead of failing initialization.
                if (!Enum.TryParse(node.Attributes["Kind"].Value, out m_Kind))
                    m_Kind = MTBRTvSbsKind.DM;
            }
            else
            {
                m_Kind = MTBRTvSbsKind.DM;
            }

            string idAfterSlot = "";
            if (ID.Contains('_'))
            {
                // The suffix keeps the underscore itself. For example, ID "VSBS_1" gives "_1", so
                // a successor named "Detector" becomes "Detector_1". IDs without an underscore
                // leave successor names unchanged.
                idAfterSlot = ID.Substring(ID.IndexOf('_'));
            }

            XmlNode successorNode = node["TransmissionSuccessor"];
            // If the element is missing, the field is left as it was, which is null on the first
            // load.
            if (successorNode != null)
            {
                m_TransmissionSuccessorID = successorNode.InnerText + idAfterSlot;
            }

            successorNode = node["ReflectionSuccessor"];
            if (successorNode != null)
            {
                m_ReflectionSuccessorID = successorNode.InnerText + idAfterSlot;
            }
        }

        #region IMTBCalibration methods

        public bool IsCalibrated()
        {
            if (m_CalibrationData == null)
                return false;

            return m_CalibrationData.IsCalibrated();
        }

        public bool GetCalibration(out MTBRTCalibration calibrationData)
        {
            // The empty serial number is passed through unchanged to the overload.
            return GetCalibration(out calibrationData, "");
        }

        public bool GetCalibration(out MTBRTCalibration calibrationData, string serialNumber)
        {
            if (m_CalibrationData == null)
            {
                calibrationData = null;
                return false;
            }

            return m_CalibrationData.GetCalibration(out calibrationData, serialNumber);
        }

        public bool SetCalibration(MTBRTCalibration calibrationData)
        {
            return SetCalibration(calibrationData, "");
        }

        public bool SetCalibration(MTBRTCalibration calibrationData, string serialNumber)
        {
            if (m_CalibrationData == null)
                return false;

            return m_CalibrationData.SetCalibration(calibrationData, serialNumber);
        }

        public bool GenerateStandardCalibrationData(string serialNumber)
        {
            if (m_CalibrationData == null)
                return false;

            return m_CalibrationData.GenerateStandardCalibrationData(serialNumber);
        }

        public bool SendCalibrationToHardware(MTBRTCalibration calibrationData)
        {
            // Only the first list entry is used, and only when it is a
            // MTBRTCalibrationListSimpleInOut. Any other entry type is not sent, yet the method
            // still returns true.
            if (calibrationData.CalibrationList == null)
                return false;

            if (calibrationData.CalibrationList.Length < 1)
                return false;

            if (calibrationData.CalibrationList[0] is MTBRTCalibrationListSimpleInOut) SetCalibrationDatas(calibrationData.CalibrationList[0] as MTBRTCalibrationListSimpleInOut);

            return true;
        }

        public bool StoreToFile()
        {
            if (m_CalibrationData == null)
                return false;

            return m_CalibrationData.StoreToFile();
        }

        public bool ReloadFromFile()
        {
            if (m_CalibrationData == null)
                return false;

            return m_CalibrationData.ReloadFromFile();
        }

        public virtual bool ReloadFromHardware()
        {
            if (m_CalibrationData == null)
                return false;

            // This re-reads the calibration file rather than querying the device, the same as
            // ReloadFromFile.
            return m_CalibrationData.ReloadFromFile();
        }

        #endregion

        public bool GetMirrorPositionSteps(out double position)
        {
            if (m_CalibrationData == null)
            {
                position = 0;
                return false;
            }

            // Outputs the stored mirror position in steps, as read from the calibration store.
            return m_CalibrationData.GetMirrorPositionSteps(out position);
        }

        public bool GetPlatePositionSteps(out double position)
        {
            if (m_CalibrationData == null)
            {
                position = 0;
                return false;
            }

            return m_CalibrationData.GetPlatePositionSteps(out position);
        }

        public string GetTransmissionSuccessorID()
        {
            return m_TransmissionSuccessorID;
        }

        /// <summary>
        /// Returns the ID built from the ReflectionSuccessor element, which is null if it was never
        /// configured.
        /// </summary>
        public string GetReflectedSuccessorID()
        {
            return m_ReflectionSuccessorID;
        }

        /// <summary>
        /// Set only by InitFromXML or the constructor default.
        /// </summary>
        public MTBRTvSbsKind Kind { get { return m_Kind; } }
    }
}
