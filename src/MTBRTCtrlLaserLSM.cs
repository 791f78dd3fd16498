/*
 * Laser component whose XML setup also reads an optional Power value into m_Power and an optional
 * OnOffSwitchName, after the base class has read its own settings.
 */
using System;
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
  public abstract class MTBRTCtrlLaserLSM : MTBRTCtrlLaser, ZENLELIO.MTB.Api.IMTBRTLaserLSM
  {
    protected MTBRTCtrlLaserLSM(MTBCtrlDevice device) : base(device)
    {
    }

    #region Properties

    public string OnOffSwitchName { get; private set; }
    #endregion

    #region Overridables

    public override void InitFromXML(System.Xml.XmlNode node, MTBCtrlIdent toCompare)
    {
      base.InitFromXML(node, toCompare);
      // m_Power is reset first, so a missing Power element leaves zero; a failed TryParse also
      // leaves zero.
      m_Power = 0;
      System.Xml.XmlNode pn = node["Power"];

      if (null != pn)
        System.Int16.TryParse(pn.InnerText, out m_Power);

      this.OnOffSwitchName = (node["OnOffSwitchName"] != null) ? node["OnOffSwitchName"].InnerText : null;
    }
    #endregion
  }
}
