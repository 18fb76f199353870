using PelraRio.Common.BOExtensions.WeighingSystem;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    /// <summary>
    /// A department's card processing fee for a charge amount, with the fee settings it was
    /// worked out from.
    /// </summary>
    public class ProcessingFeeView
    {
        public ProcessingFeeSettings Settings { get; set; }
        public decimal ProcessingFee { get; set; }
        public decimal? ChargeAmount { get; set; }
        public decimal? EstimatedTotal { get; set; }
    }
}
