namespace ZENLELIO.MTB.MicControl.Calibration
{
    /// <summary>
    /// A component whose calibration files lie in a directory given by its configuration.
    /// </summary>
    public interface ISupportsCalibrationDirectory
    {
        string CalibrationDirectory { get; }
    }
}
