/*
 * Covers two validation failures: an email already in use and an invalid name.
 */
namespace rallavio
{
    public enum ValidationError
    {
        EmailInUse,
        InvalidName,
    }
}
