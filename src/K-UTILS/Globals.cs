/*
 * Levels for console output, of which only Verbose changes what gets printed.
 */
namespace Syvabex.K_Lib
{
    public enum Verbosity
    {
        Silent,
        Normal,
        Verbose
    }
}
