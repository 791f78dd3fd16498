/*
 * Container device for a T-PMT unit. When a Can29Device is present, hardware initialization and
 * every identification query (application, BIOS, CPU, serial number) go to it first. When none is
 * present, the base container handles them. Simulation uses a plain MTBRTSimBase.
 */
using System.Xml;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBRTCtrlDeviceTPMT : MTBRTCtrlLVDSContainerDevice
	{
        #region Member
        MTBRTSimBase m_SimulationDevice;
        #endregion

        public MTBRTCtrlDeviceTPMT(MTBCtrlRoot root )
            : base( root )
		{
            // Default identity set in the constructor; the Get methods below return Can29Device
            // values instead whenever that device exists.
            m_ApplicationVersion = 1.0f;
            m_ApplicationName = "T-PMT";
            m_ApplicationNameDefine = "T-PMT";
		}
		protected override bool InitDeviceFromHardware()
		{
            // Can29Device is initialized only if it is not already flagged as changed, and a
            // failed init returns false. If the flag is set, either beforehand or by that init, it
            // is copied to this device and base initialization is skipped.
            if(Can29Device != null)
            {
                if (!this.Can29Device.ConfigurationHasChanged && !this.Can29Device.InitFromHardware())
                    return false;
                if (this.Can29Device.ConfigurationHasChanged)
                {
                    this.ConfigurationHasChanged = true;
                    return false;
                }
            }
			return base.InitDeviceFromHardware();
        }
        protected override void CreateSimulationDevice(XmlNode node)
        {
            // The XML node is not used; the simulation is a bare MTBRTSimBase.
            m_SimulationDevice = new MTBRTSimBase();
        }
        public override IMTBSimDevice SimulationDevice
        {
            get 
            {
                return m_SimulationDevice;
            }
        }
        /// <summary>
        /// This and each following Get method returns the Can29Device value when one exists, and
        /// falls back to the base container otherwise.
        /// </summary>
        public override string GetApplicationName()
        {
            if (Can29Device != null)
                return Can29Device.GetApplicationName();
            else
                return base.GetApplicationName();
        }
        public override string GetApplicationVersion()
        {
            if (Can29Device != null)
                return Can29Device.GetApplicationVersion();
            else
                return base.GetApplicationVersion();
        }
        public override string GetApplicationDate()
        {
            if (Can29Device != null)
                return Can29Device.GetApplicationDate();
            else
                return base.GetApplicationDate();
        }
        public override string GetBIOSName()
        {
            if (Can29Device != null)
                return Can29Device.GetBIOSName();
            else
                return base.GetBIOSName();
        }
        public override string GetBIOSVersion()
        {
            if (Can29Device != null)
                return Can29Device.GetBIOSVersion();
            else
                return base.GetBIOSVersion();
        }
        public override string GetBIOSDate()
        {
            if (Can29Device != null)
                return Can29Device.GetBIOSDate();
            else
                return base.GetBIOSDate();
        }
        public override string GetCPUType(bool subBus)
        {
            if (Can29Device != null)
                return Can29Device.GetCPUType(subBus);
            else
                return base.GetCPUType(subBus);
        }
        public override string GetSerialNumber()
        {
            if (Can29Device != null)
                return Can29Device.GetSerialNumber();
            else
                return base.GetSerialNumber();
        }

        public override void InitFromXML(System.Xml.XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
        }
    }
}
