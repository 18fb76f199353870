/*
 * Assigns a Units record's name, symbol, remarks, category and factors to a response; a null unit
 * leaves defaults. StorageView also creates instances carrying only Id.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class UnitView
    {
        public UnitView()
        {
        }
        public UnitView(Units unit)
        {
            if (unit is null)
            {
                return;
            }
            this.Id = unit.Id;
            this.Name = unit.Name;
            this.Symbol = unit.Symbol;
            this.Remarks = unit.Remarks;
            this.Category = unit.Category;
            this.Factor = unit.Factor;
            this.BaseFactor = unit.BaseFactor;
            this.BaseIndex = unit.BaseIndex;
        }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string? Remarks { get; set; }
        public int? Category { get; set; }
        /// <summary>
        /// Factor is non-nullable while BaseFactor and BaseIndex may be null; values pass through
        /// without any calculation.
        /// </summary>
        public decimal Factor { get; set; }
        public decimal? BaseFactor { get; set; }
        public int? BaseIndex { get; set; }
    }
}
