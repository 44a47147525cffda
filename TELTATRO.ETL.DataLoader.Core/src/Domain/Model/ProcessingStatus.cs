/*
 * Stages of a file's processing, from waiting to done.
 */
namespace TELTATRO.ETL.DataLoader.Core.Domain.Model
{
    public enum ProcessingStatus
    {
        Waiting,
        Queued,
        Processing,
        Done
    }
}
