/*
 * Laser port that, after base XML setup, appends the suffix from its own ID's first underscore to
 * each line ID, so port "Port_1" turns line "L1" into "L1_1".
 */
using System;
using System.Linq;
using System.Xml;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
  public class  MTBRTCtrlLsmLaserPort : MTBRTCtrlLaserPort
  {
    public MTBRTCtrlLsmLaserPort(MTBCtrlDevice device) : base(device)
    {
    }

    public override void InitFromXML(System.Xml.XmlNode node, MTBCtrlIdent toCompare)
    {
      base.InitFromXML(node, toCompare);
      string postFix = "";

      if (ID.Contains('_'))
        postFix = ID.Substring(ID.IndexOf('_'));

      for (int i = 0; i < m_LineIds.Count; ++i)
        m_LineIds[i] = m_LineIds[i] + postFix;
    }
  }
}
