/*
 * One scale's part of a work order: its batch counter, whether metering has ended, and its
 * sections in measuring order.
 */
using System.Collections.Generic;
using ControllerLib.Business.Enum;

namespace ControllerLib.Business.Model
{
    public class ScaleFormulaModel
    {
        public ScaleTypeEnum ScaleType { get; set; }
        public int Batch { get; set; }
        public int CurrentBatch { get; set; }
        public bool MeteringEnd { get; set; }
        public List<SectionFormulaModel> SectionFormulaModels { get; set; }
    }
}
