/*
 * Adds no state or behaviour beyond an InvalidOperationException with a message and an optional
 * inner exception.
 */
namespace Dalnerix.OptimaSaaS.Installer;

public sealed class PermanentInstallException : InvalidOperationException
{
    public PermanentInstallException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
