// Stand-in for NAudio.Wasapi's MMDeviceEnumerator, MMDeviceCollection and MMDevice: one active
// render endpoint.
using System.Collections;
using System.Collections.Generic;

namespace NAudio.CoreAudioApi
{
    public class MMDeviceEnumerator
    {
        private static readonly MMDevice Device =
            new MMDevice("{0.0.0.00000000}.{5a7e0f1c-0000-4000-8000-000000000002}", "Stand-in WASAPI device");

        /// <summary>The stand-in endpoint when the flow includes Render and the mask includes Active.</summary>
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        {
            var devices = new List<MMDevice>();
            // Gives at most this one fixed endpoint, unlike NAudio, which lists the system's
            // devices.
            if (dataFlow != DataFlow.Capture && (dwStateMask & DeviceState.Active) != 0)
            {
                devices.Add(Device);
            }
            return new MMDeviceCollection(devices);
        }
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> devices;

        internal MMDeviceCollection(List<MMDevice> devices)
        {
            this.devices = devices;
        }

        public int Count => devices.Count;

        public MMDevice this[int index] => devices[index];

        public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDevice
    {
        internal MMDevice(string id, string friendlyName)
        {
            ID = id;
            FriendlyName = friendlyName;
            AudioClient = new AudioClient();
        }

        public string ID { get; }

        public string FriendlyName { get; }

        public AudioClient AudioClient { get; }

        public override string ToString() => FriendlyName;
    }
}
