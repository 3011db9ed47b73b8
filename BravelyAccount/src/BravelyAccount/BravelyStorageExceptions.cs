/*
 * Two storage exceptions: one for a record that can never be read, which carries its key, and a
 * general one with a caller-supplied message.
 */
namespace BravelyAccount;

public class BravelyStorageUnreadableException : Exception
{
    public BravelyStorageUnreadableException(string key, Exception? innerException = null)
        : base("A stored record can never be read.", innerException) => Key = key;

    public string Key { get; }
}

public class BravelyStorageUnavailableException : Exception
{
    public BravelyStorageUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}
