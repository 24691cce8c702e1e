namespace DorviRia.Engine.Models
{
    /// <summary>
    /// Holds the bounds only and enforces nothing itself.
    /// </summary>
    public class PaymentLimits
    {      
        public decimal MinAmount { get; set; }
        public decimal MaxAmount { get; set; }
    }
}
