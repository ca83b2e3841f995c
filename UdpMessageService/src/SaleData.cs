/*
 * Groups the products of one sale with a canceled flag and a processed time; Products starts empty
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace UdpMessageService
{
    public class SaleData
    {
        public bool Canceled { get; set; }
        public List<ProductData> Products { get; set; }
        public DateTime Processed { get; set; }

        public SaleData()
        {
            Products = new List<ProductData>();
        }
    }
}
