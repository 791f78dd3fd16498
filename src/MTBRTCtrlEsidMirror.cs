/*
 * Simulated two-position mirror with no bus traffic that moves light between the micro LED
 * (position 1) and the photodiode (position 2). SetPositionCmd marks the mirror busy and starts a
 * thread that simulates the move. The thread reports position 0, switches the registered children,
 * then reports the target, the settled position and the ready state. The LED and photodiode
 * register themselves through SetChildMicroLed and SetChildPhotoDiode.
 */
using System;
using System.Xml;
using log4net;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Simulation;
using System.Threading;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBRTCtrlEsidMirror : MTBCtrlLampChanger, IMTBRTEsidMirror
	{
        #region Members
        const Int32 esidLampOnPosition = 1;
        const Int32 esidDetectorOnPosition = 2;
        IMTBRTCtrlEsidPhotoDiode m_PhotoDiode;
        IMTBRTEsidLed m_MicroLed;
        #endregion

        #region Constructors
        public MTBRTCtrlEsidMirror( MTBCtrlDevice device ) : base( device )
        {
            // Not a CAN29 device and runs no monitoring threads; the position is 0 until the first
            // move.
            m_IsCan29 = false;
            m_UseMonitoringThreads = false;
            m_Position = 0;
        }
		#endregion

        public override void InitFromXML(System.Xml.XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
        }

        /// <summary>
        /// Returns the cached position, since there is no hardware to read.
        /// </summary>
        public override int ReadPosition()
        {
            return m_Position;
        }

        protected override bool SetPositionCmd( int position, MTBCmdSetModes mode, int timeout )
		{
			if(!base.SetPositionCmd( position, mode, timeout ))
				return false;
			OnTargetPositionChanged( (Int16)position );
			IsBusyState = BusyState.Changing;

            // Each move gets its own thread, so SetPositionCmd returns at once while the state is
            // Changing.
            Thread mirrorMovement = new Thread(new ParameterizedThreadStart(SimulateMirrorMovement));
            mirrorMovement.Start(position);
            return true;
        }

        public override bool FinishInitialization()
        {
            if( !base.FinishInitialization() )
                return false;
            // After initialization the mirror starts at the LED position.
            return SetPosition( EsidControlModes.ESID_MIRROR_LED, MTBCmdSetModes.None );
        }

		public override bool IsBusy
		{ get { return m_IsBusy != 0; } }

        void SimulateMirrorMovement(Object pos)
        {
            Int32 esidPosition = (Int32)pos;
            Thread.Sleep(15);
            // Position 0 is reported while the mirror is between its two positions.
            UpdatePosition(0);

            // The child that is being turned off is switched first, then the other one is switched
            // on.
            if (esidPosition == esidLampOnPosition)
            {
                if(m_PhotoDiode != null)
                    m_PhotoDiode.SetEsidState(MTBOnOff.Off);
                if (m_MicroLed != null)
                    m_MicroLed.SetEsidState(MTBOnOff.On);
            }
            else if (esidPosition == esidDetectorOnPosition)
            {
                if (m_MicroLed != null)
                    m_MicroLed.SetEsidState(MTBOnOff.Off);
                if(m_PhotoDiode != null)
                    m_PhotoDiode.SetEsidState(MTBOnOff.On);
            }
            // Short 15 ms pauses space out the position, settled and ready updates.
            Thread.Sleep(15);
            UpdatePosition(esidPosition);
            Thread.Sleep(15);
            UpdateSettled( esidPosition );
            Thread.Sleep(15);
            // Ready is reported only after the settled position has been updated.
            base.Device.UpdateComponentIsBusy(base.ID, BusyState.Ready);
            IsBusyState = BusyState.Ready;
        }

        #region IMTBRTEsidMirror Members

        public void SetChildPhotoDiode(IMTBRTCtrlEsidPhotoDiode photoDiode)
        {
            m_PhotoDiode = photoDiode;
        }

        public void SetChildMicroLed(IMTBRTEsidLed microLed)
        {
            m_MicroLed = microLed;
        }

        public void SetToLedPosition()
        {
            // The move switches the photodiode off and the LED on. It does nothing when the mirror
            // is already at the requested position.
            if (m_Position != esidLampOnPosition)
                SetPositionCmd(esidLampOnPosition, MTBCmdSetModes.None, 500);
        }

        /// <summary>
        /// Switches the photodiode on and the LED off, and does nothing when the mirror is already
        /// at position 2.
        /// </summary>
        public void SetToDetectorPosition()
        {
            if (m_Position != esidDetectorOnPosition)
                SetPositionCmd(esidDetectorOnPosition, MTBCmdSetModes.None, 500);
        }

        #endregion
    }
}
