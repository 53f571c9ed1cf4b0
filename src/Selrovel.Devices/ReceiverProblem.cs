namespace Selrovel.Devices;

/// <summary>What kind of problem a receiver had, so the person at the screen can be told what to do about it.</summary>
public enum ReceiverProblem
{
    /// <summary>Nothing more is known than the message says.</summary>
    Other,

    /// <summary>The device's library or program is not installed.</summary>
    LibraryMissing,

    /// <summary>The device asked for is not plugged in.</summary>
    NotFound,

    /// <summary>Another program holds the device.</summary>
    InUse,

    /// <summary>The device went away while it was being used.</summary>
    Unplugged,

    /// <summary>The vendor's service the device is reached through is not running.</summary>
    ServiceNotRunning,

    /// <summary>The device was opened but would not start streaming.</summary>
    StartRefused,

    /// <summary>The device could not be taken beside another one of its kind already held.</summary>
    BesideAnother,

    /// <summary>The port chosen for the device's server is used by another program.</summary>
    PortTaken,

    /// <summary>The device's program is there but the system cannot start it.</summary>
    CannotStart,

    /// <summary>There is nothing on this computer to reach such a device through.</summary>
    NoDevice,

    /// <summary>The device needs setting up (a driver, a library folder) before it can be used.</summary>
    NeedsSetup,
}
