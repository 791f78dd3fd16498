/*
 * Base class for laser modules that read a calibration directory from XML and can find a
 * stand-alone relay by ID across the full configuration. Its constructor clears m_IsCan29, turns
 * off monitoring threads and maps the EXECUTE command-set mode to COMMITTED.
 */
using System;
using System.Linq;
using System.Xml;
using ZENLELIO.MTB.MicControl.Calibration;

using log4net;

namespace ZENLELIO.MTB.MicControl
{
  public abstract class MTBRTCtrlLaserModuleLSM : MTBRTCtrlLaserModule, ISupportsCalibrationDirectory
  {
    public abstract bool ReadAndSetLinearisationFromHardware();
    public MTBRTCtrlLaserModuleLSM(MTBCtrlDevice device) : base(device)
    {
      m_IsCan29 = false;
      m_AvailableCmdSetModes["EXECUTE"] = ZENLELIO.MTB.Api.MTBCmdSetModes.COMMITTED;
      m_UseMonitoringThreads = false;
    }

    #region ISupportsCalibrationDirectory
    #region Properties
    public string CalibrationDirectory { get; private set; }
    #endregion

    #region Overrides of MTBRTCtrlLaserModule
    public override void InitFromXML(System.Xml.XmlNode node, MTBCtrlIdent toCompare)
    {
      base.InitFromXML(node, toCompare);

      System.Xml.XmlNode calibPath = node["CalibrationDirectory"];
      // If the element is absent, CalibrationDirectory keeps its old value, which is null at
      // first.
      if (null != calibPath)
      {
        CalibrationDirectory = calibPath.InnerText;
      }
    }
    #endregion
    #endregion
    protected MTBRTCtrlCan29StandAloneRelais GetCanOnOffSwitch(string id)
    {
      string postFix = string.Empty;

      // The suffix from the first underscore of this module's ID is appended, so ID "Laser_2"
      // turns id "Switch" into "Switch_2".
      if (ID.Contains('_'))
        postFix = ID.Substring(ID.IndexOf('_'));
      id += postFix;

      for (int i = 0; i < Device.GetRoot().GetDeviceCountFullConfig(); ++i)
      {
        Object relais = Device.GetRoot().GetDeviceFullConfig(i).GetComponentFullConfig(id);

        // Devices are searched in order and the first match is returned; a component with that id
        // but another type is skipped, and null means no match.
        if (null != relais &&
          relais is MTBRTCtrlCan29StandAloneRelais)
        {
          return relais as MTBRTCtrlCan29StandAloneRelais;
        }
      }

      return null;
    }

  }
}
