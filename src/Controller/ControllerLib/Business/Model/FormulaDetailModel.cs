/*
 * One material line of a section; ScaleEx writes SetValue to the PLC signal
 * <ScaleType>.SetValue<Sequence>.
 */
namespace ControllerLib.Business.Model
{
    public class FormulaDetailModel
    {
        public int Sequence { get; set; }
        public int CurrentBatch { get; set; }
        public int ScaleNo { get; set; }
        public int Section { get; set; }
        public string WorkOrderNo { get; set; }
        public string MaterialNo { get; set; }
        public string MaterialName { get; set; }
        public decimal SetValue { get; set; }
    }
}
