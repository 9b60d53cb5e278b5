/*
 * Tracks which section of which order and batch a scale is working on.
 */
using ControllerLib.Business.Enum;

namespace ControllerLib.Business.Process
{
    public class SectionProcess
    {
        public string WorkOrderNo { get; set; }
        public int Section { get; set; }
        public int CurrentBatch { get; set; }
        public SectionProductionEnum SectionProductionEnum { get; set; }

        /// <summary>
        /// Resets every field to the values a new instance has; it releases nothing.
        /// </summary>
        public void Dispose()
        {
            WorkOrderNo = null;
            Section = 0;
            CurrentBatch = 0;
            SectionProductionEnum = SectionProductionEnum.WaitingMeasuring;
        }
    }
}
