/*
 * Work order states; the judges act only on InProduction orders.
 */
namespace ControllerLib.Business.Enum
{
    public enum WorkOrderProductionEnum { WaitingProduction, InProduction }
}
