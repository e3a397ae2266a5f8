using Nefarius.Drivers.HidHide;
using Nefarius.Utilities.DeviceManagement.PnP;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace EasyAim.ControllerEmulator;

/// <summary>
/// Hides the physical Xbox pads from games through HidHide, so that they see only the virtual
/// DualShock 4. This program stays on HidHide's allow list and keeps reading the pads.
/// </summary>
public static class HidHideManager
{
    private static readonly List<string> _hiddenInstanceIds = new();
    private static bool _cloaking;

    /// <summary>Block every connected Xbox pad, allow this program, and turn cloaking on.</summary>
    public static void HideXboxControllers()
    {
        var service = new HidHideControlService();
        if (!service.IsInstalled) throw new InvalidOperationException("HidHide is not installed.");

        for (int instance = 0; Devcon.FindByInterfaceGuid(DeviceInterfaceIds.XUsbDevice, out _, out var instanceId, instance); instance++)
        {
            service.AddBlockedInstanceId(instanceId);
            lock (_hiddenInstanceIds) _hiddenInstanceIds.Add(instanceId);
        }

        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (exePath != null) service.AddApplicationPath(exePath);
        service.IsActive = true;
        lock (_hiddenInstanceIds) _cloaking = true;
    }

    /// <summary>Unblock what HideXboxControllers blocked and turn cloaking off.</summary>
    public static void UnhideAll()
    {
        lock (_hiddenInstanceIds)
        {
            if (!_cloaking) return;
            var service = new HidHideControlService();
            foreach (var id in _hiddenInstanceIds) service.RemoveBlockedInstanceId(id);
            _hiddenInstanceIds.Clear();
            service.IsActive = false;
            _cloaking = false;
        }
    }
}
