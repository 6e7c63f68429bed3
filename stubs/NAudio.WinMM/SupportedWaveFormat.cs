// Stand-in for NAudio.WinMM's SupportedWaveFormat: the WAVE_FORMAT_* flags of a waveOut device's
// capabilities (rate in kHz, mono/stereo, 8/16 bits), with Windows' values.
using System;

namespace NAudio.Wave
{
    [Flags]
    public enum SupportedWaveFormat
    {
        WAVE_FORMAT_1M08 = 0x00000001,
        WAVE_FORMAT_1S08 = 0x00000002,
        WAVE_FORMAT_1M16 = 0x00000004,
        WAVE_FORMAT_1S16 = 0x00000008,
        WAVE_FORMAT_2M08 = 0x00000010,
        WAVE_FORMAT_2S08 = 0x00000020,
        WAVE_FORMAT_2M16 = 0x00000040,
        WAVE_FORMAT_2S16 = 0x00000080,
        WAVE_FORMAT_4M08 = 0x00000100,
        WAVE_FORMAT_4S08 = 0x00000200,
        WAVE_FORMAT_4M16 = 0x00000400,
        WAVE_FORMAT_4S16 = 0x00000800,
        WAVE_FORMAT_48M08 = 0x00001000,
        WAVE_FORMAT_48S08 = 0x00002000,
        WAVE_FORMAT_48M16 = 0x00004000,
        WAVE_FORMAT_48S16 = 0x00008000,
        WAVE_FORMAT_96M08 = 0x00010000,
        WAVE_FORMAT_96S08 = 0x00020000,
        WAVE_FORMAT_96M16 = 0x00040000,
        WAVE_FORMAT_96S16 = 0x00080000,
    }
}
