namespace LormeTor.Jobs
{
    /// <summary>
    /// Where a run stands. A job starts out submitting and ends succeeded, failed, or cancelled.
    /// </summary>
    internal enum JobState
    {
        /// <summary>
        /// Lasts until the server accepts the run; Running then covers polling.
        /// </summary>
        Submitting,
        Running,
        Succeeded,
        Failed,
        Cancelled
    }
}
