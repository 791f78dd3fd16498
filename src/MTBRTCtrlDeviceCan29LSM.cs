using System;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;
using ZENLELIO.MTB.Api;
using CZCANSRVLib;
using ZENLELIO.MTB.RT.Api;
using ZENLELIO.MTB.RT.Actuators;

namespace ZENLELIO.MTB.MicControl
{
  /// <summary>
  /// Description of MTBRTCtrlDeviceCan29LSM.
  /// LSM specific CAN29 device that provides basic functions common to all CAN29 LSM devices like LSM700/800.
  /// </summary>
  public class MTBRTCtrlDeviceCan29LSM : MTBRTCtrlLVDSCan29Device
  {
    #region classes
    /// <summary>
    /// One component of the hardware statistics tree: a component holds exemplars, and each
    /// exemplar holds characteristics.
    /// </summary>
    protected struct Statistic_Component
    {
      public String SapNumber;
      public List<Statistic_Exemplar> Exemplares;
    }

    protected struct Statistic_Exemplar
    {
      public String Id;
      public bool IsActive;
      public List<Statistic_Characteristic> Characteristics;
    }

    /// <summary>
    /// A characteristic as reported by command 0x31. ValueName and ValueUnit come from two further
    /// requests, 0x32 and 0x33, keyed by CharacteristicType.
    /// </summary>
    protected struct Statistic_Characteristic
    {
      public byte DeviceId;
      public byte CharacteristicType;
      public uint Limit;
      public uint Value;

      public String ValueName;
      public String ValueUnit;
    }
    #endregion

    #region variables

    private MTBRTCtrlHealthStatus m_HealthStatusDevice = null;
    /// <summary>
    /// Stays false unless the XML sets HasHwStatistics. An unparsable value also leaves it false,
    /// because TryParse writes false on failure.
    /// </summary>
    private bool m_ProvidesHwStatistics = false;
    #endregion variables

    #region constructors
    public MTBRTCtrlDeviceCan29LSM(MTBCtrlRoot root)
    : base(root)
    {
      m_ApplicationNameDefine = String.Empty;
    }

    #endregion constructors

    #region properties
    public MTBRTCtrlHealthStatus HealthStatus
    {
      get
      {
        return m_HealthStatusDevice;
      }
    }
    #endregion

    #region internal methods
    /// <summary>
    /// Initializes the control component from a XML node
    /// </summary>
    /// <param name="node">XML node with the componet's settings</param>
    /// <param name="toCompare">always null</param>
    /// <remarks>
    /// INTERNAL METHOD !!! 
    /// Should be used by the kernel only but must be public to be usable via reflection API.
    /// </remarks>
    public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
    {
      base.InitFromXML(node, toCompare);
      
      if (node.Attributes["HasHwStatistics"] != null)
      {
        // The attribute is read through InnerXml, so the text must be a plain "true" or "false"
        // (case-insensitive) for TryParse to succeed.
        Boolean.TryParse(node.Attributes["HasHwStatistics"].InnerXml, out m_ProvidesHwStatistics);
      }

      XmlNode healthStatusDeviceNode = node["HealthStatusDevices"];
      if (healthStatusDeviceNode != null)
      {
        try
        {
          string instanceClassName = healthStatusDeviceNode.Attributes["Class"].InnerXml;
          // The type is resolved in the strong-named assembly whose version equals the entry
          // assembly's version. If the versions differ or the class is missing, GetType throws
          // (throwOnError is true), and the catch below turns that into a config-file error.
          Type instanceType = Type.GetType(String.Format("ZENLELIO.MTB.MicControl.{0}, ZENLELIO.MTB.MicControl, Version={1}, Culture=neutral, PublicKeyToken=39820acb30580488", instanceClassName, Assembly.GetEntryAssembly().GetName().Version), true);
          // The health-status class must have a public constructor that takes this device as its
          // only argument, or CreateInstance throws.
          object[] args = new object[] { this };
          m_HealthStatusDevice = (MTBRTCtrlHealthStatus)Activator.CreateInstance(instanceType, args);
          if (m_HealthStatusDevice != null)
          {
            m_HealthStatusDevice.InitFromXML(healthStatusDeviceNode, null);
            // A changed child configuration is passed up so that this device is also reported as
            // changed.
            if (m_HealthStatusDevice.ConfigurationHasChanged)
            {
              ConfigurationHasChanged = true;
            }
          }
        }
        catch (Exception ex)
        {
          // Any failure here is reported as an invalid config file: a missing Class attribute, a
          // failed type load, a failed cast or a child XML error. The inner exception is kept.
          throw new Api.MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.UNS_E_INVALID_CONFIG_FILE, ex, "MTBRTCtrlDeviceCan29LSM");
        }
      }
    }

    /// <summary>
    /// Final initialisation call
    /// </summary>
    /// <remarks>
    /// Should be called after serialisation has finished and the component is not cloned anymore.
    /// Must be public because it is called by kernel and by the application via reflection.
    /// </remarks>
    public override void Init()
    {
      // The base is initialised before the health-status child, which is built with a reference to
      // this device.
      base.Init();
      if (m_HealthStatusDevice != null)
      {
        m_HealthStatusDevice.Init();
      }
    }

    /// <summary>
    /// Initialize LSM device.
    /// </summary>
    protected override bool InitDeviceFromHardware()
    {
      // This is set before the base call so that the base hardware initialisation sees this
      // version.
      m_ApplicationVersion = 1.0f;

      if (!base.InitDeviceFromHardware())
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Initialize components LSM device.
    /// </summary>
    protected override void InitComponentsFromHardware()
    {
      // The base components are read first. Health-status hardware initialisation runs only after
      // them.
      base.InitComponentsFromHardware();

      if (m_HealthStatusDevice != null)
      {
        m_HealthStatusDevice.InitFromHardware();
      }
    }

    /// <summary>
    /// Finish Initialisation
    /// </summary>
    /// <returns>true, if init was successfull</returns>
    public override bool FinishInitialization()
    {
      // The health-status device is finished only when the base succeeded. The child's own result
      // is ignored.
      if (!base.FinishInitialization())
      {
        return false;
      }

      if (m_HealthStatusDevice != null)
      {
        m_HealthStatusDevice.FinishInitialization();
      }

      return true;
    }

    /// <summary>
    /// Disposes the instance.
    /// </summary>
    /// <param name="disposing">true if called from the Broker</param>
    /// <remarks>
    /// INTERNAL METHOD !!! 
    /// Should be used by the kernel only but must be public to be usable via reflection API.
    /// </remarks>
    protected override void Dispose(bool disposing)
    {
      try
      {
        // dispose in reverse order of creation:
        // HealthStatus
        if (m_HealthStatusDevice != null)
        {
          m_HealthStatusDevice.Dispose();
          m_HealthStatusDevice = null;
        }
      }
      // if try-block throws any exception then the base.Dispose will
      // not be called causing a serious resource leak
      catch
      {
      }
      finally
      {
        // base.Dispose always runs, even if the child's Dispose throws, because that exception is
        // swallowed.
        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// GetComponentInfoXML
    /// </summary>
    /// <returns>component info XML dummy</returns>
    public override string GetComponentInfoXML()
    {
      XmlDocument xmlDoc = new XmlDocument();
      xmlDoc.LoadXml("<Components></Components>");

      return xmlDoc["Components"].InnerXml;
    }

    /// <summary>
    /// GetSparePartExchangeHistoryXML
    /// </summary>
    /// <returns>Returns empty</returns>
    public override string GetSparePartExchangeHistoryXML()
    {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();

      return sb.ToString();
    }

    /// <summary>
    /// GetFirmwareUpdateHistoryXML
    /// </summary>
    /// <returns>Returns empty</returns>
    public override string GetFirmwareUpdateHistoryXML()
    {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();

      return sb.ToString();
    }

    protected bool Statistics_GetStatisticVersion(out uint statisticVersion)
    {
      statisticVersion = 0;

      // When statistics are not enabled, this returns success with version 0 and sends no CAN
      // traffic. Callers cannot tell this apart from a real version 0.
      if (!m_ProvidesHwStatistics)
      {
        return true; // nop
      }

      object value;
      // Every statistics request puts a 0 in the first data byte, and every reply keeps data[0]
      // reserved. Payload fields therefore start at offset 1.
      byte[] dataToSend = MTBTool.ConvertCan29Data((Byte)0);   // miscellaneous

      bool r = CanPort.SendReadCan29Msg(
        (Int16)CanNodeAddress,          // can node
        0x10,                           // destination MMI (bits 15 – 8), destination device LSM800 (bits 7 - 0) - 0x10 = MMI; 0x18 = Microscope; 0x1D = Laser!!!
        0x18,                           // source MMI (bits 15 – 8), source device LSM (bits 7 - 0) - 0x10 = MMI; 0x18 =Microscope, 0x1D = Laser!!!
        0x60,                           // group ID
        0x01,                           // command ID
        dataToSend,                    // data
        out value,
        m_CanProcID,
        0);
      if (!r)
        return false;

      if (value == null)
        return false;

      // data[0]     : reserved
      // data[1..4]  : unsigend long - statistic version
      if (((Byte[])value).Length < 5)
        return false;

      statisticVersion = MTBTool.ConvertCan29ULong((Byte[])value, 1);

      return true;
    }

    protected bool Statistics_GetMemoryInformation(
      out uint memoryUsage,
      out uint memorySize)
    {
      memoryUsage = 0;
      memorySize = 0;

      object values;
      byte[] dataToSend = MTBTool.ConvertCan29Data((Byte)0);   // miscellaneous
      bool r = CanPort.SendReadCan29Msg(
        (Int16)CanNodeAddress,          // can node
        0x10,                           // destination MMI (bits 15 – 8), destination device LSM800 (bits 7 - 0) - 0x10 = MMI; 0x18 = Microscope; 0x1D = Laser!!!
        0x18,                           // source MMI (bits 15 – 8), source device LSM (bits 7 - 0) - 0x10 = MMI; 0x18 =Microscope, 0x1D = Laser!!!
        0x60,                           // group ID
        0x02,                           // command ID
        dataToSend,                    // data
        out values,
        m_CanProcID,
        0);
      if (!r)
        return false;

      if (values == null)
        return false;

      // data[0]     : reserved
      // data[1..4]  : unsigend long - memory usage in byte
      // data[5..8]  : unsigned long - memory size in byte
      if (((Byte[])values).Length < 9)
        return false;

      memoryUsage = MTBTool.ConvertCan29ULong((Byte[])values, 1);
      memorySize = MTBTool.ConvertCan29ULong((Byte[])values, 5);

      return true;
    }

    protected bool Statistics_GetComponentCount(
      out Byte componentCount)
    {
      componentCount = 0;

      object values;
      byte[] dataToSend = MTBTool.ConvertCan29Data((Byte)0);   // miscellaneous
      bool r = CanPort.SendReadCan29Msg(
        (Int16)CanNodeAddress,          // can node
        0x10,                           // destination MMI (bits 15 – 8), destination device LSM800 (bits 7 - 0) - 0x10 = MMI; 0x18 = Microscope; 0x1D = Laser!!!
        0x18,                           // source MMI (bits 15 – 8), source device LSM (bits 7 - 0) - 0x10 = MMI; 0x18 =Microscope, 0x1D = Laser!!!
        0x60,                           // group ID
        0x10,                           // command ID
        dataToSend,                    // data
        out values,
        m_CanProcID,
        0);
      if (!r)
        return false;

      if (values == null)
        return false;

      // data[0]     : reserved
      // data[1]     : unsigned char - component count
      if (((Byte[])values).Length < 2)
        return false;

      componentCount = ((Byte[])values)[1];

      return true;
    }

    protected bool Statistics_GetSapNumber(
      byte componentIndex,
      out string sapNumber)
    {
      sapNumber = string.Empty;

      object values;
      // Component indices are one byte, so a device can address at most 256 components.
      byte[] dataToSend = MTBTool.ConvertCan29Data((Byte)0, componentIndex);   // miscellaneous, component index
      bool r = CanPort.SendReadCan29Msg(
        (Int16)CanNodeAddress,          // can node
        0x10,                           // destination MMI (bits 15 – 8), destination device LSM800 (bits 7 - 0) - 0x10 = MMI; 0x18 = Microscope; 0x1D = Laser!!!
        0x18,                           // source MMI (bits 15 – 8), source device LSM (bits 7 - 0) - 0x10 = MMI; 0x18 =Microscope, 0x1D = Laser!!!
        0x60,                           // group ID
        0x11,                           // command ID
        dataToSend,                    // data
        out values,
        m_CanProcID,
        0);
      if (!r)
        return false;

      if (values == null)
        return false;

      // data[0]     : reserved
      // data[1..15] : char[15] - SAP number
      if (((Byte[])values).Length < 16)
        return false;

      // The length is fixed at 15. Trailing padding depends on ConvertCan29String.
      sapNumber = MTBTool.ConvertCan29String((Byte[])values, 1, 15);

      return true;
    }

    protected bool Statistics_GetExemplarCount(
      byte componentIndex,
      out byte exemplarCount)
    {
      exemplarCount = 0;

      object values;
      byte[] dataToSend = MTBTool.ConvertCan29Data((Byte)0, componentIndex);   // miscellaneous, component index
      bool r = CanPort.SendReadCan29Msg(
        (Int16)CanNodeAddress,          // can node
        0x10,                           // destination MMI (bits 15 – 8), destination device LSM800 (bits 7 - 0) - 0x10 = MMI; 0x18 = Microscope; 0x1D = Laser!!!
        0x18,                           // source MMI (bits 15 – 8), source device LSM (bits 7 - 0) - 0x10 = MMI; 0x18 =Microscope, 0x1D = Laser!!!
        0x60,                           // group ID
        0x20,                           // command ID
        dataToSend,                    // data
        out values,
        m_CanProcID,
        0);
      if (!r)
        return false;

      if (values == null)
        return false;

      // data[0]     : reserved
      // data[1]     : unsigned char - exemplar count
      if (((Byte[])values).Length < 2)
        return false;

      exemplarCount = ((Byte[])values)[1];

      return true;
    }

    protected bool Statistics_GetExemplarId(
      byte componentIndex,
      byte exemplarIndex,
      out string exemplarId,
      out bool isActive)
    {
      exemplarId = string.Empty;
      isActive = false;

      object values;
      byte[] dataToSend = MTBTool.ConvertCan29Data((Byte)0, componentIndex, exemplarIndex);   // miscellaneous, component index, exemplar index
      bool r = CanPort.SendReadCan29Msg(
        (Int16)CanNodeAddress,          // can node
        0x10,                           // destination MMI (bits 15 – 8), destination device LSM800 (bits 7 - 0) - 0x10 = MMI; 0x18 = Microscope; 0x1D = Laser!!!
        0x18,                           // source MMI (bits 15 – 8), source device LSM (bits 7 - 0) - 0x10 = MMI; 0x18 =Microscope, 0x1D = Laser!!!
        0x60,                           // group ID
        0x21,                           // command ID
        dataToSend,                    // data
        out values,
        m_CanProcID,
        0);
      if (!r)
        return false;

      if (values == null)
        return false;

      // data[0]     : reserved
      // data[1]     : unsigned char - is active
      // data[2..9]  : unsigned char[8] - exemplar ID
      if (((Byte[])values).Length < 10)
        return false;

      // Any non-zero byte counts as active.
      isActive = (((Byte[])values)[1] == 0 ? false : true);

      byte[] subArray = new byte[8];
      Array.Copy((Byte[])values, 2, subArray, 0, 8);
      // The ID is stored as hyphen-separated hex, for example bytes 01 02 ... 08 give
      // "01-02-03-04-05-06-07-08".
      exemplarId = BitConverter.ToString(subArray);

      return true;
    }

    protected bool Statistics_GetCharacteristicCount(
      byte componentIndex,
      byte exemplarIndex,
      out byte characteristicCount)
    {
      characteristicCount = 0;

      object values;
      byte[] dataToSend = MTBTool.ConvertCan29Data((Byte)0, componentIndex, exemplarIndex);   // miscellaneous, component index, exemplar index
      bool r = CanPort.SendReadCan29Msg(
        (Int16)CanNodeAddress,          // can node
        0x10,                           // destination MMI (bits 15 – 8), destination device LSM800 (bits 7 - 0) - 0x10 = MMI; 0x18 = Microscope; 0x1D = Laser!!!
        0x18,                           // source MMI (bits 15 – 8), source device LSM (bits 7 - 0) - 0x10 = MMI; 0x18 =Microscope, 0x1D = Laser!!!
        0x60,                           // group ID
        0x30,                           // command ID
        dataToSend,                    // data
        out values,
        m_CanProcID,
        0);
      if (!r)
        return false;

      if (values == null)
        return false;

      // data[0]     : reserved
      // data[1]     : unsigned char - measurement type count
      if (((Byte[])values).Length < 2)
        return false;

      characteristicCount = ((Byte[])values)[1];

      return true;
    }

    protected bool Statistics_GetCharacteristic(
      byte componentIndex,
      byte exemplarIndex,
      byte characteristicIndex,
      out Statistic_Characteristic characteristic)
    {
      characteristic = new Statistic_Characteristic();

      object values;
      byte[] dataToSend = MTBTool.ConvertCan29Data((Byte)0, componentIndex, exemplarIndex, characteristicIndex);   // miscellaneous, component index, exemplar index, characteristic index
      bool r = CanPort.SendReadCan29Msg(
        (Int16)CanNodeAddress,          // can node
        0x10,                           // destination MMI (bits 15 – 8), destination device LSM800 (bits 7 - 0) - 0x10 = MMI; 0x18 = Microscope; 0x1D = Laser!!!
        0x18,                           // source MMI (bits 15 – 8), source device LSM (bits 7 - 0) - 0x10 = MMI; 0x18 =Microscope, 0x1D = Laser!!!
        0x60,                           // group ID
        0x31,                           // command ID
        dataToSend,                    // data
        out values,
        m_CanProcID,
        0);
      if (!r)
        return false;

      if (values == null)
        return false;

      // data[0]     : reserved
      // data[1]     : unsigned char - Device ID
      // data[2]     : unsigned char - Characteristic Type
      // data[3..6]  : unsigend long - Limit
      // data[7..10] : unsigend long - Value
      if (((Byte[])values).Length < 11)
        return false;

      characteristic.DeviceId = ((Byte[])values)[1];
      characteristic.CharacteristicType = ((Byte[])values)[2];
      characteristic.Limit = MTBTool.ConvertCan29ULong((Byte[])values, 3);
      characteristic.Value = MTBTool.ConvertCan29ULong((Byte[])values, 7);

      string strValue;
      // The name and unit each cost one more CAN round trip per characteristic. If either lookup
      // fails, the whole characteristic fails, even though its raw values were already decoded.
      if (!Statistics_GetCharacteristicTypeName(characteristic.CharacteristicType, out strValue))
        return false;

      string strUnit;
      if (!Statistics_GetCharacteristicTypeUnit(characteristic.CharacteristicType, out strUnit))
        return false;

      characteristic.ValueName = strValue;
      characteristic.ValueUnit = strUnit;

      return true;
    }

    protected bool Statistics_GetCharacteristicTypeName(
      byte characteristicType,
      out string typeName)
    {
      typeName = string.Empty;

      object value;
      byte[] dataToSend = MTBTool.ConvertCan29Data((Byte)0, characteristicType);
      bool r = CanPort.SendReadCan29Msg(
        (Int16)CanNodeAddress,          // can node
        0x10,                           // destination MMI (bits 15 – 8), destination device LSM800 (bits 7 - 0) - 0x10 = MMI; 0x18 = Microscope; 0x1D = Laser!!!
        0x18,                           // source MMI (bits 15 – 8), source device LSM (bits 7 - 0) - 0x10 = MMI; 0x18 =Microscope, 0x1D = Laser!!!
        0x60,                           // group ID
        0x32,                           // command ID
        dataToSend,                    // data
        out value,
        m_CanProcID,
        0);
      if (!r)
        return false;

      if (value == null)
        return false;

      // data[0]     : reserved
      // data[1..62] : unsigned char[62] - zero terminated measurement type name
      if (((Byte[])value).Length < 2)
        return false;

      typeName = MTBTool.ConvertCan29String((Byte[])value, 1);

      return true;
    }

    protected bool Statistics_GetCharacteristicTypeUnit(
      byte characteristicType,
      out string typeUnit)
    {
      typeUnit = string.Empty;

      object value;
      byte[] dataToSend = MTBTool.ConvertCan29Data((Byte)0, characteristicType);
      bool r = CanPort.SendReadCan29Msg(
        (Int16)CanNodeAddress,          // can node
        0x10,                           // destination MMI (bits 15 – 8), destination device LSM800 (bits 7 - 0) - 0x10 = MMI; 0x18 = Microscope; 0x1D = Laser!!!
        0x18,                           // source MMI (bits 15 – 8), source device LSM (bits 7 - 0) - 0x10 = MMI; 0x18 =Microscope, 0x1D = Laser!!!
        0x60,                           // group ID
        0x33,                           // command ID
        dataToSend,                    // data
        out value,
        m_CanProcID,
        0);
      if (!r)
        return false;

      if (value == null)
        return false;

      // data[0]     : reserved
      // data[1..62] : unsigned char[62] - zero terminated measurement type unit
      if (((Byte[])value).Length < 2)
        return false;

      typeUnit = MTBTool.ConvertCan29String((Byte[])value, 1);

      return true;
    }
    #endregion internal methods
  }
}
