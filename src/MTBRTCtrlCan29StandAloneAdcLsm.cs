/*
 * Reads an ADC value and scales it by a factor from the XML node. The sub-command from the XML
 * chooses which of two base read calls is used, and missing or unparsable elements fall back to
 * 1.0 and 32.
 */
using System;
using System.Globalization;
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBRTCtrlCan29StandAloneAdcLSM : MTBRTCtrlCan29StandAloneADC
    {
        private double m_Factor;
        private int m_SubCommand;

        public MTBRTCtrlCan29StandAloneAdcLSM(MTBCtrlDevice device)
            : base(device)
        {
            m_Factor = 1.0;
            m_SubCommand = 32;
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            // Factor is parsed culture-invariantly. A failed parse leaves zero in m_Factor, so it
            // is reset to 1.0.
            if (node["Factor"] != null)
                if (!Double.TryParse(node["Factor"].InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out m_Factor)) m_Factor = 1.0;

            if (node["SubCommand"] != null)
                if (!Int32.TryParse(node["SubCommand"].InnerText, out m_SubCommand)) m_SubCommand = 32;

            InitSimulationComponent(node, m_Device.SimulationDevice);
        }

        public override double GetPosition(string unit)
        {
            double valueToUse = -1;

            if (unit == null) return -1;

            if (m_SubCommand == 32)
                valueToUse = base.ReadAdcValue();
            else
                valueToUse = base.ReadAdc();

            // For example, a reading of 512 with a Factor of 0.5 returns 256. The unit text is
            // used only for the null check.
            valueToUse = valueToUse * m_Factor;

            return valueToUse;
        }
    }
}
