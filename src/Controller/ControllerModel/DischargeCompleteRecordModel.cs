/*
 * Row shape for DischargeCompleteRecord; ScaleType and IsMiddleBucket are stored as integers, and
 * the times and readings as decimals.
 */
namespace ControllerModel
{
    public class DischargeCompleteRecordModel
    {
        public string WorkOrderNo { get; set; }
        public int OrderBatchNum { get; set; }
        public int Section { get; set; }
        public int ScaleType { get; set; }
        public int IsMiddleBucket { get; set; }
        public decimal DischargeTotalTime { get; set; }
        public decimal DischargeZeroReading { get; set; }
    }
}
