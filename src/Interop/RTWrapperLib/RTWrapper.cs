/*
 * Declares the managed view of a COM realtime controller interface and the enumerations its calls
 * take, plus interfaces for ESID photodiodes, micro LEDs and mirrors. The COM interface and three
 * of the enums carry TypeIdentifier, so the runtime treats them as equivalent to types with the
 * same identity in other assemblies without a shared interop assembly. The interface methods have
 * no managed bodies: the runtime forwards each call to the native object and marshals the double
 * and int arrays as SAFEARRAYs. The mirror interface links one photodiode and one micro LED to a
 * mirror and switches the mirror between their two positions.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ZENLELIO.MTB.Api;

namespace Interop.RTWrapperLib
{
    /// <summary>
    /// ComImport without an InterfaceType attribute makes this a dual interface to the runtime.
    /// Calls are bound to vtable slots by the order in which members are declared, so adding,
    /// removing or reordering members changes which native method a call reaches; the DispIds serve
    /// late-bound dispatch.
    /// </summary>
    [ComImport, Guid("EA12FCA4-D194-4457-B9D8-6F619864FE65"), TypeIdentifier()]
    public interface IAimRealtimeControllerHardwareTree
    {
        /// <summary>
        /// InternalCall with the Runtime code type means the runtime supplies the call. [In] on a
        /// ref SAFEARRAY parameter hands the array to native code by pointer but copies no native
        /// changes back into the managed array. lCount travels separately from the arrays' own
        /// lengths.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(127)]
        void RtDacsSetSplineInterpolation([In]int lIndexDac, [In]int lCount, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] DacValues, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] MappedDacValues, [In] enumRtInterpolationMode eMode);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(301)]
        void RtDacsSetWaitTimes([In]int lIndexDac, [In]int lCount, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] pdPrecision, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] pdDuration);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(303)]
        void RtDacsSetFrequencyResponseEx([In]int lIndexDac, [In]enumFrequencyReponseType Type, [In]uint ulNodeCount, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] pdFrequencies, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] pdAmplitudes, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] pdPhases);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(304)]
        void RtDacsRemoveSyntheseParameters([In]int lIndexDac, [In]enumSyntheseType Type);
        /// <summary>
        /// plOrders is marshaled as a SAFEARRAY of 32-bit integers, while every other array holds
        /// doubles. eRtScanLineInfo crosses as a plain int, so no enum type applies to it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(305)]
        void RtDacsAddSyntheseParameters([In]int lIndexDac, [In]enumSyntheseType Type, [In]double dBaseFrequency, [In]double dNominalPosition, [In]double dNominalFieldWidth, [In]uint ulTotalNumbersOfNodes, [In]uint ulNumberOfAreasOfOperation, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] pdAreasOfOperationNormPhase, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] pdAreasOfOperationNormAmplitude, [In]uint ulNumberOfFourierCoefficients, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] ref int[] plOrders, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] pdAmplitudes, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref double[] pdPhases, [In]int eRtScanLineInfo);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(308)]
        void RtDacsSetUnbalancedSyntheseShift_in_DefaultResolutionPixels([In]int lIndexDac, [In]double ShiftInPixelAt512PixelResolution);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(309)]
        void RtDacsSetUnbalancedAnalyseShift_in_DefaultResolutionPixels([In]int lIndexDac, [In]double ShiftInPixelAt512PixelResolution);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(146)]
        void RtSwitchesSetDelay([In]int lIndexSwitch, [In]double dDelayOn, [In]double dDelayOff);
        /// <summary>
        /// Takes the delay as a whole number of pixels, instead of the separate on and off times
        /// that RtSwitchesSetDelay takes.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(147)]
        void RtSwitchesSetDelayPixels([In]int lIndexSwitch, [In]int lDelayPixels);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(165)]
        void RtScannersSetLinePhaseShiftCorrection([In]int lIndexScanner, [In]double dRadian);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(166)]
        void RtScannersSetPlanePhaseShiftCorrection([In]int lIndexScanner, [In]double dRadian);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(167)]
        void RtScannersSetVolumePhaseShiftCorrection([In]int lIndexScanner, [In]double dRadian);
    }

    /// <summary>
    /// The explicit member values are what reaches native code, so they must stay exactly as given;
    /// the names never cross the boundary.
    /// </summary>
    [TypeIdentifier("4AA7E5C8-B15C-4227-A88B-83DD4593BADC", "Interop.RTWrapperLib.enumFrequencyReponseType")]
    public enum enumFrequencyReponseType
    {
        eFrequencyReponseType_ControlVoltageToMechanicPosition = 18,
        eFrequencyReponseType_ControlVoltageToReadbackVoltage = 19,
        eFrequencyReponseType_MechanicPositionToReadbackVoltage = 35,
    }

    [TypeIdentifier("4AA7E5C8-B15C-4227-A88B-83DD4593BADC", "Interop.RTWrapperLib.enumRtInterpolationMode")]
    public enum enumRtInterpolationMode
    {
        eRtInterpolationMode_None = 0,
        eRtInterpolationMode_Linear = 1,
        eRtInterpolationMode_CubicSpline = 3,
    }

    /// <summary>
    /// This enum has no TypeIdentifier and no explicit values, so its members are 0, 1 and 2 in
    /// declaration order. The calibration code compares these ints against raw waveform numbers, so
    /// reordering the members changes which waveform each number selects.
    /// </summary>
    public enum enumScanningWaveform
    {
        eScanningWaveform_Triangle,
        eScanningWaveform_DoubleFrequencySawTooth,
        eScanningWaveform_SingleFrequencySawTooth,
    }

    [TypeIdentifier("4AA7E5C8-B15C-4227-A88B-83DD4593BADC", "Interop.RTWrapperLib.enumSyntheseType")]
    public enum enumSyntheseType
    {
        eSyntheseType_ControlVoltage = 1,
        eSyntheseType_ReadbackVoltage = 3,
    }
}

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Interface to a vsds esid photodiode
    /// </summary>
    public interface IMTBRTCtrlEsidPhotoDiode : IMTBRTDetector
    {
        /// <summary>
        /// ON/OFF
        /// </summary>
        void SetEsidState(MTBOnOff onOff);
    }

    /// <summary>
    /// Interface to a vsds esid micro led
    /// </summary>
    public interface IMTBRTEsidLed
    {
        /// <summary>
        /// ON/OFF
        /// </summary>
        void SetEsidState(MTBOnOff onOff);
    }

    /// <summary>
    /// Interface to a vsds esid mirror
    /// </summary>
    public interface IMTBRTEsidMirror
    {
        /// <summary>
        /// A supported detector
        /// </summary>
        /// <param name="photoDiode">the photodiode below this mirror</param>
        void SetChildPhotoDiode(IMTBRTCtrlEsidPhotoDiode photoDiode);

        /// <summary>
        /// A supported led
        /// </summary>
        /// <param name="microLed">the led next to this mirror</param>
        void SetChildMicroLed(IMTBRTEsidLed microLed);

        /// <summary>
        /// Move the mirror to the led position, so measurement is possible
        /// </summary>
        void SetToLedPosition();

        /// <summary>
        /// Move the mirror to the detector position, so laser light can pass
        /// </summary>
        void SetToDetectorPosition();
    }
}
