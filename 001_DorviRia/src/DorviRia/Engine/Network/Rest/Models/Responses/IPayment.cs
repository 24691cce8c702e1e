using System;
using System.Runtime.InteropServices;

namespace DorviRia.Engine.Network.Rest.Models.Responses
{
    /// <summary>
    /// The Guid fixes the COM identity; changing members or their order breaks existing COM
    /// clients.
    /// </summary>
    [Guid("144C182A-04FA-1017-128F-FD858B95C980")]
    public interface IPayment
    {
        string Id { get; set; }
        /// <summary>
        /// Amount is a float, so sums and comparisons can carry rounding error.
        /// </summary>
        float Amount { get; set; }
        DateTime Date { get; set; }
        string ApprovelNumber { get; set; }
        bool isReversaled { get; set; }
        string Pan { get; set; }
        string AdditionalFields { get; set; }
        bool CanBeReversaled { get; set; }
    }
}
