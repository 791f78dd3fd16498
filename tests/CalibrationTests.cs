using ZENLELIO.MTB.Api;
using Xunit;

namespace ZENLELIO.MTB.MicControl.Tests
{
    public class CalibrationTests
    {
        [Fact]
        public void PinholeDiameterCalibrationStoresAChangeAndReadsItBack()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                MTBRTPinholeDiameterCalibration calibration = new MTBRTPinholeDiameterCalibration();
                Assert.True(calibration.LoadOrCreateCalibration(dir.Path, "PH1", null));
                Assert.True(System.IO.File.Exists(dir.FileOf("PH1")));
                MTBRTCalibration data;
                Assert.True(calibration.GetCalibration(out data));
                ((MTBRTCalibrationListSimpleInOut)data.CalibrationList[0]).CalibrationDataList[1].Output = 400.0;
                Assert.True(calibration.StoreToFile());

                MTBRTPinholeDiameterCalibration reloaded = new MTBRTPinholeDiameterCalibration();
                Assert.True(reloaded.LoadOrCreateCalibration(dir.Path, "PH1", null));
                MTBRTCalibration stored;
                Assert.True(reloaded.GetCalibration(out stored));
                MTBRTCalibrationListSimpleInOut curve = (MTBRTCalibrationListSimpleInOut)stored.CalibrationList[0];
                Assert.Equal("µm", curve.InputUnit);
                Assert.Equal(200.0, curve.GetOutputFromInput(230.0), 6);
                Assert.Equal(460.0, curve.GetInputFromOutput(400.0), 6);
            }
        }
    }
}
