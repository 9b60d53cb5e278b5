/*
 * Machine configuration read from XML; each entry in Scales becomes one ScaleEx.
 */
using System.Collections.Generic;
using ControllerLib.Business.Scales;

namespace ControllerLib.Business.Model
{
    public class MachineAttribute
    {
        public List<string> Lines { get; set; }
        public bool IsContinuousBatch { get; set; }
        public List<ScaleAttribute> Scales { get; set; }
    }
}
