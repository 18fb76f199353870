/*
 * Holds one unit of measure: a name, a symbol, a required factor, an optional base factor and base
 * index, and a category number. It also holds the order lines, products and storages that use the
 * unit.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class Units
    {
        /// <summary>
        /// The constructor sets no collections, so OrderLines, Products and Storages stay null
        /// until they are assigned.
        /// </summary>
        public Units()
        {
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public string Name { get; set; }
        public string Symbol { get; set; }
        public decimal Factor { get; set; }
        public decimal? BaseFactor { get; set; }
        public int? BaseIndex { get; set; }
        public string Remarks { get; set; }
        public int? Category { get; set; }

        public ICollection<OrderLines> OrderLines { get; set; }
        public ICollection<Products> Products { get; set; }
        public ICollection<Storages> Storages { get; set; }
    }
}
