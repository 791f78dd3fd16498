// Stand-in for the maker's MTB API (ZENLELIO.MTB.Api): the enums, interfaces, exception and
// resource access that the controls use. Only the members the controls call are here.
using System;

namespace ZENLELIO.MTB.Api
{
    public enum BusyState { Free, Ready, Changing }

    public enum MTBMotorization { None, Manual, Internal, Motorized, Simulated }

    public enum MTBOnOff { Off, On }

    public enum MTBLampType { Spot }

    public enum MTBRTvSbsKind { DM }

    [Flags]
    public enum MTBAccess { Readable = 1, Controllable = 2 }

    [Flags]
    public enum MTBCmdSetModes { None = 0, Default = 0, Synchronous = 1, Relative = 2, DoSetRelative = 4, COMMITTED = 8 }

    [Flags]
    public enum MTBRTSystemApplications { Lsm = 1 }

    [Flags]
    public enum MicSystemStatus { UnitCodeServoMovement = 1 }

    /// <summary>Selectors of the stand's servo commands; the values are this stand-in's own.</summary>
    public enum SELECTOR
    {
        SELECTOR_SERVO_READ_STATUS = 1,
        SELECTOR_SERVO_START = 2,
        SELECTOR_SERVO_GET_POSITION = 3,
        SELECTOR_SERVO_MOVEMENT_DONE = 4,
        SELECTOR_SERVO_MOVE_COMPLETED = 5,
        SELECTOR_SERVO_COMMANDS = 0x51,
    }

    public enum MTBExceptionCode
    {
        BaseMTBError,
        CtrlCommandNotAllowed,
        CtrlPositionAlreadyInUse,
        MTBComponentNotAvailable,
        MTBE_CAN_NOT_COMMUNICATE,
        MTBE_NOT_SUPPORTED,
        UNS_E_INVALID_CONFIG_FILE,
    }

    public enum enumCalibrationIterpolationMode
    {
        Calibration_Interpolation_Linear,
        enumCalibrationIterpolationMode_LinearExact,
    }

    public class MTBException : Exception
    {
        public MTBException(string message, MTBExceptionCode code) : this(message, code, null) { }

        public MTBException(string message, MTBExceptionCode code, Exception inner) : base(message, inner)
        {
            Code = code;
        }

        public MTBException(string message, MTBExceptionCode code, Exception inner, string source) : this(message, code, inner)
        {
            Source = source;
        }

        public MTBExceptionCode Code { get; private set; }
    }

    /// <summary>The kernel's localized texts; this stand-in has none and returns the key.</summary>
    public class MTBResource
    {
        public static readonly MTBResource Instance = new MTBResource();

        public string GetResString(string key)
        {
            return key;
        }
    }

    public interface IMTBComponent
    {
        string ID { get; }
    }

    public interface IMTBDevice
    {
        int GetComponentCount();
        IMTBComponent GetComponent(int index);
        IMTBComponent GetComponentFullConfig(string id);
    }

    public interface IMTBRoot
    {
        int GetDeviceCountFullConfig();
        IMTBDevice GetDeviceFullConfig(int index);
    }

    public interface IMTBCalibration
    {
        bool IsCalibrated();
        bool GetCalibration(out MTBRTCalibration calibrationData);
        bool GetCalibration(out MTBRTCalibration calibrationData, string serialNumber);
        bool SetCalibration(MTBRTCalibration calibrationData);
        bool SetCalibration(MTBRTCalibration calibrationData, string serialNumber);
        bool GenerateStandardCalibrationData(string serialNumber);
        bool SendCalibrationToHardware(MTBRTCalibration calibrationData);
        bool StoreToFile();
        bool ReloadFromFile();
        bool ReloadFromHardware();
    }

    public interface IMTBShutter { }
    public interface IMTBRTDetector { }
    public interface IMTBRTLaserGeneric { }
    public interface IMTBRTLaserLSM { }
    public interface IMTBRTLens { }
    public interface IMTBRTPinholeAxis { }
    public interface IMTBRTPinholeAxisAiryScan { }
    public interface IMTBRTScannerProperties { }
    public interface IMTBRTSecondaryBeamSplitter { }
    public interface IMTBRTVariableSecondaryDichroic { }
}
