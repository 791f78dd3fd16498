using CZCANSRVLib;
using System;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.CanApi;
using ZENLELIO.MTB.Log;
using ZENLELIO.MTB.RT.Api;
using ZENLELIO.MTB.RT.Tool;

namespace ZENLELIO.MTB.MicControl
{
  public class MTBRTCtrlDeviceMainCan29LSM : MTBRTCtrlDeviceCan29LSM
  {
    /// <summary>
    /// One cached copy of the overload register is shared by all detector queries on this device.
    /// The lock object guards it and the time of the last read.
    /// </summary>
    internal ushort      StaticHvOverloadRegisterValue;
    internal DateTime    StaticHvOverloadTime;
    internal  object     StaticHvOverloadLockObj;      
    public MTBRTCtrlDeviceMainCan29LSM(MTBCtrlRoot root)
      : base(root)
    {
      StaticHvOverloadLockObj = new object();
      StaticHvOverloadRegisterValue = 0;
      StaticHvOverloadTime = DateTime.UtcNow;
    }

    /// <summary>
    /// bitNumber selects the detector. A bit set at bitNumber or bitNumber+8 means overload, and a
    /// bit set at bitNumber+12 means average. For example, bitNumber 2 tests bits 2 and 10 for
    /// overload and bit 14 for average.
    /// </summary>
    public void GetHvOverloadDetection(int bitNumber, uint adrOffset, out bool HvOverload, out bool HvAverage)
    {
        lock(StaticHvOverloadLockObj)
        {
        HvOverload = false;
        HvAverage		= false;

        // The hardware is read at most once every 150 ms. Calls inside that window reuse the
        // cached register value. The timestamp is updated before the read, so a failed read also
        // waits 150 ms before the next try.
        if((DateTime.UtcNow - StaticHvOverloadTime).TotalMilliseconds > 150)
        {
          StaticHvOverloadTime = DateTime.UtcNow;
          UInt16 address = (UInt16)(0x0100 + adrOffset);
          object driveState;
          if (Name.Contains("LSM 800")) // compare with MTBRTLSMMicroscope.Dev_Initialize
          {
            if (!CanPort.SendReadCan29Msg((Int16)CanNodeAddress, 0x10, 0x18, 0x10, 0xF0, address, out driveState, CanProcID, 500))
            {
              // When a read fails, both flags stay false and the cached value is left unchanged.
              return;
            }
            // index 2, because first two bytes of data a response from CAN29
            StaticHvOverloadRegisterValue = MTBTool.ConvertCan29UShort((Byte[])driveState, 2);
          }
          else if(Name.Contains("Airyscan"))
          {
            // compare spokenicly to MTBRTAiryscope.Dev_Initialize()
            if (!CanPort.SendReadCan29Msg((Int16)CanNodeAddress, 0x10, 0x18, 0x70, 0x18, address, out driveState, CanProcID, 500))
            {
              return;
            }
            StaticHvOverloadRegisterValue = MTBTool.ConvertCan29UShort((Byte[])driveState, 0);
          }
          else if (UniqueName.Contains("LSM880")) // compare spokenicly to MTBRTAiryscope.Dev_Initialize() -  LSM880 in airyscope hw version (C2 controller)
          {                                       // LSM880 in airyscope hw version doesn't supported C1 controller.
            if (!CanPort.SendReadCan29Msg((Int16)CanNodeAddress, 0x10, 0x18, 0x70, 0x18, address, out driveState, CanProcID, 500))
            {
              return;
            }
            StaticHvOverloadRegisterValue = MTBTool.ConvertCan29UShort((Byte[])driveState, 0);
          }
        }

        if ((StaticHvOverloadRegisterValue & (1 << bitNumber)) != 0)
        {
          HvOverload = true;
        }
        if ((StaticHvOverloadRegisterValue & (1 << (bitNumber + 8))) != 0)
        {
          HvOverload = true;
        }
        if ((StaticHvOverloadRegisterValue & (1 << (bitNumber + 12))) != 0)
        {
          HvAverage = true;
        }
        }
      }

    public override string GetSerialNumber()
    {
      // Once a non-empty serial number has been read, it is returned without any further CAN
      // traffic.
      if (m_SerialNumber.Length > 0)
      {
        return m_SerialNumber;
      }

      try
      {
        if (Name.Contains("LSM 800"))
        {
          m_SerialNumber = (string)ReadDescriptorCmd(true, 0x149, 0x01, typeof(String));
        }
        else
        {
          object data;

          // Get serial number of the LSM device
          bool ok = CanPort.SendReadCan29Msg(
              (Int16)this.CanNodeAddress,   // can node
              0x10,                         // destination MMI (bits 15 – 8), destination device LSM800 (bits 7 - 0) - 0x10 = MMI; 0x18 = LSM; !!!
              0x18,                         // source MMI (bits 15 – 8), source device LSM (bits 7 - 0) - 0x10 = MMI; 0x18 =LSM !!!
              0x02,                         // group ID                             // ApplicationMessages: 2 = Service; 3 = Error (only broadcast)
              0x0F,                         // command ID
              (byte[])null,                 // data
              out data,
              this.CanProcID,
              500);

          // If the read fails or throws, the serial number stays as it was. An empty value lets
          // the next call try again.
          if (ok && data != null)
          {
            m_SerialNumber = MTBTool.ConvertCan29String((Byte[])data, 0);
          }
        }
      }
      catch
      {
      }
      // Embedded and trailing NUL characters are stripped, so a zero-padded reply becomes a normal
      // string.
      m_SerialNumber = m_SerialNumber.Replace("\0", "");
      return m_SerialNumber;
    }

  }
}
