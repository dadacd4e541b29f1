/*
 * Profile parse outcomes: newer-version failure, corruption failure or success, numbered 0 to 2.
 */
namespace SquareHeroes.Profile
{
    public enum ParseProfileResult
    {
        FailedProfileForNewerVersion,
        FailedCorrupted,
        Success
    }
}
