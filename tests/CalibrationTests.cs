/*
 * Exercises the calibration classes end to end through files on disk. Each test creates or plants
 * calibration files in a temporary directory, loads them through a calibration object, and checks
 * values, the upgraded structure version or the stored serial numbers. The static helpers Entry,
 * Unique, Curve and Write build MTBRTCalibration entries in memory and store them with
 * MTBRTCalibrationAvailable, so a test can plant an old-version or multi-serial file before any
 * calibration object touches it. Tests that check storage reload through a fresh object, so the
 * asserted values come from the file and not from the first object's memory.
 */
using System;
using System.IO;
using System.Linq;
using ZENLELIO.MTB.Api;
using Xunit;

namespace ZENLELIO.MTB.MicControl.Tests
{
    public class CalibrationTests
    {
        /// <summary>
        /// Wraps the given lists, in order, as the entry's CalibrationList, so tests that index
        /// into it depend on the order they passed.
        /// </summary>
        internal static MTBRTCalibration Entry(string serialNumber, string version, params object[] lists)
        {
            return new MTBRTCalibration { SerialNumber = serialNumber, CalibrationInformation = new MTBRTCalibrationInformation { StructureVersion = version }, CalibrationList = lists };
        }

        internal static MTBRTCalibrationListUniqueData Unique(params string[] keysAndValues)
        {
            MTBRTCalibrationListUniqueData unique = new MTBRTCalibrationListUniqueData();
            // Reads the arguments as key, value pairs. An odd count throws
            // IndexOutOfRangeException at the last key, because i + 1 then runs past the end.
            for (int i = 0; i < keysAndValues.Length; i += 2)
                unique.SetValue(keysAndValues[i], keysAndValues[i + 1]);
            return unique;
        }

        /// <summary>An in/out curve through the given (input, output) points.</summary>
        internal static MTBRTCalibrationListSimpleInOut Curve(string inputUnit, params double[] inputsAndOutputs)
        {
            MTBRTCalibrationListSimpleInOut curve = new MTBRTCalibrationListSimpleInOut { InputUnit = inputUnit };
            // Reads the arguments as (input, output) pairs; for example, Curve("%", 0, 0, 100, 80)
            // adds the points (0, 0) and (100, 80). An odd count throws the same way as in Unique.
            for (int i = 0; i < inputsAndOutputs.Length; i += 2)
                curve.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(inputsAndOutputs[i], inputsAndOutputs[i + 1]));
            return curve;
        }

        internal static void Write(string path, params MTBRTCalibration[] entries)
        {
            MTBRTCalibrationAvailable file = new MTBRTCalibrationAvailable();
            file.AvailableCalibrations.AddRange(entries);
            // The assertion makes a failed store fail the calling test here, at the write, rather
            // than later at a load that finds no usable file.
            Assert.True(file.StoreToFile(path));
        }

        [Fact]
        public void PinholeDiameterCalibrationStoresAChangeAndReadsItBack()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                MTBRTPinholeDiameterCalibration calibration = new MTBRTPinholeDiameterCalibration();
                // A fresh object has nothing loaded, so it reports itself uncalibrated and refuses
                // to store.
                Assert.False(calibration.IsCalibrated());
                Assert.False(calibration.StoreCalibration());
                // Loading an id that has no file still succeeds, and the next assertion expects
                // the file to exist right after the load.
                Assert.True(calibration.LoadOrCreateCalibration(dir.Path, "PH1", null));
                Assert.True(File.Exists(dir.FileOf("PH1")));
                MTBRTCalibration data;
                Assert.True(calibration.GetCalibration(out data));
                ((MTBRTCalibrationListSimpleInOut)data.CalibrationList[0]).CalibrationDataList[1].Output = 400.0;
                Assert.True(calibration.StoreToFile());

                // A new object reads the file back, so the curve assertions check what reached
                // disk.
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
                // Plants two files at older structure versions. E1 carries its own unique values,
                // and E0 holds only an empty curve.
                Write(dir.FileOf("E1"), Entry("", "1.0.1.0", Unique("NullOffset", "3500", "GainCorrection", "1", "FcsVoltage", "800", "PhotonCountingVoltage", "900")));
                Write(dir.FileOf("E0"), Entry("", "1.0.0.0", new MTBRTCalibrationListSimpleInOut()));

                MTBRTDetectorEsidCalibration fromV1 = new MTBRTDetectorEsidCalibration();
                Assert.True(fromV1.LoadOrCreateCalibration(dir.Path, "E1", null));
                // For E1 the test expects Gamma and BFactor to be filled in, GainCorrection to
                // read 0.85 although the file says 1, FcsVoltage to keep the file's 800, and gain
                // 3's null offset to read 3700 although the file says 3500.
                Assert.Equal(7.3, fromV1.Gamma);
                Assert.Equal(8.6E-27, fromV1.BFactor);
                Assert.Equal(0.85, fromV1.GainCorrection);
                Assert.Equal(800.0, fromV1.FcsVoltage);
                Assert.Equal(3700.0, fromV1.GetNullOffset(3));

                MTBRTDetectorEsidCalibration fromV0 = new MTBRTDetectorEsidCalibration();
                Assert.True(fromV0.LoadOrCreateCalibration(dir.Path, "E0", null));
                Assert.Equal(7.3, fromV0.Gamma);
                Assert.Equal(3700.0, fromV0.GetNullOffset(0));

                // Checks the structure version that a fresh load of E0 reports, after its upgrade.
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
                MTBRTCalibrationListSimpleInOut linearisation = Curve("%", 0, 0, 100, 80);
                // The setter is expected to keep the given object itself, which Assert.Same checks
                // by reference.
                calibration.LinearisationList = linearisation;
                Assert.Same(linearisation, calibration.LinearisationList);
                Assert.True(calibration.StoreCalibration());

                MTBRTLaserLineCalibration reloaded = new MTBRTLaserLineCalibration();
                Assert.True(reloaded.LoadOrCreateCalibration(dir.Path, "L488", null));
                Assert.Equal(1.5, reloaded.DelayOnAttenuator);
                Assert.Equal(3, reloaded.PixelDelayAttenuator);
                // The linearisation runs straight through (0, 0) and (100, 80), so input 50 gives
                // 50 × 0.8 = 40.
                Assert.Equal(40.0, reloaded.LinearisationList.GetOutputFromInput(50), 6);
            }
        }

        [Fact]
        public void SetCalibrationForAnotherSerialNumberReplacesThatEntryOnly()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                MTBRTLaserLineCalibration laserLine = new MTBRTLaserLineCalibration();
                // Before the replacement check, the laser line holds an entry for A, loaded from
                // file, and one for B, generated as standard data.
                Assert.True(laserLine.LoadOrCreateCalibration(dir.Path, "L488", "A"));
                Assert.True(laserLine.GenerateStandardCalibrationData("B"));
                AssertSetCalibrationOfBKeepsA(laserLine);

                // Writes the scanner file with entries for both A and B, so the scanner starts
                // with both serial numbers from disk.
                Write(dir.FileOf("Scan"), Entry("A", "1.0.4.0", Unique("ScannerRotationOffset", "0.5")), Entry("B", "1.0.4.0", Unique("ScannerRotationOffset", "0.0")));
                MTBRTScannerCalibrationXScanner scanner = new MTBRTScannerCalibrationXScanner();
                Assert.True(scanner.LoadOrCreateCalibration(dir.Path, "Scan", "A"));
                AssertSetCalibrationOfBKeepsA(scanner);
            }
        }

        private static string[] SerialNumbersIn(string path)
        {
            // Reads the file through a separate MTBRTCalibrationAvailable, so it sees what is on
            // disk and not what a calibration object holds in memory. The load must succeed.
            MTBRTCalibrationAvailable file = new MTBRTCalibrationAvailable();
            Assert.True(file.LoadFromFile(path));
            return file.AvailableCalibrations.Select(c => c.SerialNumber).ToArray();
        }

        [Fact]
        public void CalibrationKeepsAnUnreadableFileAndAnUnknownSerialNumberInMemory()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                string[] ids = { "PH", "Scan", "L488", "VSBS" };
                Directory.CreateDirectory(dir.Path);
                // Fills every file with plain text that does not parse as a calibration, to see
                // how each calibration type handles a file it cannot read.
                foreach (string id in ids)
                    File.WriteAllText(dir.FileOf(id), "not a calibration");
                MTBRTPinholeDiameterCalibration unreadable = new MTBRTPinholeDiameterCalibration();
                // Both the load and the reload of the unreadable pinhole file report success.
                Assert.True(unreadable.LoadOrCreateCalibration(dir.Path, "PH", "SN1"));
                Assert.True(unreadable.ReloadFromFile());
                MTBRTScannerCalibrationXScanner scanner = new MTBRTScannerCalibrationXScanner();
                MTBRTLaserLineCalibration laserLine = new MTBRTLaserLineCalibration();
                MTBRTVsbsCalibration vsbs = new MTBRTVsbsCalibration();
                scanner.LoadOrCreateCalibration(dir.Path, "Scan", "SN1");
                laserLine.LoadOrCreateCalibration(dir.Path, "L488", "SN1");
                vsbs.LoadOrCreateCalibration(dir.Path, "VSBS", "SN1");
                foreach (IMTBCalibration other in new IMTBCalibration[] { scanner, laserLine, vsbs })
                    Assert.True(other.ReloadFromFile());
                // No load or reload has rewritten any of the four files.
                Assert.All(ids, id => Assert.Equal("not a calibration", File.ReadAllText(dir.FileOf(id))));
                // Only an explicit store replaces the unreadable pinhole file. After that it
                // parses and lists SN1.
                Assert.True(unreadable.StoreCalibration());
                Assert.Contains("SN1", SerialNumbersIn(dir.FileOf("PH")));

                MTBRTPinholeDiameterCalibration calibration = new MTBRTPinholeDiameterCalibration();
                // Loads PH, which now holds only SN1, for serial number SN2.
                Assert.True(calibration.LoadOrCreateCalibration(dir.Path, "PH", "SN2"));
                MTBRTCalibration data;
                // SN2 is served from memory but reaches the file only on StoreCalibration. SN3 was
                // never loaded and is not found.
                Assert.True(calibration.GetCalibration(out data, "SN2"));
                Assert.False(calibration.GetCalibration(out data, "SN3"));
                Assert.DoesNotContain("SN2", SerialNumbersIn(dir.FileOf("PH")));
                Assert.True(calibration.StoreCalibration());
                Assert.Contains("SN2", SerialNumbersIn(dir.FileOf("PH")));
            }
        }

        [Fact]
        public void DetectorCalibrationKeepsItsValuesAndItsGainTable()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                MTBRTDetectorCalibration detector = new MTBRTDetectorCalibration();
                Assert.True(detector.LoadOrCreateCalibration(dir.Path, "PMT1", null));
                // Mixing int and double literals makes both arrays double[]. Assert.Equal then
                // compares them element by element with exact equality.
                Assert.Equal(new[] { 3700, 1, 7.3, 8.6E-27, 900, 900, 0 }, new[] { detector.NullOffset, detector.GainCorrection, detector.Gamma, detector.BFactor, detector.FcsVoltage, detector.PhotonCountingVoltage, detector.DiscriCoarse });
                // While the gain table is still empty, an input passes through unchanged.
                Assert.Equal(500.0, detector.GetOutputFromInput(500.0));
                detector.NullOffset = 3650.5;
                detector.Gamma = 6.9;
                detector.DiscriCoarse = 1.25;
                MTBRTCalibration data;
                Assert.True(detector.GetCalibration(out data));
                MTBRTCalibrationListSimpleInOut gains = data.CalibrationList.OfType<MTBRTCalibrationListSimpleInOut>().Single();
                // Adds points to the list that GetCalibration returned. Through (0, 0) and (1000,
                // 800), input 500 maps to 400 and output 400 maps back to 500, as the reload
                // asserts.
                gains.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(0, 0));
                gains.CalibrationDataList.Add(new MTBRTCalibrationListSimpleInOutValue(1000, 800));
                Assert.True(detector.StoreCalibration());

                MTBRTDetectorCalibration reloaded = new MTBRTDetectorCalibration();
                Assert.True(reloaded.LoadOrCreateCalibration(dir.Path, "PMT1", null));
                Assert.Equal(new[] { 3650.5, 6.9, 1.25 }, new[] { reloaded.NullOffset, reloaded.Gamma, reloaded.DiscriCoarse });
                Assert.Equal(400.0, reloaded.GetOutputFromInput(500.0), 6);
                Assert.Equal(500.0, reloaded.GetInputFromOutput(400.0), 6);
            }
        }

        [Fact]
        public void DetectorCalibrationUpgradesA1000FileTo1030()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                Write(dir.FileOf("PMT1"), Entry("", "1.0.0.0", new MTBRTCalibrationListSimpleInOut()));
                MTBRTDetectorCalibration detector = new MTBRTDetectorCalibration();
                Assert.True(detector.LoadOrCreateCalibration(dir.Path, "PMT1", null));
                Assert.Equal(new[] { 3700, 7.3, 8.6E-27 }, new[] { detector.NullOffset, detector.Gamma, detector.BFactor });
                MTBRTCalibration data;
                Assert.True(detector.GetCalibration(out data));
                Assert.Equal("1.0.3.0", data.CalibrationInformation.StructureVersion);
                Assert.True(data.CalibrationList.OfType<MTBRTCalibrationListUniqueData>().Single().HasKey("DiscriCoarse"));
            }
        }

        [Fact]
        public void EsidCalibrationKeepsANullOffsetPerGain()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                MTBRTDetectorEsidCalibration esid = new MTBRTDetectorEsidCalibration();
                Assert.True(esid.LoadOrCreateCalibration(dir.Path, "ESID", null));
                // The reload below expects gain -1 to set the value read back at gain 0, while
                // gains 1 and 3 keep 3700.
                esid.SetNullOffset(2, 3600.5);
                esid.SetNullOffset(-1, 3500);
                Assert.True(esid.StoreCalibration());

                MTBRTDetectorEsidCalibration reloaded = new MTBRTDetectorEsidCalibration();
                Assert.True(reloaded.LoadOrCreateCalibration(dir.Path, "ESID", null));
                // GainCorrection reads 0.85 on an ESID file the load itself created.
                Assert.Equal(new[] { 3500, 3700, 3600.5, 3700, 0.85 }, new[] { reloaded.GetNullOffset(0), reloaded.GetNullOffset(1), reloaded.GetNullOffset(2), reloaded.GetNullOffset(3), reloaded.GainCorrection });
            }
        }

        [Fact]
        public void LaserLineCalibrationUpgradesA1000FileTo1020()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                // Plants an old laser line file with only DelayOnAttenuator. The upgrade is
                // expected to keep that value, add a linearisation that maps 30 to 30, add a
                // Stokes_3_V key and set version 1.0.2.0.
                Write(dir.FileOf("L488"), Entry("", "1.0.0.0", Unique("DelayOnAttenuator", "2")));
                MTBRTLaserLineCalibration calibration = new MTBRTLaserLineCalibration();
                Assert.True(calibration.LoadOrCreateCalibration(dir.Path, "L488", null));
                Assert.Equal(2.0, calibration.DelayOnAttenuator);
                Assert.Equal(30.0, calibration.LinearisationList.GetOutputFromInput(30.0), 6);
                MTBRTCalibration data;
                Assert.True(calibration.GetCalibration(out data));
                Assert.Equal("1.0.2.0", data.CalibrationInformation.StructureVersion);
                Assert.True(data.CalibrationList.OfType<MTBRTCalibrationListUniqueData>().Single().HasKey("Stokes_3_V"));
            }
        }

        [Fact]
        public void VsbsCalibrationConvertsWavelengthsAndUpgradesA1000File()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                MTBRTVsbsCalibration calibration = new MTBRTVsbsCalibration();
                // Before any load, the conversion returns the wavelength unchanged.
                Assert.Equal(500.0, calibration.GetAbsValueFromWaveLength(500.0));
                Assert.True(calibration.LoadOrCreateCalibration(dir.Path, "VSBS", null));
                // These expected values come from the default calibration created for the new VSBS
                // id.
                Assert.Equal(700.0, calibration.GetAbsValueFromWaveLength(488.0), 6);
                Assert.Equal(561.0, calibration.GetWaveLengthFromAbsValue(1600.0), 6);

                // The old curve runs from (400 nm, 100) to (700 nm, 3100), which is 10 per nm. So
                // 500 nm gives 100 + 100 × 10 = 1100, the value asserted below.
                Write(dir.FileOf("OLD"), Entry("", "1.0.0.0", Curve("nm", 400, 100, 700, 3100)));
                MTBRTVsbsCalibration upgraded = new MTBRTVsbsCalibration();
                Assert.True(upgraded.LoadOrCreateCalibration(dir.Path, "OLD", null));
                Assert.Equal(1100.0, upgraded.GetAbsValueFromWaveLength(500.0), 6);
                double steps;
                // The mirror and plate step values are what the test expects after this file is
                // upgraded.
                Assert.True(upgraded.GetMirrorPositionSteps(out steps));
                Assert.Equal(30.0, steps);
                Assert.True(upgraded.GetPlatePositionSteps(out steps));
                Assert.Equal(2800.0, steps);
            }
        }

        /// <summary>A scanner calibration at the oldest version: three synthesis frequencies and one readback.</summary>
        private static void WriteScannerTemplate(string path)
        {
            MTBRTCalibrationListScannerCalibration synthese = new MTBRTCalibrationListScannerCalibration();
            // Each frequency gets one order-3 entry at amplitude 9. The test that uses this
            // template expects speeds 1 to 3, with speed 3 at 1600.
            foreach (double frequency in new[] { 200.0, 400.0, 1600.0 })
            {
                MTBRTCalibrationListFrequencyCalibration data = new MTBRTCalibrationListFrequencyCalibration { Frequency = frequency };
                data.CalibrationData.Add(new MTBRTCalibrationListFrequencyCalibrationValue { Order = 3, Amplitude = 9.0 });
                synthese.ScannerData.Add(data);
            }
            MTBRTCalibrationListReadbackCalibration readback = new MTBRTCalibrationListReadbackCalibration();
            readback.ReadbackData.Add(new MTBRTCalibrationListFrequencyCalibration { Frequency = 400.0 });
            Write(path, Entry("", "1.0.0.0", synthese, readback));
        }

        [Fact]
        public void ScannerCalibrationTakesItsDefaultsFromATemplateAndUpgradesThem()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                // A sibling of the temporary directory, not a folder inside it. The template paths
                // are joined with a backslash.
                string templates = dir.Path + "-templates";
                Directory.CreateDirectory(templates);
                WriteScannerTemplate(templates + "\\X.xml");
                WriteScannerTemplate(templates + "\\Z.xml");
                MTBRTScannerCalibrationXScanner x = new MTBRTScannerCalibrationXScanner { TemplatePath = templates };
                // No X_1 or Z calibration file exists, so both objects take their defaults from
                // TemplatePath.
                Assert.True(x.LoadOrCreateCalibration(dir.Path, "X_1", null));
                MTBRTScannerCalibrationZPiezo z = new MTBRTScannerCalibrationZPiezo { TemplatePath = templates };
                Assert.True(z.LoadOrCreateCalibration(dir.Path, "Z", null));

                Assert.True(x.IsCalibrated());
                Assert.Equal(1, x.GetMinimumSpeed());
                Assert.Equal(3, x.GetMaximumSpeed());
                Assert.True(x.IsSpeedCalibrated(2));
                Assert.False(x.IsSpeedCalibrated(4));
                Assert.Equal(1600.0, x.GetFrequencyFromSpeed(3));
                Assert.Equal(0.0, x.GetScannerRotationOffset());
                MTBRTCalibration data;
                Assert.True(x.GetCalibration(out data));
                Assert.Equal("1.0.4.0", data.CalibrationInformation.StructureVersion);
                // After the upgrade, the synthesis data sits third in CalibrationList, after the
                // unique-data list at index 0. Index 2 of ScannerData is the entry the test calls
                // fastest.
                MTBRTCalibrationListFrequencyCalibration fastest = ((MTBRTCalibrationListScannerSyntheseData)data.CalibrationList[2]).ScannerSyntheseData[0].ScannerData[2];
                Assert.Equal(0.8 / Math.Sqrt(17.0), fastest.NominalFieldWidth, 9);
                Assert.Equal(0.8105694691387022, fastest.CalibrationData[0].Amplitude, 9);
                Assert.Equal(2, fastest.AreasOfOperation.Count);
                Assert.Equal(-0.8533333333333334, fastest.AreasOfOperation[1].AreaOfOperation[0].NormAmplitude, 9);
                Assert.True(((MTBRTCalibrationListUniqueData)data.CalibrationList[0]).HasKey("ReadbackCorrectionFactor"));

                // The Z piezo, built from the same template contents, is expected to report a
                // maximum speed of 0 and a first norm amplitude of 1.
                Assert.Equal(0, z.GetMaximumSpeed());
                Assert.True(z.GetCalibration(out data));
                Assert.Equal(1.0, ((MTBRTCalibrationListScannerSyntheseData)data.CalibrationList[2]).ScannerSyntheseData[0].ScannerData[0].AreasOfOperation[0].AreaOfOperation[0].NormAmplitude);
            }
        }

        [Fact]
        public void ScannerValidateNamesWhatTheCalibrationLacks()
        {
            using (TempDirectory dir = new TempDirectory())
            {
                string templates = dir.Path + "-templates";
                Directory.CreateDirectory(templates);
                WriteScannerTemplate(templates + "\\X.xml");
                MTBRTScannerCalibrationYScanner withoutTemplate = new MTBRTScannerCalibrationYScanner();
                // With no TemplatePath and no file, the load fails.
                Assert.False(withoutTemplate.LoadOrCreateCalibration(dir.Path, "Y", null));
                MTBRTScannerCalibrationXScanner x = new MTBRTScannerCalibrationXScanner { TemplatePath = templates };
                Assert.True(x.LoadOrCreateCalibration(dir.Path, "X", null));
                // Validate appends to both strings through ref. The test clears errors before each
                // call, while warnings keeps accumulating.
                string warnings = "", errors = "";

                withoutTemplate.Validate("Y", ref warnings, ref errors);
                Assert.Equal("Y is not calibrated!\n", errors);
                errors = "";
                x.Validate("X", ref warnings, ref errors);
                Assert.Equal("X: No voltage to voltage frequency response data", errors);
                Assert.Contains("X: Calibration data are marked as 'standard calibration data'", warnings);
                errors = "";
                // With SystemApplications set to Lsm, Validate also reports missing sawtooth
                // synthese data and missing position response data.
                x.SystemApplications = MTBRTSystemApplications.Lsm;
                x.Validate("X", ref warnings, ref errors);
                // The expected text pins the exact concatenation, including where the newlines
                // stand. Any change to message order or separators fails here.
                Assert.Equal("X: No double frequency sawtooth synthese data\nX: No single frequency sawtooth synthese dataX: No voltage to voltage frequency response dataX: No voltage to position frequency response data", errors);
            }
        }

        [Fact]
        public void ScannerPropertiesHoldTheDefaultsAScanTaskReads()
        {
            MTBRTScannerProperties properties = new MTBRTScannerProperties();
            // The integer literals widen, so both arrays are double[] and are compared exactly.
            Assert.Equal(new[] { 2.5, 0.0, 0.95, 2271, 48400000 }, new[] { properties.PixelDelaySynthese, properties.PixelDelayReadback, properties.MaximumAmplitude, properties.MaximumVelocity, properties.MaximumAcceleration });
        }

        /// <summary>
        /// Replacing B must leave A's entry as the very same object and make B's entry the
        /// replacement object itself. Both are checked by reference, not by content.
        /// </summary>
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
