// Stand-in for the microscope-control kernel's base classes (root, devices, components, changers,
// servos, scales and the CAN29 data helpers). It drives no hardware and simulates no stand: it
// keeps state in fields and makes the checks the controls rely on. Settings are read from the
// attributes of a control's configuration node.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Xml;
using CZCANSRVLib;
using log4net;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.CanApi;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB
{
    internal static class XmlConfig
    {
        public static string Text(XmlNode node, string name)
        {
            return node.Attributes?[name]?.Value;
        }

        public static int Int(XmlNode node, string name, int fallback)
        {
            int value;
            return int.TryParse(Text(node, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }
    }

    public class MTBCtrlIdent { }

    public class MTBCtrlRoot : IMTBRoot
    {
        private readonly List<MTBCtrlDevice> m_Devices = new List<MTBCtrlDevice>();

        public void AddDevice(MTBCtrlDevice device)
        {
            m_Devices.Add(device);
        }

        public int GetDeviceCountFullConfig()
        {
            return m_Devices.Count;
        }

        public IMTBDevice GetDeviceFullConfig(int index)
        {
            return m_Devices[index];
        }

        internal MTBCtrlDevice FindDevice(string uniqueName)
        {
            return uniqueName == null ? null : m_Devices.Find(d => d.UniqueName == uniqueName);
        }
    }

    /// <summary>A device holds its components and takes them through initialisation and dispose.</summary>
    public class MTBCtrlDevice : IMTBDevice, IDisposable
    {
        internal readonly MTBCtrlRoot m_Root;
        internal readonly List<MTBCtrlComponent> Components = new List<MTBCtrlComponent>();
        protected bool m_IsCan29;
        protected string m_ApplicationNameDefine = string.Empty;
        protected string m_ApplicationName = string.Empty;
        protected float m_ApplicationVersion;
        protected string m_SerialNumber = string.Empty;

        public MTBCtrlDevice(MTBCtrlRoot root)
        {
            m_Root = root;
        }

        public string Name { get; private set; }
        public string UniqueName { get; private set; }
        protected bool Simulated { get; private set; }
        public bool ConfigurationHasChanged { get; set; }
        public virtual IMTBSimDevice SimulationDevice { get { return null; } }

        public void AddComponent(MTBCtrlComponent component)
        {
            Components.Add(component);
        }

        public IMTBRoot GetRoot()
        {
            return m_Root;
        }

        public int GetComponentCount()
        {
            return Components.Count;
        }

        public IMTBComponent GetComponent(int index)
        {
            return Components[index];
        }

        public IMTBComponent GetComponentFullConfig(string id)
        {
            return Components.Find(c => c.ID == id);
        }

        public virtual void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            Name = XmlConfig.Text(node, "Name");
            UniqueName = XmlConfig.Text(node, "UniqueName");
            Simulated = XmlConfig.Text(node, "Simulated") == "true";
            if (Simulated) CreateSimulationDevice(node);
        }

        protected virtual void CreateSimulationDevice(XmlNode node) { }

        public bool InitFromHardware()
        {
            if (!InitDeviceFromHardware()) return false;
            InitComponentsFromHardware();
            return true;
        }

        protected virtual bool InitDeviceFromHardware()
        {
            return true;
        }

        protected virtual void InitComponentsFromHardware()
        {
            foreach (MTBCtrlComponent component in Components) component.InitFromHardware();
        }

        public virtual bool FinishInitialization()
        {
            bool ok = true;
            foreach (MTBCtrlComponent component in Components) ok &= component.FinishInitialization();
            return ok;
        }

        public virtual void Init()
        {
            foreach (MTBCtrlComponent component in Components) component.Init();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            foreach (MTBCtrlComponent component in Components) component.Dispose();
        }

        /// <summary>The kernel tells its clients of the change; this stand-in has no clients.</summary>
        public void UpdateComponentIsBusy(string componentId, BusyState state) { }

        public virtual string GetApplicationName() { return m_ApplicationName; }
        public virtual string GetApplicationVersion() { return m_ApplicationVersion.ToString(CultureInfo.InvariantCulture); }
        public virtual string GetApplicationDate() { return string.Empty; }
        public virtual string GetBIOSName() { return string.Empty; }
        public virtual string GetBIOSVersion() { return string.Empty; }
        public virtual string GetBIOSDate() { return string.Empty; }
        public virtual string GetCPUType(bool subBus) { return string.Empty; }
        public virtual string GetSerialNumber() { return m_SerialNumber; }
        public virtual string GetComponentInfoXML() { return string.Empty; }
        public virtual string GetSparePartExchangeHistoryXML() { return string.Empty; }
        public virtual string GetFirmwareUpdateHistoryXML() { return string.Empty; }
    }

    /// <summary>A device on the CAN bus, at the node address its configuration gives.</summary>
    public class MTBCtrlCanPortDevice : MTBCtrlDevice
    {
        protected short m_CanProcID;

        public MTBCtrlCanPortDevice(MTBCtrlRoot root) : base(root)
        {
            CanPort = new MTBCanPort(this);
        }

        public MTBCanPort CanPort { get; private set; }
        public MTBCanProcIDs CanProcIDs { get; } = new MTBCanProcIDs();
        public short CanNodeAddress { get; private set; }
        public short CanProcID { get { return m_CanProcID; } }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            CanNodeAddress = (short)XmlConfig.Int(node, "CanNodeAddress", 0);
        }

        /// <summary>
        /// Reads a text descriptor from the device's controller: the descriptor number, low byte
        /// first, then the index. The answer is NUL-ended text; with no answer it reads empty.
        /// The group and command numbers are this stand-in's own.
        /// </summary>
        protected object ReadDescriptorCmd(bool subBus, int descriptor, int index, Type type)
        {
            object answer;
            if (!CanPort.SendReadCan29Msg(CanNodeAddress, 0x10, 0x18, 0x02, 0x20, MTBTool.ConvertCan29Data((byte)descriptor, (byte)(descriptor >> 8), (byte)index), out answer, CanProcID, 500))
                return string.Empty;
            return MTBTool.ConvertCan29String((byte[])answer, 0);
        }
    }

    /// <summary>A component of a device: its ID, CAN id, position, target and settle state.</summary>
    public class MTBCtrlComponent : IMTBComponent, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MTBCtrlComponent));

        protected MTBCtrlDevice m_Device;
        protected string m_ID;
        protected int m_CanID;
        protected bool m_IsCan29;
        protected bool m_UseMonitoringThreads;
        protected Dictionary<string, MTBCmdSetModes> m_AvailableCmdSetModes = new Dictionary<string, MTBCmdSetModes>();
        protected int m_SyncTimeout = 1000;
        protected int m_IsBusy;
        protected EventWaitHandle m_SettledEvent = new ManualResetEvent(true);
        protected MTBMotorization m_Motorization = MTBMotorization.Motorized;
        protected MTBAccess m_Accessibility = MTBAccess.Readable | MTBAccess.Controllable;
        protected int m_Position;
        protected int m_TargetPosition = int.MinValue;

        public MTBCtrlComponent(MTBCtrlDevice device)
        {
            m_Device = device;
        }

        public string ID { get { return m_ID; } }
        protected int CanID { get { return m_CanID; } }
        protected MTBCtrlDevice Device { get { return m_Device; } }
        public bool ConfigurationHasChanged { get; set; }
        public virtual bool IsBusy { get { return m_IsBusy != 0; } }

        /// <summary>Ready and Free both mean that no move is running.</summary>
        protected BusyState IsBusyState
        {
            get { return m_IsBusy != 0 ? BusyState.Changing : BusyState.Free; }
            set { m_IsBusy = value == BusyState.Changing ? 1 : 0; }
        }

        /// <summary>This stand-in runs no monitoring threads.</summary>
        protected bool IsMonitoring { get { return false; } }

        /// <summary>Raised for each error the component reports.</summary>
        public event Action<MTBExceptionCode, string> MTBError;

        protected MTBCtrlDevice GetDevice()
        {
            return m_Device;
        }

        public virtual void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            m_ID = XmlConfig.Text(node, "ID");
            m_CanID = XmlConfig.Int(node, "CanId", 0);
            string motorization = XmlConfig.Text(node, "Motorization");
            if (motorization != null) Enum.TryParse(motorization, out m_Motorization);
        }

        public virtual bool InitFromHardware() { return true; }
        public virtual bool FinishInitialization() { return true; }
        public virtual void Init() { }
        public virtual bool StartMonitoring(string clientID) { return false; }
        public virtual bool StopMonitoring(string clientID) { return false; }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing) { }

        public virtual int ReadPosition()
        {
            return m_Position;
        }

        protected virtual void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message) { }

        internal void Receive(CanMessage m)
        {
            AnalyseMessage(m.MessageType, m.DestAddr, m.SourceAddr, m.CmdClass, m.CmdNr, m.CmdSubNr, m.PID, m.Data);
        }

        /// <summary>This stand-in simulates nothing.</summary>
        protected void InitSimulationComponent(XmlNode node, IMTBSimDevice simDevice) { }

        protected void OnMTBError(MTBExceptionCode code, string message)
        {
            Action<MTBExceptionCode, string> handler = MTBError;
            if (handler != null) handler(code, message);
        }

        protected void TraceConfigChanged(string reason, string expected, string found)
        {
            Log.WarnFormat("{0}: configuration changed: {1} {2} {3}", m_ID, reason, expected, found);
        }

        protected void UpdatePosition(int position)
        {
            m_Position = position;
        }

        protected void OnTargetPositionChanged(int position)
        {
            m_TargetPosition = position;
            m_IsBusy = 1;
            m_SettledEvent.Reset();
        }

        /// <summary>Records the position and that the move is over; whoever completes the move signals the settled event.</summary>
        protected void UpdateSettled(int position)
        {
            m_Position = position;
            m_IsBusy = 0;
        }

        /// <summary>Waits for the component to settle when the mode asks for it.</summary>
        protected bool DoSynchronous(MTBCmdSetModes mode, int timeout)
        {
            return (mode & MTBCmdSetModes.Synchronous) == 0 || m_SettledEvent.WaitOne(timeout);
        }
    }

    /// <summary>A component with numbered positions, MinPosition to MaxPosition.</summary>
    public class MTBCtrlChanger : MTBCtrlComponent
    {
        protected int m_MinPosition = 1;
        protected int m_MaxPosition = 1;

        public MTBCtrlChanger(MTBCtrlDevice device) : base(device) { }

        public int MinPosition { get { return m_MinPosition; } }
        public int MaxPosition { get { return m_MaxPosition; } }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_MinPosition = XmlConfig.Int(node, "MinPosition", m_MinPosition);
            m_MaxPosition = XmlConfig.Int(node, "MaxPosition", m_MaxPosition);
        }

        /// <summary>An absolute position outside the range is refused.</summary>
        public bool SetPosition(int position, MTBCmdSetModes mode)
        {
            if ((mode & MTBCmdSetModes.Relative) == 0 && (position < m_MinPosition || position > m_MaxPosition)) return false;
            return SetPositionCmd(position, mode, m_SyncTimeout);
        }

        /// <summary>The controls that drive a changer send the command themselves.</summary>
        protected virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            return true;
        }
    }

    public class MTBCtrlCan29Changer : MTBCtrlChanger
    {
        protected const int SOURCE_ADDRESS_SERVO = 0x10;

        public MTBCtrlCan29Changer(MTBCtrlDevice device) : base(device) { }
    }

    /// <summary>A lamp changer of the stand; with no stand it settles at once.</summary>
    public class MTBCtrlLampChanger : MTBCtrlChanger
    {
        public MTBCtrlLampChanger(MTBCtrlDevice device) : base(device) { }

        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            UpdateSettled(position);
            m_SettledEvent.Set();
            return true;
        }
    }

    public class MTBCtrlLampCan29Stands : MTBCtrlComponent
    {
        protected MTBLampType m_LampType;
        protected bool m_Has3200K;
        protected MTBOnOff m_3200K;

        public MTBCtrlLampCan29Stands(MTBCtrlDevice device) : base(device) { }

        public bool SetOnOff(MTBOnOff onOff, MTBCmdSetModes mode)
        {
            return SetOnOffCmd(onOff, mode, m_SyncTimeout);
        }

        protected virtual bool SetOnOffCmd(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            return true;
        }
    }

    /// <summary>
    /// A component with a continuous AD position (MinAD to MaxAD) and one linear scale per unit,
    /// configured as child elements &lt;Scale Unit="..." Min="..." Max="..."/&gt;.
    /// </summary>
    public class MTBCtrlServo : MTBCtrlComponent
    {
        protected MTBScaleList m_PositionScales = new MTBScaleList();
        protected bool m_HasRelativePositioning;
        protected int m_MinPositionADValue;
        protected int m_MaxPositionADValue;

        public MTBCtrlServo(MTBCtrlDevice device) : base(device) { }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_MinPositionADValue = XmlConfig.Int(node, "MinAD", 0);
            m_MaxPositionADValue = XmlConfig.Int(node, "MaxAD", 0);
            foreach (XmlNode scaleNode in node.SelectNodes("Scale"))
            {
                MTBScale scale = new MTBScale(XmlConfig.Text(scaleNode, "Unit"));
                scale.SetScale(m_MinPositionADValue, m_MaxPositionADValue, double.Parse(XmlConfig.Text(scaleNode, "Min"), CultureInfo.InvariantCulture), double.Parse(XmlConfig.Text(scaleNode, "Max"), CultureInfo.InvariantCulture), false);
                m_PositionScales.Add(scale.Unit, scale);
            }
        }

        public bool SetPosition(double position, string unit, MTBCmdSetModes mode)
        {
            return SetPositionCmd(GetPositionADValue(position, unit, mode), mode, m_SyncTimeout);
        }

        /// <summary>The controls that drive a servo send the command themselves; otherwise it settles at once.</summary>
        public virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            OnTargetPositionChanged(position);
            UpdateSettled(position);
            m_SettledEvent.Set();
            return true;
        }

        public virtual int GetPositionADValue(double position, string unit, MTBCmdSetModes mode)
        {
            return m_PositionScales[unit].GetADValue(position);
        }

        public virtual double GetPosition(string unit)
        {
            return m_PositionScales[unit].GetScaledValue(ReadPosition());
        }

        public virtual double GetTargetPosition(string unit)
        {
            return m_PositionScales[unit].GetScaledValue(m_TargetPosition);
        }

        public double GetMinPosition(string unit)
        {
            return m_PositionScales[unit].MinScaledValue;
        }

        public double GetMaxPosition(string unit)
        {
            return m_PositionScales[unit].MaxScaledValue;
        }

        public int GetPositionUnitCount()
        {
            return m_PositionScales.Count;
        }

        public string GetPositionUnit(int index)
        {
            return (string)m_PositionScales.GetKey(index);
        }

        public virtual Hashtable GetScaledPositions(int position)
        {
            Hashtable scales = new Hashtable();
            for (int i = 0; i < m_PositionScales.Count; i++)
                scales.Add(m_PositionScales.GetKey(i), m_PositionScales.GetByIndex(i).GetScaledValue(position));
            return scales;
        }

        public virtual bool ConvertPositionUnit(string inputUnit, double inputValue, string outputUnit, out double outputValue)
        {
            outputValue = m_PositionScales[outputUnit].GetScaledValue(m_PositionScales[inputUnit].GetADValue(inputValue));
            return true;
        }
    }

    /// <summary>Linear scale between an AD range and the range of one unit.</summary>
    public class MTBScale
    {
        public MTBScale(string unit)
        {
            Unit = unit;
        }

        public string Unit { get; private set; }
        public int MinADValue { get; private set; }
        public int MaxADValue { get; private set; }
        public double MinScaledValue { get; private set; }
        public double MaxScaledValue { get; private set; }

        /// <summary>The stand-in keeps every scale linear; it ignores the flag.</summary>
        public void SetScale(int minAD, int maxAD, double minValue, double maxValue, bool flag)
        {
            MinADValue = minAD;
            MaxADValue = maxAD;
            MinScaledValue = minValue;
            MaxScaledValue = maxValue;
        }

        public double GetScaledValue(int adValue)
        {
            return MinScaledValue + (adValue - MinADValue) * (MaxScaledValue - MinScaledValue) / (MaxADValue - MinADValue);
        }

        public int GetADValue(double scaledValue)
        {
            return (int)Math.Round(MinADValue + (scaledValue - MinScaledValue) * (MaxADValue - MinADValue) / (MaxScaledValue - MinScaledValue));
        }
    }

    /// <summary>The scales of a servo, sorted by unit.</summary>
    public class MTBScaleList : SortedList
    {
        public MTBScale this[string unit] { get { return (MTBScale)base[unit]; } }

        public new MTBScale GetByIndex(int index)
        {
            return (MTBScale)base.GetByIndex(index);
        }
    }

    /// <summary>Packs and unpacks the data of CAN29 messages: little-endian numbers, NUL-ended text.</summary>
    public static class MTBTool
    {
        public static byte[] ConvertCan29Data(params byte[] data)
        {
            return data;
        }

        public static byte[] ConvertCan29Data(byte b, ushort us)
        {
            return new byte[] { b, (byte)us, (byte)(us >> 8) };
        }

        public static ushort ConvertCan29UShort(byte[] data, int offset)
        {
            return (ushort)(data[offset] | data[offset + 1] << 8);
        }

        public static uint ConvertCan29ULong(byte[] data, int offset)
        {
            return (uint)(data[offset] | data[offset + 1] << 8 | data[offset + 2] << 16 | data[offset + 3] << 24);
        }

        public static string ConvertCan29String(byte[] data, int offset)
        {
            return ConvertCan29String(data, offset, data.Length - offset);
        }

        public static string ConvertCan29String(byte[] data, int offset, int length)
        {
            int end = Array.IndexOf(data, (byte)0, offset, length);
            return Encoding.ASCII.GetString(data, offset, (end < 0 ? offset + length : end) - offset);
        }
    }
}
