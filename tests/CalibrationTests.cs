using ZENLELIO.MTB.Api;
using Xunit;

namespace ZENLELIO.MTB.MicControl.Tests
{
    public class CalibrationTests
    {
        internal static MTBRTCalibration Entry(string serialNumber, string version, params object[] lists)
        {
            return new MTBRTCalibration { SerialNumber = serialNumber, CalibrationInformation = new MTBRTCalibrationInformation { StructureVersion = version }, CalibrationList = lists };
        }

        internal static MTBRTCalibrationListUniqueData Unique(params string[] keysAndValues)
        {
            MTBRTCalibrationListUniqueData unique = new MTBRTCalibrationListUniqueData();
            for (int i = 0; i < keysAndValues.Length; i += 2)
                unique.SetValue(keysAndValues[i], keysAndValues[i + 1]);
            return unique;
        }

        internal static void Write(string path, params MTBRTCalibration[] entries)
        {
            MTBRTCalibrationAvailable file = new MTBRTCalibrationAvailable();
            file.AvailableCalibrations.AddRange(entries);
            Assert.True(file.StoreToFile(path));
        }

        [Fact]
        public void PinholeDiameterCalibrationStoresAChangeAndReadsItBack()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                MTBRTPinholeDiameterCalibration calibration = new MTBRTPinholeDiameterCalibration();
                Assert.False(calibration.IsCalibrated());
                Assert.False(calibration.StoreCalibration());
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

        [Fact]
        public void EsidCalibrationUpgradesEachOldVersionTo1030()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                Write(dir.FileOf("E1"), Entry("", "1.0.1.0", Unique("NullOffset", "3500", "GainCorrection", "1", "FcsVoltage", "800", "PhotonCountingVoltage", "900")));
                Write(dir.FileOf("E0"), Entry("", "1.0.0.0", new MTBRTCalibrationListSimpleInOut()));

                MTBRTDetectorEsidCalibration fromV1 = new MTBRTDetectorEsidCalibration();
                Assert.True(fromV1.LoadOrCreateCalibration(dir.Path, "E1", null));
                Assert.Equal(7.3, fromV1.Gamma);
                Assert.Equal(8.6E-27, fromV1.BFactor);
                Assert.Equal(0.85, fromV1.GainCorrection);
                Assert.Equal(800.0, fromV1.FcsVoltage);
                Assert.Equal(3700.0, fromV1.GetNullOffset(3));

                MTBRTDetectorEsidCalibration fromV0 = new MTBRTDetectorEsidCalibration();
                Assert.True(fromV0.LoadOrCreateCalibration(dir.Path, "E0", null));
                Assert.Equal(7.3, fromV0.Gamma);
                Assert.Equal(3700.0, fromV0.GetNullOffset(0));

                MTBRTDetectorEsidCalibration reloaded = new MTBRTDetectorEsidCalibration();
                Assert.True(reloaded.LoadOrCreateCalibration(dir.Path, "E0", null));
                MTBRTCalibration stored;
                Assert.True(reloaded.GetCalibration(out stored));
                Assert.Equal("1.0.3.0", stored.CalibrationInformation.StructureVersion);
            }
        }

        [Fact]
        public void LaserLineCalibrationStoresDelaysAndANewLinearisation()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                MTBRTLaserLineCalibration calibration = new MTBRTLaserLineCalibration();
                Assert.True(calibration.LoadOrCreateCalibration(dir.Path, "L488", null));
                calibration.DelayOnAttenuator = 1.5;
                calibration.PixelDelayAttenuator = 3;
                MTBRTCalibrationListSimpleInOut linearisation = new MTBRTCalibrationListSimpleInOut { InputUnit = "%" };
                linearisation.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(0, 0));
                linearisation.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(100, 80));
                calibration.LinearisationList = linearisation;
                Assert.Same(linearisation, calibration.LinearisationList);
                Assert.True(calibration.StoreCalibration());

                MTBRTLaserLineCalibration reloaded = new MTBRTLaserLineCalibration();
                Assert.True(reloaded.LoadOrCreateCalibration(dir.Path, "L488", null));
                Assert.Equal(1.5, reloaded.DelayOnAttenuator);
                Assert.Equal(3, reloaded.PixelDelayAttenuator);
                Assert.Equal(40.0, reloaded.LinearisationList.GetOutputFromInput(50), 6);
            }
        }

        [Fact]
        public void SetCalibrationForAnotherSerialNumberReplacesThatEntryOnly()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                MTBRTLaserLineCalibration laserLine = new MTBRTLaserLineCalibration();
                Assert.True(laserLine.LoadOrCreateCalibration(dir.Path, "L488", "A"));
                Assert.True(laserLine.GenerateStandardCalibrationData("B"));
                AssertSetCalibrationOfBKeepsA(laserLine);

                Write(dir.FileOf("Scan"), Entry("A", "1.0.4.0", Unique("ScannerRotationOffset", "0.5")), Entry("B", "1.0.4.0", Unique("ScannerRotationOffset", "0.0")));
                MTBRTScannerCalibrationXScanner scanner = new MTBRTScannerCalibrationXScanner();
                Assert.True(scanner.LoadOrCreateCalibration(dir.Path, "Scan", "A"));
                AssertSetCalibrationOfBKeepsA(scanner);
            }
        }

        private static void AssertSetCalibrationOfBKeepsA(IMTBCalibration calibration)
        {
            MTBRTCalibration current, found;
            Assert.True(calibration.GetCalibration(out current, "A"));
            MTBRTCalibration replacement = Entry("B", "1.0.4.0", Unique("ScannerRotationOffset", "1.0"));
            Assert.True(calibration.SetCalibration(replacement, "B"));
            Assert.True(calibration.GetCalibration(out found, "A"));
            Assert.Same(current, found);
            Assert.True(calibration.GetCalibration(out found, "B"));
            Assert.Same(replacement, found);
        }
    }
}
