/// <summary>
/// Exposes one static, publicly writable application reference that any code can reach.
/// </summary>
public class Global
{
    /// <summary>
    /// Null until something assigns it.
    /// </summary>
    public static RenviDex.ApplProgrammer app;
}
