using System;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.CanApi;

namespace ZENLELIO.MTB.MicControl.Tests
{
    /// <summary>Does the kernel's part: creates controls by class name from configuration nodes.</summary>
    public static class TestKernel
    {
        public static XmlElement Node(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document.DocumentElement;
        }

        public static T Device<T>(MTBCtrlRoot root, string xml) where T : MTBCtrlDevice
        {
            T device = (T)Activator.CreateInstance(typeof(T), root);
            device.InitFromXML(Node(xml), null);
            root.AddDevice(device);
            return device;
        }

        /// <summary>Creates the component named by the node's Class attribute, as the kernel does.</summary>
        public static T Component<T>(MTBCtrlDevice device, string xml)
        {
            XmlElement node = Node(xml);
            Type type = typeof(MTBRTCtrlDeviceLSM).Assembly.GetType("ZENLELIO.MTB.MicControl." + node.GetAttribute("Class"), true);
            MTBCtrlComponent component = (MTBCtrlComponent)Activator.CreateInstance(type, device);
            component.InitFromXML(node, null);
            device.AddComponent(component);
            return (T)(object)component;
        }

        /// <summary>Plays a servo controller: every 0x51 move command is answered as done.</summary>
        public static object AnswerServoMoves(MTBCtrlCanPortDevice device, CanMessage message)
        {
            if (message.CmdNr != 0x51) return null;
            return new CanMessage { MessageType = CZCom_MessageType.CZCom_MT_8COMMAND, SourceAddr = device.CanNodeAddress, CmdClass = 9, CmdNr = 0x51, CmdSubNr = message.CmdSubNr, PID = message.PID, Data = message.Data };
        }
    }
}
