using System.Linq;
using ZENLELIO.MTB.Api;
using Xunit;

namespace ZENLELIO.MTB.MicControl.Tests
{
    public class ControlTests
    {
        private const string ServoDevice = "<Device UniqueName='LSM_1' Name='LSM 880' CanNodeAddress='24'/>";

        [Fact]
        public void CalibratedServoMovesThroughItsCalibrationCurve()
        {
            MTBRTCtrlDeviceCan29LSM device = TestKernel.Device<MTBRTCtrlDeviceCan29LSM>(new MTBCtrlRoot(), ServoDevice);
            MTBRTCtrlStandAloneCalibratedServoLSM servo = TestKernel.Component<MTBRTCtrlStandAloneCalibratedServoLSM>(device,
                "<Component Class='MTBRTCtrlStandAloneCalibratedServoLSM' ID='Servo' CanId='5' MinAD='0' MaxAD='4600'><Scale Unit='Steps' Min='0' Max='4600'/></Component>");
            MTBRTCalibrationListSimpleInOut curve = new MTBRTCalibrationListSimpleInOut { InputUnit = "µm" };
            curve.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(0, 0));
            curve.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(460, 4600));
            servo.SetCalibrationDatas(curve);
            device.CanPort.Handler = message => TestKernel.AnswerServoMoves(device, message);

            Assert.True(servo.SetPosition(100.0, "µm", MTBCmdSetModes.Synchronous));
            Assert.Equal(new byte[] { 5, 0xE8, 0x03 }, (byte[])device.CanPort.Sent.Last().Data);
            Assert.Equal(100.0, servo.GetPosition("µm"), 6);
            Assert.True(servo.SetPosition(10.0, "µm", MTBCmdSetModes.DoSetRelative | MTBCmdSetModes.Synchronous));
            Assert.Equal(110.0, servo.GetPosition("µm"), 6);
            Assert.Equal(1100.0, servo.GetPosition("Steps"), 6);
        }

        [Fact]
        public void AiryScanAxisSetsAndReadsTheDisplacementAroundTheCentre()
        {
            MTBRTCtrlDeviceCan29LSM device = TestKernel.Device<MTBRTCtrlDeviceCan29LSM>(new MTBCtrlRoot(), ServoDevice);
            MTBRTCtrlPinholeAxisAiryScan axis = TestKernel.Component<MTBRTCtrlPinholeAxisAiryScan>(device,
                "<Component Class='MTBRTCtrlPinholeAxisAiryScan' ID='Axis' MinAD='-500' MaxAD='500'><Scale Unit='Steps' Min='-500' Max='500'/>" +
                "<Displacement><RefractionIndex>1.5</RefractionIndex><PlateThicknesMicroMeter>4500</PlateThicknesMicroMeter><AnglePerSteps>0.05</AnglePerSteps></Displacement></Component>");
            Assert.True(device.FinishInitialization());

            Assert.True(axis.SetDisplacement(0.0, MTBCmdSetModes.None));
            Assert.Equal(0.0, axis.GetPosition("Steps"));
            Assert.Equal(0.0, axis.GetDisplacement(), 6);
            Assert.True(axis.SetDisplacement(20.0, MTBCmdSetModes.None));
            Assert.Equal(20.0, axis.GetDisplacement(), 0);
            Assert.True(axis.GetPosition("Steps") > 0);
        }

        [Fact]
        public void Can29DeviceRunsItsConfiguredHealthStatusDevice()
        {
            MTBRTCtrlDeviceCan29LSM device = TestKernel.Device<MTBRTCtrlDeviceCan29LSM>(new MTBCtrlRoot(),
                "<Device UniqueName='LSM_1' HasHwStatistics='true'><HealthStatusDevices Class='MTBRTCtrlHealthStatus' ID='Health'/></Device>");
            Assert.Equal("Health", device.HealthStatus.ID);
            device.Init();
            Assert.True(device.InitFromHardware());
            Assert.True(device.FinishInitialization());
            device.Dispose();
            Assert.Null(device.HealthStatus);

            MTBException error = Assert.Throws<MTBException>(() => TestKernel.Device<MTBRTCtrlDeviceCan29LSM>(new MTBCtrlRoot(),
                "<Device><HealthStatusDevices Class='NoSuchClass'/></Device>"));
            Assert.Equal(MTBExceptionCode.UNS_E_INVALID_CONFIG_FILE, error.Code);
        }
    }
}
