namespace RenviDex
{
    /// <summary>
    /// The phase whose share of the progress bar UpdateDownLoadProcent fills.
    /// </summary>
    enum PgmSequence
    {
        STATE_CLEAR_MEMORY_START,
        STATE_PROGRAM_FIRST_START,
        STATE_UNPACKING_START,
    }
}
