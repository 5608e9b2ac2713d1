/*
 * Three severity levels, from info through warning to error.
 */
namespace libPCSC
{
    public enum CommandStatus
    {
        Info, Warning, Error
    }
}
