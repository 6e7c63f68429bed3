// Stand-in for NAudio.WinMM's SupportedWaveFormat: the WAVE_FORMAT_* flag of a waveOut device's
// capabilities that AudioPlayer names (96 kHz, stereo, 16 bits), with Windows' value.
using System;

namespace NAudio.Wave
{
    [Flags]
    public enum SupportedWaveFormat
    {
        WAVE_FORMAT_96S16 = 0x00080000,
    }
}
