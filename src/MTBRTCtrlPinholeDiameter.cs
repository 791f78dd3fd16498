using System;

using System.Xml;
using System.Globalization;
using System.Linq;

using CZCANSRVLib;
using ZENLELIO.MTB.Api;

using ZENLELIO.MTB.MicControl.Calibration;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Controlobject for this servo
	/// </summary>
	public class MTBRTCtrlPinholeDiameter : MTBRTCtrlStandAloneCalibratedServoLSM, IMTBRTPinholeAxis, IMTBRTLens, IMTBCalibration
	{
		// data elements from config
		private double focalDistance;

		/// <summary>
		/// The instance that cares about the calibration.
		/// </summary>
		private readonly MTBRTPinholeDiameterCalibration calibrationObject = new MTBRTPinholeDiameterCalibration();

		/// <summary>
		/// Constructs a new control object for that device.
		/// </summary>
		/// <param name="device">Reference to the MTBapiobject which represents the according device.</param>
		public MTBRTCtrlPinholeDiameter (MTBCtrlDevice device)
			:
			base(device)
		{
		}

		/// <summary>
		/// Initializes the object with a whole branch of a xml document.
		/// Normaly a ctrl object will be initialized with a device object this way.
		/// This function is called internally after the device has been physically found.
		/// </summary>
		/// <param name="node">Xml node which contains the initializetion data.</param>
		/// <param name="toCompare">The ident from the first caller to compare</param>
		public override void InitFromXML (XmlNode node, MTBCtrlIdent toCompare)
		{
			base.InitFromXML (node, toCompare);
			XmlNode nodeSensor = node["FocalDistance"];
			if (nodeSensor != null)
			{
				// Double.Parse throws on malformed text, unlike the TryParse calls in other
				// controls. A missing node leaves the focal distance at 0.
				focalDistance =
					Double.Parse (nodeSensor.InnerText, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Called before this Object becomes controllable
		/// Call the base first
		/// In case of a config change all settings have to be done
		/// If not the device registry values will be used
		/// </summary>
		/// <returns>true if done</returns>
		public override bool FinishInitialization ()
		{
			string folderPath = null;
			// The calibration is loaded and pushed to the hardware before base initialization
			// runs. If there is no directory or no data, the device starts without a calibration,
			// and that is not an error.
			if (MTBRTCalibrationHelper.FindCalibrationFilesDirectory (this, out folderPath))
			{
				MTBRTCalibration calibration;
				if (calibrationObject.LoadOrCreateCalibration (folderPath, ID, null))
				{
					// unsuccessful is ok -> no data for this device is not an error
					if (calibrationObject.GetCalibration (out calibration))
					{
                        SendCalibrationToHardware(calibration);
					}
				}
			}

			return base.FinishInitialization ();
		}

		#region IMTBRTLens

		/// <summary>
		/// Returns the lens focal distance
		/// </summary>
		public double FocalDistance
		{
			get { return focalDistance; }
		}

		#endregion IMTBRTLens

		#region IMTBCalibration

		/// <summary>
		/// Determines if the device is calibrated
		/// but only if underlying device has been found
		/// until then: return <code>false</code>
		/// </summary>
		/// <returns><code>true</code> if and only if the device is calibrated, otherwise <code>false</code></returns>
		public bool IsCalibrated ()
		{
			// The field is readonly and always initialized, so these null checks never take the
			// false branch.
			if (calibrationObject == null)
			{
				return false;
			}
			else
			{
				return calibrationObject.IsCalibrated ();
			}
		}

		/// <summary>
		/// Retrieves the calibration data of the device
		/// </summary>
		/// <param name="calibrationData">Receives the calibration data.</param>
		/// <returns><code>true</code> if <paramref name="calibrationData"/> was successfully filled with data, otherwise <code>false</code></returns>
		public bool GetCalibration (out MTBRTCalibration calibrationData)
		{
			// An empty serial number is passed to the serial-specific overload.
			return GetCalibration (out calibrationData, string.Empty);
		}

		/// <summary>
		/// Retrieves the calibration data of the device
		/// </summary>
		/// <param name="calibrationData">Receives the calibration data.</param>
		/// <param name="serialNumber">the serial number</param>
		/// <returns><code>true</code> if <paramref name="calibrationData"/> was successfully filled with data, otherwise <code>false</code></returns>
		public bool GetCalibration (out MTBRTCalibration calibrationData, string serialNumber)
		{
			if (calibrationObject == null)
			{
				calibrationData = null;
				return false;
			}
			return calibrationObject.GetCalibration (out calibrationData, serialNumber);
		}

		/// <summary>
		/// Sets a new calibration for the device
		/// The new calibration is not getting stored into a file.
		/// Use FlushCalibration() to do this.
		/// </summary>
		/// <param name="calibrationData">the new calibration</param>
		/// <returns><code>true</code> if the new calibration was accepted (no syntax checks here), otherwise <code>false</code></returns>
		public bool SetCalibration (MTBRTCalibration calibrationData)
		{
			return SetCalibration (calibrationData, string.Empty);
		}

		/// <summary>
		/// Sets a new calibration for the device
		/// The new calibration is not getting stored into a file.
		/// Use FlushCalibration() to do this.
		/// </summary>
		/// <param name="calibrationData">the new calibration</param>
		/// <param name="serialNumber">the serial number</param>
		/// <returns><code>true</code> if the new calibration was accepted (no syntax checks here), otherwise <code>false</code></returns>
		public bool SetCalibration (MTBRTCalibration calibrationData, string serialNumber)
		{
			if (calibrationObject == null)
			{
				return false;
			}
			return calibrationObject.SetCalibration (calibrationData, serialNumber);
		}

		/// <summary>
		/// Generates the standard calibration data
		/// </summary>
		/// <param name="serialNumber">the serial number</param>
		/// <returns>true if generated</returns>
		public bool GenerateStandardCalibrationData (string serialNumber)
		{
			if (calibrationObject == null)
			{
				return false;
			}
			return calibrationObject.GenerateStandardCalibrationData (serialNumber);
		}

		/// <summary>
		/// Sends the calibration to the hardware
		/// Tells the hardware to take this calibration instead of the whereever stored one.
		/// this function is called after scannign devices
		/// a reset to normal situation (no calibration data) is also possible
		/// </summary>
		/// <param name="calibrationData">the calibrations to send to hardware</param>
		/// <returns>true at success</returns>
		public bool SendCalibrationToHardware (MTBRTCalibration calibrationData)
		{
			// A list that is null or empty is rejected. Only the first entry is used, and only
			// when it is an MTBRTCalibrationListSimpleInOut. Any other type still returns true
			// without sending anything.
			if (calibrationData.CalibrationList == null)
			{
				return false;
			}
			if (calibrationData.CalibrationList.Length < 1)
			{
				return false;
			}

			if (calibrationData.CalibrationList [0] is MTBRTCalibrationListSimpleInOut)
			{
				SetCalibrationDatas (calibrationData.CalibrationList [0] as MTBRTCalibrationListSimpleInOut);
			}
			return true;
		}

		/// <summary>
		/// Store calibration into a file located in a calibration directory.
		/// </summary>
		/// <returns><code>true</code> if new calibration has been stored successfully, otherwise <code>false</code></returns>
		public bool StoreToFile ()
		{
			if (calibrationObject == null)
			{
				return false;
			}
			return calibrationObject.StoreToFile ();
		}

		/// <summary>
		/// Reloads calibration from a file located in a calibration directory.
		/// </summary>
		/// <returns><code>true</code> if new calibration has been loaded successfully, otherwise <code>false</code></returns>
		/// <remarks>
		/// To make new calibration recognized by underlying hardware device
		/// use SendToHardware () after calibration has been reloaded successfully.
		/// </remarks>
		public bool ReloadFromFile ()
		{
			if (calibrationObject == null)
			{
				return false;
			}
			return calibrationObject.ReloadFromFile ();
		}

		/// <summary>
		/// Reloads calibration from hardware.
		/// </summary>
		/// <returns><code>true</code> if new calibration has been loaded successfully, otherwise <code>false</code></returns>
		/// <remarks>
		/// To make new calibration recognized by underlying hardware device
		/// use SendToHardware () after calibration has been reloaded successfully.
		/// </remarks>
		public virtual bool ReloadFromHardware ()
		{
			if (calibrationObject == null)
			{
				return false;
			}
			// This reloads from the file, not from the device, just as ReloadFromFile does.
			return calibrationObject.ReloadFromFile ();
		}

		#endregion IMTBCalibration
	}
}
