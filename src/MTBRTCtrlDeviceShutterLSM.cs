/*
 * Drives a servo-moved shutter over a CAN29 port. SetPositionCmd checks the requested position and
 * stores it as the target under a lock. It then sends a servo start request tagged with a process
 * ID and waits through DoSynchronous. Incoming bus traffic reaches AnalyseMessage, which filters
 * on motor ID, node and selector. It passes status answers to ProcessServoStatus and
 * move-completed events to ProcessServoPosition. When a reported position is within one of the
 * target, completion runs on the thread pool. It waits up to m_SyncTimeout for the moving flag to
 * clear, records the settled position, marks the component ready and sets m_SettledEvent. Device
 * error codes from reads and events are turned into MTB errors by OnCan29Error.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Threading;
using log4net;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.MicControl
{
	internal partial class MTBRTCtrlDeviceShutterLSM : MTBCtrlCan29Changer, IMTBShutter
	{
		#region Member
		/// <summary>
		/// Command classes on the servo channel: answers (7) and events (9) are matched on incoming
		/// messages in AnalyseMessage, while reads (24) and writes (25) are sent by this class.
		/// </summary>
		const Int16 CMD_CLASS_SERVO_ANSWER = 7;
		const Int16 CMD_CLASS_SERVO_EVENT = 9;
		const Int16 CMD_CLASS_SERVO_READ = 24;
		const Int16 CMD_CLASS_SERVO_WRITE = 25;

		/// <summary>
		/// Parsed as a hexadecimal number from the DescriptorId attribute in InitFromXML.
		/// </summary>
		private UInt16 m_DescId;
		/// <summary>
		/// Guards the target position calculation in SetPositionCmd, and Monitor.Pulse on it wakes
		/// one thread waiting on this object.
		/// </summary>
		private readonly Object m_SyncObject = new Object();
		/// <summary>
		/// Set when a status answer shows the movement bit cleared, or when a move completes while
		/// not monitoring. Completion handlers wait on it for up to m_SyncTimeout, and because it
		/// auto-resets, each Set releases a single wait.
		/// </summary>
		private readonly AutoResetEvent statusMotorMovingClearedEvent = new AutoResetEvent( false );
		#endregion
		#region Konstruktor
		public MTBRTCtrlDeviceShutterLSM( MTBCtrlDevice device ) : base( device ) { }
		#endregion
		#region Properties
		/// <summary>
		/// The cast gives null for any other device type, so every member that uses Device expects
		/// a CAN port device.
		/// </summary>
		protected MTBCtrlCanPortDevice Device
			{ get { return base.Device as MTBCtrlCanPortDevice; } }
		protected Object SyncObject
			{ get { return this.m_SyncObject; } }
		public override bool IsBusy
		{ get { return m_IsBusy != 0; } }
		#endregion
		#region MTBCtrlChanger
		override protected bool SetPositionCmd( Int32 position, MTBCmdSetModes mode, Int32 timeout )
		{
			if( !base.SetPositionCmd( position, mode, timeout ) )
				return false;

			Int32 newPos;
			lock( SyncObject )
			{
				//
				// Calc new position
				//
				Int32 currentPosition = this.m_TargetPosition;
				newPos = position;
				if( ( mode & MTBCmdSetModes.Relative ) != 0 )
				{
					// Relative example with MaxPosition 4 and target 3: +2 gives 5 % 4 = 1, and -3
					// gives 0, which wraps to 4. Also -5 gives -2 (the C# remainder keeps the
					// sign), which becomes 2.
					newPos = currentPosition + position; // make new position
					newPos = newPos % m_MaxPosition;		// stay in range if changer is rotary
					if( newPos <= 0 )
						newPos += m_MaxPosition;
				}
				// Only positions 1..MaxPosition are accepted, so 0 and negative values are
				// rejected.
				if( newPos <= 0 || newPos > MaxPosition )
					return false;
				if( this.m_TargetPosition == Int32.MinValue && newPos == currentPosition )
					return false;
				// The target is stored before the message is sent so that ProcessServoPosition can
				// compare incoming move-completed reports with it.
				m_TargetPosition = newPos;

				OnTargetPositionChanged( (Int16)newPos );

				Monitor.Pulse( SyncObject );
			}

			// Send Message
			Int16 pid = Device.CanProcIDs.RequestID( this.m_SyncTimeout, OnSetPositionTimedOut, m_ID, newPos );
			// The payload holds the motor CAN ID and the target, with newPos cut to a single byte.
			byte[] message = MTBTool.ConvertCan29Data( ( byte )m_CanID, ( byte )newPos );

            if( !Device.CanPort.SendMessage( CZCom_MessageType.type_Request,
                                                         ( Int16 )Device.CanNodeAddress,
                                                         ( Int16 )SOURCE_ADDRESS_SERVO,
                                                          CMD_CLASS_SERVO_WRITE,
                                                          ( Int16 )SELECTOR.SELECTOR_SERVO_COMMANDS,
                                                          ( Int16 )SELECTOR.SELECTOR_SERVO_START,
                                                         pid,
                                                         message ) )
			{
				// The ID is released here because no completed event will follow a failed send.
				Device.CanProcIDs.ReleaseID( pid );
				return false;
			}

			// Wait until sender gets aknowledged
			if( !DoSynchronous( mode, timeout ) )
				return false;
			return true;
		}

		/// <summary>
		/// Called when the request ID times out; it does nothing here, and subclasses may override
		/// it.
		/// </summary>
		virtual protected void OnSetPositionTimedOut() { }

		/// <summary>
		/// Reads the status word from reply offset 1, since byte 0 is the motor ID. A reply of 5 or
		/// more bytes also carries an error code at offset 3; a nonzero code is reported through
		/// OnCan29Error and returns false with status still set. A send failure or a null reply
		/// returns false with status 0.
		/// </summary>
		public bool ReadDeviceStatus( out UInt16 status )
		{
			status = 0;
			Object result; 
			byte[] data = new byte[] { ((byte)base.CanID) };
			MTBCtrlCanPortDevice device = this.Device;
			if( !device.CanPort.SendReadCan29Msg( (Int16)device.CanNodeAddress,
												  (Int16)SOURCE_ADDRESS_SERVO, 
												  CMD_CLASS_SERVO_READ, 
												  (Int16)SELECTOR.SELECTOR_SERVO_COMMANDS, 
												  (Int16)SELECTOR.SELECTOR_SERVO_READ_STATUS, 
												  data, 
												  out result, 
												  device.CanProcID,
												  0 ) )
				return false;

			if( result == null )
				return false;

			status = MTBTool.ConvertCan29UShort( (byte[])result, 1 );
			if( ((byte[])result).Length >= 5 ) //received status and ErrorCode
			{
				UInt16 errorCode = MTBTool.ConvertCan29UShort( (byte[])result, 3 );
				if( errorCode != 0 )
				{
					OnCan29Error( errorCode, String.Empty );
					return false;
				}
			}
			return true;
		}


		/// <summary>
		/// In simulation this returns m_Position without any bus traffic. Otherwise it returns byte
		/// 1 of the reply, or -1 on a send failure, a null reply, or a nonzero error code at offset
		/// 2 in a reply of 4 or more bytes.
		/// </summary>
		override public Int32 ReadPosition()
		{
			if( m_Motorization == MTBMotorization.Simulated )
				return m_Position;

			Object result;
			byte[] data = new byte[] { ( byte )m_CanID };
			if( !Device.CanPort.SendReadCan29Msg( ( Int16 )Device.CanNodeAddress,
												  ( Int16 )SOURCE_ADDRESS_SERVO, 
												  CMD_CLASS_SERVO_READ, 
												  ( Int16 )SELECTOR.SELECTOR_SERVO_COMMANDS, 
												  ( Int16 )SELECTOR.SELECTOR_SERVO_GET_POSITION, 
												  data, 
												  out result, 
												  Device.CanProcID,
												  0 ) )
				return -1;
			if( result == null )
				return -1;

			//extract error
			if( ( ( byte[] )result ).Length >= 4 )			//Position only comes with length 2; ErrorCode comes with 4
			{
				UInt16 errorCode = MTBTool.ConvertCan29UShort( ( byte[] )result, 2 );
				if( errorCode != 0 )
				{
					OnCan29Error( errorCode, String.Empty );
					return -1;
				}
			}
			return ( ( byte[] )result )[1];	//first byte is requested motor ID so we can ignore it
		}

		/// <summary>
		/// Monitoring cannot be started or stopped here, and both methods return false.
		/// </summary>
		public override bool StartMonitoring( string clientID )
		{
			return false;
		}

		public override bool StopMonitoring( string clientID )
		{
			return false;
		}
		#endregion
		#region Callbacks
		/// <summary>
		/// Callback for MoveToPosition
		/// </summary>
		protected void OnSetPositionCompleted( Object dummy )
		{
			// A boxed Int32 from ProcessServoPosition selects the overload that takes a position;
			// any other state rereads the position from hardware.
			if( dummy is Int32 )
				OnSetPositionCompleted( ( Int32 )dummy );
			else
				OnSetPositionCompleted();
		}
		protected virtual void OnSetPositionCompleted()
		{
			// The wait result is ignored, so completion goes ahead after m_SyncTimeout even if the
			// moving flag never clears.
			statusMotorMovingClearedEvent.WaitOne(m_SyncTimeout,false);
			this.UpdateSettled( this.ReadPosition() );
			Device.UpdateComponentIsBusy( base.ID, BusyState.Ready );
			this.m_SettledEvent.Set();
		}
		protected virtual void OnSetPositionCompleted( Int32 NewPosition )
		{
			statusMotorMovingClearedEvent.WaitOne(m_SyncTimeout,false);
			this.UpdateSettled( NewPosition );
			this.Device.UpdateComponentIsBusy( base.ID, BusyState.Ready );
			m_SettledEvent.Set();
		}
		#endregion
		#region Eigene
		/// <summary>
		/// Processes the response for SELECTOR_SERVO_READ_STATUS, which holds the system status
		/// </summary>
		/// <param name="status">The signalled status</param>
		protected void ProcessServoStatus(UInt16 status)
		{
			// A status without the servo movement bit releases the completion handler waiting on
			// the event.
			if ((status & (UInt16)MicSystemStatus.UnitCodeServoMovement) == 0)	//in last message "moving" was removed
				statusMotorMovingClearedEvent.Set();
		}


		/// <summary>
		/// Processes response for SELECTOR_SERVO_MOVE_COMPLETED, which means the motor reached its destination position
		/// </summary>
		/// <param name="position">The position reported by motor</param>
		protected void ProcessServoPosition(Int32 position)
		{
			//ServoMoveStart is called by SetPositionCmd (which is used everywhere) so we have enough time to set the target position
			if (Math.Abs(position - m_TargetPosition) <= 1)//Cancel : -1, normally: 0; (Error non-catchable in case of infrared movement is one position away)
			{
				// A report within one of the target counts as done: with target 3, reports of 2, 3
				// or 4 complete, but 5 does not. When not monitoring, the event is set here so the
				// completion handler does not wait out m_SyncTimeout for a status message.
				if(!this.IsMonitoring)
					statusMotorMovingClearedEvent.Set();
				// Completion runs on the thread pool because it blocks on the event and may read
				// the bus; the boxed position picks the Int32 overload.
				ThreadPool.QueueUserWorkItem(OnSetPositionCompleted, position);
			}

		}

		/// <summary>
		/// A failed status read marks the configuration changed and returns false. A failed
		/// position read still reaches UpdatePosition as -1. Any exception is wrapped in an
		/// MTBException after the configuration is marked changed.
		/// </summary>
		public override bool InitFromHardware()
		{
			// no need to initialize if unit codes are not present
			if( !base.InitFromHardware() )
				return false;

			// check comminication to device
			UInt16 status;
			if( !this.ReadDeviceStatus( out status ) )
			{
				this.ConfigurationHasChanged = true;
				this.TraceConfigChanged( "Communication error", String.Empty, String.Empty );
				return false;
			}

			try
			{
				this.UpdatePosition( this.ReadPosition() );
			}
			catch( Exception ex )
			{
				this.ConfigurationHasChanged = true;
				throw new MTBException( MTBResource.Instance.GetResString( "errInitFromHW") , MTBExceptionCode.BaseMTBError, ex );
			}
			return true;
		}

		public override void InitFromXML( XmlNode node, MTBCtrlIdent toCompare )
		{
			base.InitFromXML( node, toCompare );
			XmlAttribute attr = node.Attributes["DescriptorId"];
			if( attr != null )
				UInt16.TryParse( attr.InnerText, NumberStyles.HexNumber, null, out m_DescId );
		}

		protected override void AnalyseMessage( CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, object message )
		{
			byte[] data = null;
			// A DBNull or empty message carries no motor ID and is ignored.
			if( message != System.DBNull.Value )
				data = ( byte[] )message;
			if( data == null || data.Length == 0 )
				return;

			// Only requests from this device's node on the servo-commands selector whose first
			// byte is this motor's CAN ID are handled.
			if (data[0] != m_CanID || msgType != CZCom_MessageType.type_Request ||
				sourceAddr != (Int16)Device.CanNodeAddress || cmdNr != (Int16)SELECTOR.SELECTOR_SERVO_COMMANDS)
				return ;

			if(cmdClass == CMD_CLASS_SERVO_ANSWER)
			{
				if (cmdSubNr == (Int16)SELECTOR.SELECTOR_SERVO_READ_STATUS)
				{
					// A status answer needs the motor ID plus two status bytes.
					if (data.Length < 3)
						return;
					UInt16 status = MTBTool.ConvertCan29UShort(data, 1);
					this.ProcessServoStatus(status);
					return;
				}
			}
			else if(cmdClass == CMD_CLASS_SERVO_EVENT)
			{
				// Movement-done with 4 or more bytes reports a nonzero error together with the
				// request tag. A shorter message stores byte 1 in m_Position without starting
				// completion.
				if (cmdSubNr == (Int16)SELECTOR.SELECTOR_SERVO_MOVEMENT_DONE)
				{
					if (data.Length >= 4)
					{
						UInt16 errorCode = MTBTool.ConvertCan29UShort(data, 2);
						if (errorCode != 0)
						{
							OnCan29Error(errorCode, Device.CanProcIDs.GetTag(PID));
							return;
						}
					}
					else
						m_Position = data[1];
				}
				else if(cmdSubNr == (Int16)SELECTOR.SELECTOR_SERVO_MOVE_COMPLETED)
				{
					// Move-completed either reports the error or passes byte 1 on as the position.
					// In both cases the PID is released, which ends the request begun in
					// SetPositionCmd.
					if(data.Length >= 4)
					{
						UInt16 errorCode = MTBTool.ConvertCan29UShort(data, 2);
						if (errorCode != 0)
							OnCan29Error(errorCode, Device.CanProcIDs.GetTag(PID));
					}
					else
					{
						Int32 position = data[1];
						this.ProcessServoPosition(position);
					}
					Device.CanProcIDs.ReleaseID( PID );
					return;
				}
			}
		}
		/// <summary>
		/// Known codes format their resource text with data, which is the request tag or an empty
		/// string. All other codes format the code as two hex digits. Exceptions are swallowed so
		/// that reporting never throws back into the bus callbacks.
		/// </summary>
		protected void OnCan29Error( UInt16 errorCode, Object data )
		{
			try
			{
				String message;
				MTBExceptionCode exCode;
				switch( errorCode )
				{
					case 0x12:
						message = String.Format( MTBResource.Instance.GetResString( "errPositioningCommandAborted" ), data );//positioning command aborted
						exCode = MTBExceptionCode.CtrlPositionAlreadyInUse;
						break;
					case 0x0D:
						message = String.Format( MTBResource.Instance.GetResString( "errCommandNotAllowed" ), data );//command not allowed
						exCode = MTBExceptionCode.CtrlCommandNotAllowed;
						break;
					case 0x0E:
						message = String.Format( MTBResource.Instance.GetResString( "errDeviceNotInitialized" ), data);// device not initialized (open circuit)
						exCode = MTBExceptionCode.CtrlCommandNotAllowed;
						break;
					case 0x13:
						message = String.Format(MTBResource.Instance.GetResString("errNoIndexFound"), data);// no index found
						exCode = MTBExceptionCode.CtrlCommandNotAllowed;
						break;
					case 0x0F:
					case 0x10:
					case 0x11:
					default:
						message = String.Format( MTBResource.Instance.GetResString( "errCan29" ), errorCode.ToString( "X2" ) );
						exCode = MTBExceptionCode.MTBComponentNotAvailable;
						break;
				}
				base.OnMTBError( exCode, message );
			}
			catch { }
		}
		#endregion
	}
}
