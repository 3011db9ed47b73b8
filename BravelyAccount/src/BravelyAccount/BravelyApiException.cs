namespace BravelyAccount;

/// <summary>An identity API call answered with an error status; ServerError is the body's "error" code.</summary>
public sealed class BravelyApiException : Exception
{
    public BravelyApiException(int statusCode, string? serverError, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        ServerError = serverError;
    }

    public int StatusCode { get; }
    public string? ServerError { get; }
}

public sealed class BravelyNotSignedInException : Exception
{
    public BravelyNotSignedInException(Exception? innerException = null)
        : base("Not signed in. Sign in with the app first.", innerException)
    {
    }
}
