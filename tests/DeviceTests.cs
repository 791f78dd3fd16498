/*
 * Tests the CAN29 device family: the configured health-status device, hardware statistics read by
 * derived devices, the time-limited HV overload read, serial-number caching, and a T-PMT device
 * that answers through the CAN29 device it names. Devices are built by TestKernel from XML
 * fragments. Where the test checks replies, it scripts them through `CanPort.Handler` and counts
 * requests in `CanPort.Sent`.
 */
using System.Linq;
using System.Threading;
using ZENLELIO.MTB.Api;
using Xunit;

namespace ZENLELIO.MTB.MicControl.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void Can29DeviceRunsItsConfiguredHealthStatusDevice()
        {
            MTBRTCtrlDeviceCan29LSM device = TestKernel.Device<MTBRTCtrlDeviceCan29LSM>(new MTBCtrlRoot(),
                "<Device UniqueName='LSM_1'><HealthStatusDevices Class='MTBRTCtrlHealthStatus' ID='Health'/></Device>");
            Assert.Equal("Health", device.HealthStatus.ID);
            device.Init();
            Assert.True(device.InitFromHardware());
            Assert.True(device.FinishInitialization());
            device.Dispose();
            // Dispose releases the health-status device.
            Assert.Null(device.HealthStatus);

            // An unknown health-status class makes device creation throw an invalid-configuration
            // error.
            MTBException error = Assert.Throws<MTBException>(() => TestKernel.Device<MTBRTCtrlDeviceCan29LSM>(new MTBCtrlRoot(),
                "<Device><HealthStatusDevices Class='NoSuchClass'/></Device>"));
            Assert.Equal(MTBExceptionCode.UNS_E_INVALID_CONFIG_FILE, error.Code);
        }

        /// <summary>A device derived from the LSM CAN29 device, as the hardware statistics are read by.</summary>
        public sealed class StatisticsDevice : MTBRTCtrlDeviceCan29LSM
        {
            public StatisticsDevice(MTBCtrlRoot root) : base(root) { }

            public uint Version()
            {
                uint version;
                Assert.True(Statistics_GetStatisticVersion(out version));
                return version;
            }

            public string Characteristic()
            {
                Statistic_Characteristic characteristic;
                Assert.True(Statistics_GetCharacteristic(1, 2, 3, out characteristic));
                return string.Format("{0} {1} {2}/{3} {4} {5}", characteristic.DeviceId, characteristic.CharacteristicType, characteristic.Value, characteristic.Limit, characteristic.ValueName, characteristic.ValueUnit);
            }

            public string ExemplarId()
            {
                string id;
                bool isActive;
                Assert.True(Statistics_GetExemplarId(1, 2, out id, out isActive));
                return id + (isActive ? " active" : "");
            }
        }

        [Fact]
        public void DerivedDevicesReadTheHardwareStatistics()
        {
            StatisticsDevice without = TestKernel.Device<StatisticsDevice>(new MTBCtrlRoot(), "<Device CanNodeAddress='24'/>");
            // Without HasHwStatistics the version reads 0 and no request goes out.
            Assert.Equal(0u, without.Version());
            Assert.Empty(without.CanPort.Sent);

            StatisticsDevice device = TestKernel.Device<StatisticsDevice>(new MTBCtrlRoot(), "<Device CanNodeAddress='24' HasHwStatistics='true'/>");
            // Replies are chosen by command number, one for each statistics request; the default
            // covers the remaining string read.
            device.CanPort.Handler = m =>
            {
                switch (m.CmdNr)
                {
                    case 0x01: return new byte[] { 0, 4, 3, 2, 1 };
                    case 0x21: return new byte[] { 0, 1, 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6, 0x07, 0x18 };
                    case 0x31: return new byte[] { 0, 7, 2, 100, 0, 0, 0, 42, 1, 0, 0 };
                    case 0x32: return new byte[] { 0, (byte)'T', (byte)'e', (byte)'m', (byte)'p', 0, (byte)'x' };
                    default: return new byte[] { 0, (byte)'C', 0 };
                }
            };
            // The four version bytes after the leading byte are read low byte first.
            Assert.Equal(0x01020304u, device.Version());
            // The name is read up to its zero byte, so the trailing 'x' is not part of "Temp".
            Assert.Equal("7 2 298/100 Temp C", device.Characteristic());
            Assert.Equal("A1-B2-C3-D4-E5-F6-07-18 active", device.ExemplarId());
        }

        [Fact]
        public void MainDeviceReadsTheHvOverloadRegisterAtMostEvery150ms()
        {
            // The device is created first, then the test sleeps 160 ms so that the first call
            // falls outside the 150 ms window and really reads the register.
            MTBRTCtrlDeviceMainCan29LSM device = TestKernel.Device<MTBRTCtrlDeviceMainCan29LSM>(new MTBCtrlRoot(), "<Device Name='LSM 800' CanNodeAddress='24'/>");
            byte[] register = { 0, 0, 0x04, 0x40 };
            device.CanPort.Handler = m => register;
            bool overload, average;
            Thread.Sleep(160);

            device.GetHvOverloadDetection(2, 3, out overload, out average);
            Assert.True(overload);
            Assert.True(average);
            Assert.Equal((ushort)0x103, device.CanPort.Sent.Single().Data);
            register = new byte[] { 0, 0, 0, 0 };
            // This call comes within 150 ms of the last read, so the stored result is returned and
            // the cleared register is not seen.
            device.GetHvOverloadDetection(2, 3, out overload, out average);
            Assert.True(overload);
            Thread.Sleep(160);
            // After another 160 ms the register is read again and both flags clear.
            device.GetHvOverloadDetection(2, 3, out overload, out average);
            Assert.False(overload);
            Assert.False(average);
        }

        [Fact]
        public void MainDeviceReadsItsSerialNumberOnce()
        {
            MTBRTCtrlDeviceMainCan29LSM device = TestKernel.Device<MTBRTCtrlDeviceMainCan29LSM>(new MTBCtrlRoot(), "<Device Name='LSM 900' CanNodeAddress='24'/>");
            device.CanPort.Handler = m => new byte[] { (byte)'S', (byte)'N', (byte)'1', 0, 0 };

            Assert.Equal("SN1", device.GetSerialNumber());
            device.CanPort.Handler = m => new byte[] { (byte)'S', (byte)'N', (byte)'2' };
            Assert.Equal("SN1", device.GetSerialNumber());
            // The first result is cached, so the changed handler is never asked and only one
            // request was sent.
            Assert.Single(device.CanPort.Sent);

            MTBRTCtrlDeviceMainCan29LSM lsm800 = TestKernel.Device<MTBRTCtrlDeviceMainCan29LSM>(new MTBCtrlRoot(), "<Device Name='LSM 800' CanNodeAddress='24'/>");
            // With no handler the first read yields an empty string. The empty result is not
            // cached: the next call sends again, and the second "SN8" comes from the cache, which
            // makes two requests in total.
            Assert.Equal("", lsm800.GetSerialNumber());
            lsm800.CanPort.Handler = m => ((byte[])m.Data).SequenceEqual(new byte[] { 0x49, 0x01, 0x01 }) ? new byte[] { (byte)'S', (byte)'N', (byte)'8', 0 } : null;
            Assert.Equal("SN8", lsm800.GetSerialNumber());
            Assert.Equal("SN8", lsm800.GetSerialNumber());
            Assert.Equal(2, lsm800.CanPort.Sent.Count);
        }

        [Fact]
        public void TpmtAnswersFromItsCan29DeviceAndStopsWhenThatChanged()
        {
            MTBCtrlRoot root = new MTBCtrlRoot();
            MTBRTCtrlDeviceMainCan29LSM can29 = TestKernel.Device<MTBRTCtrlDeviceMainCan29LSM>(root, "<Device UniqueName='C29' Name='T-PMT CAN'/>");
            can29.CanPort.Handler = m => new byte[] { (byte)'S', (byte)'N', (byte)'7' };
            MTBRTCtrlDeviceTPMT tpmt = TestKernel.Device<MTBRTCtrlDeviceTPMT>(root, "<Device UniqueName='TPMT' Can29Device='C29' Simulated='true'/>");
            MTBRTCtrlDeviceTPMT alone = TestKernel.Device<MTBRTCtrlDeviceTPMT>(root, "<Device UniqueName='TPMT2'/>");

            // The serial number comes from the CAN29 device named in Can29Device.
            Assert.Equal("SN7", tpmt.GetSerialNumber());
            Assert.Equal("T-PMT", alone.GetApplicationName());
            Assert.NotNull(tpmt.SimulationDevice);
            Assert.True(tpmt.InitFromHardware());
            Assert.False(tpmt.ConfigurationHasChanged);

            // Once the named CAN29 device reports a configuration change, the T-PMT's hardware
            // initialisation fails and takes over the flag.
            can29.ConfigurationHasChanged = true;
            Assert.False(tpmt.InitFromHardware());
            Assert.True(tpmt.ConfigurationHasChanged);
        }
    }
}
