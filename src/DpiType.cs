/*
 * Names three DPI kinds, effective, angular and raw, as the values 0 to 2.
 */
namespace PresenterDownloadDriver
{
    internal enum DpiType
    {
        EFFECTIVE = 0,
        ANGULAR = 1,
        RAW = 2,
    }
}
