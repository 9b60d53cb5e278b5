// Stand-in for the OPC UA client Opc.Ua.Reference.Client, the controller's second link to the mixer's PLC (a device, not rebuilt here).
// A Device reads the same memory as the NetRsDevice stand-in; a Group reads its items from it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Opc.Ua.Reference.Client
{
    public class Device
    {
        public IDictionary<string, object> Values;

        public Device(IDictionary<string, object> values)
        {
            Values = values;
        }

        public class Item
        {
            public string Name { get; set; }
            public int ClientHandle { get; set; }
            public object Value { get; set; }
            public int Byte { get; set; }
            public int DecimalDigit { get; set; }
            public bool ResultID { get; set; }
        }
    }

    public class Group
    {
        private Device device;
        public List<Device.Item> Items = new List<Device.Item>();
        public event Action<Device.Item[], object> AsyncReadComplete;

        public Group(Device device)
        {
            this.device = device;
        }

        public void AsyncRead(object requestHandle)
        {
            Device.Item[] itemValues = Items.Select(t => new Device.Item() { Name = t.Name, ClientHandle = t.ClientHandle, Byte = t.Byte, DecimalDigit = t.DecimalDigit,
                ResultID = device.Values.TryGetValue(t.Name, out object value), Value = value }).ToArray();
            AsyncReadComplete?.Invoke(itemValues, requestHandle);
        }
    }
}
