// Stand-in for the real-time kernel's control and device base classes that the LSM controls
// derive from, and for the stand's controllers behind them. Nothing is driven: state is kept in
// fields, and what the stand would answer comes over the CanPort handler. Also holds the maker's
// namespaces that the controls import but take nothing from.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.Simulation
{
    public interface IMTBSimDevice { }

    public class MTBRTSimBase : IMTBSimDevice { }
}

namespace ZENLELIO.MTB.RT.Api { }
namespace ZENLELIO.MTB.RT.Tool { }
namespace ZENLELIO.MTB.RT.Actuators { }
namespace ZENLELIO.MTB.Can29.Constants { }
namespace ZENLELIO.MTB.Stands.StandAlone.LSM { }
namespace ZENLELIO.MTB.PluginServices { }
namespace ZENLELIO.MTB.Log { }

namespace ZENLELIO.MTB.MicControl
{
    public static class EsidControlModes
    {
        public const int ESID_MIRROR_LED = 1;
    }

    public class MTBRTCtrlLVDSDevice : MTBCtrlDevice
    {
        public MTBRTCtrlLVDSDevice(MTBCtrlRoot root) : base(root) { }
    }

    public class MTBRTCtrlLVDSCan29Device : MTBCtrlCanPortDevice
    {
        public MTBRTCtrlLVDSCan29Device(MTBCtrlRoot root) : base(root) { }
    }

    /// <summary>A device that may hand on to a CAN29 device, named by its Can29Device setting.</summary>
    public class MTBRTCtrlLVDSContainerDevice : MTBCtrlDevice
    {
        private string m_Can29DeviceName;

        public MTBRTCtrlLVDSContainerDevice(MTBCtrlRoot root) : base(root) { }

        protected MTBCtrlDevice Can29Device { get { return m_Root.FindDevice(m_Can29DeviceName); } }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_Can29DeviceName = XmlConfig.Text(node, "Can29Device");
        }
    }

    public class MTBRTCtrlHealthStatus : MTBCtrlComponent
    {
        public MTBRTCtrlHealthStatus(MTBCtrlDevice device) : base(device) { }
    }

    public class MTBBaseCan29StandAloneComponent
    {
        public EventWaitHandle StatusMotorMovingClearedEvent { get; } = new ManualResetEvent(true);
    }

    public class MTBRTCtrlStandAloneServoLSM : MTBCtrlServo
    {
        protected MTBBaseCan29StandAloneComponent m_BaseCan29StandAloneComponent = new MTBBaseCan29StandAloneComponent();
        protected bool m_IsLocked;

        public MTBRTCtrlStandAloneServoLSM(MTBCtrlDevice device) : base(device) { }

        protected void ProcessServoStatus(ushort status)
        {
            if ((status & (ushort)MicSystemStatus.UnitCodeServoMovement) == 0)
                m_BaseCan29StandAloneComponent.StatusMotorMovingClearedEvent.Set();
        }

        /// <summary>A reported position at the target completes the move.</summary>
        protected void ProcessServoPosition(int position)
        {
            UpdatePosition(position);
            if (Math.Abs(position - m_TargetPosition) <= 1) OnSetPositionCompletedRaw(position);
        }

        protected void OnSetPositionCompletedRaw(int position)
        {
            UpdateSettled(position);
            m_SettledEvent.Set();
        }

        /// <summary>Runs when no answer came in time: settles where the servo is.</summary>
        protected void OnSetPositionCompleted()
        {
            UpdateSettled(ReadPosition());
            m_SettledEvent.Set();
        }

        protected void OnCan29Error(ushort errorCode, object data)
        {
            OnMTBError(MTBExceptionCode.MTBComponentNotAvailable, string.Format(MTBResource.Instance.GetResString("errCan29"), errorCode.ToString("X2")));
        }
    }

    /// <summary>
    /// Reads its converter over CAN: a read to the device's node with the CAN id and, for the
    /// value read, sub-command 32 as data; the answer holds the value after the CAN id. The
    /// command numbers are this stand-in's own.
    /// </summary>
    public class MTBRTCtrlCan29StandAloneADC : MTBCtrlServo
    {
        public MTBRTCtrlCan29StandAloneADC(MTBCtrlDevice device) : base(device) { }

        protected double ReadAdcValue()
        {
            return Read(MTBTool.ConvertCan29Data((byte)m_CanID, 32));
        }

        protected double ReadAdc()
        {
            return Read(MTBTool.ConvertCan29Data((byte)m_CanID));
        }

        private double Read(byte[] data)
        {
            MTBCtrlCanPortDevice device = (MTBCtrlCanPortDevice)m_Device;
            object answer;
            if (!device.CanPort.SendReadCan29Msg(device.CanNodeAddress, 0x10, 0x18, 0x18, 0x54, data, out answer, device.CanProcID, m_SyncTimeout))
                return -1;
            return MTBTool.ConvertCan29UShort((byte[])answer, 1);
        }
    }

    public class MTBRTCtrlCan29StandAloneDAC : MTBCtrlServo
    {
        public MTBRTCtrlCan29StandAloneDAC(MTBCtrlDevice device) : base(device) { }
    }

    public class MTBRTCtrlCan29StandAloneFilterChangerLSM : MTBCtrlChanger
    {
        public MTBRTCtrlCan29StandAloneFilterChangerLSM(MTBCtrlDevice device) : base(device) { }
    }

    public class MTBRTCtrlCan29StandAloneRelais : MTBCtrlChanger
    {
        public MTBRTCtrlCan29StandAloneRelais(MTBCtrlDevice device) : base(device) { }

        protected new MTBCtrlCanPortDevice m_Device { get { return (MTBCtrlCanPortDevice)base.m_Device; } }

        protected void OnSetPositionCompleted(object state)
        {
            UpdateSettled(ReadPosition());
            m_SettledEvent.Set();
        }

        protected void OnSetPositionCompletedWithTimeout()
        {
            OnSetPositionCompleted(null);
        }
    }

    public class MTBRTCtrlLaser : MTBCtrlComponent
    {
        protected short m_Power;

        public MTBRTCtrlLaser(MTBCtrlDevice device) : base(device) { }

        public short Power { get { return m_Power; } }
    }

    public class MTBRTCtrlLaserModule : MTBCtrlComponent
    {
        public MTBRTCtrlLaserModule(MTBCtrlDevice device) : base(device) { }
    }

    /// <summary>A laser port; its LineIds setting lists the IDs of its lines, comma-separated.</summary>
    public class MTBRTCtrlLaserPort : MTBCtrlComponent
    {
        protected List<string> m_LineIds = new List<string>();

        public MTBRTCtrlLaserPort(MTBCtrlDevice device) : base(device) { }

        public IList<string> LineIds { get { return m_LineIds; } }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_LineIds = new List<string>((XmlConfig.Text(node, "LineIds") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    public class MTBRTAOTFLaserLineSetting
    {
        public MTBRTAOTFLaserLineSetting(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>An AOTF line of a laser module, at the beam its BeamID setting names.</summary>
    public class MTBRTCtrlAOTFLaserLine
    {
        protected MTBRTAOTFLaserLineSetting m_CurrentSetting;

        public MTBRTCtrlAOTFLaserLine(MTBRTCtrlLaserModule laserModule)
        {
            LaserModule = laserModule;
        }

        protected MTBRTCtrlLaserModule LaserModule { get; private set; }
        protected string BeamID { get; private set; }
        public MTBRTAOTFLaserLineSetting CurrentSetting { get { return m_CurrentSetting; } }

        public virtual void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            BeamID = XmlConfig.Text(node, "BeamID");
            m_CurrentSetting = new MTBRTAOTFLaserLineSetting(BeamID);
        }
    }
}
