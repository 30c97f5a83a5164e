/*
 * Lists connection security choices; None is 0, so a default-initialized value is None.
 */
namespace Scheduler.EnumModel
{
    public enum SSLType
    {
        None,
        SSL,
        TLS,
        Auto
    }
}
