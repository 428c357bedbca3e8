/*
 * Check states; FAILED is 0, so a default-initialized CheckStatus reads as FAILED.
 */
namespace caltatra.UwpDevTools.Communication.ReaderCheck.Parameters
{
    public enum CheckStatus
    {
        FAILED = 0,
        RUNNING = 1,
        NO_ANSWER = 2,
        COMPLETED = 3

    }
}
