/*
 * Inserts one DischargeCompleteRecord row, passing the record's seven fields in column order so
 * DbHelper binds them to @p0 through @p6.
 */
using ControllerLib.DataAccess;
using ControllerModel;

namespace ControllerDAL
{
    public class WeighingRecord
    {
        public void AddDischargeCompleteRecord(DischargeCompleteRecordModel record)
        {
            DbHelper.ExecuteNonQuery("INSERT INTO DischargeCompleteRecord (WorkOrderNo, OrderBatchNum, Section, ScaleType, IsMiddleBucket, DischargeTotalTime, DischargeZeroReading) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                record.WorkOrderNo, record.OrderBatchNum, record.Section, record.ScaleType, record.IsMiddleBucket, record.DischargeTotalTime, record.DischargeZeroReading);
        }
    }
}
