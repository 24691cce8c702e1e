/*
 * Byte-sized identifier of the pin pad reader model; one value exists.
 */
namespace DorviRia.Engine.Enums
{
    public enum ReaderType : byte
    {
        SunyardPinPad = 0x00
    }
}
