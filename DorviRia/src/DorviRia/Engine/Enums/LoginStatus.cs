/*
 * Login results returned by Login and LoginWithToken and raised through LoginResultReceived.
 */
namespace DorviRia.Engine.Enums
{
    public enum LoginStatus
    {
        Success = 0,
        Error = 1,
        WrongData = 2,
        TokenNotFound = 3
    }
}
