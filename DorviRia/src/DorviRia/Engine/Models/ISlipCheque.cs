/*
 * Receipt data for a card transaction: merchant and operator details, terminal, card and
 * cardholder, amount and commission, approval and RRN codes, application identifiers and the
 * cardholder verification method.
 */
using DorviRia.Engine.Enums;


namespace DorviRia.Engine.Models
{
    public interface ISlipCheque
    {
        string ActionName { get; set; }
        string ClientName { get; set; }
        string Address { get; set; }
        string OperatorName { get; set; }
        /// <summary>
        /// The date is a plain string, so no date type or format is enforced.
        /// </summary>
        string Date { get; set; }
        string Terminal { get; set; }
        string Id { get; set; }
        string Card { get; set; }
        CardType CardType { get; set; }
        string Cardholder { get; set; }
        float Amount { get; set; }
        float Commission { get; set; }
        string Description { get; set; }
        string ApprovalNumber { get; set; }
        string RRN { get; set; }
        string Aid { get; set; }
        string ApplicationName { get; set; }
        string AppVersion { get; set; }
        AuthType AuthType { get; set; }
    }
}
