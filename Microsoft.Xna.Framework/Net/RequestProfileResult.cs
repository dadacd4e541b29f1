/*
 * Profile request outcomes, numbered from 0 in declared order: unknown gamer, email states,
 * missing profile fields and other failure.
 */
namespace Microsoft.Xna.Framework.Net
{
    public enum RequestProfileResult
    {
        UnkownGamer = 0,
        NoEmailAddress,
        EmailSent,
        Success,
        ProfileNameRequried,
        ProfileEmailRequired,
        OtherFailure
    }
}
