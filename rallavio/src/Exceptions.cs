/*
 * Holds the wrapper for service call results and the exception types for specific server outcomes.
 * APIResponse<T> carries the payload beside status flags; Answered and NotFound are nullable, so
 * they also have an unset state. Each exception only passes an optional message on to Exception,
 * and UnauthorizedException adds a Password_reset flag that callers can read.
 */
namespace rallavio
{
    public class APIResponse<T>
    {
        public T Response { get; set; }
        public bool Stale { get; set; }
        public bool? Answered { get; set; }
        public bool? NotFound { get; set; }
        public bool Success { get; set; }
        public bool Forbidden { get; set; }
        public bool Conflict { get; set; }
    }

    public class UnauthorizedException : Exception
    {
        public bool Password_reset { get; set; }
        public UnauthorizedException(string message = null) : base(message) { }
    }

    public class ValidationException : Exception
    {
        public ValidationException(string message = null) : base(message) { }
    }

    public class LimitsException : Exception
    {
        public LimitsException(string message = null) : base(message) { }
    }

    public class EmailAlreadyInUseException : Exception
    {
        public EmailAlreadyInUseException(string message = null) : base(message) { }
    }

    public class NotFoundException : Exception
    {
        public NotFoundException(string message = null) : base(message) { }
    }

    public class ProgramItemCapacityException : Exception
    {
        public ProgramItemCapacityException(string message = null) : base(message) { }
    }
}
