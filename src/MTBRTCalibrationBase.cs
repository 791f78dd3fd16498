using System;
using System.IO;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Allows access to the calibration values of RT components.
	/// Calibration values are stored in a xml files using serial number as key.
	/// </summary>
	public abstract class MTBRTCalibrationBase
	{
		private readonly MTBRTCalibrationAvailable calibrations = new MTBRTCalibrationAvailable();

        private int calcIdx = -1;
        private string path;
        private string startSerialNumber;

		protected abstract bool GenerateDefaultValues(string serialNumber);
		protected abstract bool ConvertVersion();

        protected MTBRTCalibrationAvailable Calibrations
        {
            get { return calibrations; }
        }

        protected MTBRTCalibration CurrentCalibration
		{
			get
			{
				if (calcIdx == -1) return null;
				return Calibrations.AvailableCalibrations[calcIdx];
			}
		}

        protected bool IsInitialized { get; set; }

		/// <summary>
		/// Inits a new instance of the MTBRTCalibrationBase class.
		/// </summary>
		protected MTBRTCalibrationBase()
		{
            // Runs the derived override before the derived constructor body has executed, so
            // overrides must rely only on base state.
            GenerateDefaultValues(null);
            IsInitialized = false;
			path = string.Empty;
			startSerialNumber = string.Empty;
		}

        /// <summary>
        /// Loads or creates the calibration at the MTB global XML folder.
        /// </summary>
        /// <param name="pathDirectory">Output path for the file.</param>
        /// <param name="mtbId">ID of the MTB component. This is also the identifier for the file name.</param>
        /// <param name="serialNumber">Optional serial number to select a specific calibration.</param>
        /// <returns></returns>
		public bool LoadOrCreateCalibration(string pathDirectory, string mtbId, string serialNumber)
		{
            // Both values form the file path, so blank input is rejected before any directory is
            // created.
            if (string.IsNullOrWhiteSpace(pathDirectory)) throw new ArgumentException("pathDirectory");
            if (string.IsNullOrWhiteSpace(mtbId)) throw new ArgumentException("mtbId");

		    startSerialNumber = string.Empty;
            if (serialNumber != null) startSerialNumber = serialNumber;

            // Cleared up front so a failure during loading does not leave the previous state
            // marked as usable.
            IsInitialized = false;
			if(!Directory.Exists(pathDirectory)) Directory.CreateDirectory(pathDirectory);

			// The file name is the component ID, e.g. "C:\Cal" and "PH1" give "C:\Cal\PH1.xml".
			path = pathDirectory + @"\" + mtbId + @".xml";

			if (File.Exists(path))
			{
				if (calibrations.LoadFromFile(path))
				{
					// A readable but empty file is filled with defaults and written back so the
					// file always holds at least one entry.
					if (calibrations.AvailableCalibrations.Count == 0)
					{
                        GenerateDefaultValues(startSerialNumber);
						calibrations.StoreToFile(path);
					}
                    else
                    {
                        calcIdx = GetCalibrationIndexForSerialNumber(startSerialNumber);
                        // An unknown serial number gets a default entry in memory only; it reaches
                        // the file on the next store.
                        if (calcIdx == -1)
                        {
                            GenerateDefaultValues(startSerialNumber);
                        }
                    }
					IsInitialized = true;
				}
				else
				{					
					// An unreadable file is kept; the defaults stay in memory until the next store.
					GenerateDefaultValues(startSerialNumber);
					IsInitialized = true;
				}
			}
			else
			{
                GenerateDefaultValues(startSerialNumber);
				calibrations.StoreToFile(path);
				IsInitialized = true;
			}

		    // Runs after every branch, so converted data is saved whichever way it was loaded.
		    if (ConvertVersion()) StoreToFile();

			return true;
		}

        /// <summary>
        /// Stores the calibration data in to its calibration file.
        /// </summary>
        /// <returns></returns>
		public bool StoreCalibration()
		{
			if (!IsInitialized) return false;
			calibrations.StoreToFile(path);
			return true;
		}

        /// <summary>
        /// Gets the calibration data for the given serial number.
        /// If no structure matches, a new one is added.
        /// </summary>
        /// <param name="sn">Serial number of the device.</param>
		protected void GetCalibrationForSerialNumber(string sn)
		{
            // Appends a blank entry when the serial number is absent, so the current index always
            // points at a valid entry afterwards.
            int idx = GetCalibrationIndexForSerialNumber(sn);
			if (idx == -1)
			{
				Calibrations.AvailableCalibrations.Add(new MTBRTCalibration());
				idx = Calibrations.AvailableCalibrations.Count - 1;
			}
			calcIdx = idx;
		}

        /// <summary>
        /// Checks if a serial number is present.
        /// </summary>
        /// <param name="serialNumber">Serial number of the detector.</param>
        /// <returns>Returns the index in the array if the serial number is available. Otherwise a -1 is returned.</returns>
        private int GetCalibrationIndexForSerialNumber(string serialNumber)
        {
            string sn = string.Empty;
            if (serialNumber != null) sn = serialNumber;

            // Matching is exact and case-sensitive; a null serial number matches only an entry
            // with an empty one.
            for (int i = 0; i < calibrations.AvailableCalibrations.Count; i++)
            {
                if (sn == calibrations.AvailableCalibrations[i].SerialNumber)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the calibration state. True indicates that calibration data is available. False indicates a missing calibration data set.
        /// </summary>
        /// <returns></returns>
		public bool IsCalibrated()
		{
			// Means the file was loaded or created, not that the data was measured on the device.
			return IsInitialized;
		}

        /// <summary>
        /// Gets the calibration data for the empty serial number.
        /// </summary>
        /// <param name="calibrationData">Output calibration data array.</param>
        /// <returns>Returns True on success otherwise False is returned.</returns>
		public bool GetCalibration(out MTBRTCalibration calibrationData)
		{
		    return GetCalibration(out calibrationData, string.Empty);
		}

        /// <summary>
        /// Gets the calibration data for the selected serial number.
        /// If there is no calibration data for this serial number the optional parameter serialNumber must
        /// be used to generate it before calling this function.
        /// </summary>
        /// <param name="calibrationData">Output calibration data array.</param>
        /// <param name="serialNumber">Serial number of the device.</param>
        /// <returns>Returns True on success otherwise False is returned.</returns>
		public bool GetCalibration(out MTBRTCalibration calibrationData, string serialNumber)
		{
			if (!IsInitialized)
			{
				calibrationData = null;
				return false;
			}

			int i = GetCalibrationIndexForSerialNumber(serialNumber);

			if (i == -1)
			{
				// This will also be triggered if no serial number is available
				calibrationData = null;
				return false;
			}

			// A successful read also makes this entry the current one for later calls.
			calcIdx = i;
			calibrationData = calibrations.AvailableCalibrations[i];
			return true;
		}

        /// <summary>
        /// Sets the calibration data for the int the serial number of the calibration structure.
        /// If there is no such serial number a new calibration structure ist generated.
        /// </summary>
        /// <param name="calibrationData">Calibration structure for the device.</param>
        /// <returns>Returns True on success otherwise False is returned.</returns>
		public bool SetCalibration(MTBRTCalibration calibrationData)
		{
		    return SetCalibration(calibrationData, string.Empty);
		}

        /// <summary>
        /// Sets the calibration data array for the given serial number.
        /// If the serial number is not available in the calibration file the calibration array is generated.
        /// </summary>
        /// <param name="calibrationData">Calibration structure for the device.</param>
        /// <param name="serialNumber">Serial number of the device.</param>
        /// <returns>Returns True on success otherwise False is returned.</returns>
		public bool SetCalibration(MTBRTCalibration calibrationData, string serialNumber)
		{
			// Unknown serial numbers first get a default entry, so the index is valid before the
			// entry is replaced below.
			if (!IsInitialized) return false;

			int idx = GetCalibrationIndexForSerialNumber(serialNumber);
			if (idx == -1)
			{
				//generate the structure
				if (!GenerateStandardCalibrationData(serialNumber)) return false;                
			}
			else
			{
				calcIdx = idx;
			}

			// Replaces the whole entry, so the serial number stored afterwards is the one inside
			// calibrationData, not the argument.
			calibrations.AvailableCalibrations[calcIdx] = calibrationData;
			return true;
		}

        /// <summary>
        /// Initializes the calibration data for the serial number. The values from the actual object will be overwritten.
        /// </summary>
        /// <param name="serialNumber">Serial number of the detector.</param>
		public bool GenerateStandardCalibrationData(string serialNumber)
		{
			// Blocked until a file was loaded or created, since GenerateDefaultValues may append
			// to the list.
			if (!IsInitialized) return false;
			GenerateDefaultValues(serialNumber);
			return true;
		}

        /// <summary>
        /// Stores the current calibration data to the file.
        /// </summary>
        /// <returns></returns>
		public bool StoreToFile()
		{
			if (!IsInitialized) return false;
			return calibrations.StoreToFile(path);
		}

        /// <summary>
        /// Reloads the calibration values from the file if it is present, otherwise generates calibration data and stores it.
        /// </summary>
		public bool ReloadFromFile()
		{
			// Only possible once LoadOrCreateCalibration has set the path.
			if (path == string.Empty) return false;

			// Repeats the loading rules using the serial number given at the original load.
			if (calibrations.LoadFromFile(path))
			{
				if (calibrations.AvailableCalibrations.Count == 0)
				{
                    GenerateDefaultValues(startSerialNumber);
					calibrations.StoreToFile(path);
				}
				else
				{
                    calcIdx = GetCalibrationIndexForSerialNumber(startSerialNumber);
					if (calcIdx == -1)
                    {
                        GenerateDefaultValues(startSerialNumber);
                    }
				}
				IsInitialized = true;
			}
			else
			{
                GenerateDefaultValues(startSerialNumber);
				if (!File.Exists(path)) calibrations.StoreToFile(path);
				IsInitialized = true;
			}

            if (ConvertVersion()) StoreToFile();

			return true;
		}
	}
}
