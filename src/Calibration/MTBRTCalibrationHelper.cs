namespace ZENLELIO.MTB.MicControl.Calibration
{
    public static class MTBRTCalibrationHelper
    {
        /// <summary>
        /// Finds the directory of the component's calibration files: true with the component's
        /// calibration directory when one is configured, false otherwise.
        /// </summary>
        public static bool FindCalibrationFilesDirectory(ISupportsCalibrationDirectory component, out string directory)
        {
            directory = component.CalibrationDirectory;
            return !string.IsNullOrWhiteSpace(directory);
        }
    }
}
