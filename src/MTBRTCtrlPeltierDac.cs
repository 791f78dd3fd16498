using System;

using System.Xml;
using System.Globalization;
using ZENLELIO.MTB.Api;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Controlobject for Microscope Controller
	/// </summary>
	public class MTBRTCtrlPeltierDac : MTBRTCtrlCan29StandAloneDAC
	{
		/// <summary>
		/// Target temperature in °C. It falls back to 10 when the XML has no TargetTemperature node
		/// or its text does not parse.
		/// </summary>
		private double m_TargetTemperature;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="device">Reference to the MTBapiobject which represents the according device.</param>
		public MTBRTCtrlPeltierDac (MTBCtrlDevice device) : base (device)
		{
			// Marks this DAC as a 29-bit CAN device for the base class.
			m_IsCan29 = true;

			m_TargetTemperature = 10;	// Temperature in °C
			m_UseMonitoringThreads = false;
		}

		/// <summary>
		/// Initializes the object with a whole branch of a xml document.
		/// Normaly a ctrl object will be initialized with a device object this way.
		/// This function is called internally after the device has been physically found.
		/// </summary>
		/// <param name="node">Xml node which contains the initializetion data.</param>
		/// <param name="toCompare">The ident from the first caller to compare</param>
		public override void InitFromXML (XmlNode node, MTBCtrlIdent toCompare)
		{
			base.InitFromXML (node, toCompare);

			XmlNode nodeSensor = node["TargetTemperature"];
			if (nodeSensor != null)
			{
				// TryParse with InvariantCulture so a value like "12.5" reads the same on every
				// system locale. A failed parse leaves 0 in the field, so it is reset to 10 below.
				if (!Double.TryParse(nodeSensor.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out m_TargetTemperature))
				{
					m_TargetTemperature = 10;
				}
			}
			else
			{
				m_TargetTemperature = 10;
			}
		}

		/// <summary>
		/// Called before this Object becomes controllable
		/// Call the base first
		/// In case of a config change all settings have to be done
		/// If not the device registry values will be used
		/// </summary>
		/// <returns>true if done</returns>
		public override bool FinishInitialization ()
		{
			if (!base.FinishInitialization ())
			{
				return false;
			}
			// The target is sent on every initialization, whether or not the configuration
			// changed, with "°C" as the unit.
			return SetPosition (m_TargetTemperature, "°C", MTBCmdSetModes.Default);
		}
	}

	/// <summary>
	/// Controlobject for Microscope Controller
	/// </summary>
	public class MTBRTCtrlPeltierOnOffSwitch : MTBRTCtrlCan29StandAloneRelais
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="device">Reference to the MTBapiobject which represents the according device.</param>
		public MTBRTCtrlPeltierOnOffSwitch (MTBCtrlDevice device) :
			base (device)
		{
			m_UseMonitoringThreads = false;
		}

		/// <summary>
		/// Called before this Object becomes controllable
		/// Call the base first
		/// In case of a config change all settings have to be done
		/// If not the device registry values will be used
		/// </summary>
		/// <returns>true if done</returns>
		public override bool FinishInitialization ()
		{
			if (!base.FinishInitialization ())
			{
				return false;
			}
			// After a configuration change the relay is left as it is. Otherwise it is driven to
			// position 2 below.
			if (Device.ConfigurationHasChanged)
			{
				return true;
			}
			// Positions are 1-based. Position 2 goes out on the bus as byte 1, because
			// SetPositionCmd subtracts one.
			return SetPosition ((short) 2, MTBCmdSetModes.Default);
		}

		#region Dispose

		/// <summary>
		/// Releases the unmanaged resources and optionally releases the managed resources.
		/// Must be overridden in case the control object owns even managed resources.
		/// Be sure you call the base()
		/// </summary>
		/// <param name="disposing">
		/// true to release both managed and unmanaged resources; 
		/// false to release only unmanaged resources. called from dtor, the managed resources are ready to collecte, so only alloc what you also can free in the dtor
		/// </param>
		protected override void Dispose (bool disposing)
		{
			if (disposing)
			{
				// Only on explicit disposal the relay is driven to position 1, the state opposite
				// to the one set at initialization. The finalizer path does not send CAN traffic.
				SetPosition ((short) 1, MTBCmdSetModes.Default);
			}

			base.Dispose (disposing);
		}

		#endregion Dispose

		/// <summary>
		/// Analyses a received message, if the message is relevant the device has it's own handler.
		/// must be overriden, but mus not called necessarly
		/// normaly only used for one device, or simple devices
		/// for multimessage handling like out, out, out and getting info about this AnalyseMessageMutex must be used
		/// </summary>
		/// <param name="msgType">MessageType: answer, error...</param>
		/// <param name="destAddr">can address where the message should be send</param>
		/// <param name="sourceAddr">can address from where the message send</param>
		/// <param name="cmdClass">class of message</param>
		/// <param name="cmdNr">command of the message</param>
		/// <param name="cmdSubNr">subcommand of message</param>
		/// <param name="PID">the unique processindentifier, usefull for message pairing</param>
		/// <param name="message">the message data, containing parameters. must be converted depending on the expected datatype</param>
		protected override void AnalyseMessage (CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
		{
			byte[] data = null;
			// A message without payload arrives as DBNull rather than null, so it is checked
			// before the cast.
			if (message != System.DBNull.Value)
			{
				data = (byte[]) message;
			}
			if (data == null || data.Length == 0)
			{
				return;
			}
			// Only answers to command 0x53 for this relay's CAN id, coming from this device's
			// node, are handled. Everything else is ignored.
			if (data[0] != m_CanID || msgType != CZCom_MessageType.CZComMcan_ANSWER || sourceAddr != m_Device.CanNodeAddress || cmdNr != 0x53)
			{
				return;
			}

			if (cmdClass == 0x09)
			{
				if (cmdSubNr == 0x02)
				{
					// The device reports a 0-based state, and the position is 1-based. For
					// example, data[1] = 1 gives position 2.
					UpdatePosition (data[1] + 1);
					// The PID is released before completion is signalled, so the id is free again
					// when waiting callers resume.
					m_Device.CanProcIDs.ReleaseID (PID);
					System.Threading.ThreadPool.QueueUserWorkItem (new System.Threading.WaitCallback (OnSetPositionCompleted), true);
				}
			}
		}

		/// <summary>
		/// Sets the movement of the relais.
		/// </summary>
		/// <param name="position">the position, one or two(0x80 means timing)</param>
		/// <param name="mode">the synchronous mode</param>
		/// <param name="timeout">optional a timeout. default is short so no timeout supported on this level</param>
		/// <returns>true means synchronous the value is reached, false means timeout, errror or the value haven't been reached yet</returns>
		protected override bool SetPositionCmd (int position, MTBCmdSetModes mode, int timeout)
		{
			if (m_Motorization == MTBMotorization.None)
			{
				return false;
			}

			// A request for the position already held returns false without sending anything.
			// Callers cannot tell this apart from a failure.
			if (position == ReadPosition ())
			{
				return false;
			}

			if (position < MinPosition || position > MaxPosition)
			{
				return false;
			}

			// Listeners are notified before the process id is requested and the command is sent.
			OnTargetPositionChanged ((short) position);
			// The PID pairs the answer in AnalyseMessage with this request. If no answer arrives
			// within m_SyncTimeout, OnSetPositionCompletedWithTimeout runs instead.
			short PID = m_Device.CanProcIDs.RequestID (m_SyncTimeout, OnSetPositionCompletedWithTimeout, m_ID, position);
			byte[] data = MTBTool.ConvertCan29Data ((byte) m_CanID, (byte) (position - 1));

			if (!m_Device.CanPort.SendMessage (CZCom_MessageType.CZComMcan_COMMAND, m_Device.CanNodeAddress, 0x10, 0x0019, 0x53, 0x02, PID, data, null))
			{
				// When the send fails, the PID must be released here, because no answer will ever
				// free it.
				m_Device.CanProcIDs.ReleaseID (PID);
				return false;
			}
			if (!DoSynchronous (mode, timeout))
			{
				return false;
			}
			return true;
		}
	}
}
