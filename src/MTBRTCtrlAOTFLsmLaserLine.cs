/*
 * Builds the line's current setting after the base XML init, named by the beam ID plus the laser
 * module's ID suffix.
 */
using System.Linq;
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTCtrlAOTFLsmLaserLine : MTBRTCtrlAOTFLaserLine
    {
        public MTBRTCtrlAOTFLsmLaserLine(MTBRTCtrlLaserModule laserModule) : base(laserModule)
        { }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            string suffix = "";
            // The suffix runs from the first underscore, so an ID of "L_2" gives "_2".
            if (LaserModule.ID.Contains('_')) suffix = LaserModule.ID.Substring(LaserModule.ID.IndexOf('_'));

            m_CurrentSetting = new MTBRTAOTFLaserLineSetting(BeamID + suffix);
        }
    }
}
