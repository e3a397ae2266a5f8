// Stand-in for the members HidHideManager calls of Nefarius.Drivers.HidHide and
// Nefarius.Utilities.DeviceManagement (HidHide and PnP enumeration are Windows drivers and APIs).
// The block list, allow list and cloak flag live in memory for the process; enumeration of the
// XUSB interface reports the SharpDX.XInput stand-in's pad while it is connected.
using System;
using System.Collections.Generic;
using SharpDX.XInput;

namespace Nefarius.Drivers.HidHide
{
    public class HidHideControlService
    {
        private static readonly List<string> Blocked = new List<string>();
        private static readonly List<string> Allowed = new List<string>();
        private static bool _active;

        public bool IsInstalled => true;

        public bool IsActive
        {
            get { lock (Blocked) return _active; }
            set { lock (Blocked) _active = value; }
        }

        public IReadOnlyList<string> BlockedInstanceIds { get { lock (Blocked) return Blocked.ToArray(); } }

        public IReadOnlyList<string> ApplicationPaths { get { lock (Blocked) return Allowed.ToArray(); } }

        public void AddBlockedInstanceId(string instanceId) { lock (Blocked) if (!Blocked.Contains(instanceId)) Blocked.Add(instanceId); }

        public void RemoveBlockedInstanceId(string instanceId) { lock (Blocked) Blocked.Remove(instanceId); }

        public void AddApplicationPath(string path) { lock (Blocked) if (!Allowed.Contains(path)) Allowed.Add(path); }
    }
}

namespace Nefarius.Utilities.DeviceManagement.PnP
{
    public static class DeviceInterfaceIds
    {
        /// <summary>GUID_DEVINTERFACE_XUSB, the interface every XInput pad exposes.</summary>
        public static Guid XUsbDevice { get; } = new Guid("EC87F1E3-C13B-4100-B5F7-8B84D54260CB");
    }

    public static class Devcon
    {
        /// <summary>Finds the instance-th present device exposing the interface.</summary>
        public static bool FindByInterfaceGuid(Guid target, out string path, out string instanceId, int instance = 0)
        {
            path = instanceId = string.Empty;
            if (target != DeviceInterfaceIds.XUsbDevice || instance != 0 || !new Controller(UserIndex.One).IsConnected) return false;
            instanceId = @"USB\VID_045E&PID_028E\STUBPAD0";
            path = @"\\?\usb#vid_045e&pid_028e#stubpad0#{" + target + "}";
            return true;
        }
    }
}
