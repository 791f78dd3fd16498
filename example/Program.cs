// Does the kernel's part for the controls of config.xml: creates each device and component by
// its class name, initialises them in the kernel's order, prints what each holds and disposes
// them. The CAN handler plays the stand's controllers as far as the initialisation needs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.CanApi;
using ZENLELIO.MTB.MicControl;

Directory.SetCurrentDirectory(AppContext.BaseDirectory);
XmlDocument config = new XmlDocument();
config.Load("config.xml");

MTBCtrlRoot root = new MTBCtrlRoot();
List<MTBCtrlDevice> devices = new List<MTBCtrlDevice>();
foreach (XmlElement deviceNode in config.DocumentElement.SelectNodes("Device"))
{
    MTBCtrlDevice device = (MTBCtrlDevice)Create(deviceNode, root);
    device.InitFromXML(deviceNode, null);
    root.AddDevice(device);
    devices.Add(device);
    foreach (XmlElement node in deviceNode.SelectNodes("Component"))
    {
        MTBCtrlComponent component = (MTBCtrlComponent)Create(node, device);
        component.InitFromXML(node, null);
        device.AddComponent(component);
    }
    MTBCtrlCanPortDevice canDevice = device as MTBCtrlCanPortDevice;
    if (canDevice != null) canDevice.CanPort.Handler = message => PlayStand(canDevice, message);
}

devices.ForEach(d => d.InitFromHardware());
devices.ForEach(d => d.FinishInitialization());
devices.ForEach(d => d.Init());

foreach (MTBCtrlDevice device in devices)
{
    Console.WriteLine("{0} ({1})", device.UniqueName, device.GetType().Name);
    for (int i = 0; i < device.GetComponentCount(); i++)
    {
        MTBCtrlComponent component = (MTBCtrlComponent)device.GetComponent(i);
        string line = string.Format("  {0,-17} {1,-38} position {2}", component.ID, component.GetType().Name, component.ReadPosition());
        MTBCtrlServo servo = component as MTBCtrlServo;
        if (servo != null)
            line += string.Concat(Enumerable.Range(0, servo.GetPositionUnitCount()).Select(u => string.Format(" = {0:0.##} {1}", servo.GetPosition(servo.GetPositionUnit(u)), servo.GetPositionUnit(u))));
        IMTBCalibration calibration = component as IMTBCalibration;
        if (calibration != null)
            line += ", calibrated: " + calibration.IsCalibrated();
        Console.WriteLine(line);
    }
}

devices.ForEach(d => d.Dispose());

static object Create(XmlElement node, object owner)
{
    Type type = typeof(MTBRTCtrlDeviceLSM).Assembly.GetType("ZENLELIO.MTB.MicControl." + node.GetAttribute("Class"), true);
    return Activator.CreateInstance(type, owner);
}

// Servo moves (0x51) and relay switches (0x53) are reported done at once; a read is answered
// with the component's CAN id followed by 1 (status or position).
static object PlayStand(MTBCtrlCanPortDevice device, CanMessage message)
{
    byte[] data = (byte[])message.Data;
    if (message.CmdNr == 0x51 || message.CmdNr == 0x53)
        return new CanMessage
        {
            MessageType = message.CmdNr == 0x51 ? CZCom_MessageType.CZCom_MT_8COMMAND : CZCom_MessageType.CZComMcan_ANSWER,
            SourceAddr = device.CanNodeAddress, CmdClass = 9, CmdNr = message.CmdNr, CmdSubNr = message.CmdSubNr, PID = message.PID, Data = data,
        };
    return new byte[] { data[0], 1, 0 };
}
