namespace PelraRio.Common.Enums.Pricing
{
    /// <summary>
    /// How a unit price turns into an order line price, stored as an int in OrderLines.CalcFormula
    /// (a product's CalcFormulaId, default 0).
    /// </summary>
    public enum PriceEvaluationCalculationFormula
    {
        Net,
        NetM3,
        NetM3_M3_Discount,
        M3,
        M3_M3_Discount,
        M3Adjusted,
        M3Adjusted_F,
        FlatRate,
        FlatRate_F_Discount,
        PercentageSurcharge,
        PercentageSurcharge_P_Discount
    }
}
