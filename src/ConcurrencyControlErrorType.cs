/*
 * The two reasons a write under concurrency control can be refused.
 */
namespace QuareFen.LocalStorage
{
    public enum ConcurrencyControlErrorType
    {
        KeyAlreadyExists,
        KeyHasBeenModifiedOrDoesNotExist
    }
}
