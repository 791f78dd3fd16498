/*
 * LED lamp on CAN29 that is tied to a parent mirror module named in XML. FinishInitialization
 * searches every device of the full configuration for a component with that ID and registers this
 * lamp with it as its micro LED. Switching on first moves the mirror to its LED position.
 * SetEsidState lets the mirror switch the lamp without that move.
 */
using System;
using System.Xml;
using log4net;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBRTCtrlEsidLed : MTBCtrlLampCan29Stands, IMTBRTEsidLed
	{
        #region Members
        String parentEsidId;
        IMTBRTEsidMirror m_ParentEsidModul;
        #endregion
		public MTBRTCtrlEsidLed( MTBCtrlDevice device ) : base( device )
		{
            // Spot lamp without a 3200K mode.
            m_LampType = MTBLampType.Spot;
            m_Has3200K = false;
            m_3200K = MTBOnOff.Off;
            parentEsidId = null;
		}

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            // Without a ParentEsidModul element, parentEsidId stays null and the search below
            // matches no parent.
            XmlNode child = node["ParentEsidModul"];
            if( child == null )
                return;
            parentEsidId = child.InnerText;
        }

        public override bool FinishInitialization()
        {
            if( !base.FinishInitialization() )
                return false;

            IMTBRoot root = this.GetDevice().GetRoot();
            // Without a root, initialization succeeds with no parent linked.
            if( root == null )
                return true;
            int devices = base.Device.GetRoot().GetDeviceCountFullConfig();
            for( int i = 0; i < devices; i++ )
            {
                for( int iComp = 0; iComp < root.GetDeviceFullConfig( i ).GetComponentCount(); iComp++ )
                {
                    if( root.GetDeviceFullConfig( i ).GetComponent( iComp ).ID == parentEsidId )
                    {
                        // The first component whose ID matches is cast to the mirror interface,
                        // and the cast throws if that component does not implement it. With no
                        // match, the parent stays null and the method still returns true.
                        m_ParentEsidModul = (IMTBRTEsidMirror)root.GetDeviceFullConfig( i ).GetComponent( iComp );
                        if( m_ParentEsidModul != null )
                        {
                            m_ParentEsidModul.SetChildMicroLed( this );
                            return true;
                        }
                    }
                }
            }
            return true;
        }

        override protected bool SetOnOffCmd( MTBOnOff onOff, MTBCmdSetModes mode, Int32 timeout )
        {
            // The mirror is moved to the LED position only when switching on; switching off goes
            // straight to the base command.
            if( onOff == MTBOnOff.On && m_ParentEsidModul != null )
                 m_ParentEsidModul.SetToLedPosition();
            return base.SetOnOffCmd( onOff, mode, timeout );
        }

        #region IMTBRTEsidLed Members
        public void SetEsidState(MTBOnOff onOff)
        {
            // Calls the base command directly, so a switch from the mirror does not move the
            // mirror again. It uses no mode flags and a fixed 500 ms timeout.
            base.SetOnOffCmd(onOff, MTBCmdSetModes.None, 500);
        }
        #endregion
    }
}
