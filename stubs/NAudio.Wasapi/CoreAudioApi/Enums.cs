// Stand-in for NAudio.Wasapi's CoreAudioApi enums DataFlow, DeviceState and AudioClientShareMode,
// with the values of Windows' EDataFlow, DEVICE_STATE_* and AUDCLNT_SHAREMODE.
using System;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture,
        All
    }

    [Flags]
    public enum DeviceState
    {
        Active = 0x1,
        Disabled = 0x2,
        NotPresent = 0x4,
        Unplugged = 0x8,
        All = 0xF
    }

    public enum AudioClientShareMode
    {
        Shared,
        Exclusive
    }
}
