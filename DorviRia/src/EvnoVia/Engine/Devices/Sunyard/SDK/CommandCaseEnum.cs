/*
 * Declares four internal values, CASE_1 through CASE_4, numbered zero to three.
 */
namespace EvnoVia.Engine.Devices.Sunyard.SDK
{
    enum CommandCaseEnum
    {
        CASE_1,
        CASE_2,
        CASE_3,
        CASE_4
    }
}
