/*
 * Verification method recorded on a slip cheque: signature or offline PIN.
 */
namespace DorviRia.Engine.Enums
{
    public enum AuthType
    {
        Sign = 0x00,
        OfflinePin = 0x01
    }
}
