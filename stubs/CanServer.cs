// Stand-in for the CAN server (CZCANSRVLib) and the kernel's CAN access (ZENLELIO.MTB.CanApi).
// There is no bus: a port keeps what is sent and takes its answers from a handler that whoever
// plays the stand's controllers sets (the example, a test).
using System;
using System.Collections.Generic;
using System.Threading;
using CZCANSRVLib;

namespace CZCANSRVLib
{
    public enum CZCom_MessageType { type_Request, CZComMcan_COMMAND, CZComMcan_ANSWER, CZCom_MT_8COMMAND }
}

namespace ZENLELIO.MTB.CanApi
{
    public delegate void ProcessIDTimeoutFunc();

    /// <summary>One message on the bus, sent or received.</summary>
    public class CanMessage
    {
        public CZCom_MessageType MessageType;
        public short CanNode, DestAddr, SourceAddr, CmdClass, CmdNr, CmdSubNr, PID;
        public object Data;
    }

    public class MTBCanPort
    {
        private readonly MTBCtrlDevice m_Device;

        public MTBCanPort(MTBCtrlDevice device)
        {
            m_Device = device;
        }

        /// <summary>Every message sent, in order.</summary>
        public List<CanMessage> Sent { get; } = new List<CanMessage>();

        /// <summary>
        /// Plays the bus's other end: for a read it returns the answer's data (null: no answer);
        /// for a command it may return a CanMessage, which is then received.
        /// </summary>
        public Func<CanMessage, object> Handler { get; set; }

        public bool SendMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short pid, object data, object reserved = null)
        {
            CanMessage answer = Send(new CanMessage { MessageType = msgType, DestAddr = destAddr, SourceAddr = sourceAddr, CmdClass = cmdClass, CmdNr = cmdNr, CmdSubNr = cmdSubNr, PID = pid, Data = data }) as CanMessage;
            if (answer != null) Receive(answer);
            return true;
        }

        public bool SendReadCan29Msg(short canNode, short destAddr, short sourceAddr, short cmdClass, short cmdNr, object data, out object result, short procId, int timeout)
        {
            result = Send(new CanMessage { CanNode = canNode, DestAddr = destAddr, SourceAddr = sourceAddr, CmdClass = cmdClass, CmdNr = cmdNr, PID = procId, Data = data });
            return result != null;
        }

        /// <summary>Hands an incoming message to each component of the device.</summary>
        public void Receive(CanMessage message)
        {
            foreach (MTBCtrlComponent component in m_Device.Components.ToArray())
                component.Receive(message);
        }

        private object Send(CanMessage message)
        {
            lock (Sent) Sent.Add(message);
            return Handler == null ? null : Handler(message);
        }
    }

    /// <summary>Process ids that pair a command with its answer.</summary>
    public class MTBCanProcIDs
    {
        private readonly Dictionary<short, KeyValuePair<object, Timer>> m_Ids = new Dictionary<short, KeyValuePair<object, Timer>>();
        private short m_Last;

        /// <summary>Hands out a free id; onTimeout runs when it is not released within timeout ms.</summary>
        public short RequestID(int timeout, ProcessIDTimeoutFunc onTimeout, string componentId, object tag)
        {
            lock (m_Ids)
            {
                do m_Last = (short)(m_Last == short.MaxValue ? 1 : m_Last + 1); while (m_Ids.ContainsKey(m_Last));
                short pid = m_Last;
                Timer timer = new Timer(state => { if (Remove(pid)) onTimeout(); }, null, timeout, Timeout.Infinite);
                m_Ids.Add(pid, new KeyValuePair<object, Timer>(tag, timer));
                return pid;
            }
        }

        public void ReleaseID(short pid)
        {
            Remove(pid);
        }

        public object GetTag(short pid)
        {
            lock (m_Ids)
                return m_Ids.TryGetValue(pid, out KeyValuePair<object, Timer> entry) ? entry.Key : null;
        }

        private bool Remove(short pid)
        {
            lock (m_Ids)
            {
                if (!m_Ids.TryGetValue(pid, out KeyValuePair<object, Timer> entry)) return false;
                entry.Value.Dispose();
                return m_Ids.Remove(pid);
            }
        }
    }
}
