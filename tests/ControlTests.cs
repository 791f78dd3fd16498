/*
 * Exercises the LSM control components against a scripted CAN port. Each test builds a CAN29
 * device, or a plain LSM device, through TestKernel from an XML fragment and attaches components
 * to it. Where a component talks to hardware, the test installs a `CanPort.Handler` lambda that
 * answers each outgoing message, then checks the component's state or the bytes it sent in
 * `CanPort.Sent`. A handler can return a byte array as the reply data, a full `CanMessage`, or
 * null for no reply. It can also push a message later through `CanPort.Receive`, which is how
 * move-completed notifications reach the components.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.CanApi;
using Xunit;

namespace ZENLELIO.MTB.MicControl.Tests
{
    public class ControlTests
    {
        /// <summary>
        /// Shared device configuration; node address 24 is the `SourceAddr` the tests use when they
        /// build unsolicited messages from the device.
        /// </summary>
        private const string CanDevice = "<Device UniqueName='LSM_1' Name='LSM 880' CanNodeAddress='24'/>";

        private static MTBRTCtrlDeviceCan29LSM NewCanDevice()
        {
            return TestKernel.Device<MTBRTCtrlDeviceCan29LSM>(new MTBCtrlRoot(), CanDevice);
        }

        /// <summary>
        /// Polls every 5 ms for up to 200 rounds, about one second, until the component is idle and
        /// at the wanted position, then asserts both. If it times out, the asserts report which
        /// condition never held instead of the test hanging.
        /// </summary>
        private static void WaitUntilSettledAt(int position, MTBCtrlComponent component)
        {
            for (int i = 0; i < 200 && (component.IsBusy || component.ReadPosition() != position); i++) Thread.Sleep(5);
            Assert.False(component.IsBusy);
            Assert.Equal(position, component.ReadPosition());
        }

        /// <summary>Plays the shutter's controller at CAN id 3: answers its reads, reports each move completed.</summary>
        private static object ShutterController(MTBCtrlCanPortDevice device, CanMessage message, ref byte position)
        {
            // `position` is passed by ref, so a move changes the caller's local variable and later
            // reads in the same test see the new value. Messages with CmdClass 25 are handled as
            // moves: data[1] becomes the new position and the reply is a move-completed request
            // from the device's node with the same PID and the same CAN id 3. Any other message is
            // a read. The status read gets three bytes with zeros after the id; every other read
            // gets the id and the current position.
            byte[] data = (byte[])message.Data;
            if (message.CmdClass == 25)
            {
                position = data[1];
                return new CanMessage { MessageType = CZCom_MessageType.type_Request, SourceAddr = device.CanNodeAddress, CmdClass = 9, CmdNr = (short)SELECTOR.SELECTOR_SERVO_COMMANDS, CmdSubNr = (short)SELECTOR.SELECTOR_SERVO_MOVE_COMPLETED, PID = message.PID, Data = new byte[] { 3, position } };
            }
            return message.CmdNr == (short)SELECTOR.SELECTOR_SERVO_READ_STATUS ? new byte[] { 3, 0, 0 } : new byte[] { 3, position };
        }

        [Fact]
        public void ShutterChecksItsControllerThenMovesAndSettles()
        {
            MTBRTCtrlDeviceCan29LSM device = NewCanDevice();
            MTBCtrlChanger shutter = TestKernel.Component<MTBCtrlChanger>(device, "<Component Class='MTBRTCtrlDeviceShutterLSM' ID='Shutter' CanId='3' MaxPosition='4'/>");
            // No handler is installed yet, so the controller cannot be read; initialisation fails
            // and the component marks its configuration as changed.
            Assert.False(shutter.InitFromHardware());
            Assert.True(shutter.ConfigurationHasChanged);

            byte position = 2;
            device.CanPort.Handler = message => ShutterController(device, message, ref position);
            Assert.True(shutter.InitFromHardware());
            Assert.Equal(2, shutter.ReadPosition());

            Assert.True(shutter.SetPosition(4, MTBCmdSetModes.Synchronous));
            // The last message sent is the move itself: CAN id 3 followed by the target position
            // 4.
            Assert.Equal(new byte[] { 3, 4 }, (byte[])device.CanPort.Sent.Last().Data);
            Assert.Equal(4, shutter.ReadPosition());
            Assert.False(shutter.IsBusy);
        }

        [Fact]
        public void ShutterReturnsFromEachSynchronousMoveOnlyWhenItHasArrived()
        {
            MTBRTCtrlDeviceCan29LSM device = NewCanDevice();
            MTBCtrlChanger shutter = TestKernel.Component<MTBCtrlChanger>(device, "<Component Class='MTBRTCtrlDeviceShutterLSM' ID='Shutter' CanId='3' MaxPosition='4'/>");
            byte position = 1;
            // Moves are answered with null, and the completion arrives 5 ms later on another
            // thread. A synchronous SetPosition therefore has to wait for the received message
            // rather than for the reply.
            device.CanPort.Handler = message =>
            {
                if (message.CmdClass != 25) return ShutterController(device, message, ref position);
                // A separate local receives the target, so the shared `position` changes only when
                // the completion is delivered and reads before that still return the old place.
                byte target = 0;
                CanMessage completed = (CanMessage)ShutterController(device, message, ref target);
                Task.Delay(5).ContinueWith(t => { position = target; device.CanPort.Receive(completed); });
                return null;
            };

            // The targets cycle 2, 3, 4, 2, ... over 40 moves. Every iteration must already be
            // idle and at its target when SetPosition returns.
            for (int i = 0; i < 40; i++)
            {
                Assert.True(shutter.SetPosition(i % 3 + 2, MTBCmdSetModes.Synchronous));
                Assert.False(shutter.IsBusy);
                Assert.Equal(i % 3 + 2, shutter.ReadPosition());
            }
        }

        [Fact]
        public void ShutterWrapsRelativeMovesAndRefusesPositionsOutOfRange()
        {
            MTBRTCtrlDeviceCan29LSM device = NewCanDevice();
            MTBCtrlChanger shutter = TestKernel.Component<MTBCtrlChanger>(device, "<Component Class='MTBRTCtrlDeviceShutterLSM' ID='Shutter' CanId='3' MaxPosition='4'/>");
            byte position = 1;
            device.CanPort.Handler = message => ShutterController(device, message, ref position);

            Assert.True(shutter.SetPosition(3, MTBCmdSetModes.Synchronous));
            // Relative moves wrap within 1..MaxPosition: from 3, moving +2 gives 5, which wraps to
            // 1; from 1, moving -1 wraps to 4.
            Assert.True(shutter.SetPosition(2, MTBCmdSetModes.Relative | MTBCmdSetModes.Synchronous));
            Assert.Equal(1, shutter.ReadPosition());
            Assert.True(shutter.SetPosition(-1, MTBCmdSetModes.Relative | MTBCmdSetModes.Synchronous));
            Assert.Equal(4, shutter.ReadPosition());

            // Positions 0 and 5 lie outside 1..4 and are refused before anything goes out, so the
            // count of sent messages must not change.
            int sent = device.CanPort.Sent.Count;
            Assert.False(shutter.SetPosition(0, MTBCmdSetModes.None));
            Assert.False(shutter.SetPosition(5, MTBCmdSetModes.None));
            Assert.Equal(sent, device.CanPort.Sent.Count);
        }

        [Theory]
        [InlineData(0x12, MTBExceptionCode.CtrlPositionAlreadyInUse, "errPositioningCommandAborted")]
        [InlineData(0x0D, MTBExceptionCode.CtrlCommandNotAllowed, "errCommandNotAllowed")]
        [InlineData(0x0E, MTBExceptionCode.CtrlCommandNotAllowed, "errDeviceNotInitialized")]
        [InlineData(0x13, MTBExceptionCode.CtrlCommandNotAllowed, "errNoIndexFound")]
        [InlineData(0x10, MTBExceptionCode.MTBComponentNotAvailable, "errCan29")]
        public void ShutterTurnsDeviceErrorCodesIntoMtbErrors(int errorCode, MTBExceptionCode expected, string message)
        {
            MTBRTCtrlDeviceCan29LSM device = NewCanDevice();
            MTBCtrlChanger shutter = TestKernel.Component<MTBCtrlChanger>(device, "<Component Class='MTBRTCtrlDeviceShutterLSM' ID='Shutter' CanId='3' MaxPosition='4'/>");
            List<KeyValuePair<MTBExceptionCode, string>> errors = new List<KeyValuePair<MTBExceptionCode, string>>();
            shutter.MTBError += (code, text) => errors.Add(new KeyValuePair<MTBExceptionCode, string>(code, text));
            // Every request, whether a read or a move, is answered with the same payload: CAN id
            // 3, then the error code under test in the third byte.
            device.CanPort.Handler = m => new byte[] { 3, 0, (byte)errorCode, 0 };

            Assert.Equal(-1, shutter.ReadPosition());
            // A move-completed message carrying the same error code is pushed in as if it came
            // from the device at node 24.
            device.CanPort.Receive(new CanMessage { MessageType = CZCom_MessageType.type_Request, SourceAddr = 24, CmdClass = 9, CmdNr = (short)SELECTOR.SELECTOR_SERVO_COMMANDS, CmdSubNr = (short)SELECTOR.SELECTOR_SERVO_MOVE_COMPLETED, Data = new byte[] { 3, 0, (byte)errorCode, 0 } });

            // The failed read and the completion message together must raise exactly two MTBError
            // events. Each must carry the mapped exception code and the text given in the
            // InlineData row.
            Assert.Equal(2, errors.Count);
            Assert.All(errors, e => Assert.Equal(new KeyValuePair<MTBExceptionCode, string>(expected, message), e));
        }

        [Fact]
        public void CalibratedServoMovesThroughItsCalibrationCurve()
        {
            MTBRTCtrlDeviceCan29LSM device = NewCanDevice();
            MTBRTCtrlStandAloneCalibratedServoLSM servo = TestKernel.Component<MTBRTCtrlStandAloneCalibratedServoLSM>(device,
                "<Component Class='MTBRTCtrlStandAloneCalibratedServoLSM' ID='Servo' CanId='5' MinAD='0' MaxAD='4600'><Scale Unit='Steps' Min='0' Max='4600'/></Component>");
            // The curve maps 0 µm to 0 steps and 460 µm to 4600 steps, ten steps per micrometre.
            servo.SetCalibrationDatas(CalibrationTests.Curve("µm", 0, 0, 460, 4600));
            device.CanPort.Handler = message => TestKernel.AnswerServoMoves(device, message);

            Assert.True(servo.SetPosition(100.0, "µm", MTBCmdSetModes.Synchronous));
            // 100 µm gives 1000 steps (0x03E8), sent after CAN id 5 with the low byte first.
            Assert.Equal(new byte[] { 5, 0xE8, 0x03 }, (byte[])device.CanPort.Sent.Last().Data);
            Assert.Equal(100.0, servo.GetPosition("µm"), 6);
            // The relative move adds 10 µm in calibrated units: 100 + 10 = 110 µm, which the curve
            // maps to 1100 steps.
            Assert.True(servo.SetPosition(10.0, "µm", MTBCmdSetModes.DoSetRelative | MTBCmdSetModes.Synchronous));
            Assert.Equal(110.0, servo.GetPosition("µm"), 6);
            Assert.Equal(1100.0, servo.GetPosition("Steps"), 6);
            Assert.Equal(110.0, (double)servo.GetScaledPositions(1100)["µm"], 6);

            // A piecewise curve: 450 nm to 250 steps, 530 to 1300, 610 to 2200 and 720 to 3000.
            servo.SetCalibrationDatas(CalibrationTests.Curve("nm", 450, 250, 530, 1300, 610, 2200, 720, 3000));
            Assert.True(servo.SetPosition(1375, "Steps", MTBCmdSetModes.Synchronous));
            // 1375 steps lies in the 530–610 nm segment, so it reads as 530 + 75·80/900 ≈ 536.67
            // nm. Adding 20 nm gives 556.67 nm, which maps back to 1300 + 26.67·900/80 = 1600
            // steps. The relative move is therefore applied in nanometres and interpolated per
            // segment, not scaled linearly over the whole curve.
            Assert.True(servo.SetPosition(20, "nm", MTBCmdSetModes.DoSetRelative | MTBCmdSetModes.Synchronous));
            Assert.Equal(1600.0, servo.GetPosition("Steps"), 6);
        }

        [Fact]
        public void CalibratedServoConvertsUnitsAndRefusesUnknownOnes()
        {
            MTBRTCtrlDeviceCan29LSM device = NewCanDevice();
            MTBRTCtrlStandAloneCalibratedServoLSM servo = TestKernel.Component<MTBRTCtrlStandAloneCalibratedServoLSM>(device,
                "<Component Class='MTBRTCtrlStandAloneCalibratedServoLSM' ID='Servo' CanId='5' MinAD='0' MaxAD='1000'><Scale Unit='Steps' Min='0' Max='1000'/><Scale Unit='mm' Min='0' Max='10'/><Scale Unit='%' Min='0' Max='100'/></Component>");
            // The curve maps 600 nm to 1000 steps and 400 nm to 0, so 500 nm is 500 steps. The mm
            // scale spans 0–10 over those 1000 steps.
            servo.SetCalibrationDatas(CalibrationTests.Curve("nm", 600, 1000, 400, 0));
            double value;

            Assert.True(servo.ConvertPositionUnit("nm", 500, "mm", out value));
            Assert.Equal(5.0, value, 6);
            // 2.5 mm is 250 steps, and on the curve that is 400 + 250·200/1000 = 450 nm.
            Assert.True(servo.ConvertPositionUnit("mm", 2.5, "nm", out value));
            Assert.Equal(450.0, value, 6);
            // Values beyond a scale's range are clamped rather than refused: 12 mm comes back as
            // the 1000-step maximum, and 1200 steps as 10 mm.
            Assert.True(servo.ConvertPositionUnit("mm", 12, "Steps", out value));
            Assert.Equal(1000.0, value, 6);
            Assert.True(servo.ConvertPositionUnit("Steps", 1200, "mm", out value));
            Assert.Equal(10.0, value, 6);
            Assert.True(servo.ConvertPositionUnit("mm", 2.5, "%", out value));
            Assert.Equal(25.0, value, 6);
            Assert.False(servo.ConvertPositionUnit("inch", 1, "mm", out value));

            // 500 nm is 500 steps (0x01F4), sent low byte first after CAN id 5.
            Assert.True(servo.SetPosition(500, "nm", MTBCmdSetModes.None));
            Assert.Equal(new byte[] { 5, 0xF4, 0x01 }, (byte[])device.CanPort.Sent.Last().Data);
            Assert.False(servo.SetPosition(550, "nm", MTBCmdSetModes.None));
        }

        [Fact]
        public void PinholeDiameterLoadsItsCalibrationAndSendsItToTheServo()
        {
            // The temporary directory serves as the calibration directory, so each run starts with
            // no calibration file.
            using (TempDirectory dir = new TempDirectory())
            {
                string config = "<Component Class='MTBRTCtrlPinholeDiameter' ID='PH' CanId='2' MinAD='0' MaxAD='460'><Scale Unit='Steps' Min='0' Max='460'/>" +
                    "<CalibrationDirectory>" + dir.Path + "</CalibrationDirectory><FocalDistance>160.5</FocalDistance></Component>";
                MTBRTCtrlDeviceCan29LSM device = NewCanDevice();
                MTBRTCtrlPinholeDiameter pinhole = TestKernel.Component<MTBRTCtrlPinholeDiameter>(device, config);
                // The second pinhole has neither a CanId nor a calibration directory; the test
                // expects it to report itself as uncalibrated after initialisation.
                MTBRTCtrlPinholeDiameter unconfigured = TestKernel.Component<MTBRTCtrlPinholeDiameter>(device, "<Component Class='MTBRTCtrlPinholeDiameter' ID='PH2' MinAD='0' MaxAD='460'><Scale Unit='Steps' Min='0' Max='460'/></Component>");
                Assert.True(device.FinishInitialization());

                Assert.Equal(160.5, pinhole.FocalDistance);
                Assert.True(pinhole.IsCalibrated());
                Assert.False(unconfigured.IsCalibrated());
                // Initialisation writes a calibration file named after the component ID into the
                // configured directory.
                Assert.True(System.IO.File.Exists(dir.FileOf("PH")));
                MTBRTCalibration calibration;
                Assert.True(pinhole.GetCalibration(out calibration));
                ((MTBRTCalibrationListSimpleInOut)calibration.CalibrationList[0]).CalibrationDataList[1].Output = 230.0;
                Assert.True(pinhole.SetCalibration(calibration));
                Assert.True(pinhole.StoreToFile());
                Assert.True(pinhole.ReloadFromFile());

                // A new pinhole with the same configuration reads the stored file. 460 µm must now
                // convert to the edited 230 steps, which proves the edit was saved and loaded.
                MTBRTCtrlPinholeDiameter restarted = TestKernel.Component<MTBRTCtrlPinholeDiameter>(NewCanDevice(), config);
                Assert.True(restarted.FinishInitialization());
                double steps;
                Assert.True(restarted.ConvertPositionUnit("µm", 460, "Steps", out steps));
                Assert.Equal(230.0, steps, 6);
            }
        }

        [Fact]
        public void VsbsLoadsItsCalibrationAndGoesHalfWay()
        {
            // The empty temporary directory makes the VSBS create its calibration file during
            // initialisation; the expected values below come from that file.
            using (TempDirectory dir = new TempDirectory())
            {
                MTBRTCtrlDeviceCan29LSM device = NewCanDevice();
                MTBRTCtrlVSBS vsbs = TestKernel.Component<MTBRTCtrlVSBS>(device,
                    "<Component Class='MTBRTCtrlVSBS' ID='VSBS_2' CanId='5' MinAD='0' MaxAD='3000'><Scale Unit='Steps' Min='0' Max='3000'/><Scale Unit='%' Min='0' Max='100'/>" +
                    "<CalibrationDirectory>" + dir.Path + "</CalibrationDirectory><TransmissionSuccessor>ChS</TransmissionSuccessor><ReflectionSuccessor>PMT</ReflectionSuccessor></Component>");
                device.CanPort.Handler = message => TestKernel.AnswerServoMoves(device, message);
                Assert.True(device.InitFromHardware());
                Assert.True(device.FinishInitialization());

                Assert.True(vsbs.IsCalibrated());
                Assert.True(System.IO.File.Exists(dir.FileOf("VSBS_2")));
                // The successor IDs from the configuration take the `_2` suffix of the component
                // ID `VSBS_2`.
                Assert.Equal("ChS_2", vsbs.GetTransmissionSuccessorID());
                Assert.Equal("PMT_2", vsbs.GetReflectedSuccessorID());
                Assert.Equal(MTBRTvSbsKind.DM, vsbs.Kind);
                double steps;
                Assert.True(vsbs.GetMirrorPositionSteps(out steps));
                Assert.Equal(30.0, steps);
                Assert.True(vsbs.GetPlatePositionSteps(out steps));
                Assert.Equal(2800.0, steps);
                // Halfway on the percent scale is 1500 of the 3000 steps.
                Assert.Equal(50.0, vsbs.GetPosition("%"), 6);
                Assert.Equal(1500.0, vsbs.GetPosition("Steps"), 6);
                Assert.Equal(488 + 73 * 800.0 / 900.0, vsbs.GetPosition("nm"), 6);
            }
        }

        [Theory]
        [InlineData("Kind='1'", (MTBRTvSbsKind)1)]
        [InlineData("Kind='Mirror'", MTBRTvSbsKind.DM)]
        [InlineData("", MTBRTvSbsKind.DM)]
        public void VsbsKindFallsBackToDm(string kind, MTBRTvSbsKind expected)
        {
            MTBRTCtrlVSBS vsbs = TestKernel.Component<MTBRTCtrlVSBS>(NewCanDevice(), "<Component Class='MTBRTCtrlVSBS' ID='VSBS' " + kind + "/>");
            Assert.Equal(expected, vsbs.Kind);
        }

        [Fact]
        public void AiryScanAxisSetsAndReadsTheDisplacementAroundTheCentre()
        {
            MTBRTCtrlDeviceCan29LSM device = NewCanDevice();
            MTBRTCtrlPinholeAxisAiryScan axis = TestKernel.Component<MTBRTCtrlPinholeAxisAiryScan>(device,
                "<Component Class='MTBRTCtrlPinholeAxisAiryScan' ID='Axis' MinAD='-500' MaxAD='500'><Scale Unit='Steps' Min='-500' Max='500'/>" +
                "<Displacement><RefractionIndex>1.5</RefractionIndex><PlateThicknesMicroMeter>4500</PlateThicknesMicroMeter><AnglePerSteps>0.05</AnglePerSteps></Displacement></Component>");
            Assert.True(device.FinishInitialization());

            // A displacement of zero lies at step 0 of the symmetric −500..500 range.
            Assert.True(axis.SetDisplacement(0.0, MTBCmdSetModes.None));
            Assert.Equal(0.0, axis.GetPosition("Steps"));
            Assert.Equal(0.0, axis.GetDisplacement(), 6);
            Assert.True(axis.SetDisplacement(20.0, MTBCmdSetModes.None));
            // The round trip is checked to zero decimal places only, and a positive displacement
            // must land on positive steps.
            Assert.Equal(20.0, axis.GetDisplacement(), 0);
            Assert.True(axis.GetPosition("Steps") > 0);
        }

        [Fact]
        public void PeltierDacSendsItsTargetAndItsSwitchCompletesOnTheAnswer()
        {
            MTBRTCtrlDeviceCan29LSM device = NewCanDevice();
            MTBRTCtrlPeltierDac dac = TestKernel.Component<MTBRTCtrlPeltierDac>(device,
                "<Component Class='MTBRTCtrlPeltierDac' ID='Dac' CanId='6' MinAD='0' MaxAD='5000'><Scale Unit='°C' Min='-10' Max='40'/><TargetTemperature>12.5</TargetTemperature></Component>");
            MTBRTCtrlPeltierOnOffSwitch onOff = TestKernel.Component<MTBRTCtrlPeltierOnOffSwitch>(device, "<Component Class='MTBRTCtrlPeltierOnOffSwitch' ID='Switch' CanId='7' MaxPosition='2'/>");
            // Only messages with CmdNr 0x53 are answered. The reply is an answer message that
            // echoes the request's PID and data; everything else gets no reply.
            device.CanPort.Handler = m => m.CmdNr != 0x53 ? null : new CanMessage { MessageType = CZCom_MessageType.CZComMcan_ANSWER, SourceAddr = 24, CmdClass = 9, CmdNr = 0x53, CmdSubNr = 2, PID = m.PID, Data = m.Data };

            Assert.True(device.FinishInitialization());
            // The target temperature from the configuration is applied during
            // FinishInitialization.
            Assert.Equal(12.5, dac.GetTargetPosition("°C"), 6);
            // FinishInitialization also switches the Peltier on, sending value 1 after CAN id 7;
            // the switch then settles at position 2 once the echoed answer arrives.
            Assert.Equal(new byte[] { 7, 1 }, (byte[])device.CanPort.Sent.Last().Data);
            WaitUntilSettledAt(2, onOff);

            // Disposing the device switches the Peltier off: value 0 goes out and the switch reads
            // position 1.
            device.Dispose();
            Assert.Equal(new byte[] { 7, 0 }, (byte[])device.CanPort.Sent.Last().Data);
            Assert.Equal(1, onOff.ReadPosition());
        }

        [Fact]
        public void AdcReadsWithItsSubCommandAndScalesByItsFactor()
        {
            MTBRTCtrlDeviceCan29LSM device = NewCanDevice();
            // The component is created under a culture whose decimal separator is a comma. "0.5"
            // must still be read as one half, so the Factor is parsed culture-independently. The
            // original culture is restored in `finally`, so a failure cannot leak the culture into
            // other tests.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            MTBCtrlServo valueRead;
            try { valueRead = TestKernel.Component<MTBCtrlServo>(device, "<Component Class='MTBRTCtrlCan29StandAloneAdcLSM' ID='Adc' CanId='8'><Factor>0.5</Factor></Component>"); }
            finally { CultureInfo.CurrentCulture = culture; }
            MTBCtrlServo otherRead = TestKernel.Component<MTBCtrlServo>(device, "<Component Class='MTBRTCtrlCan29StandAloneAdcLSM' ID='Adc2' CanId='8'><Factor>x</Factor><SubCommand>7</SubCommand></Component>");
            // Requests of two data bytes get 0x07D0 = 2000 back, and any other request gets 100.
            // The component with SubCommand 7 sends a different request, so it is answered from
            // the second branch.
            device.CanPort.Handler = m => ((byte[])m.Data).Length == 2 ? new byte[] { 8, 0xD0, 0x07 } : new byte[] { 8, 100, 0 };

            // 2000 × 0.5 = 1000. The component whose Factor `x` cannot be parsed returns its raw
            // 100 unscaled, and a null unit yields −1.
            Assert.Equal(1000.0, valueRead.GetPosition("V"));
            Assert.Equal(100.0, otherRead.GetPosition("V"));
            Assert.Equal(-1.0, valueRead.GetPosition(null));
        }

        /// <summary>
        /// Stands in for the photodiode the mirror switches; it records only the last state set.
        /// </summary>
        private sealed class PhotoDiode : IMTBRTCtrlEsidPhotoDiode
        {
            public MTBOnOff State = MTBOnOff.Off;

            public void SetEsidState(MTBOnOff onOff)
            {
                State = onOff;
            }
        }

        [Fact]
        public void EsidLedFindsItsMirrorAndTheMirrorSwitchesLedAndPhotodiode()
        {
            // Mirror and LED sit on separate devices under one root. The LED locates the mirror by
            // the ID given in ParentEsidModul.
            MTBCtrlRoot root = new MTBCtrlRoot();
            MTBRTCtrlDeviceLSM mirrorDevice = TestKernel.Device<MTBRTCtrlDeviceLSM>(root, "<Device UniqueName='ESID'/>");
            MTBRTCtrlEsidMirror mirror = TestKernel.Component<MTBRTCtrlEsidMirror>(mirrorDevice, "<Component Class='MTBRTCtrlEsidMirror' ID='Mirror' MaxPosition='2'/>");
            MTBRTCtrlDeviceLSM ledDevice = TestKernel.Device<MTBRTCtrlDeviceLSM>(root, "<Device UniqueName='LSM'/>");
            MTBRTCtrlEsidLed led = TestKernel.Component<MTBRTCtrlEsidLed>(ledDevice, "<Component Class='MTBRTCtrlEsidLed' ID='Led'><ParentEsidModul>Mirror</ParentEsidModul></Component>");
            PhotoDiode photoDiode = new PhotoDiode();
            mirror.SetChildPhotoDiode(photoDiode);
            Assert.True(mirrorDevice.FinishInitialization());
            Assert.True(ledDevice.FinishInitialization());
            // After initialisation the mirror settles at position 1 and the photodiode stays off.
            WaitUntilSettledAt(1, mirror);
            Thread.Sleep(50); // the mirror's move ends 15 ms after it settles

            Assert.True(mirror.SetPosition(2, MTBCmdSetModes.None));
            WaitUntilSettledAt(2, mirror);
            // Moving the mirror to position 2 switches the photodiode on.
            Assert.Equal(MTBOnOff.On, photoDiode.State);
            Thread.Sleep(50);

            // Switching the LED on sends the mirror back to position 1, and that switches the
            // photodiode off.
            Assert.True(led.SetOnOff(MTBOnOff.On, MTBCmdSetModes.None));
            WaitUntilSettledAt(1, mirror);
            Assert.Equal(MTBOnOff.Off, photoDiode.State);
        }

        [Fact]
        public void LasersTakeTheirSettingsAndTheSuffixOfTheirSlot()
        {
            MTBCtrlRoot root = new MTBCtrlRoot();
            MTBRTCtrlDeviceLSM device = TestKernel.Device<MTBRTCtrlDeviceLSM>(root, "<Device UniqueName='LSM'/>");
            MTBRTCtrlLaserGeneric laser = TestKernel.Component<MTBRTCtrlLaserGeneric>(device, "<Component Class='MTBRTCtrlLaserGeneric' ID='L488'><Power>25</Power><OnOffSwitchName>Switch</OnOffSwitchName></Component>");
            // An unparsable Power reads as 0, and a missing OnOffSwitchName stays null.
            MTBRTCtrlLaserGeneric bare = TestKernel.Component<MTBRTCtrlLaserGeneric>(device, "<Component Class='MTBRTCtrlLaserGeneric' ID='L561'><Power>high</Power></Component>");
            MTBRTCtrlLsmLaserPort port = TestKernel.Component<MTBRTCtrlLsmLaserPort>(device, "<Component Class='MTBRTCtrlLsmLaserPort' ID='Port_2' LineIds='L488,L561'/>");
            MTBRTCtrlDeviceCan29LSM relayDevice = TestKernel.Device<MTBRTCtrlDeviceCan29LSM>(root, CanDevice);
            MTBRTCtrlPeltierOnOffSwitch relay = TestKernel.Component<MTBRTCtrlPeltierOnOffSwitch>(relayDevice, "<Component Class='MTBRTCtrlPeltierOnOffSwitch' ID='Relay_2'/>");
            // The module is built and initialised directly rather than through TestKernel.
            LaserModule module = new LaserModule(device);
            module.InitFromXML(TestKernel.Node("<Component ID='Module_2'><CalibrationDirectory>cal</CalibrationDirectory></Component>"), null);
            MTBRTCtrlAOTFLsmLaserLine line = new MTBRTCtrlAOTFLsmLaserLine(module);
            line.InitFromXML(TestKernel.Node("<Line BeamID='Beam1'/>"), null);

            Assert.Equal(25, laser.Power);
            Assert.Equal("Switch", laser.OnOffSwitchName);
            Assert.Equal(0, bare.Power);
            Assert.Null(bare.OnOffSwitchName);
            // Each line ID takes the `_2` suffix of the port ID `Port_2`.
            Assert.Equal(new[] { "L488_2", "L561_2" }, port.LineIds);
            Assert.Equal("cal", module.CalibrationDirectory);
            // The relay lookup adds the module's `_2` suffix and searches the root's other
            // devices, so "Relay" finds `Relay_2` on the CAN29 device. No `Shutter_2` exists, so
            // the second lookup returns null.
            Assert.Same(relay, module.OnOffSwitch("Relay"));
            Assert.Null(module.OnOffSwitch("Shutter"));
            // The beam name takes the suffix of the module that owns the line.
            Assert.Equal("Beam1_2", line.CurrentSetting.Name);
        }

        private sealed class LaserModule : MTBRTCtrlLaserModuleLSM
        {
            /// <summary>
            /// Test subclass whose linearisation read always reports failure and which exposes the
            /// protected switch lookup.
            /// </summary>
            public LaserModule(MTBCtrlDevice device) : base(device) { }

            public override bool ReadAndSetLinearisationFromHardware()
            {
                return false;
            }

            public MTBRTCtrlCan29StandAloneRelais OnOffSwitch(string id)
            {
                return GetCanOnOffSwitch(id);
            }
        }

        [Fact]
        public void PlainComponentsAreCreatedAndInitialisedFromTheConfiguration()
        {
            MTBRTCtrlDeviceLSM device = TestKernel.Device<MTBRTCtrlDeviceLSM>(new MTBCtrlRoot(), "<Device UniqueName='LSM' Name='LSM'/>");
            foreach (string name in new[] { "MTBRTCtrlIntegrator", "MTBRTCtrlSRModul" })
                TestKernel.Component<MTBCtrlComponent>(device, "<Component Class='" + name + "' ID='" + name + "'/>");
            MTBRTCtrlMainBeamSplitter splitter = TestKernel.Component<MTBRTCtrlMainBeamSplitter>(device, "<Component Class='MTBRTCtrlMainBeamSplitter' ID='MBS' MaxPosition='6'/>");
            MTBRTCtrlPinholeAxis axis = TestKernel.Component<MTBRTCtrlPinholeAxis>(device, "<Component Class='MTBRTCtrlPinholeAxis' ID='PHX' MinAD='0' MaxAD='1000'><Scale Unit='µm' Min='-50' Max='50'/></Component>");

            Assert.True(device.InitFromHardware());
            Assert.True(device.FinishInitialization());
            device.Init();
            // The components must appear in configuration order, with each ID taken from the XML.
            Assert.Equal(new[] { "MTBRTCtrlIntegrator", "MTBRTCtrlSRModul", "MBS", "PHX" }, Enumerable.Range(0, device.GetComponentCount()).Select(i => device.GetComponent(i).ID));
            Assert.Equal(6, splitter.MaxPosition);
            Assert.True(axis.SetPosition(10.0, "µm", MTBCmdSetModes.None));
            // The µm scale −50..50 spans AD 0..1000, so 10 µm is (10 + 50)/100 × 1000 = 600.
            Assert.Equal(600, axis.ReadPosition());
            device.Dispose();
        }
    }
}
