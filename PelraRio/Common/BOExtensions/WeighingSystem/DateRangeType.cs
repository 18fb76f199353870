/*
 * Names the date-range modes; Default is 0, and no member uses 1.
 */
namespace PelraRio.Common.BOExtensions.WeighingSystem
{
    public enum DateRangeType
    {
        Default,
        DefaultWithHold = 2,
        RecordCreated = 3,
        DeliveryStatusUTC = 4
    }
}
