// Stand-in for NetRsDevice, the controller's link to the mixer's PLC (a device, not rebuilt here).
// Values is the PLC's memory; Write is a command from the controller; Listen reads the PLC's signals, one "name value" a line.
using System;
using System.Collections.Generic;
using System.IO;

namespace NetRsDevice
{
    public class RsDevice
    {
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public event Action<string, object> OnDataChange;

        public void Write(string name, object value)
        {
            Values[name] = value;
            Console.WriteLine(name + " = " + value);
        }

        public void Listen(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split(' ', 2);
                if (parts.Length < 2)
                    continue;
                Values[parts[0]] = parts[1].Trim();
                OnDataChange?.Invoke(parts[0], Values[parts[0]]);
            }
        }
    }
}
