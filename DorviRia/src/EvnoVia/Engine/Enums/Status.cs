/*
 * Two-valued outcome, returned by DoReversal and raised through ReversalResultReceived.
 */
namespace EvnoVia.Engine.Enums
{
    public enum Status
    {
        Success,

        Error
    }
}
