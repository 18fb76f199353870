/*
 * A slim order-line response shape holding identity and audit fields, product identity, price and
 * type/group labels, the two weighing readings with their times, and the amount and VAT fields.
 * Its copy constructor duplicates another instance field by field. Every property is a value type,
 * a nullable value type or a string, so the copy shares no mutable state with its source. A null
 * source gives an all-default instance.
 */
using System;

namespace PelraRio.APIModels.Response
{
    public class OrderLineSlimView
    {
        public OrderLineSlimView()
        {
        }
        public OrderLineSlimView(OrderLineSlimView olView)
        {
            if (olView == null) return;

            // OrderLine
            Id = olView.Id;
            RecordCreated = olView.RecordCreated;
            RecordEdited = olView.RecordEdited;
            RecordDeleted = olView.RecordDeleted;
            ProductId = olView.ProductId;
            ProductName = olView.ProductName;
            ProductUnitPrice = olView.ProductUnitPrice;
            ProductTypeId = olView.ProductTypeId;
            ProductType = olView.ProductType;
            ProductGroupId = olView.ProductGroupId;
            ProductGroup = olView.ProductGroup;
            S1Weight = olView.S1Weight;
            S1DateTime = olView.S1DateTime;
            S2Weight = olView.S2Weight;
            S2DateTime = olView.S2DateTime;
            M3stk = olView.M3stk;
            AdjustmentWeight = olView.AdjustmentWeight;
            BaseAmount = olView.BaseAmount;
            Vatpercent = olView.Vatpercent;
            // NetWeight is copied as stored; it is not derived here from S1Weight, S2Weight or
            // AdjustmentWeight.
            NetWeight = olView.NetWeight;
        }

        //Record
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }

        public int? ProductId { get; set; }
        public string ProductName { get; set; }
        public decimal? ProductUnitPrice { get; set; }
        public int? ProductTypeId { get; set; }
        public string ProductType { get; set; }
        public int? ProductGroupId { get; set; }
        public string ProductGroup { get; set; }

        /// <summary>
        /// Each S1/S2 weight has a matching S1DateTime/S2DateTime; all four are nullable, so a line
        /// can carry one reading, both or none.
        /// </summary>
        public decimal? S1Weight { get; set; }

        public DateTime? S1DateTime { get; set; }

        public decimal? S2Weight { get; set; }

        public DateTime? S2DateTime { get; set; }

        public decimal? M3stk { get; set; }

        public decimal? AdjustmentWeight { get; set; }

        public decimal? BaseAmount { get; set; }

        public decimal? Vatpercent { get; set; }


        public decimal? NetWeight { get; set; }
    }
}
